using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MysticalWeapons;

internal abstract class MysticalArmor : MysticalItem
{
    private ConfigEntry<float> _armor, _armorPerLevel;
    private ConfigEntry<Color> _tint, _glow;
    private ConfigEntry<float> _glowIntensity;
    private ConfigEntry<float> _customBrightness, _customGlow, _customLight;
    private const int MaxCustomMaterials = 8;
    private Material _pieceBaseMat;

    protected abstract float DefaultArmor { get; }
    protected abstract Color DefaultTint { get; }
    protected virtual float DefaultArmorPerLevel => 2f;
    protected virtual Color DefaultGlow => Color.black;

    /// <summary>Colour remapping for the icon. Null recolours it with Tint and Glow instead.</summary>
    protected virtual ModelUtil.IconColour[] IconColours => null;

    /// <summary>Euler angles (degrees) for the rendered icon.</summary>
    protected virtual Vector3 IconView => new Vector3(0, 200f, 0);
    // Placement of a custom model inside the vanilla one.
    protected virtual Vector3 CustomModelRotation => Vector3.zero;
    protected virtual Vector3 CustomModelOffset => Vector3.zero;
    protected virtual float CustomModelScale => 1f;
    protected virtual Vector3 CustomModelStretch => Vector3.one;
    protected virtual Vector3 CustomModelLightPosition => Vector3.zero;
    protected virtual string CustomModelMaterialSource => null;
    protected virtual float DefaultCustomBrightness => 1f;
    protected virtual float DefaultCustomGlow => 0f;
    protected virtual float DefaultCustomLight => 0f;

    protected Color Tint => _tint.Value;
    protected Color Glow => _glow.Value;

    public override void BindConfig(ConfigFile cfg)
    {
        base.BindConfig(cfg);
        string s = PrefabName;
        _armor = cfg.Bind(s, "Armor", DefaultArmor, "Base armor value.");
        _armorPerLevel = cfg.Bind(s, "ArmorPerLevel", DefaultArmorPerLevel, "Extra armor per upgrade level.");
        _tint = cfg.Bind(s, "Tint", DefaultTint, "Colour multiplied over the armor textures (RGBA hex).");
        _glow = cfg.Bind(s, "Glow", DefaultGlow, "Colour of the armor's glowing parts (RGBA hex, black = no glow).");
        _glowIntensity = cfg.Bind(s, "GlowIntensity", 2.5f, "Brightness multiplier for the glow. The vanilla glow texture is tinted by this colour, so it needs a boost.");
        _customBrightness = cfg.Bind(s, "CustomModelBrightness", DefaultCustomBrightness, "Only with a textured custom model: the texture is multiplied by Tint x this (above 1 brightens).");
        _customGlow = cfg.Bind(s, "CustomModelGlow", DefaultCustomGlow, "Only with a custom model: how strongly it glows in the Glow colour, mostly on bright details. 0 = off.");
        _customLight = cfg.Bind(s, "CustomModelLight", DefaultCustomLight, "Only with a custom model: intensity of a soft light in the Glow colour around the piece. 0 = off.");
    }

