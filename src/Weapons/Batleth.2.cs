/*
 * Defines the bat'leth: bound config values shape its item data and an adrenaline-triggered status
 * effect, its mesh is built from a curved band, two prongs, two struts and a grip, and two Harmony
 * postfixes add adrenaline for dodges and kills. BindConfig must run before Customize, which reads
 * the instance entries once, so those settings need a restart. The two static entries are read by
 * the patches on every call. RegisterExtras adds the status effect that Customize created, if any,
 * to the ObjectDB.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MysticalWeapons.Weapons;

// A bat'leth gives its wielder an adrenaline bar, filled by its hits and kills and by blocking,
// parrying and dodging; when the bar is full it grants "A good day to die".
internal class Batleth : MysticalWeapon
{
    private const string Name = "Batleth";
    /// <summary>
    /// Stable hash of the prefab name, which KillPatch compares with the right-hand item hash
    /// VisEquipment keeps, so the check matches only while that hash is the stable hash of
    /// "Batleth".
    /// </summary>
    private static readonly int BatlethHash = Name.GetStableHashCode();
    /// <summary>
    /// Accessors for private game fields, built once; KillPatch reads a dying creature's last hit
    /// and the attacker's right-hand item hash through them.
    /// </summary>
    private static readonly AccessTools.FieldRef<Character, HitData> LastHit =
        AccessTools.FieldRefAccess<Character, HitData>("m_lastHit");
    private static readonly AccessTools.FieldRef<VisEquipment, int> RightItemHash =
        AccessTools.FieldRefAccess<VisEquipment, int>("m_currentRightItemHash");

    private ConfigEntry<bool> _fury;
    private ConfigEntry<float> _maxAdrenaline;
    private ConfigEntry<float> _hitAdrenaline;
    /// <summary>
    /// Static, unlike most entries, because the static patch classes read it; it stays null until
    /// BindConfig runs, which is why the patches test for null first.
    /// </summary>
    private static ConfigEntry<float> _killAdrenaline;
    private ConfigEntry<float> _furyDuration;
    private ConfigEntry<float> _blockAdrenaline;
    private ConfigEntry<float> _parryAdrenaline;
    private static ConfigEntry<float> _dodgeAdrenaline;
    private ConfigEntry<float> _furyStamina;
    private ConfigEntry<float> _furyDamage;
    /// <summary>
    /// Created in Customize only when the bar is enabled and null otherwise, which RegisterExtras
    /// checks.
    /// </summary>
    private SE_Stats _goodDay;

    public override string PrefabName => Name;
    public override string[] SourcePrefabs => new[] { "Battleaxe" };
    public override string DisplayName => "Bat'leth";

    public override string Description =>
        "The sword of honor. A curved Klingon blade with four points, forged for a warrior who " +
        "intends to die well - just not today.";

    protected override string DefaultDamage => "slash:80,pierce:20";
    protected override string DefaultDamagePerLevel => "slash:6";
    protected override string DefaultRecipe => "Battleaxe:1,Iron:30,FineWood:10,Bloodbag:5";
    protected override int DefaultStationLevel => 2;

    protected override float ModelScale => 0.9f;
    public override float IconAngle => 90f;
    public override MaterialSpec[] Materials => new[]
    {
        new MaterialSpec(new Color(0.72f, 0.72f, 0.76f), OuterRadius),
        new MaterialSpec(new Color(0.22f, 0.13f, 0.07f), 0.2f),
    };

    public override void BindConfig(ConfigFile cfg)
    {
        base.BindConfig(cfg);
        _fury = cfg.Bind(PrefabName, "GoodDayToDie", true,
            "Holding the bat'leth gives you an adrenaline bar, filled by its hits and kills and by " +
            "blocking, parrying and dodging; when full you get \"A good day to die\". It shares the " +
            "bar with a worn trinket. Restart to apply.");
        _maxAdrenaline = cfg.Bind(PrefabName, "MaxAdrenaline", 20f,
            "Adrenaline needed for \"A good day to die\". Restart to apply.");
        _hitAdrenaline = cfg.Bind(PrefabName, "HitAdrenaline", 3f,
            "Adrenaline per hit with the bat'leth. Restart to apply.");
        _killAdrenaline = cfg.Bind(PrefabName, "KillAdrenaline", 10f,
            "Extra adrenaline when the bat'leth's blow kills a creature. The kill is counted on " +
            "the game that controls the creature, which uses its own value, so keep this the same " +
            "for every player on a server.");
        _furyDuration = cfg.Bind(PrefabName, "GoodDayToDieDuration", 30f,
            "Seconds \"A good day to die\" lasts. Restart to apply.");
        _blockAdrenaline = cfg.Bind(PrefabName, "BlockAdrenaline", 8f,
            "Adrenaline when you block a blow with the bat'leth. Restart to apply.");
        _parryAdrenaline = cfg.Bind(PrefabName, "ParryAdrenaline", 12f,
            "Adrenaline when you parry a blow with the bat'leth (a block just as it lands). " +
            "Restart to apply.");
        _dodgeAdrenaline = cfg.Bind(PrefabName, "DodgeAdrenaline", 7f,
            "Extra adrenaline when you dodge through a blow with the bat'leth in hand (a plain " +
            "roll gives none, as in vanilla).");
        _furyStamina = cfg.Bind(PrefabName, "GoodDayToDieStamina", 50f,
            "Stamina restored at once when \"A good day to die\" starts. Restart to apply.");
        _furyDamage = cfg.Bind(PrefabName, "GoodDayToDieDamage", 0.2f,
            "Extra damage with axes during \"A good day to die\" (0.2 = +20%); attacks also cost " +
            "half the stamina. Restart to apply.");
    }

    protected override void Customize(ItemDrop.ItemData.SharedData shared)
    {
        shared.m_attackForce = 90f;
        shared.m_backstabBonus = 4f;

        // Returning here also leaves _goodDay null, so RegisterExtras adds nothing.
        if (!_fury.Value) return; // no adrenaline bar at all

        // "A good day to die": stamina up front, the weapon's skill hits harder, and attacks
        // cost half the stamina while it lasts.
        _goodDay = ScriptableObject.CreateInstance<SE_Stats>();
        _goodDay.name = "SE_GoodDayToDie";
        _goodDay.m_name = "A good day to die";
        _goodDay.m_tooltip = "Today is a good day to die! The blood sings: your strength returns, " +
            "and every swing costs less and cuts deeper.";
        _goodDay.m_icon = Icon;
        _goodDay.m_ttl = _furyDuration.Value;
        _goodDay.m_staminaUpFront = _furyStamina.Value;
        // -0.5 halves the stamina cost of attacks, and the damage modifier is 1 plus the setting,
        // so the default 0.2 gives 1.2, a 20% increase, applied to attacks of the weapon's own
        // skill type.
        _goodDay.m_attackStaminaUseModifier = -0.5f;
        _goodDay.m_modifyAttackSkill = shared.m_skillType;
        _goodDay.m_damageModifier = 1f + _furyDamage.Value;
        _goodDay.m_startMessageType = MessageHud.MessageType.Center;
        _goodDay.m_startMessage = "Today is a good day to die!";

        // Adrenaline builds up to this maximum, and reaching it starts _goodDay; a block and a
        // perfect block each give their own amount.
        shared.m_maxAdrenaline = _maxAdrenaline.Value;
        shared.m_fullAdrenalineSE = _goodDay;
        shared.m_blockAdrenaline = _blockAdrenaline.Value;
        shared.m_perfectBlockAdrenaline = _parryAdrenaline.Value;
        // Both the primary and the secondary attack get the per-hit amount; either may be null, so
        // each is checked.
        foreach (var attack in new[] { shared.m_attack, shared.m_secondaryAttack })
        {
            if (attack != null) attack.m_attackAdrenaline = _hitAdrenaline.Value;
        }
    }

    public override void RegisterExtras(ObjectDB db)
    {
        // _goodDay converts to false when Customize never created it, and the Contains test keeps
        // the effect from being listed twice if this runs more than once.
        if (_goodDay && !db.m_StatusEffects.Contains(_goodDay)) db.m_StatusEffects.Add(_goodDay);
    }

    private const float OuterRadius = 0.75f;   // the blade's outer arc
    private const float BladeWidth = 0.12f;   // outer arc minus inner arc at the middle
    private const float HalfAngle = 1.0821041f; // 62 degrees either side of the middle
    private const float BladeHalfThickness = 0.012f;
    // The centre of the arcs, behind the grip.
    private static readonly Vector2 Center = new Vector2(-0.45f, 0f);

    // The blade is widest at the middle and tapers to nothing at the tips.
    private static float InnerRadius(float angle)
    {
        // t runs from 0 at the middle to 1 at a tip, and the cubic keeps the blade nearly full
        // width most of the way: 0.75 - 0.12 = 0.63 at the middle, 0.75 - 0.12 * 0.875 = 0.645 at
        // t = 0.5, and 0.75 at the tip, where the inner arc meets the outer one.
        float t = Mathf.Abs(angle) / HalfAngle;
        return OuterRadius - BladeWidth * (1f - t * t * t);
    }

    /// <summary>
    /// Points are measured from Center, so angle 0 at the outer radius lands at x = -0.45 + 0.75 =
    /// 0.30, and the inner arc's middle lands at 0.18.
    /// </summary>
    private static Vector2 Polar(float angle, float radius) =>
        Center + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius;

    // A point jutting inward from the blade between 36 and 48 degrees.
    private static Vector2[] Prong(float sign)
    {
        float from = 36f * Mathf.Deg2Rad * sign;
        float to = 48f * Mathf.Deg2Rad * sign;
        // Both ends sit 0.02 outside the inner arc so that the prong overlaps the blade; the third
        // point is their midpoint pushed 0.17 toward the centre, and sign mirrors the prong below
        // the middle.
        Vector2 start = Polar(from, InnerRadius(from) + 0.02f);
        Vector2 end = Polar(to, InnerRadius(to) + 0.02f);
        return new[] { start, end, (start + end) * 0.5f + new Vector2(-0.17f, -0.03f * sign) };
    }

    public override void BuildModel(MeshBuilder b)
    {
        // The blade: a curved band from the inner arc to the outer edge, thinning toward the tips.
        const int Segments = 48;
        for (int i = 0; i < Segments; i++)
        {
            // Each of the 48 segments spans 124/48 degrees of arc, about 2.6.
            float a0 = Mathf.Lerp(-HalfAngle, HalfAngle, i / (float)Segments);
            float a1 = Mathf.Lerp(-HalfAngle, HalfAngle, (i + 1) / (float)Segments);
            Vector2 inner0 = Polar(a0, InnerRadius(a0));
            Vector2 inner1 = Polar(a1, InnerRadius(a1));
            Vector3 outer0 = MeshBuilder.V(Polar(a0, OuterRadius), 0f);
            Vector3 outer1 = MeshBuilder.V(Polar(a1, OuterRadius), 0f);
            // Half thickness falls linearly from 0.012 at the middle to 0.012 * 0.3 = 0.0036 at
            // the tips; the outer points stay at zero depth, so the front and back faces meet in
            // an edge there.
            float t0 = BladeHalfThickness * (1f - Mathf.Abs(a0) / HalfAngle * 0.7f);
            float t1 = BladeHalfThickness * (1f - Mathf.Abs(a1) / HalfAngle * 0.7f);
            b.Quad(0, MeshBuilder.V(inner0, t0), MeshBuilder.V(inner1, t1), outer1, outer0);
            b.Quad(0, MeshBuilder.V(inner0, -t0), MeshBuilder.V(inner1, -t1), outer1, outer0);
            // Closes the inner edge between the front and back faces.
            b.Quad(0, MeshBuilder.V(inner0, t0), MeshBuilder.V(inner1, t1),
                MeshBuilder.V(inner1, -t1), MeshBuilder.V(inner0, -t0));
        }

        // The two inner points.
        b.Slab(0, Prong(1f), BladeHalfThickness);
        b.Slab(0, Prong(-1f), BladeHalfThickness);

        // Two struts tie the grip to the inside of the blade.
        b.Box(0, Rect.MinMaxRect(0f, 0.11f, 0.2f, 0.15f), BladeHalfThickness * 1.2f);
        // Like the first strut, this one runs from x = 0 at the grip to x = 0.2, past the inner
        // arc's middle at 0.18, and at 1.2 times the blade's half thickness it stands proud of the
        // blade.
        b.Box(0, Rect.MinMaxRect(0f, -0.15f, 0.2f, -0.11f), BladeHalfThickness * 1.2f);

        // The grip.
        b.Box(1, Rect.MinMaxRect(-0.02f, -0.15f, 0.02f, 0.15f), 0.022f);
    }

    // Dodging through a blow with the bat'leth in hand adds adrenaline.
    [HarmonyPatch(typeof(Player), "RPC_HitWhileDodging")]
    private static class DodgePatch
    {
        private static void Postfix(Player __instance)
        {
            // Acts only for the local player, and skips when the entry was never bound or is zero
            // or less.
            if (_dodgeAdrenaline == null || _dodgeAdrenaline.Value <= 0f || __instance != Player.m_localPlayer) return;
            ItemDrop.ItemData weapon = __instance.GetCurrentWeapon();
            // The held weapon counts only if its drop prefab is named "Batleth"; a null weapon or
            // prefab skips.
            if (weapon?.m_dropPrefab == null || weapon.m_dropPrefab.name != Name) return;
            __instance.AddAdrenaline(_dodgeAdrenaline.Value);
        }
    }

    // A creature killed by a melee blow from a player holding the bat'leth gives that player
    // adrenaline, sent to the player's own game.
    [HarmonyPatch(typeof(Character), "OnDeath")]
    private static class KillPatch
    {
        private static void Postfix(Character __instance)
        {
            // A player's death never counts.
            if (_killAdrenaline == null || _killAdrenaline.Value <= 0f || __instance.IsPlayer()) return;
            HitData hit = LastHit(__instance);
            // Ranged hits, and attackers that are not players, give nothing.
            if (hit == null || hit.m_ranged || !(hit.GetAttacker() is Player attacker)) return;
            VisEquipment vis = attacker.GetComponent<VisEquipment>();
            // The attacker's weapon is judged by VisEquipment's right-hand hash rather than by its
            // inventory.
            if (!vis || RightItemHash(vis) != BatlethHash) return;
            // The amount sent is this game's own setting, and the RPC goes through the attacker's
            // network view; a missing ZNetView sends nothing.
            attacker.GetComponent<ZNetView>()?.InvokeRPC("RPC_AddAdrenaline", _killAdrenaline.Value);
        }
    }
}
