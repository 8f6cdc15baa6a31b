/*
 * Writes model (.obj and .mtl) and PNG files into the custom model folder, builds items fresh
 * against the live config and object database, and checks the meshes, materials, textures, lights,
 * icons and log lines that result. Other tests drive the mw_reload command, the skeleton JSON dump
 * on the start menu and the item report. Every path a test writes goes into _files, and every
 * change to live state queues an undo action in _undo. Dispose runs those actions newest first,
 * deletes the files and then removes only the folders that are left empty. Box, Model and Png
 * build the input files, and the small static readers fetch materials, meshes and shared item data
 * for the assertions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using BepInEx;
using MysticalWeapons.Example;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace MysticalWeapons.Tests;

// Custom models and textures from files, mw_reload, the skeleton dump and the item report.
public class CustomModelTests : IDisposable
{
    /// <summary>
    /// Paths written by Put, plus any a test adds itself. They are deleted after the undo actions
    /// have run, so deleting a file twice is harmless because File.Delete does not throw for a
    /// missing file.
    /// </summary>
    private readonly List<string> _files = new();
    /// <summary>
    /// Undo actions, queued as a test changes live state and run newest first, so a later change is
    /// undone before an earlier one it may rest on.
    /// </summary>
    private readonly List<Action> _undo = new();

    public CustomModelTests() => World.Start();

    public void Dispose()
    {
        // Reverse order matters. In the reload test the config text is restored by an action
        // queued after RestoreLive, so it runs before RestoreLive's mw_reload.
        for (int i = _undo.Count - 1; i >= 0; i--) _undo[i]();
        _files.ForEach(File.Delete);
        // The empty segment joins to the custom model folder itself, which is tried last after its
        // sub-folders. Each folder is deleted only when it holds nothing, so content that was
        // already there survives.
        foreach (var d in new[] { "textures", "BrotherhoodRobe", "" }.Select(d => Path.Combine(ModelUtil.CustomModelDir, d)))
            if (Directory.Exists(d) && !Directory.EnumerateFileSystemEntries(d).Any()) Directory.Delete(d);
    }

    /// <summary>
    /// A byte[] is written as it is and any other content must be a string, written as UTF-8.
    /// Missing parent folders are created first.
    /// </summary>
    private void Put(string relative, object content)
    {
        var path = Path.Combine(ModelUtil.CustomModelDir, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllBytes(path, content as byte[] ?? Encoding.UTF8.GetBytes((string)content));
        _files.Add(path);
    }

    /// <summary>
    /// Writes a solid size x size PNG of one colour (8 x 8 by default).
    /// </summary>
    private void Png(string relative, Color colour, int size = 8)
    {
        var t = new Texture2D(size, size);
        t.SetPixels(Enumerable.Repeat(colour, size * size).ToArray());
        Put(relative, t.EncodeToPNG());
    }

    // {name}.obj (a Box) and .mtl, a map_Kd per "material png".
    private void Model(string name, string groups, params string[] pairs)
    {
        // Each pair is split on a space into a material name and a file name. For example, "head_0
        // Sulfuras_head.png" gives "newmtl head_0\nmap_Kd Sulfuras_head.png\n".
        Put(name + ".mtl", string.Concat(pairs.Select(p => p.Split(' ')).Select(p => $"newmtl {p[0]}\nmap_Kd {p[1]}\n")));
        Put(name + ".obj", Box(name + ".mtl", groups));
    }

    // A box with normals, its faces in the groups in turn; bp/vw lines skin it.
    private static string Box(string mtl, string groups, string head = "", string perVertex = "")
    {
        // With mtl null no mtllib line is written, so the model has no material file. head goes
        // before the vertices, which is where the skinning test puts its bp lines.
        var (s, g) = (new StringBuilder(mtl != null ? $"mtllib {mtl}\n" : "").Append(head), groups.Split(' '));
        // The bits of i pick the corner: bit 0 gives x = -0.1 or 0.1, bit 1 gives y = 0 or 0.6,
        // and bit 2 gives z = -0.05 or 0.05. Invariant formatting keeps the decimal point as a
        // dot. perVertex follows every v line, so each vertex gets the same vw line.
        for (int i = 0; i < 8; i++) s.Append(FormattableString.Invariant($"v {(i & 1) * 0.2 - 0.1} {(i & 2) * 0.3} {(i & 4) * 0.025 - 0.05}\n{perVertex}"));
        s.Append("vt 0 0\nvt 1 0\nvt 1 1\nvt 0 1\nvn 0 0 -1\nvn 0 0 1\nvn 0 -1 0\nvn 0 1 0\nvn -1 0 0\nvn 1 0 0\n");
        // Each entry lists the four 1-based vertex indices of one quad face.
        var faces = "1243 5786 1562 3487 1375 2684".Split(' ');
        // Face f takes group g[f % g.Length], so a short list repeats and "plate_0" covers all six
        // faces. Corner k uses texture coordinate k+1 and face f uses normal f+1, so face 0
        // becomes "f 1/1/1 2/2/1 4/3/1 3/4/1".
        for (int f = 0; f < 6; f++) s.Append($"usemtl {g[f % g.Length]}\nf{string.Concat(faces[f].Select((v, k) => $" {v}/{k + 1}/{f + 1}"))}\n");
        return s.ToString();
    }

    // An item built as at the start, on the live config and database.
    private T Fresh<T>(Func<string, GameObject> find = null) where T : MysticalItem, new()
    {
        var item = new T();
        // The config is bound before the prefab is built, so the build reads the live config
        // values.
        item.BindConfig(Plugin.Instance.Config);
        // find resolves vanilla prefab names. It defaults to the object database, and the
        // painted-texture test passes one that swaps in a clone.
        item.GetOrCreatePrefab(find ?? Vanilla);
        _undo.Add(() => Object.Destroy(item.Prefab));
        return item;
    }

    /// <summary>
    /// Returns an inactive holder that is destroyed at the end. Anything instantiated under it
    /// stays inactive in the hierarchy.
    /// </summary>
    private GameObject Inactive(string name)
    {
        var go = new GameObject(name);
        go.SetActive(false);
        _undo.Add(() => Object.Destroy(go));
        return go;
    }

    /// <summary>
    /// Binding a key the plugin already bound returns its existing entry, so this reads the live
    /// value. The section defaults to ShardplateHelm.
    /// </summary>
    private static T Cfg<T>(string key, string section = "ShardplateHelm") => Plugin.Instance.Config.Bind(section, key, default(T), "").Value;
    private static GameObject Vanilla(string name) => ObjectDB.instance.GetItemPrefab(name);
    /// <summary>
    /// Searches inactive children too and returns the first exact name match, or null when there is
    /// none.
    /// </summary>
    private static Transform Named(GameObject root, string name) => root.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name);
    private static Material[] Mats(GameObject prefab) => Named(prefab, prefab.name + "_model").GetComponent<Renderer>().sharedMaterials;
    private static Mesh MeshOf(GameObject prefab) => Named(prefab, prefab.name + "_model").GetComponent<MeshFilter>().sharedMesh;
    private static Color Glow(Material m) => m.GetColor("_EmissionColor");
    private static ItemDrop.ItemData.SharedData Shared(MysticalItem item) => item.Prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
    private static Color[] Pixels(Texture t) => ((Texture2D)t).GetPixels();
    private static Color Grey(float v, float a = 1f) => new(v, v, v, a);
    private static Color Clamp(Color c) => new(Mathf.Clamp01(c.r), Mathf.Clamp01(c.g), Mathf.Clamp01(c.b), c.a);
    /// <summary>
    /// Expected texel for a file texture: the colour times the tint, plus the glow scaled by the
    /// colour's greyscale, clamped to [0, 1], with the alpha kept. For example, Grey(0.2) with a
    /// white tint and a black glow stays 0.2.
    /// </summary>
    private static Color Grade(Color c, Color tint, Color glow) => Clamp(c * tint + glow * c.grayscale) with { a = c.a };
    private static Color HelmGlow => Cfg<Color>("Glow") * Cfg<float>("CustomModelGlow");

    /// <summary>
    /// Passes only when every channel, alpha included, differs by at most the tolerance, and the
    /// message shows both colours.
    /// </summary>
    private static void Near(Color e, Color a, float tolerance = 0.01f) =>
        Assert.True(new[] { e.r - a.r, e.g - a.g, e.b - a.b, e.a - a.a }.All(d => Mathf.Abs(d) <= tolerance), $"{e} != {a}");

    // At the end: files removed, mw_reload, vanilla renderers and icon back.
    private void RestoreLive(MysticalItem item)
    {
        // Captures the renderers enabled now and the icon array before the test changes anything.
        // The undo then deletes the files, runs mw_reload and puts both back.
        var (on, icons) = (item.Prefab.GetComponentsInChildren<Renderer>(true).Where(r => r.enabled).ToList(), Shared(item).m_icons);
        _undo.Add(() => { _files.ForEach(File.Delete); Host.Run("mw_reload"); on.ForEach(r => r.enabled = true); Shared(item).m_icons = icons; });
    }

    private void Wear(string prefabName)
    {
        // Adds one copy of the item's prefab to the world player and equips it. The undo unequips
        // it, removes it and steps twice.
        var (player, item) = (World.Player, World.Player.GetInventory().AddItem(World.Item(prefabName).Prefab, 1));
        player.EquipItem(item);
        _undo.Add(() => { player.UnequipItem(item); player.GetInventory().RemoveItem(item); World.Step(2); });
        World.Step(2);
    }

    [Fact]
    public void WeaponModelFilesReplaceTheBuiltModel()
    {
        // Six faces cycle through three groups, so faces 0, 1, 3 and 4 go to head_0 and faces 2
        // and 5 go to trim_1.
        Model("Sulfuras", "head_0 head_0 trim_1", "head_0 Sulfuras_head.png", "trim_1 Sulfuras_trim.png");
        Png("Sulfuras_head.png", new Color(0.1f, 0.1f, 1f));
        Png("Sulfuras_trim.png", Grey(0.6f));
        var built = World.Item("Sulfuras");

        var item = Fresh<Weapons.Sulfuras>();

        // Each part has its file texture: grain over the head's, the trim's as drawn.
        var mats = Mats(item.Prefab);
        // The head file is a flat colour, so more than one distinct blue value means grain was
        // laid over it. The trim file's grey comes through unchanged.
        Assert.True(Pixels(mats[0].mainTexture).Select(c => c.b).Distinct().Count() > 1);
        Assert.All(Pixels(mats[1].mainTexture), c => Near(Grey(0.6f), c));
        Assert.True(Glow(mats[0]).maxColorComponent > Glow(Mats(built.Prefab)[0]).maxColorComponent);
        // The icon shows the blue head (the built model has no blue).
        Assert.Contains(Pixels(Shared(item).m_icons[0].texture), c => c.a > 0f && c.b > c.g + 0.1f);

        // TexturedModels off: textures as drawn. The built orb glows at 60%.
        Model("Thunderfury", "blade_0 orb_1", "blade_0 Thunderfury_blade.png");
        Png("Thunderfury_blade.png", Grey(0.5f));
        // Switched off for the rest of the test and switched back on by the undo.
        Plugin.TexturedModels.Value = false;
        _undo.Add(() => Plugin.TexturedModels.Value = true);
        var thunder = Fresh<Weapons.Thunderfury>().Prefab;
        Assert.All(Pixels(Mats(thunder)[0].mainTexture), c => Near(Grey(0.5f), c));
        // Scaling the built orb's glow by 1/0.6 must match the file orb's glow. For example, a
        // file glow of 1.0 means the built orb shows 0.6.
        Near(Glow(Mats(World.Item("Thunderfury").Prefab)[1]) * (1f / 0.6f), Glow(Mats(thunder)[1]));
    }

    [Fact]
    public void BrokenFilesAreLoggedAndOddGroupsFallBackToPartZero()
    {
        // Three vertices and no face lines.
        Put("Batleth.obj", "v 0 0 0\nv 1 0 0\nv 0 1 0\n");
        // Groups cycle over the six faces as odd, guard_1, grip_2, edge_9, guard_1, edge_9. Only
        // grip_2 names a missing file.
        Model("Shardblade", "odd guard_1 grip_2 edge_9 guard_1 edge_9", "odd Shardblade_a.png", "guard_1 Shardblade_b.png", "edge_9 Shardblade_c.png", "grip_2 gone.png");
        foreach (var n in "abc") Png($"Shardblade_{n}.png", Color.gray);
        GameObject batleth = null, blade = null;
        // Both items are built inside the capture, so the log holds the messages from both builds.
        var log = World.Capture(() => (batleth, blade) = (Fresh<Weapons.Batleth>().Prefab, Fresh<Weapons.Shardblade>().Prefab));

        // A face-less file: logged, the built model used.
        Assert.Contains("Batleth: could not load", log);
        // With no usable faces, the mesh keeps the built model's triangle count.
        Assert.Equal(MeshOf(World.Item("Batleth").Prefab).triangles.Length, MeshOf(batleth).triangles.Length);
        // Out of range, "edge_9" joins part 0, which keeps its first texture.
        Assert.Equal(new[] { "Shardblade_a", "Shardblade_b", null, null }, Mats(blade).Select(m => m.mainTexture?.name));
        // Each quad face is 6 indices. Part 0 takes odd plus both edge_9 faces (3 x 6 = 18), part
        // 1 takes two guard_1 faces (12), part 2 takes one grip_2 face (6), and part 3 takes none.
        Assert.Equal(new[] { 18u, 12u, 6u, 0u }, Enumerable.Range(0, 4).Select(i => MeshOf(blade).GetIndexCount(i)));
        Assert.Contains("gone.png not found, part 2 stays untextured", log);
    }

    [Fact]
    public void ArmourModelFilesAreFittedGradedLitOrPerBone()
    {
        Model("ShardplateHelm", "plate_0", "plate_0 ShardplateHelm_plate.png");
        Png("ShardplateHelm_plate.png", Grey(0.2f));
        var item = Fresh<Armor.ShardplateHelm>();
        var attach = Named(item.Prefab, "attach");
        var (vanilla, model) = (attach.Find("model").GetComponent<Renderer>(), attach.Find("ShardplateHelm_model"));
        // The vanilla helmet renderer is switched off while the file model takes its place.
        Assert.False(vanilla.enabled);
        // The model is turned -6 degrees about x and 180 degrees about y, within 0.1 degree.
        Assert.True(Quaternion.Angle(Quaternion.Euler(-6f, 180f, 0f), model.localRotation) < 0.1f);
        // The x scale is 4% larger than the y scale.
        Assert.Equal(1.04f, model.localScale.x / model.localScale.y, 3);
        // Fitted to the vanilla bounds (x the tightest) at 0.78, moved by the offset.
        Bounds inside = vanilla.bounds, own = model.GetComponent<Renderer>().bounds;
        Assert.Equal(inside.size.x * 0.78f, own.size.x, 3);
        Assert.True((own.center - inside.center - new Vector3(0f, -0.04f, 0.08f)).magnitude < 1e-3f);
        // The first texel must equal the file grey graded with the tint times
        // CustomModelBrightness and the glow times CustomModelGlow.
        Near(Grade(Grey(0.2f), Cfg<Color>("Tint") * Cfg<float>("CustomModelBrightness"), HelmGlow),
            Pixels(model.GetComponent<Renderer>().sharedMaterial.mainTexture)[0]);
        var light = model.GetComponentInChildren<Light>(true);
        Assert.Equal((Cfg<Color>("Glow"), Cfg<float>("CustomModelLight")), (light.color, light.intensity));
        // The icon rendered from the file model is 128 pixels wide.
        Assert.Equal(128f, Shared(item).m_icons[0].rect.width);

        // Per-bone files: inactive attach_ pieces with the vanilla material and layer; icon.png.
        Put("BrotherhoodRobe/Spine2.obj", Box(null, "piece_0"));
        // 16 pixels wide, so (15, 15) is the far corner of the icon.
        Png("BrotherhoodRobe/icon.png", new Color(0.9f, 0.1f, 0.1f), 16);
        var source = Vanilla(World.Item("BrotherhoodRobe").SourceName).transform.Find("attach_skin");
        var robe = Fresh<Armor.BrotherhoodRobe>();
        // The vanilla attach_skin is gone from the robe built from files.
        Assert.Null(robe.Prefab.transform.Find("attach_skin"));
        var piece = robe.Prefab.transform.Find("attach_Spine2").gameObject;
        Assert.Equal((false, source.gameObject.layer), (piece.activeSelf, piece.layer));
        Assert.Equal(source.GetComponentInChildren<Renderer>(true).sharedMaterial.shader, piece.GetComponent<Renderer>().sharedMaterial.shader);
        Near(new Color(0.9f, 0.1f, 0.1f), Shared(robe).m_icons[0].texture.GetPixel(15, 15));

        // The live robe so reloaded and worn: its piece, active, on the wearer's Spine2 until the robe comes off.
        var live = World.Item("BrotherhoodRobe");
        var skin = live.Prefab.transform.Find("attach_skin");
        skin.SetParent(Inactive("i10_robe").transform, false); // kept from the reload, put back after
        // Runs after both RestoreLive actions, because undo runs newest first. It destroys the
        // added piece and re-parents the kept skin.
        _undo.Add(() => { Object.DestroyImmediate(live.Prefab.transform.Find("attach_Spine2").gameObject); skin.SetParent(live.Prefab.transform, false); });
        RestoreLive(World.Item("ShardplateHelm"));
        RestoreLive(live);
        Host.Run("mw_reload");
        // The worn item is added after the reload, so it comes from the reloaded prefab.
        var (player, worn) = (World.Player, World.Player.GetInventory().AddItem(live.Prefab, 1));
        _undo.Add(() => player.GetInventory().RemoveItem(worn));
        player.EquipItem(worn);
        World.Step();
        var spine2 = player.GetComponent<VisEquipment>().m_bodyModel.bones.First(b => b.name == "Spine2");
        // Looks for a direct child of the wearer's Spine2 bone whose name starts with
        // attach_Spine2, which is active and has a Renderer.
        bool OnSpine2() => spine2.Cast<Transform>().Any(t => t.name.StartsWith("attach_Spine2") && t.gameObject.activeSelf && t.GetComponent<Renderer>());
        Assert.True(OnSpine2());
        player.UnequipItem(worn);
        World.Step();
        Assert.False(OnSpine2());
    }

    [Fact]
    public void PaintedTexturesLieOverClampedVanillaShading()
    {
        // Half-transparent grey, 32 pixels wide.
        Png("textures/ShardplateBreastplate_MainTex.png", Grey(0.5f, 0.5f), 32);
        // (0.5, 0.5, 1) is the flat normal-map colour.
        Png("textures/ShardplateBreastplate_BumpMap.png", new Color(0.5f, 0.5f, 1f));
        var item = Fresh<Armor.ShardplateBreastplate>();
        Assert.Contains(item.Prefab.GetComponentsInChildren<Renderer>(true).SelectMany(r => r.sharedMaterials), m => m.GetTexture("_BumpMap")?.name == "ShardplateBreastplate_BumpMap");
        var (paint, s) = (Shared(item).m_armorMaterial, "ShardplateBreastplate");
        var painted = paint.GetTexture("_MainTex");
        // Read once, on every recoloured material; opaque as the vanilla texture.
        Assert.All(item.Prefab.GetComponentsInChildren<Renderer>(true).SelectMany(r => r.sharedMaterials), m => Assert.Same(painted, m.GetTexture("_MainTex")));
        // The alpha is 1 even though the file's alpha is 0.5.
        Assert.All(Pixels(painted), c => Assert.Equal(1f, c.a, 3));
        // The vanilla body paint is graded with the tint.
        var v = ((Texture2D)Vanilla(item.SourceName).GetComponent<ItemDrop>().m_itemData.m_shared.m_armorMaterial.GetTexture("_ChestTex")).GetPixel(5, 7);
        // Expected body paint: the greyscale of the vanilla texel, times the tint and brightness,
        // plus the glow times 0.15 x CustomModelGlow. It is then clamped to [0, 1] and made
        // opaque.
        var graded = Grey(v.grayscale) * Cfg<Color>("Tint", s) * Cfg<float>("CustomModelBrightness", s) + Cfg<Color>("Glow", s) * (0.15f * Cfg<float>("CustomModelGlow", s));
        Near(Clamp(graded) with { a = 1f }, ((Texture2D)paint.GetTexture("_ChestTex")).GetPixel(5, 7));

        // Over grey with a black and a white speck and a faded top row: shading clamped to 0.4-1.6,
        // faded by the paint's alpha (0.5); the alpha is the vanilla one.
        var px = Enumerable.Repeat(Grey(0.5f), 32 * 32).ToArray();
        (px[8 * 32 + 8], px[20 * 32 + 20]) = (Color.black, Color.white);
        for (int x = 0; x < 32; x++) px[31 * 32 + x].a = 0.25f;
        var tex = new Texture2D(32, 32);
        tex.SetPixels(px);
        // The clone sits under an inactive holder, and every mesh material is replaced by a copy
        // that draws tex.
        var clone = Object.Instantiate(Vanilla(item.SourceName), Inactive("i3_vanilla").transform);
        foreach (var r in clone.GetComponentsInChildren<MeshRenderer>(true)) r.sharedMaterials = r.sharedMaterials.Select(m => new Material(m) { mainTexture = tex }).ToArray();
        // Only the source prefab's name resolves to the clone, and other names still come from the
        // database.
        var shaded = (Texture2D)Shared(Fresh<Armor.ShardplateBreastplate>(n => n == item.SourceName ? clone : Vanilla(n))).m_armorMaterial.GetTexture("_MainTex");
        Near(Grey(0.5f * 0.7f), shaded.GetPixel(8, 8));   // shade 0 -> 0.4
        Near(Grey(0.5f * 1.3f), shaded.GetPixel(20, 20)); // shade 1.85 -> 1.6
        Assert.Equal(0.25f, shaded.GetPixel(3, 31).a, 3);

        // Own body paint stays ungraded; an unreadable file is tried once.
        Png("textures/ShardplateBreastplate_ChestTex.png", Grey(0.3f), 32);
        Put("textures/ShardplateGreaves_MainTex.png", "not a png");
        var log = World.Capture(() => Fresh<Armor.ShardplateGreaves>());
        // Only one "Could not read texture" line may name the greaves file.
        Assert.Single(log.Split('\n'), l => l.Contains("Could not read texture") && l.Contains("Greaves_MainTex"));
        // With its own ChestTex file present, the breastplate's body paint is the file texture,
        // named after the file.
        Assert.Equal(s + "_ChestTex", Shared(Fresh<Armor.ShardplateBreastplate>()).m_armorMaterial.GetTexture("_ChestTex").name);
    }

    [Fact]
    public void SkinnedPiecesAreBoundToTheWearersBonesByName()
    {
        var chest = World.Item("ShardplateBreastplate");
        RestoreLive(chest);
        // Sixteen values with 1 at indices 0, 5, 10 and 15, which is a 4 x 4 identity matrix
        // written row by row.
        var pose = string.Join(" ", Enumerable.Range(0, 16).Select(i => i % 5 == 0 ? "1" : "0"));
        Put("ShardplateBreastplate.obj", Box(null, "plate_0", $"bp Spine1 {pose}\nbp NoBone_i3 {pose}\n", "vw 0 0.5 1 0.5 0 0 0 0\n"));
        Host.Run("mw_reload");
        // The bone names from the bp lines are kept in file order on SkinBoneNames.
        Assert.Equal(new[] { "Spine1", "NoBone_i3" }, Named(chest.Prefab, "ShardplateBreastplate_model").GetComponent<SkinBoneNames>().Names);

        // The breastplate is worn and then reloaded while still on.
        var log = World.Capture(() => { Wear("ShardplateBreastplate"); Host.Run("mw_reload"); });

        var body = World.Player.GetComponent<VisEquipment>().m_bodyModel;
        var worn = Named(World.Player.gameObject, "ShardplateBreastplate_model").GetComponent<SkinnedMeshRenderer>();
        // Spine1 binds to the body's Spine1 bone. The missing NoBone_i3 falls back to the body's
        // root bone and is logged once.
        Assert.Equal(new[] { body.bones.First(b => b.name == "Spine1"), body.rootBone }, worn.bones);
        Assert.Same(body.rootBone, worn.rootBone);
        Assert.Single(log.Split('\n'), l => l.Contains("Armor bone 'NoBone_i3' not found"));
    }

    [Fact]
    public void ReloadRereadsConfigAndChangedFilesAndReattachesWornArmour()
    {
        RestoreLive(World.Item("ShardplateHelm"));
        // The config file is restored by an undo queued after RestoreLive's, so it runs before
        // that reload.
        var config = File.ReadAllText(World.ConfigFile);
        _undo.Add(() => File.WriteAllText(World.ConfigFile, config)); // before RestoreLive's reload
        Wear("ShardplateHelm");
        var before = World.Player.GetComponent<VisEquipment>().m_helmet.GetChild(0).gameObject;
        Model("ShardplateHelm", "plate_0", "plate_0 ShardplateHelm_reload.png");
        Png("ShardplateHelm_reload.png", new Color(0.2f, 0.4f, 0.6f));
        int tint = config.IndexOf("Tint = ", config.IndexOf("[ShardplateHelm]"));
        File.WriteAllText(World.ConfigFile, config.Substring(0, tint) + "Tint = FF8000FF" + config.Substring(config.IndexOf('\n', tint)));

        var answer = World.Capture(() => Host.Run("mw_reload"));

        // The count in the reply must equal the number of MysticalArmor items.
        Assert.Contains($"reloaded {Plugin.Items.OfType<MysticalArmor>().Count()} custom models", answer);
        // A destroyed Unity object compares as false, so the old helmet model instance is gone.
        Assert.False(before); // re-attached
        var scale = new Color(1f, 0.5f, 0f) * Cfg<float>("CustomModelBrightness");
        Color Texel() => Pixels(Named(World.Player.gameObject, "ShardplateHelm_model").GetComponent<Renderer>().sharedMaterial.mainTexture)[0];
        // The tolerance of 0.02 covers 0x80/255 being about 0.502 rather than 0.5.
        Near(Grade(new Color(0.2f, 0.4f, 0.6f), scale, HelmGlow), Texel(), 0.02f);
        // The changed texture file is read again.
        Png("ShardplateHelm_reload.png", new Color(0.6f, 0.2f, 0.2f));
        Host.Run("mw_reload");
        Near(Grade(new Color(0.6f, 0.2f, 0.2f), scale, HelmGlow), Texel(), 0.02f);
    }

    [Fact]
    public void TheSkeletonIsDumpedAtStartOnlyWithTheFlagFile()
    {
        // Both the flag and the JSON sit next to the plugin assembly.
        var dir = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
        string flag = Path.Combine(dir, "dump-skeleton"), json = Path.Combine(dir, "player_skeleton.json");
        _files.AddRange(new[] { flag, json });
        // The Visual raised, so its own space shows.
        var player = Object.Instantiate(BasePrefabs.Prefabs.First(p => p.name == "Player"), Inactive("i3_menu").transform);
        player.transform.Find("Visual").localPosition = new Vector3(0f, 0.5f, 0f);
        // Creates a start menu holding the copied player prefab, steps one frame and removes it
        // again.
        void Menu()
        {
            var menu = new GameObject("FejdStartup").AddComponent<FejdStartup>();
            menu.m_playerPrefab = player;
            World.Step();
            Object.Destroy(menu.gameObject);
        }

        Menu();
        // Without the flag file nothing is written.
        Assert.False(File.Exists(json));
        File.WriteAllText(flag, "");
        Menu();

        var doc = JsonDocument.Parse(File.ReadAllText(json)).RootElement;
        var body = player.GetComponent<VisEquipment>().m_bodyModel;
        var bones = doc.GetProperty("bones").EnumerateArray().ToDictionary(b => b.GetProperty("name").GetString(), b => b.GetProperty("position"));
        Assert.Equal(body.bones.Select(b => b.name), bones.Keys);
        // Rounded to 4 places. Head sits at y = 1.65 even though Visual was raised by 0.5.
        Assert.Equal(new[] { 0f, 1.65f, 0f }, bones["Head"].EnumerateArray().Select(e => (float)Math.Round(e.GetSingle(), 4)));
        var points = doc.GetProperty("body").EnumerateArray().ToList();
        // Every fourth vertex is dumped, which is ceil(count / 4). For example, 10 vertices give
        // points 0, 4 and 8, and points[1] is vertex 4.
        Assert.Equal((body.sharedMesh.vertexCount + 3) / 4, points.Count);
        Assert.Equal(body.sharedMesh.vertices[4].y, points[1][1].GetSingle(), 4);
    }

    [Fact]
    public void TheItemReportComparesItemsWithPeersOncePerSession()
    {
        var dir = Path.Combine(Paths.BepInExRootPath, "MysticalItemReport");
        Assert.False(Directory.Exists(dir)); // off by default
        _undo.Add(() => { if (Directory.Exists(dir)) Directory.Delete(dir, true); });
        var report = Plugin.Instance.Config.Bind("Debug", "ItemReport", false, "");
        report.Value = true;
        _undo.Add(() => report.Value = false);
        var kept = new[] { "Batleth", "Thunderfury", "ShardplateBreastplate" };
        // Disables every item except the three kept. The undo enables each one again.
        foreach (var item in Plugin.Items.Where(i => !kept.Contains(i.PrefabName))) { item.Enabled.Value = false; _undo.Add(() => item.Enabled.Value = true); }
        // The game's database copy, without Thunderfury's peer.
        void Load()
        {
            var go = Inactive("i3_db");
            var from = go.AddComponent<ObjectDB>();
            (from.m_items, from.m_recipes, from.m_StatusEffects) = (BasePrefabs.Items.Where(i => i.name != "SwordNiedhoggLightning").ToList(), BasePrefabs.Recipes, BasePrefabs.StatusEffects);
            // A second ObjectDB on the same object copies the first, as the game does when loading
            // its database.
            go.AddComponent<ObjectDB>().CopyOtherDB(from);
        }

        Load();
        // The report is not there straight after loading. It appears after one World.Step.
        Assert.False(File.Exists(Path.Combine(dir, "report.txt"))); // one frame later
        World.Step();

        var sections = File.ReadAllText(Path.Combine(dir, "report.txt")).Split("== ", StringSplitOptions.RemoveEmptyEntries);
        // Splitting on "== " leaves one section per item, each starting with the item name, in the
        // kept order.
        Assert.Equal(kept, sections.Select(s => s.Split(' ')[0]));
        // The source item is the default peer; a missing one is named, with no image.
        Assert.StartsWith("Batleth vs Battleaxe ==", sections[0]);
        Assert.StartsWith("Thunderfury vs SwordNiedhoggLightning (not found) ==", sections[1]);
        Assert.False(File.Exists(Path.Combine(dir, "Thunderfury.png")));
        // Rows reading 0 on both sides are dropped.
        Assert.DoesNotContain("Worn triangles", sections[0]);
        // The breastplate section keeps its Worn triangles row.
        Assert.Contains("\nWorn triangles ", sections[2]);
        var image = new Texture2D(2, 2);
        Assert.True(image.LoadImage(File.ReadAllBytes(Path.Combine(dir, "Batleth.png"))));
        // The comparison image is 2048 x 2048.
        Assert.Equal((2048, 2048), (image.width, image.height));
        Near(new Color(0.12f, 0.12f, 0.13f), image.GetPixel(100, 1024)); // a grid line

        Directory.Delete(dir, true);
        // After the folder is deleted, a second load and two steps do not write it again.
        Load();
        World.Step(2);
        Assert.False(Directory.Exists(dir));
    }
}
