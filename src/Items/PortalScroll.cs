using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MysticalWeapons.Items;

/// <summary>The hearth scroll. Reading it while standing still opens a gateway home and
/// another back to where you stood. The portals themselves are TownPortal's.</summary>
/// <remarks>AutoAlign is off: the parchment is laid flat on its face and the whole mesh is spun
/// up to read with its long edge vertical.</remarks>
internal class PortalScroll : MysticalWeapon
{
    const int Parchment = 0;           // cream roll
    const int Cord = 1;                // ribbon sash binding it
    // How long the scroll is read before the portal appears over it.
    const float FormSeconds = 1f;
    // The pose starts just before the gateway does.
    const float PoseLead = 1.25f;
    // Move further than this while reading and the portal doesn't open: holding still is the price
    // of a gateway that isn't a surprise.
    const float MoveTolerance = 0.3f;

    ConfigEntry<int> _stackSize;
    ConfigEntry<float> _castSeconds;
    ConfigEntry<CastPose> _castAnimation;
    internal static ConfigEntry<float> TimeoutMinutes;
    internal static ConfigEntry<float> MistClearRadius;
    ConfigEntry<int> _traderPrice;
    ConfigEntry<string> _traderKey;

    static OpenEffect _effect;
    static Trader.TradeItem _tradeItem;

    /// <summary>Emotes played while reading the scroll.</summary>
    internal enum CastPose { Point, Kneel }

    public override string PrefabName => "PortalScroll";
    public override string[] SourcePrefabs => new[] { "MeadHealthMinor", "MeadStaminaMinor" };
    public override string DisplayName => "Scroll of Hearth Portal";
    public override string Description => "Read it to open a gateway home, and another back to where you stood. Ore and metal still refuse the road.";

    protected override bool HasDamage => false;

    protected override bool CleanMaterials => true;
    protected override float ModelScale => 1.75f;

    // The parchment is laid flat on its face and the whole mesh is spun up to put its long edge
    // vertical, so the item faces the way it's read.
    protected override bool AutoAlign => false;

    protected override string DefaultRecipe => "Eitr:2,LinenThread:2,GreydwarfEye:4";
    protected override string DefaultStation => "piece_magetable";
    protected override int DefaultStationLevel => 1;
    public override MaterialSpec[] Materials => new[]
    {
        // Warm fawn parchment, brick red ribbon and a blue third slot.
        new MaterialSpec(new Color(0.86f, 0.78f, 0.6f), 0.2f),
        new MaterialSpec(new Color(0.62f, 0.1f, 0.1f), 0.6f),
        new MaterialSpec(new Color(0.2f, 0.3f, 0.85f), 0.3f),
    };

    public override void BuildModel(MeshBuilder b)
    {
        // The parchment sheet and the sash tying it.
        //  0  parchment fawn
        //  1  ribbon red cord round the sheet
        b.Prism(Parchment, -0.105f, 0.105f, 0.017f, 12, 0f);

        b.Prism(Cord, -0.023f, 0.023f, 0.019f, 12, 0f);
    }

    /// <summary>Lay the sheet flat and spin it up on its side: face on to the view, long edge to
    /// edge, instead of standing diagonally across it.</summary>
    protected override Vector3 ModelRotation => new Vector3(-90f, -90f, 0f);