    protected override void Setup(GameObject prefab, ItemDrop.ItemData.SharedData shared)
    {
        shared.m_armor = _armor.Value;
        shared.m_armorPerLevel = _armorPerLevel.Value;

        // Recolour the worn armor. Each piece has its own material, so fix the lot.
        foreach (var r in prefab.GetComponentsInChildren<Renderer>(true))
        {
            // Only mesh renderers are recoloured; particle systems get the glow colour below.
            if (r is not (MeshRenderer or SkinnedMeshRenderer)) continue;
            // sharedMaterials hands out a copy of the array, so it has to be assigned back.
            var mats = r.sharedMaterials;
            for (int i = 0; i < mats.Length; i++) mats[i] = Recolor(mats[i]);
            r.sharedMaterials = mats;
        }
        if (shared.m_armorMaterial)
        {
            // Recolor must run before RecolorBodyPaint, which reads the textures Recolor loaded.
            shared.m_armorMaterial = Recolor(shared.m_armorMaterial);
            RecolorBodyPaint(shared.m_armorMaterial);
        }
        // Lights and particles take the glow colour.
        foreach (var l in prefab.GetComponentsInChildren<Light>(true)) l.color = Glow;
        foreach (var ps in prefab.GetComponentsInChildren<ParticleSystem>(true))
        {
            // The main module is a struct, but writes through it reach the particle system, so
            // nothing needs writing back.
            var main = ps.main;
            main.startColor = Glow;
        }

        if (shared.m_icons != null && shared.m_icons.Length > 0)
        {
            // A failed recolour or remap keeps the original icon.
            Icon = IconColours is { } colours
                ? (ModelUtil.RemapIcon(shared.m_icons[0], colours) ?? shared.m_icons[0])
                : ModelUtil.RecolorIcon(shared.m_icons[0], Tint, Glow) ?? shared.m_icons[0];
            shared.m_icons = new[] { Icon };
        }
        // A per-bone model or a full-body one — not both.
        if (!UsePerBoneModels(prefab)) UseCustomModel(prefab, shared);
    }

    /// <summary>Custom textures by material property, each read from disk once for this item.</summary>
    private readonly Dictionary<string, Texture2D> _painted = new();
    private static readonly HashSet<Texture2D> GradedTextures = new();

    private MaterialSpec[] PrepareCustomMaterials(MeshBuilder builder)
    {
        var specs = new MaterialSpec[builder.Tris.Length];
        for (int i = 0; i < specs.Length; i++)
        {
            specs[i] = new MaterialSpec(Color.white, 0.7f, Glow * (_customGlow.Value * 0.5f));
            var tex = builder.Textures[i];
            // An untextured part carries the tint in its material colour. A textured one stays
            // white because the tint is baked into the texture.
            if (!tex) { specs[i].Color = Tint * _customBrightness.Value; continue; }
            // GradedTextures is shared by every armor item. Add is false for a texture already
            // graded, so no texture is graded twice.
            if (GradedTextures.Add(tex)) ModelUtil.GradeTexture(tex, Tint * _customBrightness.Value, Glow, _customGlow.Value);
        }
        return specs;
    }

    public override void ReloadCustomModel()
    {
        if (!Prefab) return;
        // Forget graded textures so freshly loaded ones are graded again.
        GradedTextures.Clear();
        foreach (var t in Prefab.GetComponentsInChildren<Transform>(true))
            if (t && t.name == PrefabName + "_model") UnityEngine.Object.DestroyImmediate(t.gameObject);
        var shared = Prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
        if (!UsePerBoneModels(Prefab)) UseCustomModel(Prefab, shared);
    }

    /// <summary>If the pack has a folder named after the item, its .obj files replace the
    /// item's attach_ pieces, one piece per file, named after the file.</summary>
    private bool UsePerBoneModels(GameObject prefab)
    {
        string dir = Path.Combine(ModelUtil.CustomModelDir, PrefabName);
        if (!Directory.Exists(dir)) return false;
        string[] files = Directory.GetFiles(dir, "*.obj");
        if (files.Length == 0) return false;

        // Remember the vanilla pieces' material and layer before removing them.
        var old = new List<GameObject>();
        foreach (Transform bone in prefab.transform)
            if (bone.name.StartsWith("attach_"))
            {
                // Only the first run reads the vanilla pieces. On a reload the attach_ children
                // are the custom ones, and the stored material and layer are kept.
                if (!_pieceBaseMat)
                {
                    var rend = bone.GetComponentInChildren<Renderer>(true);
                    if (rend) _pieceBaseMat = rend.sharedMaterial;
                    _pieceLayer = bone.gameObject.layer;
                }
                old.Add(bone.gameObject);
            }
        // Destroyed after the loop, since destroying while iterating the children would disturb
        // the enumeration.
        foreach (var o in old) UnityEngine.Object.DestroyImmediate(o);

        var mat = _pieceBaseMat;
        // -1 means no attach_ piece was ever found; then the prefab's own layer is used.
        int layer = _pieceLayer >= 0 ? _pieceLayer : prefab.layer;
        foreach (string file in files)
        {
            string bone = Path.GetFileNameWithoutExtension(file);
            var builder = ModelUtil.LoadModelFile(file, MaxCustomMaterials, PrefabName + "/" + bone);
            if (builder == null) continue;
            var pivot = new GameObject("attach_" + bone) { layer = layer };
            pivot.SetActive(false);
            pivot.transform.SetParent(prefab.transform, false);
            ModelUtil.AddRenderer(pivot, builder, PrepareCustomMaterials(builder), mat, PrefabName + "_" + bone);
        }

        string icon = Path.Combine(dir, "icon.png");
        if (File.Exists(icon))
        {
            var sprite = ModelUtil.LoadSprite(icon);
            if (sprite) { Icon = sprite; prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons = new[] { sprite }; }
        }
        Plugin.Log.LogInfo($"{PrefabName}: attached {files.Length} custom pieces from {dir}");
        // True once any .obj file exists, even if none loaded, so the full-body model is then
        // skipped.
        return true;
    }

