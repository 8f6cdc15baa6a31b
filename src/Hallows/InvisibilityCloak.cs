/*
 * Defines a cape that sets its wearer's stealth factor to zero while it is the shoulder item shown
 * on them and, when RequireSneak is on, while they crouch. IsCloaked is the single test used by
 * both the stealth postfix and CloakFade. CloakFade is a component added to every player on Awake;
 * every 0.4 seconds it swaps that player's renderers to tinted see-through materials while they
 * are hidden, and puts the saved originals back afterwards. Shade materials live in a static cache
 * shared by all players, while each CloakFade keeps its own record of originals.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MysticalWeapons.Hallows
{
    /// <summary>
    /// The Cloak of Invisibility: a cape that, while worn (and, by default, while sneaking), makes the
    /// wearer undetectable to monsters and turns them into a see-through shade.
    /// </summary>
    internal class InvisibilityCloak : MysticalArmor
    {
        private const string Name = "InvisibilityCloak";
        /// <summary>
        /// These are static so the patches and CloakFade can read them; they stay null until
        /// BindConfig runs.
        /// </summary>
        private static ConfigEntry<bool> _requireSneak;
        private static ConfigEntry<bool> _fade;
        private static ConfigEntry<Color> _fadeColor;

        public override string PrefabName { get { return Name; } }
        public override string[] SourcePrefabs { get { return new[] { "CapeLinen", "CapeDeerHide" }; } }
        public override string DisplayName { get { return "The Cloak of Invisibility"; } }
        public override string Description { get { return "Silvery, fluid cloth that flows like water. Not a cloak that merely hides - it hides you from Death himself. Crouch beneath it and no creature can see you."; } }
        protected override float DefaultArmor { get { return 2f; } }
        protected override float DefaultArmorPerLevel { get { return 1f; } }
        protected override UnityEngine.Color DefaultTint { get { return new UnityEngine.Color(0.85f, 0.88f, 0.95f); } }
        protected override string DefaultRecipe { get { return "LinenThread:20,Silver:6,Crystal:4"; } }
        protected override string DefaultStation { get { return "piece_workbench"; } }
        protected override int DefaultStationLevel { get { return 4; } }

        public override void BindConfig(BepInEx.Configuration.ConfigFile cfg)
        {
            base.BindConfig(cfg);
            _requireSneak = cfg.Bind<bool>(PrefabName, "RequireSneak", true,
                "Only invisible while sneaking. False = always invisible to monsters (very strong).");
            _fade = cfg.Bind<bool>(PrefabName, "FadeWhileHidden", true,
                "While the cloak hides you, you and your gear turn into a dark, see-through shade (everyone sees it).");
            _fadeColor = cfg.Bind<Color>(PrefabName, "FadeColor", new Color(0.12f, 0.22f, 0.5f, 0.45f),
                "Colour of the shade (alpha = how solid: 0 unseen, 1 solid). Restart to apply.");
        }

        protected override void Customize(ItemDrop.ItemData.SharedData shared)
        {
            // The description is fixed when the item is built, so a later change to RequireSneak
            // does not update it.
            _cloakEffect = DeathlyHallows.MakeEffect("SE_InvisibilityCloak", "Unseen",
                (_requireSneak.Value ? "While you sneak, monsters cannot see you. " : "Monsters cannot see you. ") + "They can still hear you.", Icon);
            // The stealth patch leaves noise alone, so the equip effect reduces noise instead.
            _cloakEffect.m_noiseModifier = -0.5f;
            shared.m_equipStatusEffect = _cloakEffect;
            shared.m_movementModifier = 0f;
            shared.m_weight = 1f;
            DeathlyHallows.JoinSet(shared, Icon);
        }

        public override void RegisterExtras(ObjectDB db)
        {
            DeathlyHallows.Register(db, _cloakEffect);
        }
        private SE_Stats _cloakEffect;

        /// <summary>
        /// Compared against the shoulder item that VisEquipment currently shows, read through a
        /// reference to its private field. This lets the test work on any player object, not only
        /// the local one.
        /// </summary>
        private static readonly int CloakHash = "InvisibilityCloak".GetStableHashCode();
        private static readonly AccessTools.FieldRef<VisEquipment, int> ShoulderHash =
            AccessTools.FieldRefAccess<VisEquipment, int>("m_currentShoulderItemHash");

        /// <summary>The cloak hides only while actually cloaked (sneaking, when that's required).</summary>
        private static bool IsCloaked(Player player)
        {
            // Before BindConfig has run, nobody counts as cloaked. Once it has, RequireSneak
            // decides whether crouching is also needed.
            if (_requireSneak == null)
            {
                return false;
            }
            var visEquipment = player.GetComponent<VisEquipment>();
            if (!visEquipment || ShoulderHash(visEquipment) != CloakHash)
            {
                return false;
            }
            return !_requireSneak.Value || player.IsCrouching();
        }

        // a stealth factor of 0 keeps monsters from detecting the wearer
        [HarmonyPatch(typeof(Player), nameof(Player.GetStealthFactor))]
        private static class StealthPatch
        {
            /// <summary>
            /// Applies to every player object, because IsCloaked reads each one's own equipment.
            /// </summary>
            private static void Postfix(Player __instance, ref float __result)
            {
                if (IsCloaked(__instance))
                {
                    __result = 0f;
                }
            }
        }

        // ---- the shade: while hidden, the player and their gear are drawn with a see-through material ----
        [HarmonyPatch(typeof(Player), "Awake")]
        private static class AddFadePatch
        {
            private static void Postfix(Player __instance)
            {
                // Every player gets a CloakFade, cloak or not; it does no renderer work until
                // IsCloaked holds.
                __instance.gameObject.AddComponent<CloakFade>();
            }
        }

        private class CloakFade : MonoBehaviour
        {
            /// <summary>
            /// Seconds between checks, so the renderer work runs at most two or three times a
            /// second.
            /// </summary>
            private const float Interval = 0.4f;
            // shade materials shared by every cloak fade, keyed by the material they stand in for
            private static readonly Dictionary<Material, Material> Shades = new Dictionary<Material, Material>();
            /// <summary>
            /// Original materials per renderer. Its keys also mark which renderers are already
            /// faded.
            /// </summary>
            private readonly Dictionary<Renderer, Material[]> _original = new Dictionary<Renderer, Material[]>();
            private readonly List<Renderer> _renderers = new List<Renderer>();
            private Player _player;
            private float _next;
            private bool _faded;

            private void Awake()
            {
                _player = GetComponent<Player>();
            }

            private void Update()
            {
                // Throttle: skips frames until the next check is due.
                if (Time.time < _next)
                {
                    return;
                }
                _next = Time.time + Interval;
                // fade only while the cloak actually hides this player
                if (_player && InvisibilityCloak._fade != null && InvisibilityCloak._fade.Value && IsCloaked(_player))
                {
                    Fade();
                }
                else if (_faded)
                {
                    // _faded ensures Restore runs once after a fade ends, not on every later tick.
                    Restore();
                }
            }

            private void Fade()
            {
                _faded = true;
                // Renderers, inactive ones included, are collected again on each tick while
                // hidden, so gear added during the fade is caught too.
                GetComponentsInChildren(true, _renderers);
                foreach (var renderer in _renderers)
                {
                    // particles keep their own look; each renderer's materials are saved once
                    if (renderer is ParticleSystemRenderer || _original.ContainsKey(renderer))
                    {
                        continue;
                    }
                    var mats = renderer.sharedMaterials;
                    _original[renderer] = mats;
                    // Shades is passed in so shade materials can go into the static cache that
                    // Restore checks before destroying anything.
                    renderer.sharedMaterials = ModelUtil.Spectral(mats, _fadeColor.Value, Name, Shades);
                }
            }

            private void Restore()
            {
                _faded = false;
                foreach (var pair in _original)
                {
                    // Renderers destroyed in the meantime are skipped.
                    if (!pair.Key)
                    {
                        continue;
                    }
                    foreach (var shown in pair.Key.sharedMaterials)
                    {
                        // A shown material that is neither one of the saved originals nor a cached
                        // shade is destroyed before the originals go back. Cached shades are kept
                        // for reuse.
                        if (shown && System.Array.IndexOf(pair.Value, shown) < 0 && !Shades.ContainsValue(shown))
                        {
                            Destroy(shown);
                        }
                    }
                    pair.Key.sharedMaterials = pair.Value;
                }
                // Clearing lets the next Fade save fresh originals.
                _original.Clear();
            }
        }
    }
}
