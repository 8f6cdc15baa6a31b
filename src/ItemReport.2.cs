/*
 * Once the config flag is on, a coroutine compares each of the mod's enabled items with a vanilla
 * peer, writing a text report and a PNG for each item whose peer exists. Schedule starts Run; Run
 * collects vanilla craftables from the recipes, then Describe builds rows from Triangles and
 * Textures, which both rely on Renderers to decide which geometry counts. Render builds flat
 * copies with VisualCopy at a far-off stage on layer 31 and shoots them with a manually driven
 * orthographic camera. Global render state is restored and every temporary object is destroyed in
 * Render's finally block. BindConfig must run before Schedule, or the flag stays null and nothing
 * runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace MysticalWeapons;

/// <summary>
/// For mod developers only, off by default: on startup, for each of our items next to its vanilla peer, writes triangle and
/// texture counts to BepInEx/MysticalItemReport/report.txt and renders both into one PNG. The peer is the item's configured
/// vanilla counterpart or its source item; "Max in slot" names the largest vanilla craftable of the same item type and skill.
/// </summary>
internal static class ItemReport
{
  /// <summary>
  /// Null until BindConfig runs; Schedule treats null as off.
  /// </summary>
  private static ConfigEntry<bool> _enabled;

  /// <summary>
  /// Set before the coroutine starts, so later Schedule calls do nothing, even if the run failed.
  /// </summary>
  private static bool _done;

  private static string OutputDir => Path.Combine(Paths.BepInExRootPath, "MysticalItemReport");

  public static void BindConfig(ConfigFile cfg)
  {
    _enabled = cfg.Bind("Debug", "ItemReport", defaultValue: false, "For mod developers: on startup, compare how each item looks next to its vanilla peer (log + images in BepInEx/MysticalItemReport).");
  }

  public static void Schedule(ObjectDB db)
  {
    // The bool casts use Unity's object test, so a destroyed plugin instance counts as missing.
    if (!_done && _enabled != null && _enabled.Value && (bool)Plugin.Instance)
    {
      _done = true;
      Plugin.Instance.StartCoroutine(Run(db));
    }
  }

  private static IEnumerator Run(ObjectDB db)
  {
    // Waits one frame, then checks the db again because it may have been destroyed in between.
    yield return null;
    if (!(bool)db)
    {
      yield break;
    }
    // Any exception stops the remaining items and the report file; it is logged and not rethrown.
    try
    {
      Directory.CreateDirectory(OutputDir);
      StringBuilder report = new StringBuilder();
      List<GameObject> vanilla = VanillaCraftables(db);
      foreach (MysticalItem item in Plugin.Items)
      {
        if (!item.Enabled.Value || !item.Prefab)
        {
          continue;
        }
        // A configured VanillaPeer wins; otherwise the item's source item is the peer.
        string peerName = item.VanillaPeer ?? item.SourceName;
        GameObject peer = db.GetItemPrefab(peerName);
        // The text block is written even when the peer is missing; only the image is skipped.
        report.Append(Describe(item.Prefab, peer, peerName, vanilla));
        if ((bool)peer)
        {
          Render(item.Prefab, peer, Path.Combine(OutputDir, item.PrefabName + ".png"));
        }
      }
      File.WriteAllText(Path.Combine(OutputDir, "report.txt"), report.ToString());
      Plugin.Log.LogInfo((object)("Item report (left: mystical item, right: vanilla peer; images in " + OutputDir + "):\n" + report));
    }
    catch (Exception ex)
    {
      Plugin.Log.LogError((object)string.Format("Item report failed: {0}", ex));
    }
  }

  private static string Describe(GameObject ours, GameObject peer, string peerName, List<GameObject> vanilla)
  {
    List<string[]> rows = new List<string[]>
    {
      Row("Triangles", ours, peer, (GameObject p) => Triangles(p).ToString()),
      Row("Worn triangles", ours, peer, (GameObject p) => Triangles(p, worn: true).ToString()),
      Row("Textures", ours, peer, Textures)
    };
    StringBuilder report = new StringBuilder();
    report.AppendLine("== " + ours.name + " vs " + ((bool)peer ? peer.name : peerName + " (not found)") + " ==");
    // With the current labels "Worn triangles" (14 characters) is longest, so values start at
    // column 16.
    int col1 = rows.Max((string[] r) => r[0].Length) + 2;
    int col2 = rows.Max((string[] r) => r[1].Length) + 3;
    foreach (string[] row in rows)
    {
      // A row is hidden only when both sides hold the same "0" or "-", e.g. worn triangles of a
      // sword and a vanilla sword both 0.
      if (!(row[1] == row[2]) || !(row[1] == "0") && !(row[1] == "-"))
      {
        report.AppendLine(row[0].PadRight(col1) + row[1].PadRight(col2) + row[2]);
      }
    }
    report.AppendLine("Max in slot".PadRight(col1) + MaxInSlot(ours, vanilla));
    report.AppendLine();
    return report.ToString();
  }

  private static List<GameObject> VanillaCraftables(ObjectDB db)
  {
    // Excludes all of our prefab names, disabled items included, so no mod item is counted as
    // vanilla.
    HashSet<string> ours = new HashSet<string>(Plugin.Items.Select((MysticalItem i) => i.PrefabName));
    // Skips null or disabled recipes and those without an item; Distinct drops prefabs reached by
    // more than one recipe.
    return db.m_recipes.Where((Recipe r) => (bool)r && r.m_enabled && (bool)r.m_item && !ours.Contains(r.m_item.name)).Select((Recipe r) => r.m_item.gameObject).Distinct().ToList();
  }

  private static IEnumerable<GameObject> SameSlot(GameObject prefab, List<GameObject> vanilla)
  {
    // A slot needs both the same item type and the same skill type.
    return vanilla.Where((GameObject p) => Shared(p).m_itemType == Shared(prefab).m_itemType && Shared(p).m_skillType == Shared(prefab).m_skillType);
  }

  private static string MaxInSlot(GameObject ours, List<GameObject> vanilla)
  {
    List<GameObject> peers = SameSlot(ours, vanilla).ToList();
    if (peers.Count == 0)
    {
      return "-";
    }
    // OrderByDescending is stable, so on a tie the first prefab in recipe order wins.
    GameObject attack = peers.OrderByDescending((GameObject p) => Triangles(p)).First();
    string result = string.Format("{0}: {1}", (object)attack.name, (object)Triangles(attack));
    if (!IsArmor(ours))
    {
      return result;
    }
    // For armor the worn winner is searched separately and can be a different prefab.
    GameObject shell = peers.OrderByDescending((GameObject p) => Triangles(p, worn: true)).First();
    return result + string.Format(" (worn: {0}: {1})", (object)shell.name, (object)Triangles(shell, worn: true));
  }

  private static string[] Row(string label, GameObject ours, GameObject peer, Func<GameObject, string> value)
  {
    // "?" marks a missing peer in every row.
    return new string[3] { label, value(ours), (bool)peer ? value(peer) : "?" };
  }

  private static ItemDrop.ItemData.SharedData Shared(GameObject prefab)
  {
    return prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
  }

  // Helmet, Chest, Legs, Shoulder
  private static bool IsArmor(GameObject prefab)
  {
    ItemDrop.ItemData.ItemType type = Shared(prefab).m_itemType;
    return type == ItemDrop.ItemData.ItemType.Helmet || type == ItemDrop.ItemData.ItemType.Chest || type == ItemDrop.ItemData.ItemType.Legs || type == ItemDrop.ItemData.ItemType.Shoulder;
  }

  /// <summary>Index triangles of the drawn renderers; worn counts those under attach_skin, for armor without any the "attach" geometry.</summary>
  private static int Triangles(GameObject prefab, bool worn = false)
  {
    List<Renderer> renderers = Renderers(prefab, worn);
    // The fallback runs only for worn counts of armor that has no attach_skin renderers.
    if (worn && renderers.Count == 0 && IsArmor(prefab))
    {
      // A cape shows only its worn shell, a chest or a helmet is the thing itself
      renderers = Renderers(prefab).Where((Renderer r) => UnderAttach(prefab, r)).ToList();
    }
    int total = 0;
    foreach (Renderer r in renderers)
    {
      Mesh mesh = MeshOf(r);
      if ((bool)mesh)
      {
        for (int s = 0; s < mesh.subMeshCount; s++)
        {
          // Counts every submesh as triangles: 3600 indices give 1200.
          total += (int)mesh.GetIndexCount(s) / 3;
        }
      }
    }
    return total;
  }

  private static string Textures(GameObject prefab)
  {
    Dictionary<string, int> sizes = new Dictionary<string, int>();
    // A texture used by several materials or renderers is counted once.
    HashSet<Texture> seen = new HashSet<Texture>();
    // Worn and unworn renderers together, since Renderers returns one set or the other.
    foreach (Renderer r in Renderers(prefab).Concat(Renderers(prefab, worn: true)))
    {
      foreach (Material mat in r.sharedMaterials)
      {
        if (!mat || !mat.HasProperty("_MainTex"))
        {
          continue;
        }
        Texture tex = mat.GetTexture("_MainTex");
        if ((bool)tex && seen.Add(tex))
        {
          string size = string.Format("{0}x{1}", tex.width, tex.height);
          // Groups by size: two different 1024x1024 textures and one 512x512 give "1024x1024 x2"
          // and "512x512".
          sizes[size] = (sizes.TryGetValue(size, out int n) ? (n + 1) : 1);
        }
      }
    }
    if (sizes.Count == 0)
    {
      return "none";
    }
    return string.Join(", ", sizes.Select((KeyValuePair<string, int> kv) => (kv.Value > 1) ? string.Format("{0} x{1}", kv.Key, kv.Value) : kv.Key));
  }

  private static List<Renderer> Renderers(GameObject prefab, bool worn = false)
  {
    HashSet<Renderer> hidden = new HashSet<Renderer>();
    // Renderers in LOD levels from 1 upward are treated as not drawn, so only the highest detail
    // is counted.
    foreach (LODGroup group in prefab.GetComponentsInChildren<LODGroup>(includeInactive: true))
    {
      LOD[] lods = group.GetLODs();
      for (int i = 1; i < lods.Length; i++)
      {
        foreach (Renderer r in lods[i].renderers)
        {
          if ((bool)r)
          {
            hidden.Add(r);
          }
        }
      }
    }
    List<Renderer> result = new List<Renderer>();
    foreach (Renderer r2 in prefab.GetComponentsInChildren<Renderer>(includeInactive: true))
    {
      // Disabled renderers, lower LODs and anything that is not a mesh or skinned mesh renderer
      // (particles, lines) are dropped.
      if (!r2.enabled || hidden.Contains(r2) || !(r2 is MeshRenderer) && !(r2 is SkinnedMeshRenderer))
      {
        continue;
      }
      bool under_attach_skin = false;
      bool inactive = false;
      // Walks up to the prefab root but not onto it; a node named attach_skin marks worn geometry
      // and its own active flag is not checked.
      for (Transform t = r2.transform; (bool)t && t != prefab.transform; t = t.parent)
      {
        if (t.name == "attach_skin")
        {
          under_attach_skin = true;
        }
        else if (!t.gameObject.activeSelf)
        {
          inactive = true;
        }
      }
      // worn picks only attach_skin geometry, unworn everything else.
      if (!inactive && under_attach_skin == worn)
      {
        result.Add(r2);
      }
    }
    return result;
  }

  private static bool UnderAttach(GameObject prefab, Renderer r)
  {
    // Stops before the root, so the root itself named "attach" does not count.
    for (Transform t = r.transform; (bool)t && t != prefab.transform; t = t.parent)
    {
      if (t.name == "attach")
      {
        return true;
      }
    }
    return false;
  }

  private static Mesh MeshOf(Renderer r)
  {
    if (!(r is SkinnedMeshRenderer skinned))
    {
      // A MeshRenderer without a MeshFilter yields null, which Triangles and VisualCopy skip.
      return r.GetComponent<MeshFilter>()?.sharedMesh;
    }
    return skinned.sharedMesh;
  }

  /// <summary>
  /// Far above the origin so the copies are rendered away from the rest of the scene.
  /// </summary>
  private static readonly Vector3 Stage = new Vector3(0f, 5000f, 0f);

  /// <summary>
  /// The camera and light masks, int.MinValue, are bit 31 alone, so they see only objects on this
  /// layer.
  /// </summary>
  private const int Layer = 31;

  /// <summary>
  /// Matches the render texture size and the tile step in the 2048-pixel image, four panels per
  /// side.
  /// </summary>
  private const int Panel = 512;

  private static void DrawGrid(Texture2D image)
  {
    Color line = new Color(0.12f, 0.12f, 0.13f);
    // Six-pixel lines split the four rows; the one vertical line at x 1024 separates the two views
    // in a row, not ours from the peer.
    for (int side = 1; side < 4; side++)
    {
      for (int d = -3; d < 3; d++)
      {
        for (int i = 0; i < image.width; i++)
        {
          image.SetPixel(i, side * 512 + d, line);
          if (side == 2)
          {
            image.SetPixel(side * 512 + d, i, line);
          }
        }
      }
    }
  }

  /// <summary>
  /// Copies the drawn geometry that is not worn into plain MeshRenderer objects on the report layer, placed at Stage.
  /// </summary>
  private static GameObject VisualCopy(GameObject prefab)
  {
    GameObject copy = new GameObject("ItemReport_" + prefab.name)
    {
      layer = 31
    };
    copy.transform.position = Stage;
    // Positions are taken relative to the prefab root, so where the prefab sits in the world does
    // not matter.
    Matrix4x4 toProp = prefab.transform.worldToLocalMatrix;
    foreach (Renderer r in Renderers(prefab))
    {
      Mesh mesh = MeshOf(r);
      if ((bool)mesh)
      {
        // Decomposed into position, rotation and scale, so any shear in the hierarchy is lost.
        Matrix4x4 local = toProp * r.transform.localToWorldMatrix;
        GameObject slot = new GameObject(r.name)
        {
          layer = 31
        };
        // worldPositionStays false makes the values below local to the copy at Stage.
        slot.transform.SetParent(copy.transform, worldPositionStays: false);
        slot.transform.localPosition = local.GetColumn(3);
        slot.transform.localRotation = local.rotation;
        slot.transform.localScale = local.lossyScale;
        slot.AddComponent<MeshFilter>().sharedMesh = mesh;
        Renderer plain = slot.AddComponent<MeshRenderer>();
        // Materials are shared, not copied; skinned meshes are drawn by a plain MeshRenderer
        // without their bones.
        plain.sharedMaterials = r.sharedMaterials;
        plain.shadowCastingMode = ShadowCastingMode.Off;
      }
    }
    return copy;
  }

  private static Bounds BoundsOf(GameObject go)
  {
    Renderer[] renderers = go.GetComponentsInChildren<Renderer>();
    if (renderers.Length == 0)
    {
      // An empty copy gets a tiny box at its position so the camera math still has a size.
      return new Bounds(go.transform.position, Vector3.one * 0.1f);
    }
    Bounds result = renderers[0].bounds;
    for (int i = 1; i < renderers.Length; i++)
    {
      result.Encapsulate(renderers[i].bounds);
    }
    return result;
  }

  private static float Span(Bounds b, Vector3 dir)
  {
    // Width of the box seen along dir: for size (2, 1, 0.5) and the x axis this is 2.
    return Mathf.Abs(b.size.x * dir.x) + Mathf.Abs(b.size.y * dir.y) + Mathf.Abs(b.size.z * dir.z);
  }

  /// <summary>
  /// Renders the prefab and its vanilla peer side by side from eight directions into one 2048x2048 PNG.
  /// One orthographic camera sized to fit both per view, so apparent size is true size; the view axes
  /// follow the peer's bounds, longest first.
  /// </summary>
  private static void Render(GameObject oursPrefab, GameObject peerPrefab, string path)
  {
    GameObject[] copies = new GameObject[2]
    {
      VisualCopy(oursPrefab),
      VisualCopy(peerPrefab)
    };
    GameObject cameraGo = new GameObject("ItemReportCamera");
    GameObject lightGo = new GameObject("ItemReportLight");
    RenderTexture rt = new RenderTexture(512, 512, 24, RenderTextureFormat.ARGB32)
    {
      antiAliasing = 4
    };
    Texture2D image = new Texture2D(2048, 2048, TextureFormat.RGB24, mipChain: false);
    // Saved so the finally block can put back the global ambient settings and active render
    // texture.
    AmbientMode ambientMode = RenderSettings.ambientMode;
    Color ambientLight = RenderSettings.ambientLight;
    RenderTexture previous = RenderTexture.active;
    try
    {
      RenderSettings.ambientMode = AmbientMode.Flat;
      RenderSettings.ambientLight = new Color(0.55f, 0.55f, 0.6f);
      Camera cam = cameraGo.AddComponent<Camera>();
      // Disabled so it draws only on the explicit cam.Render calls.
      cam.enabled = false;
      cam.orthographic = true;
      cam.clearFlags = CameraClearFlags.SolidColor;
      cam.backgroundColor = new Color(0.32f, 0.33f, 0.35f);
      cam.cullingMask = int.MinValue;
      cam.renderingPath = RenderingPath.Forward;
      cam.nearClipPlane = 0.01f;
      cam.farClipPlane = 100f;
      cam.targetTexture = rt;
      Light sun = lightGo.AddComponent<Light>();
      sun.type = LightType.Directional;
      sun.intensity = 1.2f;
      sun.color = new Color(1f, 0.97f, 0.92f);
      sun.cullingMask = int.MinValue;
      sun.shadows = LightShadows.None;
      Bounds[] bounds = copies.Select(BoundsOf).ToArray();
      // View axes follow the peer, longest first: size (0.2, 1.5, 0.4) gives along y, up z, width
      // x.
      Vector3 size = bounds[1].size;
      List<int> axes = new List<int>
      {
        0,
        1,
        2
      };
      axes.Sort((int a, int b) => size[b].CompareTo(size[a]));
      Vector3 Axis(int i)
      {
        Vector3 result = Vector3.zero;
        result[axes[i]] = 1f;
        return result;
      }
      Vector3 along = Axis(0);
      Vector3 up = Axis(1);
      Vector3 width = Axis(2);
      (Vector3 view, Vector3 up)[] sides = new(Vector3, Vector3)[8]
      {
        (width, along),
        (-width, along),
        (up, along),
        (-up, along),
        (-along, up),
        (along, up),
        ((width + up * 0.8f - along * 0.4f).normalized, along),
        ((-width - up * 0.8f - along * 0.4f).normalized, along)
      };
      for (int sideIndex = 0; sideIndex < sides.Length; sideIndex++)
      {
        var (view, facing) = sides[sideIndex];
        // Makes facing perpendicular to view, which the oblique views need before Cross and
        // LookRotation.
        facing = (facing - Vector3.Dot(facing, view) * view).normalized;
        Vector3 side = Vector3.Cross(facing, view);
        // Both objects share the scale of the larger one: a span of 2 gives orthographicSize 1.1,
        // a 2.2-unit frame.
        float half = bounds.Max((Bounds b) => Mathf.Max(Span(b, facing), Span(b, side)));
        cam.orthographicSize = half * 0.55f;
        sun.transform.rotation = Quaternion.LookRotation(view - facing * 0.6f + side * 0.4f, facing);
        for (int i = 0; i < 2; i++)
        {
          for (int j = 0; j < copies.Length; j++)
          {
            // Both copies sit at Stage, so only the one being shot is active.
            copies[j].SetActive(j == i);
          }
          Bounds b2 = bounds[i];
          // Each copy is centered on its own bounds, backed off by its radius plus 5 to stay
          // inside the clip planes.
          cam.transform.SetPositionAndRotation(b2.center - view * (b2.extents.magnitude + 5f), Quaternion.LookRotation(view, facing));
          cam.Render();
          RenderTexture.active = rt;
          // Tiles go bottom-up: sideIndex 3, i 1 lands at x 1536, y 1024; views 0 and 1 fill the
          // top row.
          image.ReadPixels(new Rect(0f, 0f, 512f, 512f), (sideIndex % 2 * 2 + i) * 512, (3 - sideIndex / 2) * 512);
        }
      }
      DrawGrid(image);
      image.Apply();
      File.WriteAllBytes(path, image.EncodeToPNG());
    }
    finally
    {
      // Runs even if rendering throws; the exception then reaches Run's catch.
      RenderTexture.active = previous;
      RenderSettings.ambientMode = ambientMode;
      RenderSettings.ambientLight = ambientLight;
      for (int k = 0; k < copies.Length; k++)
      {
        Object.DestroyImmediate(copies[k]);
      }
      Object.DestroyImmediate(cameraGo);
      Object.DestroyImmediate(lightGo);
      Object.DestroyImmediate(image);
      rt.Release();
      Object.DestroyImmediate(rt);
    }
  }
}