    private void UseCustomModel(GameObject prefab, ItemDrop.ItemData.SharedData shared)
    {
        var builder = ModelUtil.LoadCustomModel(PrefabName, 1);
        if (builder == null) return;
        var specs = PrepareCustomMaterials(builder);
        // Runs after the icon recolour in Setup, so a custom model's rendered icon replaces the
        // recoloured one.
        var model = ModelUtil.ReplaceModel(prefab, PrefabName, builder, specs, new ModelPlacement
        {
            FitToOriginal = true,
            Rotation = CustomModelRotation, Offset = CustomModelOffset,
            Scale = CustomModelScale, Stretch = CustomModelStretch
        }, MaterialFrom(CustomModelMaterialSource));

        // An actual light in the glow colour, so the piece lights its surroundings.
        if (_customLight.Value > 0)
            ModelUtil.AddGlow(model, CustomModelLightPosition, Glow, 2.5f, _customLight.Value);
        Icon = ModelUtil.RenderIcon(builder, specs, 0f, 128, Quaternion.Euler(IconView));
        shared.m_icons = new[] { Icon };
    }

    /// <summary>Grades the vanilla chest and legs paint with this item's tint, from the
    /// texture's own grayscale. An item's own paint file is used as is.</summary>
    private void RecolorBodyPaint(Material mat)
    {
        // Example: grey 0.5, Tint (1, 0.5, 0.2), brightness 1, glow 0 gives (0.5, 0.25, 0.1).
        Color tint = Tint * _customBrightness.Value;
        Color glow = Glow * (0.15f * _customGlow.Value);
        foreach (string prop in new[] { "_ChestTex", "_LegsTex" })
        {
            if (!mat.HasProperty(prop) || !mat.GetTexture(prop)) continue;
            // Relies on Recolor having run on this material first, which fills _painted. A paint
            // file of the item's own is left ungraded.
            if (_painted.TryGetValue(prop, out var own) && own) continue; // its own paint: leave as is

            var baked = ModelUtil.RecolorTexture(mat.GetTexture(prop), c =>
            {
                float v = c.grayscale;
                return new Color(Mathf.Clamp01(v * tint.r + glow.r), Mathf.Clamp01(v * tint.g + glow.g),
                    Mathf.Clamp01(v * tint.b + glow.b), c.a);
            });
            if (baked) mat.SetTexture(prop, baked);
        }
    }

    /// <summary>The material of a vanilla item, for the custom piece. An attach_ piece's
    /// material is preferred over any other renderer's.</summary>
    private Material MaterialFrom(string prefabName)
    {
        // Null when there is no source name, FindVanilla is unset or the item is not found. Then
        // ReplaceModel gets no material.
        var prefab = prefabName != null ? FindVanilla?.Invoke(prefabName) : null;
        if (!prefab) return null;
        foreach (Transform bone in prefab.transform)
            if (bone.name.StartsWith("attach_"))
            {
                var r = bone.GetComponentInChildren<Renderer>(true);
                if (r) return r.sharedMaterial;
            }
        var any = prefab.GetComponentInChildren<Renderer>(true);
        return any ? any.sharedMaterial : null;
    }

