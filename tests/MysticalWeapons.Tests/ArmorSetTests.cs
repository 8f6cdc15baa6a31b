using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using MysticalWeapons.Example;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;
using SK = Skills.SkillType;
using Item = ItemDrop.ItemData;

namespace MysticalWeapons.Tests;

// The two armour sets on the local player: pieces, set effects, tiers and what they do in play.
public class ArmorSetTests : IDisposable
{
    static Player P => World.Player;
    static readonly string[] Plate = { "ShardplateHelm", "ShardplateBreastplate", "ShardplateGreaves" };
    static readonly string[] Hood = { "BrotherhoodHood", "BrotherhoodRobe", "BrotherhoodLegs", "BrotherhoodCape", "BrotherhoodHiddenBlades" };
    const string Sneak = "SE_BrotherhoodSneak", Eagle = "SE_BrotherhoodEagleVision", Creed = "SE_BrotherhoodCreed";
    readonly List<Item> _items = new();
    readonly List<GameObject> _spawned = new();
    readonly List<Action> _undo = new();
    bool _crouch;

    public ArmorSetTests() => World.Start();

    public void Dispose()
    {
        if (_crouch) Crouch();
        Controls(false);
        foreach (var item in _items) { P.UnequipItem(item); P.GetInventory().RemoveItem(item); }
        foreach (var go in _spawned.Where(g => g))
            if (go.GetComponent<ZNetView>()) ZNetScene.instance.Destroy(go); else Object.Destroy(go);
        _undo.ForEach(a => a());
        P.SetHealth(P.GetMaxHealth());
        World.Step(90);
    }

