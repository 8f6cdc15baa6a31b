using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MysticalWeapons.Hallows;

// The Cloak is fluid cloth: light as linen, flowing like water.
//
// A cape built from Linen thread, Silver and Crystal at the Workbench. Crouch under it
// and monsters cannot see you.
//
// WHILE YOU ARE HIDDEN you and your gear turn into a dark, see-through shade. Every
// client checks every player, so everyone sees it.
//
// Mechanics:
//   * Monsters cannot see you while crouching under the Cloak: it zeroes the stealth
//     factor (Player.GetStealthFactor). Stand up or take the cloak off and they see
//     you again.
//   * They can still HEAR you; the cloak only makes you a little quieter.
//
// Configurable:
//   [InvisibilityCloak]
//   RequireSneak = true          # only hidden while crouching; false = always hidden
//   FadeWhileHidden = true       # turn into a shade while hidden
//   FadeColor = ...              # colour of the shade
internal class InvisibilityCloak : MysticalArmor
{
    private const string Name = "InvisibilityCloak";
    // Read live by the stealth patch: the off-switch must land without a restart.
    private static ConfigEntry<bool> _requireSneak = null!;

    // Colour-shifting while hidden.
    private static ConfigEntry<bool> _fade = null!;
    private static ConfigEntry<Color> _fadeColor = null!;
    private SE_Stats _cloakEffect = null!;

    public override string PrefabName => Name;
    public override string[] SourcePrefabs => new[] { "CapeLinen", "CapeDeerHide" };

    public override string DisplayName => "The Cloak of Invisibility";
    public override string Description =>
        "Silvery, fluid cloth that flows like water. Not a cloak that merely hides - it " +
        "hides you from Death himself. Crouch beneath it and no creature can see you.";

    /// <summary>
    /// Few armour points at base, plus one per upgrade level.
    /// </summary>
    protected override float DefaultArmor => 2f;   // still cloth
    protected override float DefaultArmorPerLevel => 1f;
    protected override Color DefaultTint => new(.85f, .88f, .95f);  // pale silver-white
    protected override string DefaultRecipe => "LinenThread:20,Silver:6,Crystal:4";
    protected override string DefaultStation => "piece_workbench";
    protected override int DefaultStationLevel => 4;

    public override void BindConfig(ConfigFile cfg)
    {
        base.BindConfig(cfg);
        _requireSneak = cfg.Bind(PrefabName, "RequireSneak", true,
            "Only invisible while sneaking. False = always invisible to monsters (very strong).");
        _fade = cfg.Bind(PrefabName, "FadeWhileHidden", true,
            "While the cloak hides you, you and your gear turn into a dark, see-through " +
            "shade (everyone sees it).");
        _fadeColor = cfg.Bind(PrefabName, "FadeColor", new Color(.12f, .22f, .5f, .45f),
            "Colour of the shade (alpha = how solid: 0 unseen, 1 solid). Restart to apply.");
    }

    protected override void Customize(ItemDrop.ItemData.SharedData shared)
    {
        _cloakEffect = DeathlyHallows.MakeEffect("SE_InvisibilityCloak", "Unseen",
            _requireSneak.Value
                ? "While you sneak, monsters cannot see you. They can still hear you."
                : "Monsters cannot see you. They can still hear you.", Icon);
        // Quieter, but monsters can still hear you.
        _cloakEffect.m_noiseModifier = -.5f;
        // As an equip effect it follows the cape on and off; it carries the noise modifier but
        // does not hide anyone.
        shared.m_equipStatusEffect = _cloakEffect;   // reverts when unequipped
        shared.m_movementModifier = 0f;
        shared.m_weight = 1f;   // as light as it looks
        DeathlyHallows.JoinSet(shared, Icon);
    }

    public override void RegisterExtras(ObjectDB db) => DeathlyHallows.Register(db, _cloakEffect);

    // While the cloak hides its wearer, the stealth factor monsters see by is zero.
    private static readonly int CloakHash = StringExtensionMethods.GetStableHashCode(Name);
    /// <summary>
    /// Private field of VisEquipment. It holds the hash of the shoulder item worn, and other
    /// players' copies have it too.
    /// </summary>
    private static readonly AccessTools.FieldRef<VisEquipment, int> ShoulderHash =
        AccessTools.FieldRefAccess<VisEquipment, int>("m_currentShoulderItemHash");
    [HarmonyPatch(typeof(Player), nameof(Player.GetStealthFactor))]
    private static class StealthPatch
    {
        static void Postfix(Player __instance, ref float __result)
        {
            // Zero stealth factor means monster sight sees nothing; hearing goes through noise,
            // which stays.
            if (IsCloaked(__instance)) __result = 0f;
        }
    }

    // Hidden: the cloak is worn and, if RequireSneak is on, its wearer crouches.
    private static bool IsCloaked(Player player)
    {
        if (_requireSneak == null) return false;   // the hook can fire before BindConfig
        // Reads the worn shoulder item, not the status effect, so every player's
        // copy on every client can tell.
        var ve = player.GetComponent<VisEquipment>();
        if (!ve || ShoulderHash(ve) != CloakHash) return false;
        // With RequireSneak off, wearing the cloak is enough.
        return !_requireSneak.Value || player.IsCrouching();
    }

    // Every player gets the fader.
    [HarmonyPatch(typeof(Player), "Awake")]
    private static class AddFadePatch
    {
        /// <summary>
        /// Added on every player, remote ones too, so each client fades every cloaked player it
        /// draws.
        /// </summary>
        static void Postfix(Player __instance) => __instance.gameObject.AddComponent<CloakFade>();
    }

    // Polls every 0.4 s: while its player is cloaked, every renderer but particles takes
    // the shade (ModelUtil.Spectral); otherwise the original materials come back.
    private class CloakFade : MonoBehaviour
    {
        private const float Interval = 0.4f;
        private readonly Dictionary<Renderer, Material[]> _original = new();
        private readonly List<Renderer> _renderers = new();
        private Player? _player;
        private float _next;
        private bool _faded;
        // Shade copy per original material, shared by every player.
        private static readonly Dictionary<Material, Material> Shades = new();

        private void Awake() => _player = GetComponent<Player>();

        private void Update()
        {
            if (Time.time < _next) return;
            _next = Time.time + Interval;
            // Fading is re-checked on each poll. Turning FadeWhileHidden off restores a player who
            // is already faded on the next poll.
            if (_player && _fade != null && _fade.Value && IsCloaked(_player)) Fade();
            else if (_faded) Restore();
        }

        private void Fade()
        {
            _faded = true;
            // Re-read the renderers on each poll: gear comes and goes. Particles keep
            // their look.
            GetComponentsInChildren(true, _renderers);
            foreach (var r in _renderers)
                if (r is not ParticleSystemRenderer && !_original.ContainsKey(r))
                {
                    var mats = r.sharedMaterials;
                    _original[r] = mats;
                    r.sharedMaterials = ModelUtil.Spectral(mats, _fadeColor.Value, Name, Shades);
                }
        }

        private void Restore()
        {
            _faded = false;
            foreach (var kv in _original)
                if (kv.Key)
                {
                    // Destroy materials that are neither the originals nor cached shades.
                    foreach (var m in kv.Key.sharedMaterials)
                        if (m && Array.IndexOf(kv.Value, m) < 0 && !Shades.ContainsValue(m))
                            Destroy(m);
                    kv.Key.sharedMaterials = kv.Value;
                }
            // Cleared so the next Fade captures whatever materials the renderers carry then.
            _original.Clear();
        }
    }
}
