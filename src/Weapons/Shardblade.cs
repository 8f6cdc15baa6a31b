/*
 * Defines the Shardblade: its item settings make it weightless, without durability and at tool
 * tier 4, and its default damage adds chop and pickaxe so that it works on trees and stone.
 * BuildModel assembles a long blade, glyph inlays, a swept crossguard, a grip and a pommel, using
 * materials picked by the index constants.
 */
using UnityEngine;

namespace MysticalWeapons.Weapons;

// A long, weightless, unbreakable sword of silvery metal etched with glowing glyphs; it cuts
// trees and stone as well as foes.
internal class Shardblade : MysticalWeapon
{
    /// <summary>
    /// Indices into Materials, in that array's order; Glyph is the only entry given a third colour.
    /// </summary>
    private const int Steel = 0, Guard = 1, Grip = 2, Glyph = 3;

    public override string PrefabName => "Shardblade";
    public override string[] SourcePrefabs => new[] { "THSwordKrom", "THSwordSlayer", "SwordBlackmetal" };
    public override string DisplayName => "Shardblade";

    public override string Description =>
        "Six feet of silvery metal etched with glyphs, yet light as a branch. It parts trees and " +
        "stone like water, and those it strikes feel their very soul burn.";

    protected override string DefaultDamage => "slash:150,spirit:30,chop:100,pickaxe:80";
    protected override string DefaultDamagePerLevel => "slash:6,spirit:4";
    protected override string DefaultRecipe => "THSwordKrom:1,Silver:20,Crystal:15,Eitr:10";
    protected override string DefaultStation => "blackforge";
    protected override int DefaultStationLevel => 2;

    public override MaterialSpec[] Materials => new[]
    {
        new MaterialSpec(new Color(0.80f, 0.82f, 0.86f), 0.9f),   // Steel
        new MaterialSpec(new Color(0.34f, 0.36f, 0.42f), 0.7f),   // Guard
        new MaterialSpec(new Color(0.12f, 0.10f, 0.10f), 0.2f),   // Grip
        new MaterialSpec(new Color(0.55f, 0.80f, 1.0f), 0.9f, new Color(0.3f, 0.6f, 1.0f)),
    };

    protected override void Customize(ItemDrop.ItemData.SharedData shared)
    {
        shared.m_useDurability = false;
        shared.m_toolTier = 4;
        shared.m_weight = 0f;
        shared.m_attackForce = 80f;
        shared.m_backstabBonus = 3f;
    }

    /// <summary>
    /// The blade stations climb from 0.17 to 1.80, with both middle values zero at the last one;
    /// the glyph loop places nine diamonds at y = 0.26, 0.38 and so on up to 1.22, since the next
    /// value, 1.34, fails the test.
    /// </summary>
    public override void BuildModel(MeshBuilder b)
    {
        // Blade.
        b.Blade(Steel, new[] { new MeshBuilder.Station(0.17f, 0.07f, 0.070f, 0.016f), new MeshBuilder.Station(0.30f, 0.075f, 0.100f, 0.017f),
            new MeshBuilder.Station(0.40f, 0.075f, 0.068f, 0.017f), new MeshBuilder.Station(0.50f, 0.080f, 0.090f, 0.016f),
            new MeshBuilder.Station(0.60f, 0.080f, 0.076f, 0.016f), new MeshBuilder.Station(1.40f, 0.080f, 0.080f, 0.013f),
            new MeshBuilder.Station(1.62f, 0.060f, 0.072f, 0.010f), new MeshBuilder.Station(1.80f, 0, 0, 0.004f) });

        // Glyphs along the blade.
        for (float y = 0.26f; y < 1.3f; y += 0.12f)
            b.Slab(Glyph, Diamond(0, y, 0.016f, 0.035f), 0.0185f);

        // Crossguard with two swept points and a gem at its centre.
        b.Slab(Guard, new[] { new Vector2(-0.08f, 0.08f), new Vector2(0.08f, 0.08f), new Vector2(0.22f, 0.14f), new Vector2(0.1f, 0.17f), new Vector2(-0.1f, 0.17f), new Vector2(-0.22f, 0.14f) }, 0.030f);
        // The two swept points mirror each other in x, with their vertex order reversed to match.
        b.Slab(Guard, new[] { new Vector2(0.12f, 0.15f), new Vector2(0.23f, 0.13f), new Vector2(0.21f, 0.32f) }, 0.020f);
        b.Slab(Guard, new[] { new Vector2(-0.12f, 0.15f), new Vector2(-0.21f, 0.32f), new Vector2(-0.23f, 0.13f) }, 0.020f);
        b.Slab(Guard, Diamond(0, 0.18f, 0.05f, 0.09f), 0.025f);
        // The glyph gem sits in the guard diamond with a thicker slab, 0.028 against 0.025, so it
        // shows on both faces.
        b.Slab(Glyph, Diamond(0, 0.18f, 0.018f, 0.035f), 0.028f);

        // Grip, collar and a pommel with a gem.
        b.Prism(Grip, -0.40f, 0.08f, 0.022f, 8, 0f);
        b.Prism(Guard, -0.17f, -0.13f, 0.026f, 8, 0f);
        b.Slab(Guard, Diamond(0, -0.45f, 0.045f, 0.07f), 0.030f);
        b.Slab(Glyph, Diamond(0, -0.45f, 0.015f, 0.025f), 0.033f);
    }

    /// <summary>
    /// Four points in order around (x, y): bottom, right, top, left.
    /// </summary>
    private static Vector2[] Diamond(float x, float y, float halfWidth, float halfHeight) => new[]
    {
        new Vector2(x, y - halfHeight), new Vector2(x + halfWidth, y),
        new Vector2(x, y + halfHeight), new Vector2(x - halfWidth, y),
    };
}