    Item[] Wear(params string[] prefabs) => prefabs.Select(prefab =>
    {
        var item = P.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(prefab), 1);
        _items.Add(item);
        Assert.True(P.EquipItem(item));
        World.Step();
        return item;
    }).ToArray();

    void Crouch() { _crouch = !_crouch; P.SetControls(Vector3.zero, false, false, false, false, true, false, false); }
    static void Controls(bool run) => P.SetControls(Vector3.zero, false, false, false, false, false, run, false);
    static bool Has(string se) => P.GetSEMan().HaveStatusEffect(se.GetStableHashCode());
    static bool ShowsOwnIcon(string se) => P.GetSEMan().GetStatusEffect(se.GetStableHashCode()).m_icon is { } i && i == ObjectDB.instance.GetStatusEffect(se.GetStableHashCode()).m_icon;
    static Color IconPixel(string item, bool source) => (source ? ObjectDB.instance.GetItemPrefab(World.Item(item).SourceName).GetComponent<ItemDrop>().m_itemData.m_shared : World.Shared(item)).m_icons[0].texture.GetPixel(5, 7);

    // A Draugr x to the side and z ahead of the player, facing away from him unless asked.
    Character Spawn(float x, float z, bool facing = false)
    {
        _spawned.Add(Object.Instantiate(ZNetScene.instance.GetPrefab("Draugr"), P.transform.position + new Vector3(x, 0f, z), Quaternion.Euler(0f, facing ? 180f : 0f, 0f)));
        return _spawned[^1].GetComponent<Character>();
    }

    static HitData Hit(SK skill = SK.Swords, bool ranged = false)
    {
        var hit = new HitData(1f) { m_skill = skill, m_ranged = ranged, m_point = new Vector3(1f, 2f, 3f) };
        hit.SetAttacker(P);
        return hit;
    }

    // Spawned effects are counted, and cleared up after the test.
    int Count(string prefab)
    {
        var made = Object.FindObjectsOfType<Transform>().Where(t => t.name == prefab + "(Clone)").ToList();
        _spawned.AddRange(made.Select(t => t.gameObject));
        return made.Count;
    }

    static float R(float f) => (float)Math.Round(f, 3);

    // Config colours are kept as RGBA hex, so they come back to within 1/255.
    static void Near(Color e, Color a) => Assert.True(new[] { e.r - a.r, e.g - a.g, e.b - a.b, e.a - a.a }.Sum(Math.Abs) < 0.02f, $"{e} vs {a}");

    [Fact]
    public void ShardplatePiecesTakeTheirStatsColoursAndIcon()
    {
        foreach (var s in Plate.Select(World.Shared))
            Assert.Equal((30f, 2f, 0f, 10f, 3000f), (s.m_armor, s.m_armorPerLevel, s.m_movementModifier, s.m_weight, s.m_maxDurability));
        var helm = World.Shared(Plate[0]);
        Assert.Equal((Item.HelmetHairType.Hidden, Item.HelmetHairType.Hidden), (helm.m_helmetHideHair, helm.m_helmetHideBeard));
        Color tint = new Color(0.62f, 0.68f, 0.78f), glow = new Color(0.25f, 0.55f, 1f);
        // The icon: each pixel times Tint, plus Glow by its grey.
        Color a = IconPixel(Plate[0], true), g = glow * a.grayscale;
        Near(new Color(a.r * tint.r + g.r, a.g * tint.g + g.g, a.b * tint.b + g.b), IconPixel(Plate[0], false));
        // Worn materials are tinted copies; only the chest's, which glowed, gets the boosted glow.
        Material Worn(string p) => ObjectDB.instance.GetItemPrefab(p).transform.Find("attach_skin").GetComponentInChildren<SkinnedMeshRenderer>(true).sharedMaterials[0];
        Assert.Equal((tint, glow * 2.5f), (Worn(Plate[1]).GetColor("_Color"), Worn(Plate[1]).GetColor("_EmissionColor")));
        Assert.Equal(Color.black, Worn(Plate[2]).GetColor("_EmissionColor"));
        // The greaves' light and particles glow in Glow.
        var greaves = World.Item(Plate[2]).Prefab;
        Assert.Equal(new[] { glow, glow }, greaves.GetComponentsInChildren<Light>(true).Select(l => l.color)
            .Concat(greaves.GetComponentsInChildren<ParticleSystem>(true).Select(p => p.main.startColor.color)));
    }

    [Fact]
    public void FullShardplateRunsTheSetEffect()
    {
        float carry = P.GetMaxCarryWeight(), regen = 1f;
        var helm = Wear(Plate[0], Plate[1])[0];
        Assert.False(Has("SE_Shardplate"));
        Wear(Plate[2]);
        Assert.True(Has("SE_Shardplate"));
        Assert.Same(World.Shared(Plate[0]).m_setStatusEffect, ObjectDB.instance.GetStatusEffect("SE_Shardplate".GetStableHashCode()));
        P.GetSEMan().ModifyStaminaRegen(ref regen);
        Assert.Equal((carry + 50f, 1.25f, HitData.DamageModifier.Resistant), (P.GetMaxCarryWeight(), regen, P.GetDamageModifiers().GetModifier(HitData.DamageType.Blunt)));
        P.UnequipItem(helm);
        Assert.False(Has("SE_Shardplate"));
    }

    [Fact]
    public void StormlightGrowsTheWearerAndShrinksBack()
    {
        var visual = P.GetComponent<VisEquipment>().m_visual.transform;
        var chest = Wear(Plate)[1];
        var scales = new List<float>();
        for (int i = 0; i < 90; i++) { World.Step(); scales.Add(visual.localScale.y); }
        // It swells by at most half its size a second, then holds at Size.
        Assert.Contains(scales, s => s is > 1.05f and < 1.2f);
        Assert.All(scales.Zip(scales.Skip(1)), p => Assert.InRange(p.Second - p.First, -1e-4f, 0.5f / 60f + 1e-4f));
        var light = P.GetComponentsInChildren<Light>(true).Single(l => l.name == "ShardplateStormlight");
        Assert.Equal((1.25f, true), (R(scales[^1]), light.enabled));
        P.UnequipItem(chest);
        World.Step(90);
        Assert.Equal((1f, false), (R(visual.localScale.y), light.enabled));
    }

    [Fact]
    public void StormStrikesCrackOnMeleeBlowsOncePerCooldown()
    {
        var target = Spawn(0f, 3f);
        const string fx = "fx_chainlightning_hit";
        int before = Count(fx);
        target.Damage(Hit());
        Assert.Equal(before, Count(fx));
        Wear(Plate);
        target.Damage(Hit());
        target.Damage(Hit());
        Assert.Equal(before + 1, Count(fx));
        Assert.Contains(_spawned, t => t && t.name == fx + "(Clone)" && t.transform.position == new Vector3(1f, 2f, 3f));
        World.Step(30);
        target.Damage(Hit(ranged: true));
        target.Damage(Hit(SK.None));
        P.Damage(new HitData(1f) { m_skill = SK.Swords }); // not the player's own blow
        Assert.Equal(before + 1, Count(fx));
        target.Damage(Hit());
        Assert.Equal(before + 2, Count(fx));
    }

    // A skinned custom model: every body bone with the body's bind pose, and one flat quad at height y.
    void Model(string prefab, float y, float x0, float x1, float z0, float z1)
    {
        var body = P.GetComponent<VisEquipment>().m_bodyModel;
        string F(float f) => f.ToString("R", CultureInfo.InvariantCulture);
        var poses = body.sharedMesh.bindposes;
        var lines = body.bones.Select((b, i) => "bp " + b.name + " " + string.Join(" ", Enumerable.Range(0, 16).Select(k => F(poses[i][k / 4, k % 4])))).ToList();
        foreach (var (x, z) in new[] { (x0, z0), (x1, z0), (x1, z1), (x0, z1) }) lines.Add($"v {F(-x)} {F(y)} {F(z)}\nvw 0 1 0 0 0 0 0 0");
        lines.Add("vn 0 1 0\nf 1//1 2//1 3//1 4//1");
        var path = Path.Combine(Directory.CreateDirectory(ModelUtil.CustomModelDir).FullName, prefab + ".obj");
        File.WriteAllLines(path, lines);
        // Afterwards: no file, the models rebuilt, the piece's icon and vanilla renderers as they were.
        var (shared, icons) = (World.Shared(prefab), World.Shared(prefab).m_icons);
        var vanilla = World.Item(prefab).Prefab.GetComponentsInChildren<Renderer>(true).Where(r => r.enabled).ToList();
        _undo.Add(() => { File.Delete(path); Host.Run("mw_reload"); shared.m_icons = icons; vanilla.ForEach(r => r.enabled = true); });
        Host.Run("mw_reload");
    }

    [Fact]
    public void BodyMaskHidesTheHandsUnderTheBreastplateUntilItComesOff()
    {
        var body = P.GetComponent<VisEquipment>().m_bodyModel;
        var original = body.sharedMesh;
        Model("ShardplateBreastplate", 1.3f, -0.1f, 0.1f, 0.5f, 0.6f); // in front of the chest, clear of the limbs
        var chest = Wear("ShardplateBreastplate")[0];
        // The four hand boxes (12 triangles each) are gone, nothing else.
        Assert.Equal(original.triangles.Length - 4 * 12 * 3, body.sharedMesh.triangles.Length);
        P.UnequipItem(chest);
        World.Step();
        Assert.Same(original, body.sharedMesh);
    }

    [Fact]
    public void BodyMaskCutsATriangleOnlyWhenTwoCornersAreCovered()
    {
        var body = P.GetComponent<VisEquipment>().m_bodyModel;
        var all = body.sharedMesh.triangles;
        var verts = body.sharedMesh.vertices;
        // Just over the top of the left thigh's box (x -0.16 to -0.04, top at 1.01), on its +x half only.
        Model("ShardplateGreaves", 1.04f, -0.1f, -0.02f, -0.2f, 0.2f);
        Wear("ShardplateGreaves");
        var kept = body.sharedMesh.triangles;
        Assert.Equal(all.Length - 3, kept.Length);
        // Kept triangles keep their order: the first that differs was cut, the top's with two corners on +x.
        int cut = Enumerable.Range(0, kept.Length).First(i => kept[i] != all[i]) / 3 * 3;
        Assert.Equal(2, all.Skip(cut).Take(3).Count(i => verts[i].x > -0.1f));
        Assert.All(all.Skip(cut).Take(3), i => Assert.Equal(1.01f, verts[i].y, 3));
    }

    [Fact]
    public void BrotherhoodPiecesDropTheirSourceSetAndTakeTheirLooks()
    {
        foreach (var name in Hood.Take(4))
        {
            var s = World.Shared(name);
            Assert.Equal(("", 0, false, false), (s.m_setName, s.m_setSize, (bool)s.m_setStatusEffect, (bool)s.m_equipStatusEffect));
            Assert.Equal(name.EndsWith("Robe") ? "Frost:Resistant" : "", string.Join(",", s.m_damageModifiers.Select(m => m.m_type + ":" + m.m_modifier)));
        }
        // The cape's icon: every pixel slate, as bright as its grey over 0.42.
        float k = IconPixel("BrotherhoodCape", true).grayscale / 0.42f;
        Near(new Color(72 / 255f * k, 87 / 255f * k, 110 / 255f * k), IconPixel("BrotherhoodCape", false));
        // The lining: a front-culled copy whose style texture is the lining colour, alpha kept,
        // where the mask file (World) is red, and the cape's own texture where it is black.
        var cape = World.Item("BrotherhoodCape").Prefab.GetComponentInChildren<SkinnedMeshRenderer>(true).sharedMaterials;
        Assert.Equal((2, 2f, 1f), (cape.Length, cape[0].GetFloat("_Cull"), cape[1].GetFloat("_Cull")));
        var lining = (Texture2D)cape[1].GetTexture("_StyleTex");
        Near(new Color(0.557f, 0.106f, 0.106f, 1f), lining.GetPixel(lining.width / 4, 3));
        int right = (int)(lining.width * 0.7f);
        Near(((Texture2D)cape[0].GetTexture("_StyleTex")).GetPixel(right, 3), lining.GetPixel(right, 3));
    }

    [Fact]
    public void BrotherhoodTiersFollowThePiecesWithTheTopIconAndTooltip()
    {
        var hood = Wear(Hood[0])[0];
        Assert.False(Has(Sneak));
        Wear(Hood[1]);
        Assert.Equal((true, false, false, true), (Has(Sneak), Has(Eagle), Has(Creed), ShowsOwnIcon(Sneak)));
        // The tooltip of a piece, and of the blades: the worn count, missing pieces and tiers greyed.
        var blades = P.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(Hood[4]), 1);
        _items.Add(blades);
        foreach (var tip in new[] { hood, blades }.Select(i => Item.GetTooltip(i, 1, false)))
            Assert.Contains("<color=#7CD36B>Brotherhood (2/4)</color>\n  Brotherhood Hood\n  Brotherhood Robe\n  <color=#8A8A8A>Brotherhood Legs</color>\n"
                + "  <color=#8A8A8A>Brotherhood Cape</color>\n<color=orange>(2) Unseen Step</color>\n  Sneak 25% faster, quieter and less seen, for 50% of the stamina.\n"
                + "<color=#8A8A8A>(3) Eagle Vision</color>", tip);
        Wear(Hood[2]);
        Assert.Equal((true, true, false, false, true), (Has(Sneak), Has(Eagle), Has(Creed), ShowsOwnIcon(Sneak), ShowsOwnIcon(Eagle)));
        var cape = Wear(Hood[3])[0];
        Assert.Equal((true, false, false, true), (Has(Creed), ShowsOwnIcon(Sneak), ShowsOwnIcon(Eagle), ShowsOwnIcon(Creed)));
        P.UnequipItem(cape);
        Assert.Equal((true, true, false, true), (Has(Sneak), Has(Eagle), Has(Creed), ShowsOwnIcon(Eagle)));
        P.UnequipItem(hood);
        Assert.Equal((true, false, true), (Has(Sneak), Has(Eagle), ShowsOwnIcon(Sneak)));
    }

    [Fact]
    public void UnseenStepSneaksFasterAndLessSeenAndHoldsStealthWhileToggledButNotCrouching()
    {
        // Without the set, a second's crouch-walk: 2 m for 5 stamina, and a level of Sneak.
        Crouch();
        Assert.Equal((2d, 5d, 1d), World.Walk());
        Crouch();
        var robe = Wear(Hood[0], Hood[1])[1];
        // Standing: a free 4 m a second, training no Sneak, and seen as without the set.
        Assert.Equal(((4d, 0d, 0d), true), (World.Walk(), World.Noticed(29f)));
        Crouch();
        World.Step(60);
        // Crouched: 25% faster for half the stamina, Sneak trained half as fast again, and 40% less seen than the crouch's 0.5.
        Assert.Equal(((2.5d, 2.5d, 1.5d), 0.3f), (World.Walk(), R(P.GetStealthFactor())));
        // Creatures in front see him at 30 m times that factor, not beyond; one facing away not even at 3 m.
        Assert.Equal((true, false, false), (World.Noticed(8.5f), World.Noticed(9.5f), World.Noticed(3f, facingAway: true)));
        Controls(true); // running with crouch still toggled: the game would let the factor rise
        World.Step(30);
        Assert.Equal((false, 0.3f, 0.3f), (P.IsCrouching(), R(P.GetStealthFactor()), R(P.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_stealth))));
        P.UnequipItem(robe);
        World.Step(30);
        Assert.InRange(P.GetStealthFactor(), 0.6f, 1f);
    }

    [Fact]
    public void EagleVisionShadesHostilesInRangeWhileCrouched()
    {
        Frame.Step(31f); // past an earlier message's cooldown
        var legs = Wear(Hood.Take(3).ToArray())[2];
        // Another creature in front of the near one does not hide it.
        Character near = Spawn(0f, 5f), starred = Spawn(3f, 5f), inFront = Spawn(0f, 2.5f);
        starred.SetLevel(2);
        Material Look(Character c) => c.GetComponentInChildren<MeshRenderer>().sharedMaterial;
        Material own = Look(near), ownStarred = Look(starred);
        Assert.Contains("[Center] Eagle Vision", World.Capture(() => { Crouch(); World.Step(); }));
        // In plain sight the glow is faint; behind a wall, as solid as the colour's alpha.
        Near(new Color(1f, 0.1f, 0.1f, 0.1f), Look(near).color);
        Near(new Color(1f, 0.75f, 0.1f, 0.1f), Look(starred).color);
        var wall = new GameObject("wall").AddComponent<BoxCollider>();
        (wall.size, wall.transform.position) = (new Vector3(1f, 2f, 0.2f), P.transform.position + new Vector3(0f, 1.3f, 2.5f));
        _spawned.Add(wall.gameObject);
        World.Step();
        Near(new Color(1f, 0.1f, 0.1f, 0.7f), Look(near).color);
        near.transform.position += new Vector3(0f, 0f, 30f);
        World.Step();
        Assert.Same(own, Look(near));
        // Crouch stays toggled while running: still seeing. Standing up ends it.
        Controls(true);
        World.Step();
        Assert.NotSame(ownStarred, Look(starred));
        Crouch();
        World.Step();
        Assert.Same(ownStarred, Look(starred));
        // Again within the cooldown: no message. Then the effect ends with the third piece.
        Assert.DoesNotContain("Eagle Vision", World.Capture(() => { Crouch(); World.Step(); }));
        Assert.NotSame(ownStarred, Look(starred));
        P.UnequipItem(legs);
        World.Step();
        Assert.Same(ownStarred, Look(starred));
    }

    // Lands from a fall of the given height; true when the player rolled.
    static bool Fall(float height)
    {
        P.GetZAnim().m_triggers.Clear();
        P.Land(P.transform.position.y + height);
        World.Step();
        return P.GetZAnim().m_triggers.Contains("dodge");
    }

    [Fact]
    public void CreedLandsLongFallsInARollWithoutDamageButNotEncumberedOrAttacking()
    {
        float full = P.GetMaxHealth(), carry = P.m_maxCarryWeight;
        var cape = Wear(Hood)[3];
        P.UnequipItem(cape);
        Assert.Equal((false, true), (Fall(5f), P.GetHealth() < full));
        P.SetHealth(full);
        P.EquipItem(cape);
        int dust = Count("vfx_dodge");
        Assert.Equal((false, true, full, dust + 1), (Fall(4f), Fall(5f), P.GetHealth(), Count("vfx_dodge")));
        P.m_maxCarryWeight = 0f;
        Assert.False(Fall(6f));
        P.m_maxCarryWeight = carry;
        Assert.True(P.StartAttack(null, false));
        Assert.Equal((false, true), (Fall(6f), Fall(6f)));
    }

    // An unaware creature (base health, level, boss given) hit for 1 by the player: the extra it took.
    float Assassinate(Character target, float health = 0f, int level = 1, bool boss = false)
    {
        if (health > 0f) { target.m_health = health; target.m_boss = boss; target.SetLevel(level); }
        target.SetHealth(target.GetMaxHealth());
        float before = target.GetHealth();
        target.Damage(Hit(SK.Unarmed));
        return R(before - target.GetHealth() - 1f);
    }

    float Assassinate(float health, int level = 1, bool boss = false) => Assassinate(Spawn(0f, 2f), health, level, boss);

    // Puts the player's Unarmed and Sneak back when the test ends: strikes and sneaking train them.
    void KeepSkills()
    {
        var skills = P.GetSkills();
        float unarmed = skills.GetSkillLevel(SK.Unarmed), sneak = skills.GetSkillLevel(SK.Sneak);
        _undo.Add(() => { skills.SetSkillLevel(SK.Unarmed, unarmed); skills.SetSkillLevel(SK.Sneak, sneak); });
    }

    [Fact]
    public void AssassinationKillsAnUnawareCreatureWithTheHiddenBlades()
    {
        KeepSkills();
        Wear(Hood);
        var target = Spawn(0f, 4f);
        int effects = Count("fx_backstab");
        // Crouch-walks up behind it for a second, then strikes.
        var from = P.transform.position;
        _undo.Add(() => P.transform.position = from);
        Crouch();
        P.SetControls(Vector3.forward, false, false, false, false, false, false, false);
        World.Step(60);
        P.SetControls(Vector3.zero, true, false, false, false, false, false, false);
        World.Step();
        Assert.Equal((true, effects + 1), (target.IsDead(), Count("fx_backstab")));
    }

    [Fact]
    public void AssassinationSharesFollowTheGiantChampionAndBossRulesAndSkill()
    {
        KeepSkills();
        var skills = P.GetSkills();
        var worn = Wear(Hood);
        skills.SetSkillLevel(SK.Unarmed, 0f); skills.SetSkillLevel(SK.Sneak, 0f);
        // Giant by base health or by three stars: half; champion: a quarter; boss: a tenth.
        Assert.Equal(new[] { 300f, 150f, 325f, 200f }, new[] { Assassinate(600f), Assassinate(100f, 3), Assassinate(1300f), Assassinate(2000f, 1, true) });
        // Half of the full skill (80) moves each share halfway to its full value.
        skills.SetSkillLevel(SK.Unarmed, 30f); skills.SetSkillLevel(SK.Sneak, 50f);
        Assert.Equal(new[] { 450f, 487.5f, 300f }, new[] { Assassinate(600f), Assassinate(1300f), Assassinate(2000f, 1, true) });
        // Not on a creature that has noticed the player, nor without the blades in hand or without Creed.
        var alerted = Spawn(0f, 3f, facing: true);
        World.Step();
        alerted.Damage(Hit(SK.Unarmed));
        Assert.Equal(99f, alerted.GetHealth());
        Wear("SwordIron"); // in hand instead of the blades
        Assert.Equal(0f, Assassinate(600f));
        P.EquipItem(worn[4]);
        P.UnequipItem(worn[3]);
        Assert.Equal(0f, Assassinate(600f));
    }

    [Fact]
    public void AssassinationComesBackAfterFiveMinutesButOncePerBoss()
    {
        Wear(Hood);
        Character giant = Spawn(0f, 2f), boss = Spawn(1f, 2f);
        Assert.Equal((300f, 200f), (Assassinate(giant, 600f), Assassinate(boss, 2000f, 1, true)));
        // Hit, they have noticed him; with him staying behind them they calm down within seconds.
        World.Step(60);
        Assert.True(giant.GetBaseAI().IsAlerted());
        Frame.Step(298f);
        Assert.Equal((false, 0f), (giant.GetBaseAI().IsAlerted(), Assassinate(giant)));
        Frame.Step(11f);
        Assert.Equal((300f, 0f), (Assassinate(giant), Assassinate(boss)));
    }
}