    /// <summary>textures/{PrefabName}{prop}.png in the custom model folder, or null.
    /// Colour textures are laid over the vanilla texture's shading; the others are used as is.</summary>
    private Texture2D Painted(string prop, Texture vanilla)
    {
        // A missing or unreadable file is cached as null too, so the disk is checked only once per
        // property. The key is the property name alone: the first material to ask sets the vanilla
        // shading for every material of this item.
        if (_painted.TryGetValue(prop, out var cached)) return cached;
        string path = Path.Combine(ModelUtil.CustomModelDir, "textures", PrefabName + prop + ".png");
        if (File.Exists(path))
            try
            {
                cached = ModelUtil.LoadTexture(path,
                    prop.Contains("Bump") || prop.Contains("Metal"));
                if (cached && ShadedProps.Contains(prop))
                    cached = OverVanillaShading(cached, vanilla ? ModelUtil.ReadableCopy(vanilla) : null);
                if (cached)
                    Plugin.Log.LogInfo($"{PrefabName}: {prop} from {Path.GetFileName(path)}, replacing vanilla '{(vanilla ? vanilla.name : "none")}'");
                else Plugin.Log.LogWarning($"{PrefabName}: could not read {path}");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"{PrefabName}: could not use {path}: {e.Message}");
                cached = null;
            }
        _painted[prop] = cached;
        return cached;
    }

    /// The neutral textures are bare colour — the vanilla ones carry the armour's folds,
    /// edges and wear as shading. The vanilla shading is kept as a tint over the painted
    /// base: its own shadows stay dark and its own lights stay light. Alpha comes from the vanilla texture.
    private static readonly HashSet<string> ShadedProps = new() { "_MainTex", "_ChestTex", "_LegsTex" };

    /// Relative local luminance: for every pixel, its brightness against the average of the
    /// covered pixels in a box of the given radius around it, using summed-area tables.
    private static float[] LocalShading(Color[] px, int w, int h, int radius)
    {
        var sumCol = new double[(w + 1) * (h + 1)];
        var sumCov = new int[(w + 1) * (h + 1)];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                var c = px[y * w + x];
                bool cov = c.a > 0.5f;
                int i = (y + 1) * (w + 1) + x + 1;
                // Summed-area tables with one extra zero row and column, so no border checks are
                // needed: i-1 is the cell to the left, i-w-1 the one above and i-w-2 the one
                // above-left. Only pixels with alpha above 0.5 count as covered.
                sumCol[i] = (cov ? c.grayscale : 0) + sumCol[i - 1] + sumCol[i - w - 1] - sumCol[i - w - 2];
                sumCov[i] = (cov ? 1 : 0) + sumCov[i - 1] + sumCov[i - w - 1] - sumCov[i - w - 2];
            }
        var shade = new float[w * h];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                int x0 = Mathf.Max(0, x - radius), x1 = Mathf.Min(w, x + radius + 1);
                int y0 = Mathf.Max(0, y - radius), y1 = Mathf.Min(h, y + radius + 1);
                // Box sum from four table corners. The box is cut at the texture edges, so edge
                // pixels average fewer neighbours.
                int r = y0 * (w + 1), r2 = y1 * (w + 1);
                int cnt = sumCov[r2 + x1] - sumCov[r + x1] - sumCov[r2 + x0] + sumCov[r + x0];
                // With no covered pixel in the box the average falls back to 0.5.
                double local = cnt > 0 ? (sumCol[r2 + x1] - sumCol[r + x1] - sumCol[r2 + x0] + sumCol[r + x0]) / cnt : 0.5;
                // The 0.02 keeps black areas from dividing by zero. Example: grey 0.3 against an
                // average of 0.5 gives 0.3 / 0.52 ≈ 0.58. The clamp to 0.4–1.6 keeps isolated
                // specks from going black or blown out.
                shade[y * w + x] = Mathf.Clamp((float)(px[y * w + x].grayscale / (local + 0.02)), 0.4f, 1.6f);
            }
        return shade;
    }

    private static Texture2D OverVanillaShading(Texture2D paint, Texture2D vanilla)
    {
        var pix = paint.GetPixels();
        int w = paint.width, h = paint.height;
        float[] shade = null;
        Color[] vp = null;
        int vw = 0, vh = 0;
        // The box radius follows the vanilla width: 512 px gives 32, and anything under 32 px wide
        // gives the minimum of 2.
        if (vanilla) { vw = vanilla.width; vh = vanilla.height; vp = vanilla.GetPixels(); shade = LocalShading(vp, vw, vh, Mathf.Max(2, vw / 16)); }

        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                int i = y * w + x;
                var c = pix[i];
                // Without a vanilla texture the paint is used flat, fully opaque.
                if (vanilla == null) { pix[i] = new Color(c.r, c.g, c.b, 1f); continue; }

                // Maps the centre of a paint pixel into vanilla pixel space for bilinear sampling.
                // Example: paint 1024 wide over vanilla 512 wide, x = 10 gives 10.5 * 512 / 1024 -
                // 0.5 = 4.75, a blend of columns 4 and 5.
                float fx = Mathf.Clamp((x + 0.5f) * vw / w - 0.5f, 0, vw - 1);
                float fy = Mathf.Clamp((y + 0.5f) * vh / h - 0.5f, 0, vh - 1);
                int x0 = (int)fx, y0 = (int)fy, x1 = Mathf.Min(x0 + 1, vw - 1), y1 = Mathf.Min(y0 + 1, vh - 1);
                float tx = fx - x0, ty = fy - y0;
                float Lerp2(float a, float b, float c, float d)
                    => Mathf.Lerp(Mathf.Lerp(a, b, tx), Mathf.Lerp(c, d, tx), ty);

                // Vanilla shading, faded out where the paint is transparent; alpha from the vanilla texture.
                float s = Mathf.Lerp(1f, Lerp2(shade[y0 * vw + x0], shade[y0 * vw + x1], shade[y1 * vw + x0], shade[y1 * vw + x1]), c.a);
                // The output alpha is taken only from the vanilla texture. The paint's own alpha
                // only fades the shading.
                float wear = Lerp2(vp[y0 * vw + x0].a, vp[y0 * vw + x1].a, vp[y1 * vw + x0].a, vp[y1 * vw + x1].a);
                pix[i] = new Color(Mathf.Clamp01(c.r * s), Mathf.Clamp01(c.g * s), Mathf.Clamp01(c.b * s), wear);
            }

        var tex = new Texture2D(w, h, TextureFormat.RGBA32, true) { name = paint.name };
        tex.SetPixels(pix);
        tex.Apply(true);
        // Both inputs are destroyed here, so callers must not use them after this call.
        UnityEngine.Object.Destroy(paint);
        UnityEngine.Object.Destroy(vanilla);
        return tex;
    }

    private int _pieceLayer = -1;

    /// <summary>Copies a vanilla material and swaps in our textures, so the
    /// model keeps the game's shaders and lighting.</summary>
    private Material Recolor(Material source)
    {
        // A missing material is passed through unchanged. Otherwise each call makes a new copy, so
        // vanilla materials are never altered.
        if (!source) return source;
        var mat = new Material(source) { name = source.name + "_" + PrefabName };
        // Same filename convention as the model: deathsquito_MainTex.png,
        // deathsquito_BumpMap.png, deathsquito_MetalGloss.png — dropped in beside
        // the model they replace those vanilla textures too.
        foreach (string prop in mat.GetTexturePropertyNames())
        {
            var painted = Painted(prop, mat.GetTexture(prop));
            if (painted) mat.SetTexture(prop, painted);
        }
        // Multiplies rather than replaces, so the source's own base colour still shows.
        if (mat.HasProperty("_Color")) mat.SetColor("_Color", source.GetColor("_Color") * Tint);
        // Only materials that already glow get the glow colour, so dark materials don't start
        // glowing.
        if (mat.HasProperty("_EmissionColor") && source.GetColor("_EmissionColor").maxColorComponent > 0.01f)
            mat.SetColor("_EmissionColor", Glow * _glowIntensity.Value);
        return mat;
    }
}