    // Keep a single solid collider on the dropped item: the first box found is reused, every other
    // non-trigger collider is removed, and the box is fitted to the scroll mesh's bounds so a hover
    // prompt means the scroll itself. Floating is pointed at the fitted box.
    public override void DecorateModel(GameObject model)
    {
        var holder = model.GetComponentInParent<ItemDrop>(true).transform;
        BoxCollider fitted = null;
        foreach (var old in holder.GetComponentsInChildren<Collider>(true))
        {
            if (old.isTrigger) continue;
            // The first non-trigger BoxCollider is kept; every other solid collider after it is
            // destroyed.
            if (!fitted && old is BoxCollider box) { fitted = box; continue; }
            // It is removed immediately, not at frame end, so later lookups on this prefab no
            // longer see it.
            UnityEngine.Object.DestroyImmediate(old);
        }
        if (!fitted) fitted = holder.gameObject.AddComponent<BoxCollider>();
        if (fitted.transform != holder)
        {
            // The reused box sits on a child; reset that child so the fit below lands on the sheet.
            fitted.transform.localPosition = Vector3.zero;
            fitted.transform.localRotation = Quaternion.identity;
            fitted.transform.localScale = Vector3.one;
        }
        // Fit the box to the mesh's bounds, corner by corner, in the collider's own space.
        var reference = model.GetComponent<MeshFilter>().sharedMesh.bounds;
        var bounds = new Bounds();
        // The three low bits of i choose the sign on x, y and z, giving the mesh's eight corners.
        // Each corner goes through the model's rotation into the box's space, so the box fits the
        // turned sheet.
        for (var i = 0; i < 8; i++)
        {
            var v = reference.center + Vector3.Scale(reference.extents,
                new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
            var local = fitted.transform.InverseTransformPoint(model.transform.TransformPoint(v));
            // The first corner seeds the bounds; a default Bounds would also take in the origin.
            if (i == 0) bounds = new Bounds(local, Vector3.zero);
            else bounds.Encapsulate(local);
        }
        fitted.center = bounds.center;
        fitted.size = bounds.size;
        var floating = holder.GetComponent<Floating>();
        // Floating keeps its collider in a private field. If the field isn't found, nothing is
        // set.
        if (floating) AccessTools.Field(typeof(Floating), "m_collider")?.SetValue(floating, fitted);
        Plugin.Log.LogInfo($"{PrefabName}: collider fitted to the scroll, centre {bounds.center}, size {bounds.size}");
    }

    public override void BindConfig(ConfigFile cfg)
    {
        base.BindConfig(cfg);
        _traderPrice = cfg.Bind(PrefabName, "HaldorPrice", 250,
            "Coins Haldor asks for one scroll. 0 = he doesn't sell it.");
        _traderKey = cfg.Bind(PrefabName, "HaldorRequiredKey", "defeated_gdking",
            "World key needed before Haldor offers it (defeated_gdking = after The Elder). Empty = from the start.");
        _stackSize = cfg.Bind(PrefabName, "StackSize", 20, "How many scrolls fit in one inventory slot.");
        _castSeconds = cfg.Bind(PrefabName, "CastSeconds", 3f,
            "Seconds between reading the scroll and the portal opening; it forms over the last second. Moving or "
            + "getting hit before it opens cancels it and keeps the scroll. 0 = instant.");
        _castAnimation = cfg.Bind(PrefabName, "CastAnimation", CastPose.Point,
            "What your character does while reading the scroll.");
        TimeoutMinutes = cfg.Bind(PrefabName, "TimeoutMinutes", 60f,
            "Minutes before an unused pair of portals closes by itself. 0 = they stay until you come back "
            + "through the home end or read another scroll.");
        MistClearRadius = cfg.Bind(PrefabName, "MistClearRadius", 15f,
            "Metres of Mistlands mist each portal clears around itself (a Wisplight clears 15). 0 = none. Restart to apply.");
    }

    protected override void Customize(ItemDrop.ItemData.SharedData shared)
    {
        shared.m_maxStackSize = _stackSize.Value;
        shared.m_weight = 0.1f;
        shared.m_teleportable = true;
        // Consuming the scroll starts this hidden effect, which runs the read.
        _effect = ScriptableObject.CreateInstance<OpenEffect>();
        _effect.name = "SE_PortalScroll";
        _effect.m_name = DisplayName;
        _effect.m_tooltip = "The gateway is opening.";
        _effect.m_icon = Icon;
        _effect.m_hidden = true;
        // The bar reads what the effect driving it is called.
        CastBar.Action.m_progressText = $"Reading {DisplayName}";
        // Reading takes CastSeconds; the gateway builds during the last FormSeconds of that, so a
        // long cast reads the scroll open with FormSeconds of forming at the end rather than
        // stretching the forming out.
        var cast = Mathf.Max(0f, _castSeconds.Value);
        // With a cast of 0 the lifetime stays positive, at FormSeconds, and OpenAt and FormSeconds
        // are both 0, so forming and opening both happen on the first update. With the default 3 s
        // cast: ttl 3, forming 1, OpenAt 2, pose from 0.75 s.
        _effect.m_ttl = cast > 0 ? cast : FormSeconds;
        _effect.FormSeconds = Mathf.Min(FormSeconds, cast);
        _effect.OpenAt = cast - _effect.FormSeconds;
        _effect.Pose = _castAnimation.Value;
        shared.m_consumeStatusEffect = _effect;
    }

    static void StartCast(Player player, Inventory inventory, ItemDrop.ItemData scroll)
    {
        var seman = player.GetSEMan();
        // Only one read runs at a time; reading again meanwhile does nothing and spends nothing.
        if (!_effect || seman.HaveStatusEffect(_effect.NameHash())) return;
        // The scroll and inventory are recorded on the returned effect so Open can spend the right
        // one.
        if (seman.AddStatusEffect(_effect) is OpenEffect effect)
        {
            effect.Inventory = inventory;
            effect.Scroll = scroll;
        }
    }

    internal class OpenEffect : StatusEffect
    {
        public float OpenAt;
        public float FormSeconds;
        public CastPose Pose;

        // Who holds the scroll and which one. It's spent when the portal opens: the same scroll if
        // it's still there, otherwise any of the same name.
        internal Inventory Inventory;
        internal ItemDrop.ItemData Scroll;

        /// <summary>
        /// None until forming begins, so it also marks whether forming has started.
        /// </summary>
        ZDOID _forming = ZDOID.None;
        Vector3 _start, _facing;
        bool _posed, _opened, _cancelled;

        public override void Setup(Character character)
        {
            base.Setup(character);
            _start = character.transform.position;
            // The vertical part of the facing is dropped so the portal is placed from the
            // horizontal heading.
            _facing = Vector3.ProjectOnPlane(character.transform.forward, Vector3.up);
        }

        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            if (_opened || _cancelled) return;
            if (Moved()) { Cancel("moved"); return; }

            // OpenAt - PoseLead goes negative for casts under 2.25 s, so those start the pose on
            // the first update.
            if (!_posed && m_time >= OpenAt - PoseLead)
            {
                _posed = true;
                if (m_character is Player player) player.StartEmote(Pose.ToString().ToLowerInvariant(), true);
            }
            // The gateway forms over the last FormSeconds, then opens.
            if (_forming.IsNone() && m_time >= OpenAt)
                BeginForming();
            // Opening needs a forming portal, so if BeginForming failed and cancelled, this never
            // runs.
            if (!_forming.IsNone() && m_time >= OpenAt + FormSeconds) Open();
        }

        /// <summary>
        /// A cancel ends the effect at once instead of waiting out its ttl.
        /// </summary>
        public override bool IsDone() => _cancelled || base.IsDone();

        public override void Stop()
        {
            base.Stop();
            // Expiry or removal before opening takes the half-built portal down. After a Cancel,
            // _forming is already None, so this does nothing.
            if (!_opened) RemoveForming();
        }

        void BeginForming()
        {
            // Other players' copies of this effect end here without building anything.
            if (m_character is not Player player || player != Player.m_localPlayer)
            {
                // Only the local player builds the gateway.
                _cancelled = true;
                return;
            }
            var forming = TownPortal.BeginOpen(_start, _facing, FormSeconds);
            if (forming == null) { _cancelled = true; return; }
            _forming = forming.m_uid;
        }

        void RemoveForming()
        {
            var zdo = _forming.IsNone() ? null : ZDOMan.instance?.GetZDO(_forming);
            if (zdo != null) TownPortal.Remove(zdo);
            _forming = ZDOID.None;
        }

        /// <summary>Movement input, a dodge, or drifting further than MoveTolerance on the ground
        /// from where the cast started.</summary>
        bool Moved() => m_character.GetMoveDir().sqrMagnitude > 0.01f || m_character.InDodge()
            || Vector3.ProjectOnPlane(m_character.transform.position - _start, Vector3.up).magnitude
               > MoveTolerance;

        internal void Cancel(string why)
        {
            // Cancel runs once, and a hit after the portal opened changes nothing.
            if (_opened || _cancelled) return;
            _cancelled = true;
            Plugin.Log.LogInfo($"{nameof(PortalScroll)}: cast cancelled ({why}) after {m_time:0.0}s");
            RemoveForming();
            StopEmote(m_character);
        }

        void Open()
        {
            // The scroll the cast started from is spent if it's still in the inventory, otherwise
            // another of the same name; with none left, or the forming portal gone, the read fails.
            var spend = this.Inventory != null && this.Inventory.ContainsItem(Scroll)
                ? Scroll : this.Inventory?.GetItem(Scroll?.m_shared.m_name, -1, false);
            // Without a scroll to spend, the forming portal is removed rather than opened for
            // free.
            if (spend == null) { Cancel("no scroll left to spend"); return; }
            var forming = ZDOMan.instance.GetZDO(_forming);
            if (forming == null) { Cancel("the forming portal is gone"); return; }
            // _opened is set before FinishOpen, so a failed finish is not retried and Stop leaves
            // the portal alone. The scroll is spent only when FinishOpen reports success.
            _opened = true;
            // The cast holds because a forming portal only exists when BeginForming saw the local
            // Player.
            if (TownPortal.FinishOpen((Player)m_character, forming, FormSeconds))
                this.Inventory.RemoveOneItem(spend);
        }

        /// <summary>
        /// StopEmote is not public on Character, so it is bound once as an open delegate taking the
        /// character.
        /// </summary>
        static readonly Action<Character> StopEmote =
            AccessTools.MethodDelegate<Action<Character>>(
                AccessTools.Method(typeof(Character), "StopEmote"));
    }

