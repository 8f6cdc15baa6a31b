using System;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MysticalWeapons.Hallows;

// The most powerful wand in the world: fifteen inches of elder wood, knotted like rope.
//
// Left click swings the borrowed prefab's animation ("KnifeButcher" by default) and
// looses the 'StaffLightning' bolts, in that staff's bursts. G (secondary) is the
// Green Roots staff's own cast ('StaffGreenRoots'), with its own damage. Raising the
// wand to block puts up the Staff of Protection's shield, growing with your Elemental
// magic, on a cooldown.
//
// Design:
//   * Attack damage is IGNORED: a jab does BoltDamage per bolt (lightning:18 by
//     default), scaling per upgrade like a sword.
//   * Eitr cost 0, stamina 10 by default.
//   * Crafted at the magic table (level 5).
//   * Light (0.5), durability off.
//
// Configurable:
//   [ElderWand]
//   Recipe = BarkaBranch:2,ElakingHairBundle:3,Gold:4,Eitr:20   # edit to taste
internal class ElderWand : MysticalWeapon
{
    private const string Name = "ElderWand";
    private const string DefaultBoltDamage = "lightning:18";
    private const string DefaultBoltDamagePerLevel = "lightning:1.2";
    private const int Wood = 0;
    private const int Knot = 1;
    private const string LightningSource = "StaffLightning";
    private const string RootsSource = "StaffGreenRoots";
    private const string ShieldSource = "StaffShield";

    private ConfigEntry<string> _boltDamageConfig = null!, _boltDamagePerLevelConfig = null!;
    private ConfigEntry<float> _eitrCost = null!, _staminaCost = null!;
    // Static: BlockShieldPatch reads the live values.
    private static ConfigEntry<bool> _blockShield = null!;
    private static ConfigEntry<float> _shieldCooldown = null!;

    private SE_Stats _wandEffect = null!;
    /// <summary>
    /// Written by Setup and read by CastPatch, so a cast swaps the wand's damage back to the bolts'
    /// values taken from the config at setup.
    /// </summary>
    private static HitData.DamageTypes _boltDamage, _boltPerLevel;

    public override string PrefabName => Name;
    public override string[] SourcePrefabs => new[] { "KnifeButcher", "StaffIceShards", "StaffFireball" };
    public override string VanillaPeer => "StaffThunderBlood";
    public override string DisplayName => "The Elder Wand";

    public override string Description =>
        "Fifteen inches of elder wood, knotted like a string of beads. The Deathstick, the " +
        "Wand of Destiny - unbeatable, they say, in the hand of its true master. It " +
        "knows one curse, and it does not miss twice.";

    protected override bool HasDamage => false;
    protected override string DefaultRecipe => "BarkaBranch:2,ElakingHairBundle:3,Gold:4,Eitr:20";
    protected override string DefaultStation => "piece_magetable";
    protected override int DefaultStationLevel => 5;

    public override void BindConfig(ConfigFile cfg)
    {
        base.BindConfig(cfg);
        _boltDamageConfig = cfg.Bind(PrefabName, "BoltDamage", DefaultBoltDamage, new ConfigDescription(
            "Damage of each of the 12 lightning bolts a jab looses, e.g. " +
            DefaultBoltDamage + ". Types: blunt slash pierce chop pickaxe fire frost lightning poison spirit. (The old Damage key is no longer used.)"));
        _boltDamagePerLevelConfig = cfg.Bind(PrefabName, "BoltDamagePerLevel", DefaultBoltDamagePerLevel, new ConfigDescription(
            "Extra damage per bolt per upgrade level."));
        _eitrCost = cfg.Bind(PrefabName, "EitrCost", 0f,
            "Eitr used per spell (vanilla staffs use eitr).");
        _staminaCost = cfg.Bind(PrefabName, "StaminaCost", 10f,
            "Stamina used per spell.");
        _blockShield = cfg.Bind(PrefabName, "ShieldOnBlock", true,
            "Raising the wand to block puts up the Staff of Protection's shield around you " +
            "(it grows with Elemental magic).");
        _shieldCooldown = cfg.Bind(PrefabName, "ShieldCooldown", 20f,
            "Seconds before blocking can put up another shield.");
    }

