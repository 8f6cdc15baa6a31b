using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MysticalWeapons.Hallows;

// The Resurrection Stone: worn, it spares your skills when you die.
//
// Design:
//   * No damage.
//   * Light (0.5).
//   * Crafted from obsidian, silver and surtling cores (station level 3).
//
// Configurable:
//   [ResurrectionStone]
//   StaysOnDeath = true                # no tombstone; the stone stays in your inventory
internal class ResurrectionStone : MysticalWeapon
{
    private const int Stone = 0;
    private const int Sign = 1;

    public override string PrefabName => "ResurrectionStone";
    public override string[] SourcePrefabs => new[] { "Wishbone", "BeltStrength" };

    public override string DisplayName => "The Resurrection Stone";

    public override string Description =>
        "A small black stone, split once and set back together, marked with the sign of the " +
        "Hallows. Turn it thrice in your hand: what death takes from you, it returns.";

    protected override bool HasDamage => false;
    protected override bool AutoAlign => false;
    /// <summary>
    /// AutoAlign off and scale doubled: the stone keeps the orientation it is built in.
    /// </summary>
    protected override float ModelScale => 2f;
    protected override string DefaultRecipe => "Obsidian:10,Silver:4,SurtlingCore:3";
    protected override int DefaultStationLevel => 3;

    public override float IconAngle => 0f;

    // Two colours: the charcoal rock and its worn-silver sign.
    public override MaterialSpec[] Materials => new[]
    {
        new MaterialSpec(new Color(.07f, .07f, .08f), .85f),
        new MaterialSpec(new Color(.82f, .82f, .85f), .8f, new Color(.06f, .06f, .08f)),
    };

    private static ConfigEntry<bool> _staysOnDeath = null!;
    private SE_Stats _stoneEffect = null!;

    internal static bool StaysOnDeath => _staysOnDeath != null && _staysOnDeath.Value;

    public override void BindConfig(ConfigFile cfg)
    {
        base.BindConfig(cfg);
        _staysOnDeath = cfg.Bind(PrefabName, "StaysOnDeath", true,
            "When you die, the stone stays in your inventory instead of going to your tombstone with everything else.");
    }

    protected override void Customize(ItemDrop.ItemData.SharedData shared)
    {
        _stoneEffect = DeathlyHallows.MakeEffect("SE_ResurrectionStone", DisplayName,
            "If you die while wearing the stone, your skills are not lost.", Icon);
        shared.m_equipStatusEffect = _stoneEffect;
        shared.m_weight = .5f;  // a cold stone, heavy for its size
        DeathlyHallows.JoinSet(shared, Icon);
    }

    public override void RegisterExtras(ObjectDB db) => DeathlyHallows.Register(db, _stoneEffect);

    // A small stone: two pebble slabs, with the sign of the Hallows (triangle, circle and
    // line) on top.
    public override void BuildModel(MeshBuilder b)
    {
        // The X factor of 1.1 in Pebble stretches each slab to 0.0385 along X against 0.035 along
        // Y.
        b.Slab(0, Pebble(.035f), .008f);   // the stone, flat, long in X
        b.Slab(0, Pebble(.027f), .014f);   // a thicker, smaller slab over it

        var up = new Vector2(0, .022f); var left = new Vector2(-.019f, -.011f); var right = new Vector2(.019f, -.011f);
        // The sign is drawn in material slot 1, at height 0.0152, just above the top slab, which
        // stacks 0.008 + 0.014 = 0.022 only if the slabs sum; otherwise it sits over them.
        b.Ribbon(1, new[] { up, right, left, up }, .0012f, .0152f);                              // the triangle
        // 17 points for 16 segments: the last point repeats the first (angle 2π), closing the
        // ring.
        var ring = new Vector2[17];
        for (int i = 0; i <= 16; i++) { float a = i * Mathf.PI * 2 / 16; ring[i] = new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * .011f; }
        b.Ribbon(1, ring, .0012f, .0152f);                                                      // the circle
        b.Ribbon(1, new[] { up, new Vector2(0, -.011f) }, .0012f, .0152f);                      // through it all
    }

    // Ten-sided pebble outline of radius r, deterministically lumpy (no random numbers).
    private static Vector2[] Pebble(float r)
    {
        // Fixed radius factors, one per vertex: the outline has the same shape on every run and
        // every client.
        float[] bump = { 1f, .95f, .9f, .93f, 1f, .97f, .88f, .92f, .98f, .94f };
        var p = new Vector2[bump.Length];
        for (int i = 0; i < p.Length; i++) { float a = i * Mathf.PI * 2 / p.Length; p[i] = new Vector2(Mathf.Cos(a) * 1.1f, Mathf.Sin(a)) * r * bump[i]; }
        return p;
    }

    // Set by the Player.OnDeath prefix below while the stone is worn; read by the
    // Skills.OnDeath prefix.
    private static bool _spareSkills;

    [HarmonyPatch(typeof(Player), "OnDeath")]
    private static class PlayerDeathPatch
    {
        // Capture "is the stone equipped" BEFORE OnDeath clears equipment, so the skill
        // exemption matches the effect.
        static void Prefix(Player __instance) =>
            _spareSkills = __instance == Player.m_localPlayer &&
                __instance.GetInventory().GetEquippedItems().Exists(i => DeathlyHallows.IsItem(i, "ResurrectionStone"));

        // Tell the player once the death is over (Skills.OnDeath skips the reset silently).
        static void Postfix(Player __instance)
        {
            // Read before the reset below, so the message shows only for a death the stone spared.
            if (_spareSkills)
                __instance.Message(MessageHud.MessageType.Center, "The Resurrection Stone turns... your skills are spared.");
            // Cleared so a Skills.OnDeath call outside a player's death is never skipped.
            _spareSkills = false;
        }
    }

    [HarmonyPatch(typeof(Skills), nameof(Skills.OnDeath))]
    private static class SkillsDeathPatch
    {
        // Called from within Player.OnDeath, after the prefix above: skip the skill loss.
        static bool Prefix() => !_spareSkills;
    }
}
