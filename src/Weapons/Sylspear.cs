/*
 * Builds a silver spear whose Windrunner stats effect is active both while it is equipped and
 * while it is sheathed, and can replace the sheathed spear with a recoloured copy of the Demister
 * wisp. BindConfig must run first, since Customize and SetupSpren read its entries. SetupSpren
 * builds the spren effect and ball, and RegisterExtras and RegisterNetExtras add them to ObjectDB
 * and ZNetScene. A Harmony postfix on HideHandItems gives the local player the sheathed effects
 * when the hidden right-hand item is this spear. Each of those effects ends itself on the first
 * update after the spear is drawn again.
 */
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MysticalWeapons.Weapons;

// Held or sheathed, the spear grants Windrunner. Sheathed, Syl follows as a glowing spren.
internal class Sylspear : MysticalWeapon
{
    private const string Name = "Sylspear"; // also the scene prefab name

    private ConfigEntry<float> _fallSpeed, _jump;
    private static ConfigEntry<bool> _spren;
    private ConfigEntry<bool> _sprenClearsMist;
    private ConfigEntry<Color> _sprenColor;

    public override string PrefabName => Name;
    public override string[] SourcePrefabs => ["SpearCarapace", "SpearWolfFang", "SpearElderbark", "SpearBronze"];
    public override string VanillaPeer => "SpearCarapace";
    public override string DisplayName => Name;

    public override string Description =>
        "A silver Shardspear that hums with Stormlight - the honorspren Syl, bonded to a Windrunner. Whoever wields it feels the winds lift them. Put it away and she rides the air beside you as a ribbon of light. Life before death.";

    protected override string DefaultDamage => "pierce:110,lightning:30,chop:100,pickaxe:80";
    protected override string DefaultDamagePerLevel => "pierce:6,lightning:3";
    protected override string DefaultRecipe => "Silver:10,Eitr:10,Crystal:8,Wisp:3";
    protected override string DefaultStation => "blackforge";
    protected override int DefaultStationLevel => 2;

    public override void BindConfig(ConfigFile cfg)
    {
        base.BindConfig(cfg);
        _fallSpeed = cfg.Bind(PrefabName, "MaxFallSpeed", 3f,
            "Windrunner: fastest you fall with the spear held or sheathed, in m/s (vanilla falling is far faster; the Feather cape is 5).");
        _jump = cfg.Bind(PrefabName, "JumpBoost", 0.3f,
            "Windrunner: extra jump height with the spear held or sheathed (0.3 = 30% higher).");
        _fallDamage = cfg.Bind(PrefabName, "FallDamage", 0f,
            "Windrunner: share of fall damage you still take with the spear held or sheathed (0 = none, 1 = all). Restart to apply.");
        _spren = cfg.Bind(PrefabName, "SprenWhenSheathed", true,
            "Sheathed (R), the spear disappears from your back and Syl follows you as a glowing spren. Restart to apply.");
        _sprenClearsMist = cfg.Bind(PrefabName, "SprenClearsMist", true,
            "The spren clears the Mistlands mist around you like a Wisplight: the Sylspear doubles as one. Restart to apply.");
        _sprenColor = cfg.Bind(PrefabName, "SprenColor", new Color(0.55f, 0.8f, 1f),
            "Colour of the spren's light. Restart to apply.");
    }

    // Silver tines over a moon-pale shaft with a sky-blue head - the Shardspear
    // materials.
    public override MaterialSpec[] Materials =>
    [
        new(new Color(0.82f, 0.88f, 0.95f), 0.8f, new Color(0.08f, 0.16f, 0.26f)),
        new(new Color(0.92f, 0.96f, 1f), 0.9f, new Color(0.35f, 0.6f, 0.9f)),
        new(new Color(0.68f, 0.78f, 0.9f), 0.8f, new Color(0.18f, 0.32f, 0.5f)),
    ];

    /// <summary>
    /// Indexes into Materials in order: Shaft is the first spec, Head the second and Accent the
    /// third. Each BuildModel call passes one of them as its first argument.
    /// </summary>
    private const int Shaft = 0, Head = 1, Accent = 2;

    private ConfigEntry<float> _fallDamage;
    private SE_Stats _windrunner;
    /// <summary>
    /// This field and the spren effect are static so that the static SheathePatch and the nested
    /// effect classes can reach them.
    /// </summary>
    private static SE_SheathedWindrunner _sheathedWindrunner;

    private const string WispSource = "Demister";
    private const string SprenName = "SylSpren";
    private static SE_Spren _sprenEffect;
    /// <summary>
    /// Stays null when the spren is off or no Demister ball was found, and RegisterNetExtras then
    /// registers nothing.
    /// </summary>
    private GameObject _sprenBall;

    // The spren's runtime state, which a copy from the Demister must not carry over.
    private static readonly string[] LiveFields =
        ["m_nameHash", "m_character", "m_time", "m_startEffectInstances", "m_msgTimer", "m_isNew", "m_ballInstance", "m_ballVel"];

