/*
 * Defines the Elder Wand item, whose attacks are assembled at setup from vanilla staffs. The
 * primary clones the source weapon's attack and grafts on the lightning staff's aim, projectiles
 * and effects. The secondary is a clone of the roots staff's whole attack. Both attacks share one
 * damage table on the item, so Setup keeps each loadout in static fields and a StartAttack prefix
 * copies the matching pair onto the shared data just before a cast. A SetControls postfix applies
 * a borrowed shield effect when the player blocks; the shield is looked up once and rate-limited
 * by a cooldown. BindConfig must run before Customize and Setup, which read its entries.
 */
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MysticalWeapons.Hallows
{
    /// <summary>
    /// The Elder Wand: its attacks are borrowed from vanilla staffs.  Primary: the lightning staff's bolts.
    /// Secondary: the Green Root staff's roots.  Third: the Protection staff's ward, put up on blocking.
    /// </summary>
    internal class ElderWand : MysticalWeapon
    {
        /// <summary>
        /// The static patches below compare items against this name.
        /// </summary>
        private const string Name = "ElderWand";
        /// <summary>
        /// Damage strings use the type:amount form that ParseDamage reads.
        /// </summary>
        private const string DefaultBoltDamage = "lightning:18";
        private const string DefaultBoltDamagePerLevel = "lightning:1.2";
        /// <summary>
        /// Material slot indices for BuildModel, in the same order as the Materials array.
        /// </summary>
        private const int Wood = 0;
        private const int Knot = 1;

        private ConfigEntry<string> _boltDamageConfig;
        private ConfigEntry<string> _boltDamagePerLevelConfig;
        private ConfigEntry<float> _eitrCost;
        private ConfigEntry<float> _staminaCost;

        public override string PrefabName { get { return Name; } }
        public override string[] SourcePrefabs { get { return new[] { "KnifeButcher", "StaffIceShards", "StaffFireball" }; } }
        public override string VanillaPeer { get { return "StaffThunderBlood"; } }
        public override string DisplayName { get { return "The Elder Wand"; } }
        public override string Description { get { return "Fifteen inches of elder wood, knotted like a string of beads. The Deathstick, the Wand of Destiny - unbeatable, they say, in the hand of its true master. It knows one curse, and it does not miss twice."; } }
        protected override bool HasDamage { get { return false; } }
        protected override string DefaultRecipe { get { return "BarkaBranch:2,ElakingHairBundle:3,Gold:4,Eitr:20"; } }
        protected override string DefaultStation { get { return "piece_magetable"; } }
        protected override int DefaultStationLevel { get { return 5; } }

        public override void BindConfig(BepInEx.Configuration.ConfigFile cfg)
        {
            base.BindConfig(cfg);
            // These two entries are read only in Setup, which stores the parsed result for
            // CastPatch to restore at each primary cast.
            _boltDamageConfig = cfg.Bind<string>(PrefabName, "BoltDamage", DefaultBoltDamage,
                "Damage of each of the 12 lightning bolts a jab looses, e.g. lightning:18. Types: blunt slash pierce chop pickaxe fire frost lightning poison spirit. (The old Damage key is no longer used.)");
            _boltDamagePerLevelConfig = cfg.Bind<string>(PrefabName, "BoltDamagePerLevel", DefaultBoltDamagePerLevel,
                "Extra damage per bolt per upgrade level.");
            _eitrCost = cfg.Bind<float>(PrefabName, "EitrCost", 0f, "Eitr used per spell (vanilla staffs use eitr).");
            _staminaCost = cfg.Bind<float>(PrefabName, "StaminaCost", 10f, "Stamina used per spell.");
            // The shield settings are static fields because the static Harmony patches read them.
            _blockShield = cfg.Bind<bool>(PrefabName, "ShieldOnBlock", true,
                "Raising the wand to block puts up the Staff of Protection's shield around you (it grows with Elemental magic).");
            _shieldCooldown = cfg.Bind<float>(PrefabName, "ShieldCooldown", 20f, "Seconds before blocking can put up another shield.");
        }

        /// <summary>
        /// Two specs in slot order: the wood first, then the darker knots.
        /// </summary>
        public override MaterialSpec[] Materials
        {
            // the wood, and the knots darker
            get
            {
                return new[]
                {
                    new MaterialSpec(new Color(0.62f, 0.56f, 0.46f), 0.3f),
                    new MaterialSpec(new Color(0.4f, 0.34f, 0.27f), 0.25f),
                };
            }
        }

        protected override void Customize(ItemDrop.ItemData.SharedData shared)
        {
            // Attacks the source lacks are skipped, so they get no costs set here.
            foreach (var attack in new[] { shared.m_attack, shared.m_secondaryAttack })
            {
                if (attack != null)
                {
                    attack.m_attackEitr = _eitrCost.Value;
                    attack.m_attackStamina = _staminaCost.Value;
                    // Health costs are zeroed, so a cast draws only eitr and stamina.
                    attack.m_attackHealth = 0; attack.m_attackHealthPercentage = 0;
                }
            }
            // Clears draw and reload so the primary fires at once without a charge or reload step.
            if (shared.m_attack != null) { shared.m_attack.m_bowDraw = false; shared.m_attack.m_requiresReload = false; }
            shared.m_skillType = Skills.SkillType.ElementalMagic;
            shared.m_useDurability = false;
            shared.m_weight = 0.5f;

            // The set effect is built here; RegisterExtras adds it to ObjectDB.
            _wandEffect = DeathlyHallows.MakeEffect("SE_ElderWand", DisplayName, "The Deathstick answers to you.", Icon);
            DeathlyHallows.JoinSet(shared, Icon);
        }

        public override void RegisterExtras(ObjectDB db)
        {
            DeathlyHallows.Register(db, _wandEffect);
        }

        private SE_Stats _wandEffect;

        private const string LightningSource = "StaffLightning";
        private const string RootsSource = "StaffGreenRoots";
        /// <summary>
        /// Static copies of both damage loadouts, because the static CastPatch has no wand instance
        /// to read from.
        /// </summary>
        private static HitData.DamageTypes _boltDamage;
        private static HitData.DamageTypes _boltPerLevel;
        private static HitData.DamageTypes _rootsDamage;
        private static HitData.DamageTypes _rootsPerLevel;

        protected override void Setup(GameObject prefab, ItemDrop.ItemData.SharedData shared)
        {
            base.Setup(prefab, shared);
            // Also written to the shared data, so the primary's damage is right even before any
            // cast has swapped it.
            _boltDamage = shared.m_damages = ParseDamage(_boltDamageConfig.Value);
            _boltPerLevel = shared.m_damagesPerLevel = ParseDamage(_boltDamagePerLevelConfig.Value);
            // Each borrow is independent: a missing staff only leaves that one attack as it was.
            LoadLightning(shared);
            LoadRoots(shared);
        }

        /// <summary>A vanilla staff to borrow from: a copy of its attack if that fires or spawns something, else null.</summary>
        private Attack Borrow(string staffName, string use, out ItemDrop.ItemData.SharedData staffData)
        {
            // staffData is filled whenever the prefab has an ItemDrop, even if null is then
            // returned. Only attacks that fire a projectile or spawn on trigger qualify. A clone
            // is returned so later field edits leave the vanilla staff's attack untouched.
            var staffPrefab = FindVanilla(staffName);
            staffData = staffPrefab ? staffPrefab.GetComponent<ItemDrop>()?.m_itemData.m_shared : null;
            var attack = staffData?.m_attack;
            if (attack != null && (attack.m_attackProjectile || attack.m_spawnOnTrigger))
            {
                return attack.Clone();
            }
            Plugin.Log.LogWarning(PrefabName + ": no '" + staffName + "' to borrow " + use + " from");
            return null;
        }

        /// <summary>
        /// Our attack keeps the source's animation and carries the lightning staff's aim, projectiles and effects.
        /// </summary>
        private void LoadLightning(ItemDrop.ItemData.SharedData shared)
        {
            // The lightning staff's attack is used only as a donor of fields here.
            ItemDrop.ItemData.SharedData staffData;
            var lightning = Borrow(LightningSource, "the lightning", out staffData);
            // Nothing is grafted if the lightning staff is missing, if the source has no primary
            // attack, or if the source already is the lightning staff.
            if (lightning == null || shared.m_attack == null || SourceName == LightningSource)
            {
                return;  // a missing source keeps the source's own attack
            }
            // Cloning the source attack keeps its animation, looping and timing; only the fields
            // below come from the lightning staff.
            var attack = shared.m_attack.Clone();
            attack.m_attackType = lightning.m_attackType;
            attack.m_attackOriginJoint = lightning.m_attackOriginJoint;
            attack.m_attackHeight = lightning.m_attackHeight;
            attack.m_attackRange = lightning.m_attackRange;
            attack.m_attackOffset = lightning.m_attackOffset;
            attack.m_useCharacterFacing = lightning.m_useCharacterFacing;
            attack.m_useCharacterFacingYAim = lightning.m_useCharacterFacingYAim;
            attack.m_damageMultiplier = lightning.m_damageMultiplier;
            attack.m_lastChainDamageMultiplier = 1f;
            attack.m_raiseSkillAmount = lightning.m_raiseSkillAmount;
            attack.m_attackProjectile = lightning.m_attackProjectile;
            attack.m_projectiles = lightning.m_projectiles;
            attack.m_projectileBursts = lightning.m_projectileBursts;
            attack.m_burstInterval = lightning.m_burstInterval;
            attack.m_projectileVel = lightning.m_projectileVel;
            attack.m_projectileVelMin = lightning.m_projectileVelMin;
            attack.m_randomVelocity = lightning.m_randomVelocity;
            attack.m_projectileAccuracy = lightning.m_projectileAccuracy;
            attack.m_projectileAccuracyMin = lightning.m_projectileAccuracyMin;
            attack.m_launchAngle = lightning.m_launchAngle;
            attack.m_startEffect = lightning.m_startEffect;
            attack.m_triggerEffect = lightning.m_triggerEffect;
            attack.m_burstEffect = lightning.m_burstEffect;
            // The merged clone replaces the shared primary; the source's own attack object is left
            // unchanged.
            shared.m_attack = attack;
            Plugin.Log.LogInfo(PrefabName + ": attack is the '" + SourceName + "' animation ('" + attack.m_attackAnimation +
                "', looping " + attack.m_loopingAttack + ") with the lightning of '" + LightningSource + "' ('" +
                lightning.m_attackProjectile.name + "', " + lightning.m_projectiles + " per cast)");
        }

        /// <summary>
        /// Unlike the primary, the secondary takes the roots staff's attack whole, animation
        /// included; its damage tables are kept for CastPatch to swap in.
        /// </summary>
        private void LoadRoots(ItemDrop.ItemData.SharedData shared)
        {
            ItemDrop.ItemData.SharedData staffData;
            var roots = Borrow(RootsSource, "the roots", out staffData);
            if (roots == null)
            {
                return;
            }
            roots.m_bowDraw = false;
            roots.m_requiresReload = false;
            shared.m_secondaryAttack = roots;
            // staffData cannot be null here, because Borrow returns an attack only when it was
            // read from staffData.
            _rootsDamage = staffData.m_damages;
            _rootsPerLevel = staffData.m_damagesPerLevel;
            // Borrow accepted the attack only if one of these two is set, so rootsObject has a
            // value for the log line.
            var rootsObject = roots.m_attackProjectile ? roots.m_attackProjectile : roots.m_spawnOnTrigger;
            Plugin.Log.LogInfo(PrefabName + ": secondary is the roots of '" + RootsSource + "' ('" + rootsObject.name +
                "', animation '" + roots.m_attackAnimation + "')");
        }

        // the attack swaps the shared damages to the cast's own loadout - which is what every projectile copies
        [HarmonyPatch(typeof(Humanoid), "StartAttack")]
        private static class CastPatch
        {
            /// <summary>
            /// Acts only for the local player and only when no attack is already running, so a
            /// StartAttack call during a cast cannot swap damages mid-attack. m_shared is held in
            /// common by every instance of the item, so the swap applies to whichever wand is used
            /// next.
            /// </summary>
            private static void Prefix(Humanoid __instance, bool secondaryAttack)
            {
                if (__instance != Player.m_localPlayer || __instance.InAttack())
                {
                    return;
                }
                var weapon = __instance.GetCurrentWeapon();
                if (!DeathlyHallows.IsItem(weapon, Name))
                {
                    return;
                }
                // Example: a secondary cast loads the roots staff's damage tables, and a primary
                // jab loads the bolt tables parsed from config.
                weapon.m_shared.m_damages = secondaryAttack ? _rootsDamage : _boltDamage;
                weapon.m_shared.m_damagesPerLevel = secondaryAttack ? _rootsPerLevel : _boltPerLevel;
            }
        }

        // ---- the third: blocking puts up a shield (the Staff of Protection's ward) ----
        private static ConfigEntry<bool> _blockShield;
        /// <summary>
        /// Seconds between shields; _nextShield holds the earliest Time.time at which another may
        /// go up.
        /// </summary>
        private static ConfigEntry<float> _shieldCooldown;
        private const string ShieldSource = "StaffShield";
        /// <summary>
        /// Cached shield effect; _shieldLookedUp makes the search run only once, and a failed
        /// search is not retried.
        /// </summary>
        private static SE_Shield _shield;
        private static bool _shieldLookedUp;
        private static float _nextShield;

        /// <summary>
        /// Finds the shield the Protection staff applies. First it tries the status effect named by
        /// any Aoe or Projectile under the staff attack's projectile or spawned object. Failing
        /// that, it takes the first SE_Shield in ObjectDB whose name contains "staff", ignoring
        /// case. If ObjectDB is not ready yet, it returns null without marking the lookup done, so
        /// a later call tries again.
        /// </summary>
        private static SE_Shield Shield()
        {
            if (_shieldLookedUp)
            {
                return _shield;
            }
            var db = ObjectDB.instance;
            if (!db)
            {
                return null;
            }
            _shieldLookedUp = true;
            var staff = db.GetItemPrefab(ShieldSource);
            var attack = staff ? staff.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_attack : null;
            foreach (var projectile in new[] { attack?.m_attackProjectile, attack?.m_spawnOnTrigger })
            {
                // A missing object is skipped, and once a shield has been found the remaining
                // object is skipped too.
                if (!projectile || _shield)
                {
                    continue;
                }
                foreach (var statusEffect in projectile.GetComponentsInChildren<Aoe>(true).Select(a => a.m_statusEffect)
                    .Concat(projectile.GetComponentsInChildren<Projectile>(true).Select(p => p.m_statusEffect)))
                {
                    // The assignment sits inside the condition: an effect that is not an SE_Shield
                    // leaves _shield null and the loop goes on.
                    if (!string.IsNullOrEmpty(statusEffect) && (_shield = db.GetStatusEffect(statusEffect.GetStableHashCode()) as SE_Shield))
                    {
                        break;
                    }
                }
            }
            if (!_shield)
            {
                _shield = db.m_StatusEffects.OfType<SE_Shield>().FirstOrDefault(se => se.name.IndexOf("staff", System.StringComparison.OrdinalIgnoreCase) >= 0);
            }
            if (_shield)
            {
                Plugin.Log.LogInfo("ElderWand: block shield is '" + _shield.name + "' from '" + ShieldSource + "'");
            }
            else
            {
                Plugin.Log.LogWarning("ElderWand: no '" + ShieldSource + "' shield found; blocking puts up no shield");
            }
            return _shield;
        }

        [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
        private static class BlockShieldPatch
        {
            private static void Postfix(Player __instance, bool block)
            {
                // The cheap checks on input, config, player and cooldown come before the weapon
                // and shield lookups.
                if (!block || _blockShield == null || !_blockShield.Value || __instance != Player.m_localPlayer || Time.time < _nextShield)
                {
                    return;
                }
                var weapon = __instance.GetCurrentWeapon();
                if (!DeathlyHallows.IsItem(weapon, Name) || !Shield())
                {
                    return;
                }
                // The cooldown starts only when a shield is actually applied. Example:
                // ShieldCooldown 20 at Time.time 100 allows the next shield at 120.
                _nextShield = Time.time + _shieldCooldown.Value;
                // The wand's quality and the player's Elemental Magic level are passed to the
                // effect as its item and skill levels.
                __instance.GetSEMan().AddStatusEffect(_shield, true, weapon.m_quality, __instance.GetSkillLevel(Skills.SkillType.ElementalMagic));
            }
        }

        // ---- the model: the knotted shaft on its ringed handle ----
        public override void BuildModel(MeshBuilder b)
        {
            // the handle with its rings ...
            b.Taper(Wood, -0.1f, 0.04f, 0.012f, 0.011f, 7);
            // Four collars, each spanning 0.007 either side of these heights at a constant 0.0155.
            foreach (var y in new[] { -0.095f, -0.06f, -0.025f, 0.035f })
            {
                b.Taper(Knot, y - 0.007f, y + 0.007f, 0.0155f, 0.0155f, 7);
            }
            b.Taper(Knot, -0.11f, -0.1f, 0.009f, 0.012f, 7);
            // ... and the shaft itself, its four knots standing proud of it.
            b.Taper(Wood, 0.04f, 0.33f, ShaftRadius(0.04f), ShaftRadius(0.33f), 7);
            // Each knot is two tapers meeting at y, widest there at 0.003 beyond the shaft.
            // Example: at y 0.15 ShaftRadius is about 0.0076, so the knot peaks near 0.0106.
            foreach (var y in new[] { 0.09f, 0.15f, 0.21f, 0.27f })
            {
                var r = ShaftRadius(y) + 0.003f;
                b.Taper(Knot, y - 0.006f, y, r - 0.002f, r, 7);
                b.Taper(Knot, y, y + 0.006f, r, r - 0.002f, 7);
            }
            // The tip narrows almost to a point over the last 0.015.
            b.Taper(Wood, 0.33f, 0.345f, ShaftRadius(0.33f), 0.001f, 7);
        }

        // the shaft narrows with height
        private static float ShaftRadius(float y)
        {
            // Goes linearly from 0.0095 at y 0.04 to 0.0045 at y 0.33. InverseLerp clamps, so
            // heights outside that span keep the end radii.
            return Mathf.Lerp(0.0095f, 0.0045f, Mathf.InverseLerp(0.04f, 0.33f, y));
        }
    }
}