    // Two shades of wood: the shaft and its knots.
    public override MaterialSpec[] Materials => new[]
    {
        new MaterialSpec(new Color(0.62f, 0.56f, 0.46f), 0.30f),
        new MaterialSpec(new Color(0.40f, 0.34f, 0.27f), 0.25f),
    };

    protected override void Customize(ItemDrop.ItemData.SharedData shared)
    {
        // Both attacks (left click and G): eitr and stamina from the config, no health cost.
        foreach (var attack in new[] { shared.m_attack, shared.m_secondaryAttack })
            if (attack is not null)
            {
                attack.m_attackEitr = _eitrCost.Value;
                attack.m_attackStamina = _staminaCost.Value;
                attack.m_attackHealth = 0f;
                attack.m_attackHealthPercentage = 0f;
            }

        // The primary is no bow: no draw, no reload.
        if (shared.m_attack is not null)
        {
            shared.m_attack.m_bowDraw = false;
            shared.m_attack.m_requiresReload = false;
        }
        shared.m_skillType = Skills.SkillType.ElementalMagic;
        shared.m_useDurability = false;
        shared.m_weight = .5f;
        _wandEffect = DeathlyHallows.MakeEffect("SE_ElderWand", DisplayName,
            "The Deathstick answers to you.", Icon);
        DeathlyHallows.JoinSet(shared, Icon);
    }

    public override void RegisterExtras(ObjectDB db) => DeathlyHallows.Register(db, _wandEffect);

    protected override void Setup(GameObject prefab, ItemDrop.ItemData.SharedData shared)
    {
        base.Setup(prefab, shared);
        // Damage is ignored entirely: a jab does the bolts' damage (boltDamage),
        // scaling per upgrade like a sword.
        _boltDamage = shared.m_damages = ParseDamage(_boltDamageConfig.Value);
        // Both are assigned to the shared data and kept aside, so a left click after a G cast can
        // put the bolt damage back.
        _boltPerLevel = shared.m_damagesPerLevel = ParseDamage(_boltDamagePerLevelConfig.Value);
        // Lightning must load before the roots, and both after the damage is parsed; each one
        // replaces a single attack slot.
        LoadLightning(shared);
        LoadRoots(shared);
    }

    // The borrowed cast: a clone of the staff's attack (the caller also gets the staff's
    // shared data), or null if the staff has nothing to fire.
    private Attack? Borrow(string staffName, string use, out ItemDrop.ItemData.SharedData staffData)
    {
        var staff = FindVanilla(staffName);
        staffData = staff ? staff.GetComponent<ItemDrop>()?.m_itemData.m_shared : null;
        // The staff must fire something, either a projectile or a spawn; a staff with neither
        // counts as missing.
        if (staffData?.m_attack is { } src && (src.m_attackProjectile || src.m_spawnOnTrigger))
            return src.Clone();
        Plugin.Log.LogWarning($"{PrefabName}: no '{staffName}' to borrow {use} from");
        return null;
    }

