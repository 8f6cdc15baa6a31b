/*
 * Runs once, when the Debug.ItemReport setting is on and a database is scheduled. It starts a
 * coroutine on the plugin one frame later and writes one text block per enabled item that compares
 * it with its vanilla peer, plus a PNG of both models. Describe takes triangle counts and texture
 * sizes from the renderers picked by Renderers. MaxInSlot ranks the item against vanilla recipe
 * outputs of the same item and skill type. Render places mesh-only copies on a reserved layer high
 * above the world and photographs them with a temporary orthographic camera, restoring global
 * render settings afterwards. Any exception is logged and ends the whole report.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace MysticalWeapons;

/// <summary>
/// Dev aid: dumps a comparison of each mystical item against its vanilla peer - mesh
/// triangles, texture sizes, and largest-in-slot - plus a side-by-side PNG of the rendered
/// prefabs. Driven by the Debug.ItemReport config entry; off by default.
/// </summary>
internal static class ItemReport
{
    private static ConfigEntry<bool> _enabled;
    private static bool _done;

    private static string OutputDir => Path.Combine(BepInEx.Paths.BepInExRootPath, "MysticalItemReport");

    public static void BindConfig(ConfigFile cfg)
    {
        _enabled = cfg.Bind("Debug", "ItemReport", false,
            "For mod developers: on startup, compare how each item looks next to its vanilla peer (log + images in BepInEx/MysticalItemReport).");
    }

    public static void Schedule(ObjectDB db)
    {
        if (_done || _enabled == null || !_enabled.Value || !Plugin.Instance) return;
        // Set before the coroutine starts, so a failed or interrupted run is not retried when a
        // later database arrives.
        _done = true;
        Plugin.Instance.StartCoroutine(Run(db));
    }

    private static IEnumerator Run(ObjectDB db)
    {
        yield return null;
        // The database may have been destroyed during the frame waited above.
        if (!db) yield break;
        try
        {
            Directory.CreateDirectory(OutputDir);
            var report = new StringBuilder();
            var vanilla = VanillaCraftables(db);
            foreach (var item in Plugin.Items)
            {
                if (!item.Enabled.Value || !item.Prefab) continue;
                // Items without an explicit peer are compared with the vanilla prefab they were
                // made from.
                var peerName = item.VanillaPeer ?? item.SourceName;
                var peerPrefab = db.GetItemPrefab(peerName);
                report.Append(Describe(item.Prefab, peerPrefab, peerName, vanilla));
                // When the peer is missing, the text block is still written with "(not found)",
                // but no image is made.
                if (peerPrefab)
                    Render(item.Prefab, peerPrefab, Path.Combine(OutputDir, item.PrefabName + ".png"));
            }

            File.WriteAllText(Path.Combine(OutputDir, "report.txt"), report.ToString());
            Plugin.Log.LogInfo($"Item report (left: mystical item, right: vanilla peer; images in {OutputDir}):\n" + report);
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"Item report failed: {e}");
        }
    }

    private static string Describe(GameObject ours, GameObject peer, string peerName,
        List<GameObject> vanilla)
    {
        var rows = new List<string[]>
        {
            Row("Triangles", ours, peer, p => Triangles(p, false).ToString()),
            Row("Worn triangles", ours, peer, p => Triangles(p, true).ToString()),
            Row("Textures", ours, peer, Textures),
        };
        var text = new StringBuilder();
        text.AppendLine($"== {ours.name} vs {(peer ? peer.name : peerName + " (not found)")} ==");
        // Column widths fit the longest label plus 2 and the longest mystical value plus 3, so the
        // peer column lines up.
        var w0 = rows.Max(r => r[0].Length) + 2;
        var w1 = rows.Max(r => r[1].Length) + 3;
        foreach (var row in rows)
            if (row[1] != row[2] || row[1] != "0" && row[1] != "-")
                text.AppendLine(row[0].PadRight(w0) + row[1].PadRight(w1) + row[2]);

        text.AppendLine("Max in slot".PadRight(w0) + MaxInSlot(ours, vanilla));
        text.AppendLine();
        return text.ToString();
    }

    /// <summary>
    /// One distinct vanilla item per recipe output, so variants, quest items and animation
    /// props (which have no recipe) stay out of the pool rankings are based on.
    /// </summary>
    private static List<GameObject> VanillaCraftables(ObjectDB db)
    {
        var ours = new HashSet<string>(Plugin.Items.Select(i => i.PrefabName));
        // Distinct collapses items produced by several recipes, and the mod's own prefabs are left
        // out of the ranking pool.
        return db.m_recipes
            .Where(r => r && r.m_enabled && r.m_item && !ours.Contains(r.m_item.name))
            .Select(r => r.m_item.gameObject)
            .Distinct()
            .ToList();
    }

    private static IEnumerable<GameObject> SameSlot(GameObject prefab, List<GameObject> vanilla)
    {
        // Needs an ItemDrop on every prefab, because Shared reads it without a check.
        return vanilla.Where(p =>
            Shared(p).m_itemType == Shared(prefab).m_itemType &&
            Shared(p).m_skillType == Shared(prefab).m_skillType);
    }

    private static string MaxInSlot(GameObject ours, List<GameObject> vanilla)
    {
        var pool = SameSlot(ours, vanilla).ToList();
        if (pool.Count == 0) return "-";
        // OrderByDescending is stable, so among equal counts the earliest in the pool wins.
        var biggest = pool.OrderByDescending(p => Triangles(p, false)).First();
        var text = $"{biggest.name}: {Triangles(biggest, false)}";
        // Armor is rarely seen bare, so it is also ranked by what is actually on the body.
        if (!IsArmor(ours)) return text;
        var bodiest = pool.OrderByDescending(p => Triangles(p, true)).First();
        return text + $" (worn: {bodiest.name}: {Triangles(bodiest, true)})";
    }

    private static string[] Row(string label, GameObject ours, GameObject peer,
        Func<GameObject, string> value)
    {
        // "?" marks a missing peer, which also makes the row differ and so be shown.
        return new[] { label, value(ours), peer ? value(peer) : "?" };
    }

    private static ItemDrop.ItemData.SharedData Shared(GameObject prefab) => prefab.GetComponent<ItemDrop>().m_itemData.m_shared;

    private static bool IsArmor(GameObject prefab)
    {
        var type = Shared(prefab).m_itemType;
        return type == ItemDrop.ItemData.ItemType.Helmet
               || type == ItemDrop.ItemData.ItemType.Chest
               || type == ItemDrop.ItemData.ItemType.Legs
               || type == ItemDrop.ItemData.ItemType.Shoulder;
    }

    private static int Triangles(GameObject prefab, bool worn)
    {
        var renderers = Renderers(prefab, worn);
        // Armor without an attach_skin of its own is counted by what sits under the
        // attach bone instead.
        if (worn && renderers.Count == 0 && IsArmor(prefab))
            renderers = Renderers(prefab, false).Where(r => UnderAttach(prefab, r)).ToList();
        var tris = 0;
        foreach (var renderer in renderers)
        {
            var mesh = MeshOf(renderer);
            if (!mesh) continue;
            for (var sub = 0; sub < mesh.subMeshCount; sub++)
                tris += (int)mesh.GetIndexCount(sub) / 3;
        }

        return tris;
    }

    private static string Textures(GameObject prefab)
    {
        var counts = new Dictionary<string, int>();
        var seen = new HashSet<Texture>();
        // Covers both ground and worn renderers; seen counts each texture once even when several
        // materials share it, giving text such as "1024x1024 x2, 512x512".
        foreach (var renderer in Renderers(prefab, false).Concat(Renderers(prefab, true)))
        foreach (var material in renderer.sharedMaterials)
        {
            if (!material || !material.HasProperty("_MainTex")) continue;
            var tex = material.GetTexture("_MainTex");
            if (!tex || !seen.Add(tex)) continue;
            var key = $"{tex.width}x{tex.height}";
            counts[key] = counts.TryGetValue(key, out var c) ? c + 1 : 1;
        }

        return counts.Count == 0
            ? "none"
            : string.Join(", ", counts.Select(kv => kv.Value > 1 ? $"{kv.Key} x{kv.Value}" : kv.Key));
    }

    /// <summary>
    /// Renderers as the game sees them: no lower LOD models and none below an inactive
    /// object (enabled alone is not enough). Worn selects those under attach_skin,
    /// otherwise those outside it.
    /// </summary>
    private static List<Renderer> Renderers(GameObject prefab, bool worn)
    {
        var lodded = new HashSet<Renderer>();
        foreach (var lodGroup in prefab.GetComponentsInChildren<LODGroup>(true))
        {
            var lods = lodGroup.GetLODs();
            // Starts at 1, so LOD 0 stays, and any renderer also listed in a lower LOD level is
            // excluded.
            for (var i = 1; i < lods.Length; i++)
            foreach (var renderer in lods[i].renderers)
                if (renderer) lodded.Add(renderer);
        }

        var result = new List<Renderer>();
        foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true))
        {
            if (!renderer.enabled || lodded.Contains(renderer)) continue;
            if (renderer is not (MeshRenderer or SkinnedMeshRenderer)) continue;
            var onAttachSkin = false;
            var swappedOff = false;
            // Walks from the renderer's own object up to, but not including, the prefab root. An
            // object named attach_skin only marks the branch, because the else-if does not test
            // its active flag.
            for (var t = renderer.transform; t && t != prefab.transform; t = t.parent)
            {
                if (t.name == "attach_skin") onAttachSkin = true;
                else if (!t.gameObject.activeSelf) swappedOff = true;
            }

            // A renderer below any inactive object is dropped in both modes.
            if (!swappedOff && onAttachSkin == worn) result.Add(renderer);
        }

        return result;
    }

    /// <summary>Inside the character's carry slot: the attach bone, not attach_skin.</summary>
    private static bool UnderAttach(GameObject prefab, Renderer r)
    {
        for (var t = r.transform; t && t != prefab.transform; t = t.parent)
            if (t.name == "attach") return true;
        return false;
    }

    private static Mesh MeshOf(Renderer r)
    {
        // Only the two renderer types let through by Renderers reach here.
        return r is SkinnedMeshRenderer skinned ? skinned.sharedMesh : r.GetComponent<MeshFilter>()?.sharedMesh;
    }

    // --- rendering: copies of both models far above the world, seen along the axes of the
    // peer's bounds and from two diagonal corners ---

    private static readonly Vector3 Stage = new(0f, 5000f, 0f);
    /// <summary>
    /// Copies, camera culling mask and light culling mask share this layer, so each shot shows and
    /// lights only the copies.
    /// </summary>
    private const int Layer = 31;
    /// <summary>
    /// Side length in pixels of one rendered panel.
    /// </summary>
    private const int Panel = 512;

    private static GameObject VisualCopy(GameObject prefab)
    {
        var copy = new GameObject("ItemReport_" + prefab.name) { layer = Layer };
        copy.transform.position = Stage;
        // Combined with each renderer's world matrix, this keeps the parts' placement relative to
        // the prefab root wherever the prefab happens to be, and re-roots them under the copy at
        // Stage.
        var toPrefabSpace = prefab.transform.worldToLocalMatrix;
        foreach (var renderer in Renderers(prefab, false))
        {
            var mesh = MeshOf(renderer);
            if (!mesh) continue;
            var m = toPrefabSpace * renderer.transform.localToWorldMatrix;
            var part = new GameObject(renderer.name) { layer = Layer };
            part.transform.SetParent(copy.transform, false);
            part.transform.localPosition = m.GetColumn(3);
            part.transform.localRotation = m.rotation;
            // The matrix is split back into position, rotation and lossy scale, and the mesh and
            // materials are reused by reference.
            part.transform.localScale = m.lossyScale;
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = part.AddComponent<MeshRenderer>();
            r.sharedMaterials = renderer.sharedMaterials;
            r.shadowCastingMode = ShadowCastingMode.Off;
        }

        return copy;
    }

    private static Bounds BoundsOf(GameObject go)
    {
        // Only active renderers are found; the copies are all active when this runs. An empty
        // model gets a 0.1-unit box at its position.
        var renderers = go.GetComponentsInChildren<Renderer>();
        if (renderers.Length == 0) return new Bounds(go.transform.position, Vector3.one * 0.1f);
        var b = renderers[0].bounds;
        foreach (var r in renderers) b.Encapsulate(r.bounds);
        return b;
    }

    private static float Span(Bounds b, Vector3 dir)
    {
        // Width of the box when projected on a unit direction. Example: size (2, 1, 0.5) seen
        // along (0.707, 0.707, 0) gives 1.414 + 0.707 ≈ 2.12.
        return Mathf.Abs(b.size.x * dir.x) + Mathf.Abs(b.size.y * dir.y) + Mathf.Abs(b.size.z * dir.z);
    }

    private static void Render(GameObject oursPrefab, GameObject peerPrefab, string path)
    {
        var models = new[] { VisualCopy(oursPrefab), VisualCopy(peerPrefab) };
        var camGo = new GameObject("ItemReportCamera");
        var lightGo = new GameObject("ItemReportLight");
        var target = new RenderTexture(Panel, Panel, 24, RenderTextureFormat.ARGB32) { antiAliasing = 4 };
        // Four rows of two views, each view as the mystical item and its peer side by side.
        var image = new Texture2D(Panel * 4, Panel * 4, TextureFormat.RGB24, false);
        const int cols = 2;
        const int rows = 4;
        // These globals change for the shot and are put back in finally, even if rendering throws.
        var savedMode = RenderSettings.ambientMode;
        var savedColor = RenderSettings.ambientLight;
        var savedTarget = RenderTexture.active;
        try
        {
            RenderSettings.ambientMode = AmbientMode.Flat;
            RenderSettings.ambientLight = new Color(0.55f, 0.55f, 0.6f);
            var cam = camGo.AddComponent<Camera>();
            // Disabled so it draws only on the explicit Render calls below.
            cam.enabled = false;
            cam.orthographic = true;
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = new Color(0.32f, 0.33f, 0.35f);
            cam.cullingMask = 1 << Layer;
            cam.renderingPath = RenderingPath.Forward;
            cam.nearClipPlane = 0.01f;
            cam.farClipPlane = 100f;
            cam.targetTexture = target;
            var light = lightGo.AddComponent<Light>();
            light.type = LightType.Directional;
            light.intensity = 1.2f;
            light.color = new Color(1f, 0.97f, 0.92f);
            light.cullingMask = 1 << Layer;
            light.shadows = LightShadows.None;
            var bounds = models.Select(BoundsOf).ToArray();
            var size = bounds[1].size; // the peer's proportions pick the view axes
            var axes = new List<int> { 0, 1, 2 };
            // Axes in descending peer size: p is the longest, q the middle, r the shortest.
            // Example: size (0.2, 1.5, 0.4) gives axes [1, 2, 0], so p is world y.
            axes.Sort((a, b) => size[b].CompareTo(size[a]));
            Vector3 Dir(int i)
            {
                var v = Vector3.zero;
                v[axes[i]] = 1f;
                return v;
            }

            var p = Dir(0);
            var q = Dir(1);
            var r = Dir(2);
            // both faces, both edges, both ends, then two diagonal corners where a face,
            // an edge and an end are seen at once
            var views = new (Vector3 n, Vector3 up)[]
            {
                (r, p), (-r, p), (q, p), (-q, p),
                (-p, q), (p, q),
                ((r + q * 0.8f - p * 0.4f).normalized, p), ((-r - q * 0.8f - p * 0.4f).normalized, p),
            };
            for (var v = 0; v < views.Length; v++)
            {
                var (n, upIn) = views[v];
                // Removes the part of up that lies along n, since the diagonal views are not
                // perpendicular to p.
                var up = (upIn - Vector3.Dot(upIn, n) * n).normalized;
                var right = Vector3.Cross(up, n);
                // Both models in a view share the larger span so they appear at the same scale.
                // orthographicSize is half the frame height, so 0.55 leaves about a tenth as
                // margin.
                var span = bounds.Max(b => Mathf.Max(Span(b, up), Span(b, right)));
                cam.orthographicSize = span * 0.55f;
                lightGo.transform.rotation = Quaternion.LookRotation(n - up * 0.6f + right * 0.4f, up);
                for (var side = 0; side < 2; side++)
                {
                    // Both copies sit at Stage, so only the one being photographed is active.
                    for (var i = 0; i < models.Length; i++) models[i].SetActive(i == side);
                    var b = bounds[side];
                    // Backs the camera off along the view direction by half the box diagonal plus
                    // 5 units, keeping the whole model in front of the near plane.
                    camGo.transform.SetPositionAndRotation(b.center - n * (b.extents.magnitude + 5f), Quaternion.LookRotation(n, up));
                    cam.Render();
                    RenderTexture.active = target;
                    // ReadPixels counts from the bottom-left. Example: view 5, side 1 goes to x =
                    // (1·2+1)·512 = 1536 and y = (3−2)·512 = 512, which is the third row from the
                    // top and the rightmost panel.
                    image.ReadPixels(new Rect(0, 0, Panel, Panel), (v % cols * 2 + side) * Panel, (rows - 1 - v / cols) * Panel);
                }
            }

            DrawGrid(image);
            image.Apply();
            File.WriteAllBytes(path, image.EncodeToPNG());
        }
        finally
        {
            RenderTexture.active = savedTarget;
            RenderSettings.ambientMode = savedMode;
            RenderSettings.ambientLight = savedColor;
            foreach (var m in models) Object.DestroyImmediate(m);
            Object.DestroyImmediate(camGo);
            Object.DestroyImmediate(lightGo);
            // Removed here after its bytes have been written, like the camera, light and copies.
            Object.DestroyImmediate(image);
            target.Release();
            Object.DestroyImmediate(target);
        }
    }

    /// <summary>A hairline between rows (views) and between the two view columns.</summary>
    private static void DrawGrid(Texture2D image)
    {
        var line = new Color(0.12f, 0.12f, 0.13f);
        for (var boundary = 1; boundary < 4; boundary++)
            for (var d = -3; d < 3; d++)
                for (var along = 0; along < image.width; along++)
                {
                    // Horizontal lines are 6 pixels thick at each 512-pixel row boundary. Because
                    // the image is square, one run along serves both directions.
                    image.SetPixel(along, boundary * Panel + d, line);
                    // Only the middle vertical line is drawn, at x = 1024; there is no line
                    // between an item and its peer inside a view.
                    if (boundary == 2) image.SetPixel(boundary * Panel + d, along, line);
                }
    }
}