    /// <summary>
    /// Reads Humanoid's private m_hiddenRightItem, which Sheathed checks to tell whether the item
    /// put away is this spear.
    /// </summary>
    private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> HiddenRightItem =
        AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_hiddenRightItem");

    /// <summary>
    /// With durability off and zero weight, the spear never wears out and adds no load. The equip
    /// effect covers the held state, and a second effect built the same way covers the sheathed
    /// one.
    /// </summary>
    protected override void Customize(ItemDrop.ItemData.SharedData shared)
    {
        shared.m_useDurability = false;
        shared.m_weight = 0f;
        shared.m_toolTier = 4;
        shared.m_attackForce = 40f;

        _windrunner = MakeWindrunner<SE_Stats>("SE_Windrunner");
        shared.m_equipStatusEffect = _windrunner;
        _sheathedWindrunner = MakeWindrunner<SE_SheathedWindrunner>("SE_WindrunnerSheathed");
        // Only acts if the spren effect already exists when Customize runs. Otherwise the sheathed
        // Windrunner keeps its own visible icon and tooltip.
        if (_sprenEffect)
        {
            // The spren's icon stands for both while sheathed.
            _sheathedWindrunner.m_hidden = true;
            _sprenEffect.m_tooltip = "Syl rides the wind beside you, lighting the way. Her Stormlight still lashes you: you jump higher, fall gently and land unhurt, and your stamina returns faster.";
        }
    }

    /// <summary>
    /// Both Windrunner variants get identical stats from the config, so holding and sheathing feel
    /// the same. Only the type and the id differ.
    /// </summary>
    private T MakeWindrunner<T>(string id) where T : SE_Stats
    {
        var equip = ScriptableObject.CreateInstance<T>();
        equip.name = id;
        equip.m_name = "Windrunner";
        equip.m_tooltip = "Stormlight lashes you to the sky: you jump higher, fall gently and land unhurt, and your stamina returns faster.";
        equip.m_icon = Icon;
        equip.m_maxMaxFallSpeed = _fallSpeed.Value;
        equip.m_jumpModifier = new Vector3(0, _jump.Value, 0);
        // FallDamage is the share still taken, so the modifier is that share minus one.
        equip.m_fallDamageModifier = Mathf.Clamp01(_fallDamage.Value) - 1f;
        equip.m_staminaRegenMultiplier = 1.5f;
        equip.m_runStaminaDrainModifier = -0.25f;
        return equip;
    }

    /// <summary>
    /// The null check skips the spren effect when it was never made. Contains keeps a repeated call
    /// from adding the same effect twice.
    /// </summary>
    public override void RegisterExtras(ObjectDB db)
    {
        foreach (var effect in new StatusEffect[] { _windrunner, _sheathedWindrunner, _sprenEffect })
        {
            if (effect && !db.m_StatusEffects.Contains(effect))
                db.m_StatusEffects.Add(effect);
        }
    }

    public override void BuildModel(MeshBuilder b)
    {
        b.Prism(Shaft, -1, 1f, 0.018f);                                        // shaft
        b.Blade(Accent, [new(-1f, 0.02f, 0.02f), new(-1.12f, 0f, 0.002f)]);    // butt spike
        b.Prism(Accent, 0.97f, 1.05f, 0.026f);                                 // head socket
        b.Prism(Accent, -0.32f, -0.28f, 0.022f);                               // lashing wrap
        b.Prism(Accent, 0.28f, 0.32f, 0.022f);
        b.Blade(Head,                                                           // three-tine tip
        [
            new(1.04f, 0.015f, 0.012f),
            new(1.14f, 0.055f, 0.015f),   // the spike
            new(1.3f, 0.045f, 0.012f),
            new(1.52f, 0.0f, 0.003f),
        ]);
        // The feathers - two bone quills lashed to the shaft just under the head.
        b.Slab(Accent, [new(0.02f, 1.03f), new(0.13f, 0.95f), new(0.035f, 1.11f)], 0.008f);
        b.Slab(Accent, [new(-0.02f, 1.03f), new(-0.035f, 1.11f), new(-0.13f, 0.95f)], 0.008f);
    }

    // Stormlight glows around the head.
    public override void DecorateModel(GameObject model) =>
        ModelUtil.AddGlow(model, new Vector3(0f, 1.25f, 0f), new Color(0.55f, 0.8f, 1f), 3f, 1.5f);

    /// <summary>
    /// The spren is set up only when SprenWhenSheathed is on. That is why changing it needs a
    /// restart.
    /// </summary>
    protected override void Setup(GameObject prefab, ItemDrop.ItemData.SharedData shared)
    {
        base.Setup(prefab, shared);
        if (_spren.Value)
            SetupSpren(prefab);
    }

