/*
 * Defines the stone item and spares the local player's skills when they die with it equipped. The
 * Player.OnDeath prefix sets the static _spareSkills flag if any equipped item is the stone. A
 * Skills.OnDeath prefix skips the original method while the flag is set. The Player.OnDeath
 * postfix shows a message if the flag is set and then clears it in every case. So only a
 * Skills.OnDeath call made between that prefix and postfix is skipped. BuildModel draws the stone
 * and the sign from slabs and ribbons.
 */
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MysticalWeapons.Hallows
{
    /// <summary>
    /// The Resurrection Stone: a little black stone with the Hallows' sign.  Dying while it is equipped
    /// spares your skills.
    /// </summary>
    internal class ResurrectionStone : MysticalWeapon
    {
        private const int Stone = 0;
        private const int Sign = 1;
        /// <summary>
        /// Read through StaysOnDeath, which treats an unbound entry as false.
        /// </summary>
        private static ConfigEntry<bool> _staysOnDeath;
        private SE_Stats _stoneEffect;
        /// <summary>
        /// Set only for the span of one Player.OnDeath call.
        /// </summary>
        private static bool _spareSkills;

        public override string PrefabName { get { return "ResurrectionStone"; } }
        public override string[] SourcePrefabs { get { return new[] { "Wishbone", "BeltStrength" }; } }
        public override string DisplayName { get { return "The Resurrection Stone"; } }
        public override string Description { get { return "A small black stone, split once and set back together, marked with the sign of the Hallows. Turn it thrice in your hand: what death takes from you, it returns."; } }
        protected override bool HasDamage { get { return false; } }
        protected override bool AutoAlign { get { return false; } }
        protected override float ModelScale { get { return 2f; } }
        protected override string DefaultRecipe { get { return "Obsidian:10,Silver:4,SurtlingCore:3"; } }
        protected override int DefaultStationLevel { get { return 3; } }
        public override float IconAngle { get { return 0f; } }

        public override MaterialSpec[] Materials
        {
            get
            {
                return new[]
                {
                    new MaterialSpec(new Color(0.07f, 0.07f, 0.08f), 0.85f),                  // the black stone
                    new MaterialSpec(new Color(0.82f, 0.82f, 0.85f), 0.8f, new Color(0.06f, 0.06f, 0.08f)),  // the Hallows' sign
                };
            }
        }

        /// <summary>Whether the stone stays in the inventory on death.</summary>
        internal static bool StaysOnDeath { get { return _staysOnDeath != null && _staysOnDeath.Value; } }

        public override void BindConfig(BepInEx.Configuration.ConfigFile cfg)
        {
            base.BindConfig(cfg);
            _staysOnDeath = cfg.Bind<bool>(PrefabName, "StaysOnDeath", true,
                "When you die, the stone stays in your inventory instead of going to your tombstone with everything else.");
        }

        protected override void Customize(ItemDrop.ItemData.SharedData shared)
        {
            _stoneEffect = DeathlyHallows.MakeEffect("SE_ResurrectionStone", DisplayName, "If you die while wearing the stone, your skills are not lost.", Icon);
            shared.m_equipStatusEffect = _stoneEffect;
            shared.m_weight = 0.5f;
            DeathlyHallows.JoinSet(shared, Icon);
        }

        public override void RegisterExtras(ObjectDB db)
        {
            DeathlyHallows.Register(db, _stoneEffect);
        }

        // ---- the model: the little black stone (two slabs) with the Hallows' sign - a triangle, a ring
        // and the line through them, centred on the stone.
        public override void BuildModel(MeshBuilder b)
        {
            // Two stacked slabs: a wide outline with 0.008 and a narrower one with 0.014. Pebble
            // gives both outlines.
            b.Slab(Stone, Pebble(0.035f), 0.008f);
            b.Slab(Stone, Pebble(0.027f), 0.014f);
            // Triangle corners: apex at 0.022, base at -0.011 running from -0.019 to 0.019.
            var apex = new Vector2(0f, 0.022f);
            var left = new Vector2(-0.019f, -0.011f);
            var right = new Vector2(0.019f, -0.011f);
            // The apex is repeated at the end to close the triangle.
            b.Ribbon(Sign, new[] { apex, right, left, apex }, 0.0012f, 0.0152f);
            // 17 points for 16 segments: i = 16 lands at angle 2π, the same spot as i = 0, which
            // closes the ring of radius 0.011.
            var ring = new Vector2[17];
            for (var i = 0; i <= 16; i++)
            {
                var a = i * Mathf.PI * 2f / 16f;
                ring[i] = new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * 0.011f;
            }
            b.Ribbon(Sign, ring, 0.0012f, 0.0152f);
            // The line drops from the apex to the middle of the base at y -0.011.
            b.Ribbon(Sign, new[] { apex, new Vector2(0f, -0.011f) }, 0.0012f, 0.0152f);
        }

        /// <summary>The stone's outline: a rough, slightly wide pebble of radius r.</summary>
        private static Vector2[] Pebble(float r)
        {
            // Ten fixed radius factors roughen the outline, and x is stretched by 1.1 so the
            // pebble is wider than tall. Example: point 6 sits at 216° with factor 0.88.
            var v = new[] { 1f, 0.95f, 0.9f, 0.93f, 1f, 0.97f, 0.88f, 0.92f, 0.98f, 0.94f };
            var p = new Vector2[v.Length];
            for (var i = 0; i < p.Length; i++)
            {
                var a = i * Mathf.PI * 2f / p.Length;
                p[i] = new Vector2(Mathf.Cos(a) * 1.1f, Mathf.Sin(a)) * r * v[i];
            }
            return p;
        }

        // ---- the death itself: with the stone equipped, the skill loss on death is skipped ----
        [HarmonyPatch(typeof(Player), "OnDeath")]
        private static class PlayerDeathPatch
        {
            private static void Prefix(Player __instance)
            {
                // The flag is set only for the local player, and only if any equipped item is the
                // stone.
                _spareSkills = __instance == Player.m_localPlayer
                    && __instance.GetInventory().GetEquippedItems().Exists(i => DeathlyHallows.IsItem(i, "ResurrectionStone"));
            }

            private static void Postfix(Player __instance)
            {
                if (_spareSkills)
                {
                    __instance.Message(MessageHud.MessageType.Center, "The Resurrection Stone turns... your skills are spared.");
                }
                // Cleared even when no message was shown, so the flag never outlives this death.
                _spareSkills = false;
            }
        }

        [HarmonyPatch(typeof(Skills), nameof(Skills.OnDeath))]
        private static class SkillsDeathPatch
        {
            /// <summary>
            /// Returning false skips the original Skills.OnDeath, and with it the skill loss, while
            /// the flag is set.
            /// </summary>
            private static bool Prefix()
            {
                return !_spareSkills;
            }
        }
    }
}
