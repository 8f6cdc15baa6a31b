using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MysticalWeapons.Weapons
{
    /// <summary>
    /// Andúril, the Flame of the West: a longsword forged anew with steel, black metal
    /// and eitr. It deals extra damage to undead, and its secondary attack is the Dead
    /// Raiser's: the spirits of the dead come up to fight for you, up to a limit of their own.
    /// </summary>
    /// <remarks>
    /// The summon is the "StaffSkeleton" staff's attack, cloned, with its spawner
    /// pointed at a spirit of our own: a spectral Oathbreaker in the configured colour.
    /// </remarks>
    internal class Anduril : MysticalWeapon
    {
        /// <summary>
        /// Static because the undead patch reads it. It stays null until BindConfig runs, and the
        /// patch checks for that.
        /// </summary>
        internal static ConfigEntry<float> UndeadMultiplier;

        private static ConfigEntry<bool> _summon;
        private static ConfigEntry<int> _maxSpirits;
        private static ConfigEntry<float> _summonStamina;
        private static ConfigEntry<float> _summonEitr;
        private static ConfigEntry<Color> _spiritColor;

        private const int Steel = 0;
        private const int Hilt = 1;
        private const int Grip = 2;
        private const int Runes = 3;

        private const string SummonSource = "StaffSkeleton";
        private const string SpiritName = "AndurilSpirit";

        private GameObject _summonObject;
        private GameObject _spirit;

        public override string PrefabName => "Anduril";

        public override string[] SourcePrefabs => new[] { "SwordSilver", "SwordIron" };

        /// <summary>Mistwalker is its class peer.</summary>
        public override string VanillaPeer => "SwordMistwalker";

        public override string DisplayName => "Andúril";

        public override string Description =>
            "The Flame of the West, forged anew from the shards of Narsil. Elven runes run down its blade, and " +
            "the dead remember the oath they broke when they see it drawn. Raise it, and they come to fulfil it.";

        protected override string DefaultDamage => "slash:100,spirit:40";
        protected override string DefaultDamagePerLevel => "slash:6,spirit:5";

        protected override string DefaultRecipe => "SwordIron:1,BlackMetal:20,Eitr:12,Crystal:6";
        protected override string DefaultStation => "blackforge";
        protected override int DefaultStationLevel => 2;

        public override void BindConfig(ConfigFile cfg)
        {
            base.BindConfig(cfg);
            UndeadMultiplier = cfg.Bind(PrefabName, "UndeadDamageMultiplier", 1.5f,
                "All damage dealt to undead (skeletons, ghosts, draugr, wraiths...) is multiplied by this.");
            _summon = cfg.Bind(PrefabName, "SummonSpirits", true,
                "The secondary attack raises spirits of the dead to fight for you (the Dead Raiser's summon). Off = the sword's usual heavy thrust. Restart to apply.");
            _maxSpirits = cfg.Bind(PrefabName, "MaxSpirits", 2,
                "Most spirits you can have at once. Restart to apply.");
            _summonStamina = cfg.Bind(PrefabName, "SummonStamina", 40f,
                "Stamina used per summon. Restart to apply.");
            _summonEitr = cfg.Bind(PrefabName, "SummonEitr", 0f,
                "Eitr used per summon (the Dead Raiser uses 100, and 40% of your health). Restart to apply.");
            _spiritColor = cfg.Bind(PrefabName, "SpiritColor", new Color(0.45f, 0.85f, 0.6f, 0.6f),
                "Colour of the summoned spirits (alpha = how solid: 0 unseen, 1 solid). Restart to apply.");
        }

        public override MaterialSpec[] Materials => new[]
        {
            // Polished steel.
            new MaterialSpec(new Color(0.86f, 0.88f, 0.9f), 0.9f, default(Color)),
            // The hilt: a step darker than the blade.
            new MaterialSpec(new Color(0.62f, 0.64f, 0.68f), 0.75f, default(Color)),
            // Horn grip: warm and dark.
            new MaterialSpec(new Color(0.10f, 0.07f, 0.06f), 0.25f, default(Color)),
            // The runes, inlaid gold.
            new MaterialSpec(new Color(0.85f, 0.7f, 0.35f), 0.8f, new Color(0.12f, 0.09f, 0.03f))
        };

        protected override void Customize(ItemDrop.ItemData.SharedData shared)
        {
            // Max keeps a larger durability from the source sword and raises anything lower to
            // 300.
            shared.m_maxDurability = Mathf.Max(shared.m_maxDurability, 300f);
            shared.m_backstabBonus = 3f;
        }

        protected override void Setup(GameObject prefab, ItemDrop.ItemData.SharedData shared)
        {
            base.Setup(prefab, shared);
            if (_summon.Value)
                SetupSummon(shared);
        }

        /// <summary>
        /// Borrows the Dead Raiser's attack - animation, timing and the spawner - and
        /// points it at a spirit of our own, at the configured cost.
        /// </summary>
        private void SetupSummon(ItemDrop.ItemData.SharedData shared)
        {
            var staff = FindVanilla(SummonSource);
            // A missing staff, or one without an ItemDrop, gives null here and leaves the sword's
            // own secondary attack in place.
            var attack = staff ? staff.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_attack : null;
            if (attack == null)
            {
                Plugin.Log.LogWarning(PrefabName + ": no '" + SummonSource + "' to borrow the summon from; keeping the sword's secondary attack");
                return;
            }

            var summon = attack.Clone();
            SpawnAbility spawner = null;
            // A summon attack carries its spawner on a projectile or spawns it on
            // trigger; cloning that object keeps its spawning and level-up settings
            // and lets us change only the spirit.
            if (summon.m_attackProjectile)
            {
                summon.m_attackProjectile = _summonObject = MysticalItem.CloneVanilla(
                    summon.m_attackProjectile, PrefabName + "_summon");
                spawner = _summonObject.GetComponentInChildren<SpawnAbility>(true);
            }
            else if (summon.m_spawnOnTrigger)
            {
                summon.m_spawnOnTrigger = _summonObject = MysticalItem.CloneVanilla(
                    summon.m_spawnOnTrigger, PrefabName + "_summon");
                spawner = _summonObject.GetComponentInChildren<SpawnAbility>(true);
            }

            // The first spawn prefab is the creature to copy. A null or empty spawn list gives
            // null and takes the fallback below.
            GameObject original = spawner && spawner.m_spawnPrefab != null && spawner.m_spawnPrefab.Length > 0
                ? spawner.m_spawnPrefab[0] : null;
            if (!spawner || !original)
            {
                Plugin.Log.LogWarning(PrefabName + ": '" + SummonSource + "' has no spawner to copy; keeping the sword's secondary attack");
                // Without a spawner the cloned summon object has no use, so it is destroyed and
                // cleared before giving up.
                if (_summonObject)
                    Object.Destroy(_summonObject);
                _summonObject = null;
                return;
            }

            // A spirit of our own, made spectral.
            _spirit = MysticalItem.CloneVanilla(original, SpiritName);
            ModelUtil.MakeSpectral(_spirit, _spiritColor.Value, SpiritName, new Dictionary<Material, Material>());

            // The instance cap is the configured one, and the level-up steps are
            // capped to it and levelled by the sword skill.
            spawner.m_spawnPrefab = new[] { _spirit };
            // Off, so the configured cap below decides the count rather than the weapon's level.
            spawner.m_setMaxInstancesFromWeaponLevel = false;
            // Max(1, …) keeps at least one spirit. A MaxSpirits of 0 or below still allows one.
            spawner.m_maxSpawned = Mathf.Max(1, _maxSpirits.Value);
            if (spawner.m_levelUpSettings != null)
                foreach (var level in spawner.m_levelUpSettings)
                {
                    level.m_skill = Skills.SkillType.Swords;
                    // Each level step is clamped to the cap. A step allowing 3 under a cap of 2
                    // allows 2.
                    level.m_maxSpawns = Mathf.Min(level.m_maxSpawns, spawner.m_maxSpawned);
                }

            var character = _spirit.GetComponent<Character>();
            if (character)
                character.m_name = "Oathbreaker";
            var tameable = _spirit.GetComponent<Tameable>();
            if (tameable)
                tameable.m_levelUpOwnerSkill = Skills.SkillType.Swords;

            summon.m_attackStamina = _summonStamina.Value;
            summon.m_attackEitr = _summonEitr.Value;
            // Health costs are zeroed so only the configured stamina and eitr are charged.
            summon.m_attackHealth = 0f;
            summon.m_attackHealthPercentage = 0f;
            // Only reached when every step above succeeded. Each early return keeps the sword's
            // own secondary attack.
            shared.m_secondaryAttack = summon;

            Plugin.Log.LogInfo(PrefabName + ": secondary attack is the '" + SummonSource + "' summon (animation '" + summon.m_attackAnimation + "', " +
                $"spawner '{_summonObject.name}', creature '{original.name}', up to {spawner.m_maxSpawned})");
        }

        public override void RegisterNetExtras(ZNetScene scene)
        {
            // _spirit is set only after a spawner was found on _summonObject, so _summonObject is
            // never null past this check.
            if (!_spirit)
                return;
            // The summon object is registered only when it is networked.
            if (_summonObject.GetComponent<ZNetView>())
                MysticalItem.RegisterNetPrefab(scene, _summonObject);
            // A false return is taken as a name already registered by another mod. The spirit then
            // stays unregistered here.
            if (!MysticalItem.RegisterNetPrefab(scene, _spirit))
                Plugin.Log.LogWarning(PrefabName + ": another mod already adds a prefab named '" + SpiritName + "'");
        }

        public override void BuildModel(MeshBuilder b)
        {
            // A straight war blade.
            b.Blade(Steel, new[]
            {
                new MeshBuilder.Station(0.10f, 0.032f, 0.012f),
                new MeshBuilder.Station(0.20f, 0.030f, 0.011f),
                new MeshBuilder.Station(0.85f, 0.024f, 0.009f),
                new MeshBuilder.Station(0.98f, 0.012f, 0.006f),
                new MeshBuilder.Station(1.04f, 0.0f, 0.002f)
            });
            // The runes down the blade, in a repeating run of three marks.
            int rune = 0;
            // y runs 0.15, 0.185 … 0.535, giving 12 marks, four of each kind.
            for (float y = 0.15f; y < 0.55f; y += 0.035f, rune++)
            {
                switch (rune % 3)
                {
                    case 0: b.Slab(Runes, Diamond(0f, y, 0.006f, 0.012f), 0.0125f); break;
                    case 1: b.Box(Runes, Rect.MinMaxRect(-0.009f, y - 0.002f, 0.009f, y + 0.002f), 0.0125f); break;
                    default:
                        b.Box(Runes, Rect.MinMaxRect(-0.002f, y - 0.011f, 0.002f, y + 0.011f), 0.0125f);
                        b.Slab(Runes, Diamond(0.007f, y + 0.006f, 0.003f, 0.004f), 0.0125f);
                        break;
                }
            }
            // The crossguard: a centrepiece with lobed quillons curving toward the point.
            b.Slab(Hilt, Diamond(0f, 0.085f, 0.03f, 0.035f), 0.02f);
            // 1 and -1 mirror each quillon and its lobe across the blade's centreline.
            foreach (var side in new[] { 1f, -1f })
            {
                b.Ribbon(Hilt, new[]
                {
                    new Vector2(0, 0.085f), new Vector2(0.05f * side, 0.08f), new Vector2(0.09f * side, 0.068f),
                    new Vector2(0.12f * side, 0.05f), new Vector2(0.135f * side, 0.03f)
                }, 0.009f, 0.014f);
                // The lobe sits just past the ribbon's last point (0.135, 0.03), capping the
                // quillon's tip.
                b.Slab(Hilt, Diamond(0.138f * side, 0.024f, 0.014f, 0.016f), 0.016f);
            }
            // The grip with its bands, ending in a collar, a pommel disc and a lobe.
            b.Prism(Grip, -0.24f, 0.070f, 0.017f, sides: 8);
            // Bands at y = -0.20, -0.14, -0.08, -0.02 and 0.04. Their radius of 0.0185 sits just
            // over the grip's 0.017, so they stand out from it.
            for (float y = -0.20f; y < 0.06f; y += 0.060f)
                b.Prism(Hilt, y, y + 0.008f, 0.0185f, sides: 8);
            b.Prism(Hilt, -0.255f, -0.24f, 0.022f, sides: 8);
            b.Slab(Hilt, Octagon(0f, -0.285f, 0.034f), 0.020f);
            b.Slab(Hilt, Diamond(0f, -0.325f, 0.012f, 0.014f), 0.014f);
        }

        private static Vector2[] Diamond(float x, float y, float halfWidth, float halfHeight) =>
            new[]
            {
                new Vector2(x, y - halfHeight),
                new Vector2(x + halfWidth, y),
                new Vector2(x, y + halfHeight),
                new Vector2(x - halfWidth, y)
            };

        private static Vector2[] Octagon(float x, float y, float r)
        {
            var ring = new Vector2[8];
            for (int i = 0; i < 8; i++)
            {
                // The half-step offset starts the first corner at 22.5°, so the octagon's flat
                // sides face along the axes.
                float angle = (i + 0.5f) * Mathf.PI / 4f;
                ring[i] = new Vector2(x + Mathf.Cos(angle) * r, y + Mathf.Sin(angle) * r);
            }
            return ring;
        }

        /// <summary>
        /// "Undead are uniquely bothered by it": every blow against a member of the
        /// undead faction is stronger while the sword is the weapon being swung.
        /// </summary>
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static class UndeadBanePatch
        {
            private static void Prefix(Character __instance, HitData hit)
            {
                // Runs for every Damage call, so non-undead targets leave as early as possible.
                if (UndeadMultiplier == null || __instance.m_faction != Character.Faction.Undead)
                    return;
                var attacker = hit.GetAttacker() as Humanoid;
                var weapon = attacker?.GetCurrentWeapon();
                // The weapon is matched by its drop prefab name. Modify scales every damage type:
                // at 1.5, 100 slash and 40 spirit become 150 and 60. As a prefix it acts before
                // Damage applies the hit.
                if (weapon != null && weapon.m_dropPrefab && weapon.m_dropPrefab.name == "Anduril")
                    hit.m_damage.Modify(UndeadMultiplier.Value);
            }
        }
    }
}