    private void SetupSpren(GameObject prefab)
    {
        var source = FindVanilla(WispSource);
        // The wisp's look and behaviour come from the Demister item's equip effect. If that effect
        // is not an SE_Demister, the cast gives null.
        var demister = source ? source.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_equipStatusEffect as SE_Demister : null;
        if (!demister || !demister.m_ballPrefab)
        {
            // Returning here makes no spren effect and no back attach, so the sheathed spear still
            // shows on the back.
            Plugin.Log.LogWarning(PrefabName + ": no 'Demister' wisp to copy; the spear stays on your back when sheathed");
            return;
        }

        _sprenBall = MysticalItem.CloneVanilla(demister.m_ballPrefab, SprenName);
        var color = _sprenColor.Value;
        // Passing true also recolours lights and particle systems on inactive children.
        foreach (var light in _sprenBall.GetComponentsInChildren<Light>(true))
            light.color = color;
        foreach (var particles in _sprenBall.GetComponentsInChildren<ParticleSystem>(true))
        {
            var main = particles.main;
            main.startColor = color;
        }
        // The force fields are what push the mist away.
        if (!_sprenClearsMist.Value)
        {
            foreach (var field in _sprenBall.GetComponentsInChildren<ParticleSystemForceField>(true))
                Object.DestroyImmediate(field);
        }

        _sprenEffect = ScriptableObject.CreateInstance<SE_Spren>();
        // Walks SE_Demister and each base class up to, but not including, ScriptableObject,
        // copying every declared instance field, public or private. The spren thus starts with the
        // Demister's settings, while fields listed in LiveFields keep the fresh instance's values.
        for (var type = typeof(SE_Demister); type != typeof(ScriptableObject); type = type.BaseType)
        {
            foreach (var field in type.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (System.Array.IndexOf(LiveFields, field.Name) < 0)
                    field.SetValue(_sprenEffect, field.GetValue(demister));
            }
        }
        // These assignments must come after the copy loop, or the Demister's values would
        // overwrite them.
        _sprenEffect.name = "SE_SylSpren";
        _sprenEffect.m_name = "Syl";
        _sprenEffect.m_icon = Icon;
        _sprenEffect.m_startMessage = "";
        _sprenEffect.m_stopMessage = "";
        _sprenEffect.m_ballPrefab = _sprenBall;
        // A ttl of zero keeps the spren going until the update overrides below end it.
        _sprenEffect.m_ttl = 0f;

        // An empty, inactive back attach keeps the sheathed spear off the character's back.
        var back = new GameObject("attach_back");
        // Placed as the prefab's first child, ahead of all other children.
        back.transform.SetParent(prefab.transform, false);
        back.transform.SetSiblingIndex(0);
        back.SetActive(false);

        Plugin.Log.LogInfo($"{PrefabName}: spren copied from '{source.name}' (ball '{demister.m_ballPrefab.name}', clears mist: {_sprenClearsMist.Value})");
    }

    /// <summary>
    /// Runs only when a spren ball was made. A false result from RegisterNetPrefab is reported as a
    /// name clash.
    /// </summary>
    public override void RegisterNetExtras(ZNetScene scene)
    {
        if (_sprenBall && !MysticalItem.RegisterNetPrefab(scene, _sprenBall))
            Plugin.Log.LogWarning(PrefabName + ": another mod already adds a prefab named 'SylSpren'");
    }

    /// <summary>
    /// Non-humanoids, or nothing hidden, give false. The match is on the hidden item's drop prefab
    /// name, which is the same constant as PrefabName.
    /// </summary>
    private static bool Sheathed(Character character)
    {
        var hidden = character is Humanoid humanoid ? HiddenRightItem(humanoid) : null;
        return hidden?.m_dropPrefab != null && hidden.m_dropPrefab.name == Name;
    }

    /// <summary>
    /// The Demister behaviour is kept through the base update. This class only adds the check that
    /// ends the effect once the spear leaves the sheath.
    /// </summary>
    private class SE_Spren : SE_Demister
    {
        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            if (Sheathed(m_character))
                return;
            // Drawn again: expire at once.
            m_ttl = 0.01f;
            // An elapsed time of 1 is past the ttl of 0.01, so the effect counts as finished. This
            // happens on the first update that no longer finds the spear sheathed.
            m_time = 1f;
        }
    }

    /// <summary>
    /// Shares the spren's expiry rule, so both effects stop together when the spear is drawn.
    /// </summary>
    private class SE_SheathedWindrunner : SE_Stats
    {
        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            if (Sheathed(m_character))
                return;
            // Drawn again: the equip effect takes over.
            m_ttl = 0.01f;
            m_time = 1f;
        }
    }

    [HarmonyPatch(typeof(Humanoid), "HideHandItems")]
    private static class SheathePatch
    {
        /// <summary>
        /// Other humanoids and other hidden items are ignored. Only the local player gets the
        /// sheathed effects, each time hand items are hidden with the spear in the right hand.
        /// </summary>
        private static void Postfix(Humanoid __instance)
        {
            if (__instance != Player.m_localPlayer || !Sheathed(__instance))
                return;
            var seman = __instance.GetSEMan();
            foreach (var effect in new StatusEffect[] { _sheathedWindrunner, _sprenEffect })
            {
                // Null effects, such as the spren when it is off, are skipped. Checking by name
                // hash stops a repeated hide from adding a second copy.
                if (effect && !seman.HaveStatusEffect(effect.NameHash()))
                    seman.AddStatusEffect(effect, true);
            }
        }
    }
}
