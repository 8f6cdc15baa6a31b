using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MysticalWeapons.Weapons
{
    /// <summary>
    /// Deadly to the dead: spirit damage, and a flat multiplier on all damage undead take
    /// from it; the secondary attack raises spirits of the dead - the Dead Raiser's summon,
    /// borrowed whole.
    /// </summary>
    internal class Anduril : MysticalWeapon
    {
        /// <summary>
        /// Internal and static so the damage patch can read it; null until config is bound.
        /// </summary>
        internal static ConfigEntry<float> UndeadMultiplier;
        private static ConfigEntry<bool> _summon;
        private static ConfigEntry<int> _maxSpirits;
        private static ConfigEntry<float> _summonStamina, _summonEitr;
        private static ConfigEntry<Color> _spiritColor;

        /// <summary>
        /// Material slot indices, matching the order of the Materials array.
        /// </summary>
        private const int Steel = 0;
        private const int Hilt = 1;
        private const int Grip = 2;
        private const int Runes = 3;

        private const string SummonSource = "StaffSkeleton";
        private const string SpiritName = "AndurilSpirit";

        public override string PrefabName => "Anduril";
        public override string[] SourcePrefabs => new[] { "SwordSilver", "SwordIron" };
        public override string VanillaPeer => "SwordMistwalker";
        public override string DisplayName => "Andúril";

        // Steel, hilt, grip, runes.
        public override MaterialSpec[] Materials => new[]
        {
            new MaterialSpec(new Color(0.86f, 0.88f, 0.9f), 0.9f),
            new MaterialSpec(new Color(0.62f, 0.64f, 0.68f), 0.75f),
            new MaterialSpec(new Color(0.1f, 0.07f, 0.06f), 0.25f),
            new MaterialSpec(new Color(0.85f, 0.7f, 0.35f), 0.8f, new Color(0.12f, 0.09f, 0.03f)),
        };
        public override string Description =>
            "The Flame of the West, forged anew from the shards of Narsil. Elven runes run down " +
            "its blade, and the dead remember the oath they broke when they see it drawn. Raise " +
            "it, and they come to fulfil it.";
        /// <summary>
        /// Spirit damage is on top of the undead multiplier, which scales every damage type.
        /// </summary>
        protected override string DefaultDamage => "slash:100,spirit:40";
        protected override string DefaultDamagePerLevel => "slash:6,spirit:5";
        // Reforged at the black forge from an iron sword, black metal, eitr and crystal.
        protected override string DefaultRecipe => "SwordIron:1,BlackMetal:20,Eitr:12,Crystal:6";
        protected override string DefaultStation => "blackforge";
        protected override int DefaultStationLevel => 2;

        /// <summary>At least 300 durability, and a strong backstab.</summary>
        protected override void Customize(ItemDrop.ItemData.SharedData shared)
        {
            // Keeps the source sword's durability if that is already higher.
            shared.m_maxDurability = Mathf.Max(shared.m_maxDurability, 300f);
            shared.m_backstabBonus = 3f;
        }

        public override void BindConfig(ConfigFile cfg)
        {
            base.BindConfig(cfg);
            UndeadMultiplier = cfg.Bind(PrefabName, "UndeadDamageMultiplier", 1.5f,
                "All damage dealt to undead (skeletons, ghosts, draugr, wraiths...) is multiplied by this.");
            _summon = cfg.Bind(PrefabName, "SummonSpirits", true,
                "The secondary attack raises spirits of the dead to fight for you (the Dead Raiser's summon). " +
                "Off = the sword's usual heavy thrust. Restart to apply.");
            _maxSpirits = cfg.Bind(PrefabName, "MaxSpirits", 2,
                "Most spirits you can have at once. Restart to apply.");
            _summonStamina = cfg.Bind(PrefabName, "SummonStamina", 40f,
                "Stamina used per summon. Restart to apply.");
            _summonEitr = cfg.Bind(PrefabName, "SummonEitr", 0f,
                "Eitr used per summon (the Dead Raiser uses 100, and 40% of your health). Restart to apply.");
            _spiritColor = cfg.Bind(PrefabName, "SpiritColor", new Color(0.45f, 0.85f, 0.6f, 0.6f),
                "Colour of the summoned spirits (alpha = how solid: 0 unseen, 1 solid). Restart to apply.");
        }

        protected override void Setup(GameObject prefab, ItemDrop.ItemData.SharedData shared)
        {
            // Base setup runs first, so the summon overrides whatever secondary attack it
            // assigned.
            base.Setup(prefab, shared); // strings, magic, biome stats, themed renames

            if (_summon.Value) SetupSummon(shared);
        }

        private GameObject _summonObject, _spirit; // clones we own and must register for netcode

        /// <summary>
        /// Borrow the Dead Raiser's summon whole: its attack, with the spawner pointed at our
        /// own clone of the creature and our spawn limits, levelled by the sword skill.
        /// </summary>
        private void SetupSummon(ItemDrop.ItemData.SharedData shared)
        {
            var source = FindVanilla(SummonSource);
            var itemDrop = source ? source.GetComponent<ItemDrop>() : null;
            // The attack slot is the Dead Raiser's primary, which becomes our secondary.
            var borrowed = itemDrop?.m_itemData.m_shared.m_attack;
            if (borrowed == null)
            {
                Plugin.Log.LogWarning(PrefabName + ": no '" + SummonSource + "' to borrow the summon from; keeping the sword's secondary attack");
                return;
            }

            // Cloned so the edits below leave the vanilla staff's attack untouched.
            var attack = borrowed.Clone();
            SpawnAbility sa = null;
            // The spawner is carried by a projectile or by a spawn-on-trigger object; the
            // projectile is checked first.
            if (attack.m_attackProjectile)
            {
                attack.m_attackProjectile = _summonObject = MysticalItem.CloneVanilla(attack.m_attackProjectile, PrefabName + "_summon");
                sa = _summonObject.GetComponentInChildren<SpawnAbility>(true);
            }
            else if (attack.m_spawnOnTrigger)
            {
                attack.m_spawnOnTrigger = _summonObject = MysticalItem.CloneVanilla(attack.m_spawnOnTrigger, PrefabName + "_summon");
                sa = _summonObject.GetComponentInChildren<SpawnAbility>(true);
            }
            // Only the first spawn entry is used; an empty array counts as no creature.
            var creature = sa && sa.m_spawnPrefab != null && sa.m_spawnPrefab.Length > 0 ? sa.m_spawnPrefab[0] : null;
            if (!creature)
            {
                Plugin.Log.LogWarning(PrefabName + ": '" + SummonSource + "' has no spawner to copy; keeping the sword's secondary attack");
                // The orphaned spawner clone is destroyed so no unregistered prefab lingers.
                if (_summonObject) Object.Destroy(_summonObject);
                _summonObject = null;
                return;
            }

            _spirit = MysticalItem.CloneVanilla(creature, SpiritName);
            // A fresh material map per call, so no material is shared with another spectral
            // conversion.
            ModelUtil.MakeSpectral(_spirit, _spiritColor.Value, SpiritName, new Dictionary<Material, Material>());
            sa.m_spawnPrefab = new[] { _spirit };
            // The configured limit decides, not the weapon's level.
            sa.m_setMaxInstancesFromWeaponLevel = false;
            // A configured zero or less still allows one spirit.
            sa.m_maxSpawned = Mathf.Max(1, _maxSpirits.Value);
            if (sa.m_levelUpSettings != null)
                foreach (var l in sa.m_levelUpSettings)
                {
                    l.m_skill = Skills.SkillType.Swords; // our sword levels its own summons
                    // Caps each level's spawns by the limit, so levelling never exceeds the
                    // configured number.
                    l.m_maxSpawns = Mathf.Min(l.m_maxSpawns, sa.m_maxSpawned);
                }

            // Our spirits are spirits - named honestly, and levelled with the sword.
            var character = _spirit.GetComponent<Character>();
            if (character) character.m_name = "Oathbreaker";
            var tameable = _spirit.GetComponent<Tameable>();
            if (tameable) tameable.m_levelUpOwnerSkill = Skills.SkillType.Swords;

            attack.m_attackStamina = _summonStamina.Value;
            attack.m_attackEitr = _summonEitr.Value;
            // Both health costs are zeroed, so the summon drains stamina and eitr only.
            attack.m_attackHealth = 0f;
            attack.m_attackHealthPercentage = 0f; // no share of health, unlike the Dead Raiser
            shared.m_secondaryAttack = attack;
            Plugin.Log.LogInfo(PrefabName + ": secondary attack is the '" + SummonSource + "' summon (animation '" + attack.m_attackAnimation + "', "
                + $"spawner '{_summonObject.name}', creature '{creature.name}', up to {sa.m_maxSpawned})");
        }

        public override void RegisterNetExtras(ZNetScene scene)
        {
            // No spirit means the summon setup fell back, and there is nothing extra to register.
            if (!_spirit) return;
            // A networked spawner clone has to be a registered prefab too.
            if (_summonObject.GetComponent<ZNetView>())
                MysticalItem.RegisterNetPrefab(scene, _summonObject);
            // False means the name was taken, and the spirit then has no network registration from
            // us.
            if (!MysticalItem.RegisterNetPrefab(scene, _spirit))
                Plugin.Log.LogWarning(PrefabName + ": another mod already adds a prefab named '" + SpiritName + "'");
        }

        /// <summary>
        /// Code-built model: the blade's profile, runes up its middle, a crossguard with
        /// scrolled ends, and the wrapped grip and pommel.
        /// </summary>
        public override void BuildModel(MeshBuilder b)
        {
            // Steel blade, tapering to the tip
            b.Blade(0, new[]
            {
                new MeshBuilder.Station(0.1f, 0.032f, 0.012f),
                new MeshBuilder.Station(0.20f, 0.030f, 0.011f),
                new MeshBuilder.Station(0.85f, 0.024f, 0.009f),
                new MeshBuilder.Station(0.98f, 0.012f, 0.006f), // thinning to the tip
                new MeshBuilder.Station(1.04f, 0.000f, 0.002f),
            });
            // Runes up the blade, three alternating glyphs
            int n = 0;
            // Steps of 0.035 from 0.15 up to below 0.55 give twelve glyphs.
            for (float y = 0.15f; y < 0.55f; y += 0.035f, n++)
            {
                // Cycles diamond, crossbar and upright with a side dot.
                switch (n % 3)
                {
                    case 0: b.Slab(3, Diamond(0f, y, 0.006f, 0.012f), 0.0125f); break;
                    case 1: b.Box(3, Rect.MinMaxRect(-0.009f, y - 0.002f, 0.009f, y + 0.002f), 0.0125f); break;
                    default:
                        b.Box(3, Rect.MinMaxRect(-0.002f, y - 0.011f, 0.002f, y + 0.011f), 0.0125f);
                        b.Slab(3, Diamond(0.007f, y + 0.006f, 0.003f, 0.004f), 0.0125f); break;
                }
            }

            // Crossguard with curved wings
            b.Slab(1, Diamond(0f, 0.085f, 0.030f, 0.035f), 0.020f);
            // Mirrors each wing across the blade, right then left.
            foreach (var s in new[] { 1f, -1f })
            {
                b.Ribbon(1, new[] { new Vector2(0f, 0.085f), new Vector2(0.05f * s, 0.080f), new Vector2(0.09f * s, 0.068f),
                    new Vector2(0.12f * s, 0.050f), new Vector2(0.135f * s, 0.030f) }, 0.009f, 0.014f);
                b.Slab(1, Diamond(0.138f * s, 0.024f, 0.014f, 0.016f), 0.016f); // scroll ends
            }

            // Grip with wrap bands, collar and pommel
            b.Prism(2, -0.24f, 0.070f, 0.017f, 8, 0f);
            // Bands at -0.2, -0.14, -0.08 and -0.02; the next step, 0.04, is also below 0.06,
            // giving five.
            for (float y = -0.2f; y < 0.06f; y += 0.06f) b.Prism(1, y, y + 0.008f, 0.0185f, 8, 0f);
            b.Prism(1, -0.255f, -0.24f, 0.022f, 8, 0f);
            b.Slab(1, Octagon(0f, -0.285f, 0.034f), 0.020f);
            b.Slab(1, Diamond(0f, -0.325f, 0.012f, 0.014f), 0.014f);
        }

        private static Vector2[] Diamond(float x, float y, float halfWidth, float halfHeight) => new[]
        {
            new Vector2(x, y - halfHeight), new Vector2(x + halfWidth, y),
            new Vector2(x, y + halfHeight), new Vector2(x - halfWidth, y),
        };

        private static Vector2[] Octagon(float x, float y, float r)
        {
            var v = new Vector2[8];
            for (int i = 0; i < 8; i++)
            {
                // The half-step offset turns the octagon so a flat edge lies at the top and
                // bottom, not a vertex.
                float a = (i + 0.5f) * Mathf.PI / 4f;
                v[i] = new Vector2(x + Mathf.Cos(a) * r, y + Mathf.Sin(a) * r);
            }
            return v;
        }

        /// <summary>
        /// Undead Bane: every hit this character takes, on any damage path, is scaled up if the
        /// victim is undead and the attacker is wielding Anduril.
        /// </summary>
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static class UndeadBanePatch
        {
            private static void Prefix(Character __instance, HitData hit)
            {
                // Null before config binding, so the patch does nothing that early.
                if (UndeadMultiplier == null) return;
                if (__instance.m_faction != Character.Faction.Undead) return;
                // Only humanoid attackers carry a weapon to check; creatures and traps are
                // ignored.
                if (hit.GetAttacker() is not Humanoid attacker) return;

                var weapon = attacker.GetCurrentWeapon();
                // Matched by prefab name, so another mod's item of the same name also triggers it.
                if (weapon?.m_dropPrefab == null || weapon.m_dropPrefab.name != "Anduril") return;

                // Scales every damage type on the hit, applied before the game works out
                // resistances.
                hit.m_damage.Modify(UndeadMultiplier.Value);
            }
        }
    }
}