    // Shows the read as the action progress bar when no other action is in progress.
    [HarmonyPatch(typeof(Player), nameof(Player.GetActionProgress),
        new[] { typeof(string), typeof(float), typeof(Player.MinorActionData) },
        new[] { ArgumentType.Out, ArgumentType.Out, ArgumentType.Out })]
    static class CastBar
    {
        // The bar's own action data, filled from the effect each frame.
        internal static readonly Player.MinorActionData Action = new();

        static void Postfix(Player __instance, ref string name, ref float progress,
            ref Player.MinorActionData data)
        {
            // The bar is left alone when another action already fills it, and it is shown only for
            // the local player.
            if (name != null || __instance != Player.m_localPlayer || !_effect) return;
            if (__instance.GetSEMan().GetStatusEffect(_effect.NameHash()) is not OpenEffect e
                || e.m_ttl <= 0) return;
            // With both cast stages off there's nothing to show.
            if (e.OpenAt <= 0 && e.FormSeconds <= 0) return;
            // For a 3 s cast, 1.5 s in the bar shows 0.5.
            Action.m_duration = e.m_ttl;
            Action.m_time = e.GetDuration();
            data = Action;
            name = Action.m_progressText;
            progress = Mathf.Clamp01(Action.m_time / Action.m_duration);
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.ConsumeItem))]
    static class Read
    {
        static bool Prefix(Player __instance, Inventory inventory, ItemDrop.ItemData item, ref bool __result)
        {
            // Only the scroll is intercepted; every other item is consumed as usual.
            if (item?.m_dropPrefab == null || item.m_dropPrefab.name != "PortalScroll") return true;
            // Reading doesn't spend it here: the scroll is only spent when the portal opens.
            StartCast(__instance, inventory, item);
            // Skipping the original and returning false leaves the scroll in the inventory.
            __result = false;
            return false;
        }
    }

    // Getting hit breaks the read the way an incoming blow breaks any cast.
    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    static class Interrupt
    {
        static void Postfix(Character __instance, HitData hit)
        {
            // Only the local player's read breaks, and only on more than 0.1 damage. The type
            // check below relies on Drowning to Smoke being one contiguous run of the enum.
            if (__instance != Player.m_localPlayer || !_effect
                || hit.GetTotalDamage() <= 0.1f) return;
            // Drowning, burning, freezing, poison, water and smoke don't break it.
            if (hit.m_hitType >= HitData.HitType.Drowning && hit.m_hitType <= HitData.HitType.Smoke) return;
            (__instance.GetSEMan().GetStatusEffect(_effect.NameHash()) as OpenEffect)?.Cancel($"hit, {hit.m_hitType}");
        }
    }

    /// <summary>Puts the scroll in Haldor's stock at the configured price, behind the configured
    /// world key.</summary>
    void SellAtHaldor(ZNetScene scene)
    {
        // A price of 0 or less keeps it out of stock, and so does a missing prefab.
        if (_traderPrice.Value <= 0 || !Prefab) return;
        var haldor = scene.m_prefabs.Find(go => go && go.name == "Haldor")?.GetComponent<Trader>();
        if (!haldor) { Plugin.Log.LogWarning($"{PrefabName}: Haldor not found; he won't sell scrolls"); return; }
        _tradeItem = new Trader.TradeItem
        {
            m_prefab = Prefab.GetComponent<ItemDrop>(),
            m_stack = 1,
            m_price = _traderPrice.Value,
            m_requiredGlobalKey = _traderKey.Value.Trim(),
            m_name = "",
            m_tooltip = "",
            m_buyKey = "",
            m_buyPlayerEffects = new EffectList(),
        };
        // Already stocked means nothing new to log.
        if (!AddToStock(haldor)) return;
        Plugin.Log.LogInfo($"{PrefabName}: sold by Haldor for {_traderPrice.Value} coins"
            + (_traderKey.Value.Trim().Length > 0 ? $" once '{_traderKey.Value.Trim()}' is set" : ""));
    }

    static bool AddToStock(Trader trader)
    {
        // Matching by prefab keeps the scene registration and each Trader.Start from adding it
        // twice.
        if (_tradeItem == null || trader.m_items.Exists(t => t.m_prefab == _tradeItem.m_prefab)) return false;
        trader.m_items.Add(_tradeItem);
        return true;
    }

    public override void RegisterExtras(ObjectDB db)
    {
        // Repeated registration adds the effect only once.
        if (_effect && !db.m_StatusEffects.Contains(_effect)) db.m_StatusEffects.Add(_effect);
    }

    public override void RegisterNetExtras(ZNetScene scene)
    {
        var gate = TownPortal.GetOrCreatePrefab(name => scene.m_prefabs.Find(go => go && go.name == name));
        // Without its own registration of the gate prefab, the read cannot produce portals.
        if (gate && !RegisterNetPrefab(scene, gate))
            Plugin.Log.LogWarning($"{PrefabName}: another mod already registers '{gate.name}'; scrolls won't open portals");
        // This runs after the scene prefabs are available, since Haldor is looked up among them.
        SellAtHaldor(scene);
    }

    /// <summary>Haldor's instance gets the trade item when he starts in the scene.</summary>
    [HarmonyPatch(typeof(Trader), "Start")]
    static class HaldorStock
    {
        static void Postfix(Trader __instance)
        {
            // The prefab name is compared, so spawned Haldor instances match too.
            if (Utils.GetPrefabName(__instance.gameObject) == "Haldor") AddToStock(__instance);
        }
    }
}