    private void LoadLightning(ItemDrop.ItemData.SharedData shared)
    {
        var src = Borrow(LightningSource, "the lightning", out _);
        // If the source prefab is itself the lightning staff, its attack is already the bolt, so
        // nothing gets copied over it.
        if (src is null || shared.m_attack is null || SourceName == LightningSource) return;
        // Only the firing fields are copied from the staff; the clone keeps the borrowed prefab's
        // animation and looping.
        var clone = shared.m_attack.Clone();
        clone.m_attackType = src.m_attackType;
        clone.m_attackOriginJoint = src.m_attackOriginJoint;
        clone.m_attackHeight = src.m_attackHeight;
        clone.m_attackRange = src.m_attackRange;
        clone.m_attackOffset = src.m_attackOffset;
        clone.m_useCharacterFacing = src.m_useCharacterFacing;
        clone.m_useCharacterFacingYAim = src.m_useCharacterFacingYAim;
        clone.m_damageMultiplier = src.m_damageMultiplier;
        // Fixed at 1 so a chained hit keeps the staff's full multiplier whatever the borrowed
        // prefab set.
        clone.m_lastChainDamageMultiplier = 1f;
        clone.m_raiseSkillAmount = src.m_raiseSkillAmount;
        // The staff's bolt and how many per burst:
        clone.m_attackProjectile = src.m_attackProjectile;
        clone.m_projectiles = src.m_projectiles;
        // ...and how the staff fires them: m_projectileBursts bursts, interval apart,
        // with the staff's own speed and spread:
        clone.m_projectileBursts = src.m_projectileBursts;
        clone.m_burstInterval = src.m_burstInterval;
        clone.m_projectileVel = src.m_projectileVel;
        clone.m_projectileVelMin = src.m_projectileVelMin;
        clone.m_randomVelocity = src.m_randomVelocity;
        clone.m_projectileAccuracy = src.m_projectileAccuracy;
        clone.m_projectileAccuracyMin = src.m_projectileAccuracyMin;
        clone.m_launchAngle = src.m_launchAngle;
        // ...and the staff's cast effects.
        clone.m_startEffect = src.m_startEffect;
        clone.m_triggerEffect = src.m_triggerEffect;
        clone.m_burstEffect = src.m_burstEffect;
        // Nothing changes until the end: if a step returned early, the prefab's own attack would
        // stay as it was.
        shared.m_attack = clone;
        Plugin.Log.LogInfo(
            $"{PrefabName}: attack is the '{SourceName}' animation ('{clone.m_attackAnimation}', looping {clone.m_loopingAttack}) " +
            $"with the lightning of '{LightningSource}' ('{src.m_attackProjectile!.name}', {src.m_projectiles} per cast)");
    }

    // SECONDARY (G): the Green Roots staff's own cast, with its own damage (swapped in
    // by CastPatch when the secondary attack starts).
    private static HitData.DamageTypes _rootsDamage, _rootsPerLevel;

    private void LoadRoots(ItemDrop.ItemData.SharedData shared)
    {
        var src = Borrow(RootsSource, "the roots", out var data);
        // With no roots staff, the borrowed prefab's secondary and the roots damage fields stay as
        // they were.
        if (src is null) return;
        src.m_bowDraw = false;
        src.m_requiresReload = false;
        shared.m_secondaryAttack = src;
        // Borrow only returns a clone when the staff data has an attack, so data is not null here.
        _rootsDamage = data.m_damages;
        _rootsPerLevel = data.m_damagesPerLevel;
        Plugin.Log.LogInfo(
            $"{PrefabName}: secondary is the roots of '{RootsSource}' " +
            $"('{(src.m_attackProjectile ? src.m_attackProjectile : src.m_spawnOnTrigger)!.name}', animation '{src.m_attackAnimation}')");
    }

    // The blocking shield: the status effect named by the Aoe/Projectile children of the
    // Staff of Protection's projectile or spawn, else any ObjectDB shield whose name
    // holds "staff". Looked up once.
    private static SE_Shield? _shield;
    private static bool _shieldLookedUp;

    private static SE_Shield? Shield()
    {
        if (_shieldLookedUp) return _shield;
        var db = ObjectDB.instance;
        // The lookup flag stays unset here, so a later block tries again rather than caching a
        // miss.
        if (!db) return null;   // early in loading - look again next cast
        // From here on a miss is cached: a failed search is not repeated, and the warning is
        // logged only once.
        _shieldLookedUp = true;
        var staff = db.GetItemPrefab(ShieldSource);
        var atk = staff ? staff.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_attack : null;
        foreach (var holder in new GameObject?[] { atk?.m_attackProjectile, atk?.m_spawnOnTrigger })
        {
            // Stops looking at the spawn once the projectile has given a shield.
            if (!holder || _shield) continue;
            var names = Enumerable.Empty<string?>()
                .Concat(holder.GetComponentsInChildren<Aoe>(true).Select(a => (string?)a.m_statusEffect))
                .Concat(holder.GetComponentsInChildren<Projectile>(true).Select(p => (string?)p.m_statusEffect));
            foreach (var name in names)
                if (!string.IsNullOrEmpty(name) &&
                    (_shield = db.GetStatusEffect(name.GetStableHashCode()) as SE_Shield))
                    break;
        }
        // Used only when neither child names an SE_Shield: the first ObjectDB shield with "staff"
        // in its name, in database order.
        _shield ??= db.m_StatusEffects.OfType<SE_Shield>()
            .FirstOrDefault(se => se.name.IndexOf("staff", StringComparison.OrdinalIgnoreCase) >= 0);
        if (_shield) Plugin.Log.LogInfo($"ElderWand: block shield is '{_shield.name}' from '{ShieldSource}'");
        else Plugin.Log.LogWarning("ElderWand: no 'StaffShield' shield found; blocking puts up no shield");
        return _shield;
    }

