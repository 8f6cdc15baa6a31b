/*
 * Turns a cloned vanilla armor prefab into a configurable variant and can swap its geometry for
 * custom models. BindConfig adds armor and colour keys to the item's section, and Setup writes the
 * armor values. Setup then copies and tints every mesh material, the body-paint material, lights,
 * particles and the icon with Tint and Glow before trying custom models. A Models/<PrefabName>
 * folder of .obj files becomes one attach_ child per bone; otherwise a single whole-model file is
 * fitted over the original mesh. Both paths grade textures through a static set shared by every
 * armor item, which ReloadCustomModel clears before rebuilding on the existing prefab.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MysticalWeapons
{
    /// <summary>
    /// Subclasses supply the default armor and tint and may override the placement and grading
    /// hooks; every value they give is only a config default, and the bound config value is what
    /// gets applied.
    /// </summary>
    internal abstract class MysticalArmor : MysticalItem
    {
        protected abstract float DefaultArmor { get; }
        protected abstract Color DefaultTint { get; }
        protected virtual float DefaultArmorPerLevel => 2f;
        /// <summary>
        /// With a black Glow, Recolor's emission, lights and particle start colours all become
        /// black.
        /// </summary>
        protected virtual Color DefaultGlow => Color.black;
        /// <summary>
        /// Euler angles in degrees, used only for the icon rendered from a whole custom model; the
        /// default turns it 200 degrees about Y.
        /// </summary>
        protected virtual Vector3 IconView => new Vector3(0f, 200f, 0f);

        // Placement of a custom <PrefabName>_model.obj that replaces the vanilla mesh. The Tint and Glow
        // settings still apply.
        protected virtual Vector3 CustomModelRotation => Vector3.zero;
        /// <summary>
        /// Offset, scale and stretch go into the ModelPlacement in UseCustomModel, which sets
        /// FitToOriginal.
        /// </summary>
        protected virtual Vector3 CustomModelOffset => Vector3.zero;
        protected virtual float CustomModelScale => 1f;
        protected virtual Vector3 CustomModelStretch => Vector3.one;
        /// <summary>
        /// Position handed to AddGlow, which is only called when CustomModelLight is above 0.
        /// </summary>
        protected virtual Vector3 CustomModelLightPosition => Vector3.zero;
        // Name of a vanilla prefab whose material is borrowed for the custom model.
        protected virtual string CustomModelMaterialSource => null;

        // Defaults for grading a custom model: the texture is multiplied by Tint x CustomModelBrightness,
        // and glows in the Glow colour at CustomModelGlow.
        protected virtual float DefaultCustomBrightness => 1f;
        protected virtual float DefaultCustomGlow => 0f;
        // Intensity of a soft light in the piece's Glow colour around it; 0 = off.
        protected virtual float DefaultCustomLight => 0f;

        /// <summary>
        /// Passed to ModelUtil.LoadModelFile for each per-bone file, while the whole-model path
        /// passes 1 to LoadCustomModel.
        /// </summary>
        private const int MaxCustomMaterials = 8;

        /// <summary>
        /// These stay null until BindConfig runs, so BindConfig must come before Setup,
        /// ReloadCustomModel or any Tint or Glow read.
        /// </summary>
        private ConfigEntry<float> _armor, _armorPerLevel;
        private ConfigEntry<Color> _tint, _glow;
        private ConfigEntry<float> _glowIntensity;
        private ConfigEntry<float> _customBrightness, _customGlow, _customLight;

        /// <summary>
        /// Reads the live config value on each access, so a changed setting shows up in the next
        /// recolour or rebuild.
        /// </summary>
        protected Color Tint => _tint.Value;
        protected Color Glow => _glow.Value;

        /// <summary>
        /// The base call binds Enabled, recipe and station keys first, and the armor keys join the
        /// same PrefabName section.
        /// </summary>
        public override void BindConfig(ConfigFile cfg)
        {
            base.BindConfig(cfg);
            var sec = PrefabName;
            _armor = cfg.Bind(sec, "Armor", DefaultArmor, "Base armor value.");
            _armorPerLevel = cfg.Bind(sec, "ArmorPerLevel", DefaultArmorPerLevel, "Extra armor per upgrade level.");
            _tint = cfg.Bind(sec, "Tint", DefaultTint, "Colour multiplied over the armor textures (RGBA hex).");
            _glow = cfg.Bind(sec, "Glow", DefaultGlow, "Colour of the armor's glowing parts (RGBA hex, black = no glow).");
            // Unlike the other defaults, 2.5 here cannot be changed by a subclass.
            _glowIntensity = cfg.Bind(sec, "GlowIntensity", 2.5f, "Brightness multiplier for the glow. The vanilla glow texture is tinted by this colour, so it needs a boost.");
            _customBrightness = cfg.Bind(sec, "CustomModelBrightness", DefaultCustomBrightness,
                "Only with a textured custom model: the texture is multiplied by Tint x this (above 1 brightens).");
            _customGlow = cfg.Bind(sec, "CustomModelGlow", DefaultCustomGlow,
                "Only with a custom model: how strongly it glows in the Glow colour, mostly on bright details. 0 = off.");
            _customLight = cfg.Bind(sec, "CustomModelLight", DefaultCustomLight,
                "Only with a custom model: intensity of a soft light in the Glow colour around the piece. 0 = off.");
        }

        /// <summary>
        /// Later steps overwrite earlier ones: a whole custom model replaces the recoloured icon
        /// with a rendered one, and per-bone models replace it only when icon.png exists.
        /// </summary>
        protected override void Setup(GameObject prefab, ItemDrop.ItemData.SharedData shared)
        {
            shared.m_armor = _armor.Value;
            shared.m_armorPerLevel = _armorPerLevel.Value;

            foreach (var r in prefab.GetComponentsInChildren<Renderer>(true))
            {
                // Only mesh and skinned renderers are retinted here; particle colours are set
                // separately below.
                if (!(r is MeshRenderer) && !(r is SkinnedMeshRenderer)) continue;
                // Each slot gets a fresh copy from Recolor and the array is assigned back, so the
                // source prefab's materials keep their colours.
                var mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++) mats[i] = Recolor(mats[i]);
                r.sharedMaterials = mats;
            }

            // The body material is copied and tinted first, and its chest and legs textures are
            // then recoloured on that copy.
            if (shared.m_armorMaterial)
            {
                shared.m_armorMaterial = Recolor(shared.m_armorMaterial);
                RecolorBodyPaint(shared.m_armorMaterial);
            }

            // Lights and particles take Glow as is, without the GlowIntensity boost used on
            // emission.
            foreach (var l in prefab.GetComponentsInChildren<Light>(true)) l.color = Glow;
            foreach (var ps in prefab.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = ps.main;
                main.startColor = Glow;
            }

            if (shared.m_icons != null && shared.m_icons.Length > 0)
            {
                // If RecolorIcon returns null, the original sprite is kept; either way the icon
                // array shrinks to that one sprite.
                Icon = ModelUtil.RecolorIcon(shared.m_icons[0], Tint, Glow) ?? shared.m_icons[0];
                shared.m_icons = new[] { Icon };
            }

            // A Models/<PrefabName> folder with one model per bone is used as is; without one, the full
            // Models/<PrefabName>_model.obj replaces the mesh.
            if (!UsePerBoneModels(prefab)) UseCustomModel(prefab, shared);
        }

        // Textures already graded, so each one is graded only once.
        private static readonly HashSet<Texture2D> GradedTextures = new HashSet<Texture2D>();

        // Untextured parts take Tint x brightness as their colour; textured ones get their texture graded.
        private MaterialSpec[] PrepareCustomMaterials(MeshBuilder builder)
        {
            // One spec per submesh, with Textures indexed in step with Tris; emission is Glow
            // times half of CustomModelGlow, so a glow of 2 with Glow (1, 0.5, 0) gives (1, 0.5,
            // 0).
            var specs = new MaterialSpec[builder.Tris.Length];
            for (int i = 0; i < specs.Length; i++)
            {
                specs[i] = new MaterialSpec(Color.white, 0.7f, Glow * (_customGlow.Value * 0.5f));
                var tex = builder.Textures[i];
                // An untextured part takes Tint x brightness, e.g. Tint (0.8, 0.8, 1) at 1.5 gives
                // rgb (1.2, 1.2, 1.5); a textured one keeps white so the graded texture shows as
                // it is.
                if (!tex) { specs[i].Color = Tint * _customBrightness.Value; continue; }
                // Add returns false for a texture already present; since the set is static, a
                // texture shared by two armor items keeps the grade of whichever was built first.
                if (GradedTextures.Add(tex))
                    ModelUtil.GradeTexture(tex, Tint * _customBrightness.Value, Glow, _customGlow.Value);
            }
            return specs;
        }

        // Rebuilds the custom model on the existing prefab.
        public override void ReloadCustomModel()
        {
            // Nothing to rebuild before GetOrCreatePrefab has made the prefab.
            if (!Prefab) return;
            // Fresh grades of changed textures.
            GradedTextures.Clear();
            // Clear the previous model before rebuilding.
            foreach (var t in Prefab.GetComponentsInChildren<Transform>(true))
                if (t && t.name == PrefabName + "_model") UnityEngine.Object.DestroyImmediate(t.gameObject);
            // Only the custom models are rebuilt; the materials and icon tinted in Setup stay as
            // they are.
            var shared = Prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            // FindVanilla is null here, so MaterialFrom returns null and a rebuilt whole model
            // gets no borrowed material.
            if (!UsePerBoneModels(Prefab)) UseCustomModel(Prefab, shared);
        }

        /// <summary>
        /// Cached from the first vanilla attach_ piece, where -1 means none seen; the cache
        /// survives reloads, after which only custom attach_ pieces remain.
        /// </summary>
        private Material _pieceBaseMat;
        private int _pieceLayer = -1;

        /// <summary>
        /// Returns false only when the folder is missing or holds no .obj files; it returns true
        /// even if every file fails to load, leaving the prefab with no attach_ pieces.
        /// </summary>
        private bool UsePerBoneModels(GameObject prefab)
        {
            var dir = Path.Combine(ModelUtil.CustomModelDir, PrefabName);
            if (!Directory.Exists(dir)) return false;
            var files = Directory.GetFiles(dir, "*.obj");
            if (files.Length == 0) return false;

            // Remove the existing attach pieces; the first vanilla one's material and layer are kept for
            // the custom pieces.
            var stale = new List<GameObject>();
            // Children are collected first and destroyed after the loop, so the transform's child
            // list doesn't change while it is enumerated.
            foreach (Transform c in prefab.transform)
                if (c.name.StartsWith("attach_"))
                {
                    // The cache fills once; later calls and reloads keep the vanilla values rather
                    // than reading the custom pieces made earlier.
                    if (!_pieceBaseMat)
                    {
                        var vanilla = c.GetComponentInChildren<Renderer>(true);
                        if (vanilla) _pieceBaseMat = vanilla.sharedMaterial;
                        _pieceLayer = c.gameObject.layer;
                    }
                    stale.Add(c.gameObject);
                }
            foreach (var t in stale) UnityEngine.Object.DestroyImmediate(t);

            var mat = _pieceBaseMat;
            // Falls back to the prefab's layer when no vanilla piece was found.
            int layer = _pieceLayer >= 0 ? _pieceLayer : prefab.layer;
            // Each file's name is its bone, e.g. Models/<PrefabName>/Spine.obj becomes an inactive
            // child attach_Spine parented without keeping world position.
            foreach (var f in files)
            {
                var bone = Path.GetFileNameWithoutExtension(f);
                var mesh = ModelUtil.LoadModelFile(f, MaxCustomMaterials, PrefabName + "/" + bone);
                if (mesh == null) continue;
                var go = new GameObject("attach_" + bone) { layer = layer };
                go.SetActive(false);
                go.transform.SetParent(prefab.transform, false);
                ModelUtil.AddRenderer(go, mesh, PrepareCustomMaterials(mesh), mat, PrefabName + "_" + bone);
            }
            // An icon.png in the same folder replaces the icon and the item's icon array; without
            // it the current icon stays.
            var iconFile = Path.Combine(dir, "icon.png");
            if (File.Exists(iconFile))
            {
                var icon = ModelUtil.LoadSprite(iconFile);
                if (icon) { Icon = icon; prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons = new[] { icon }; }
            }
            // Counts the .obj files found, including any that failed to load.
            Plugin.Log.LogInfo($"{PrefabName}: attached {files.Length} custom pieces from {dir}");
            return true;
        }

        /// <summary>
        /// With no model file it returns quietly, leaving the recoloured vanilla mesh in place.
        /// </summary>
        private void UseCustomModel(GameObject prefab, ItemDrop.ItemData.SharedData shared)
        {
            var mesh = ModelUtil.LoadCustomModel(PrefabName, 1);
            if (mesh == null) return;
            // The light below adds a soft glow around the piece.
            var specs = PrepareCustomMaterials(mesh);
            var piece = ModelUtil.ReplaceModel(prefab, PrefabName, mesh, specs,
                new ModelPlacement
                {
                    FitToOriginal = true,
                    Rotation = CustomModelRotation,
                    Offset = CustomModelOffset,
                    Scale = CustomModelScale,
                    Stretch = CustomModelStretch
                },
                MaterialFrom(CustomModelMaterialSource));
            if (_customLight.Value > 0f)
                ModelUtil.AddGlow(piece, CustomModelLightPosition, Glow, 2.5f, _customLight.Value);
            // The icon is rendered at 128 from the new mesh and specs with IconView applied,
            // replacing any vanilla icon.
            Icon = ModelUtil.RenderIcon(mesh, specs, 0f, 128, Quaternion.Euler(IconView));
            shared.m_icons = new[] { Icon };
        }

        // Recolors the chest and legs textures the armor paints onto the body with the Tint and Glow
        // settings.
        private void RecolorBodyPaint(Material mat)
        {
            // Body paint reuses the custom brightness and glow settings at 0.15 strength: grey 0.5
            // with Tint (1, 0.5, 0.5) and Glow (1, 0, 0) at CustomModelGlow 2 gives (0.8, 0.25,
            // 0.25), keeping the pixel's alpha.
            var tint = Tint * _customBrightness.Value;
            var glow = Glow * (0.15f * _customGlow.Value);
            foreach (var prop in new[] { "_ChestTex", "_LegsTex" })
            {
                // Either property may be absent from the shader or unset, and each is skipped on
                // its own.
                if (!mat.HasProperty(prop)) continue;
                var tex = mat.GetTexture(prop);
                if (!tex) continue;
                var recolored = ModelUtil.RecolorTexture(tex, c =>
                {
                    var g = c.grayscale;
                    return new Color(Mathf.Clamp01(g * tint.r + glow.r), Mathf.Clamp01(g * tint.g + glow.g),
                        Mathf.Clamp01(g * tint.b + glow.b), c.a);
                });
                // When RecolorTexture gives back nothing, the original texture stays on the
                // material.
                if (recolored) mat.SetTexture(prop, recolored);
            }
        }

        // Material of a vanilla prefab's attach piece, or else of its first renderer. Only available
        // while the prefab is being built.
        private Material MaterialFrom(string prefabName)
        {
            // FindVanilla is only set during GetOrCreatePrefab's Setup call; at any other time
            // this returns null.
            var vanilla = prefabName == null ? null : FindVanilla?.Invoke(prefabName);
            if (!vanilla) return null;
            // The first attach_ child that has a renderer wins over the prefab's first renderer.
            foreach (Transform c in vanilla.transform)
                if (c.name.StartsWith("attach_"))
                { var v = c.GetComponentInChildren<Renderer>(true); if (v) return v.sharedMaterial; }
            var r = vanilla.GetComponentInChildren<Renderer>(true);
            return r ? r.sharedMaterial : null;
        }

        /// <summary>
        /// Null passes through. Otherwise a copy named with the PrefabName suffix gets _Color times
        /// Tint, and its emission becomes Glow x GlowIntensity only where the source already glows
        /// above 0.01. For example, Glow (0.4, 0.2, 1) at 2.5 gives (1, 0.5, 2.5).
        /// </summary>
        private Material Recolor(Material source)
        {
            if (!source) return source;
            var m = new Material(source)
            {
                name = source.name + "_" + PrefabName
            };
            if (m.HasProperty("_Color"))
                m.SetColor("_Color", source.GetColor("_Color") * Tint);
            if (m.HasProperty("_EmissionColor") && source.GetColor("_EmissionColor").maxColorComponent > 0.01f)
                m.SetColor("_EmissionColor", Glow * _glowIntensity.Value);
            return m;
        }
    }
}