    // The shaft's radius at height y: thick near the hand, thinning towards the tip.
    private static float ShaftRadius(float y) =>
        Mathf.Lerp(.0095f, .0045f, Mathf.InverseLerp(.04f, .33f, y));

    public override void BuildModel(MeshBuilder b)
    {
        // Hand end: from y -0.1 to 0.04, radius 0.012 down to 0.011. Slot 0 is the wood material
        // and slot 1 the knot material.
        b.Taper(0, -.1f, .04f, .012f, .011f, corners: 7);           // thick knob at the hand
        // four knot rings along the grip:
        foreach (float r in new[] { -.095f, -.06f, -.025f, .035f })
            b.Taper(1, r - .007f, r + .007f, .0155f, .0155f, corners: 7);
        b.Taper(1, -.11f, -.1f, .009f, .012f, corners: 7);          // the butt knot
        // the shaft, thinning from the grip to the tip
        b.Taper(0, .04f, .33f, ShaftRadius(.04f), ShaftRadius(.33f), corners: 7);
        // knots along the shaft:
        foreach (float r in new[] { .09f, .15f, .21f, .27f })
        {
            // knots ride the shaft's radius at their height
            float s = ShaftRadius(r) + .003f;
            b.Taper(1, r - .006f, r,      s - .002f, s, corners: 7);
            b.Taper(1, r,        r + .006f, s, s - .002f, corners: 7);
        }
        // the pointed tip
        b.Taper(0, .33f, .345f, ShaftRadius(.33f), .001f, corners: 7);
    }

    // As an attack starts, the wand takes on the damage of the cast: the roots' for G,
    // the bolts' for left click.
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
    private static class CastPatch
    {
        static void Prefix(Humanoid __instance, bool secondaryAttack)
        {
            // The check is skipped during an attack, so a combo step cannot switch damage partway
            // through a cast.
            if (__instance != Player.m_localPlayer || __instance.InAttack()) return;
            var item = __instance.GetCurrentWeapon();
            if (!DeathlyHallows.IsItem(item, Name)) return;
            // Damage lives on the shared data, so this changes it for every copy of the wand, not
            // only the one held.
            item.m_shared.m_damages = secondaryAttack ? _rootsDamage : _boltDamage;
            item.m_shared.m_damagesPerLevel = secondaryAttack ? _rootsPerLevel : _boltPerLevel;
        }
    }

    // Blocking: raising the wand (Player.SetControls) puts up the Staff of
    // Protection's shield, if off cooldown.
    private static float _nextShield;

    [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
    private static class BlockShieldPatch
    {
        static void Postfix(Player __instance, bool block)
        {
            // SetControls runs every frame, so block here is the held state; the cooldown is what
            // keeps the shield from being re-added each frame.
            if (!block || _blockShield is null || !_blockShield.Value || __instance != Player.m_localPlayer) return;
            if (Time.time < _nextShield) return;
            var item = __instance.GetCurrentWeapon();
            if (!DeathlyHallows.IsItem(item, Name) || !Shield()) return;
            // The cooldown starts only once the shield is found and the wand checked, so a failed
            // try costs nothing.
            _nextShield = Time.time + _shieldCooldown.Value;
            // The skill level is passed as the effect's skill level, so the shield grows with
            // Elemental magic.
            __instance.GetSEMan().AddStatusEffect(_shield!, true, item.m_quality, __instance.GetSkillLevel(Skills.SkillType.ElementalMagic));
        }
    }

}
