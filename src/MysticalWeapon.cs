/*
 * Defines a base class for weapon items that build their own mesh, icon and world model from
 * config and code. BindConfig adds the damage settings, and it has to run before Setup whenever
 * HasDamage is true, because Setup reads those entries. Setup then takes a model from
 * ModelUtil.LoadCustomModel or, when that returns null, from BuildModel. It textures the model,
 * renders the icon, parses the damage strings into the item's shared data and swaps the prefab's
 * model. Subclasses supply materials, geometry and placement through the virtual members, and can
 * add extra parts in DecorateModel.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MysticalWeapons
{
    internal abstract class MysticalWeapon : MysticalItem
    {
        /// <summary>
        /// Subclasses give these in the same "type:amount" list format that ParseDamage reads; they
        /// become the config defaults only, and the value users set wins.
        /// </summary>
        protected virtual string DefaultDamage => "";
        protected virtual string DefaultDamagePerLevel => "";
        protected virtual float ModelScale => 1f;
        protected virtual bool AutoAlign => true;
        protected virtual Vector3 ModelRotation => Vector3.zero;
        protected virtual Vector3 ModelOffset => Vector3.zero;
        protected virtual bool HasDamage => true;
        protected virtual bool CleanMaterials => false;
        protected virtual bool DualWield => false;
        protected virtual bool WristMounted => false;

        public virtual float IconAngle => -45f;
        protected virtual Vector3 IconView => Vector3.zero;

        /// <summary>
        /// Both entries stay null when HasDamage is false, which is why Setup reads them only under
        /// the same check.
        /// </summary>
        private ConfigEntry<string> _damage, _damagePerLevel;

        public abstract MaterialSpec[] Materials { get; }
        public abstract void BuildModel(MeshBuilder b);

        public override void BindConfig(ConfigFile cfg)
        {
            base.BindConfig(cfg);
            string s = PrefabName;
            if (HasDamage)
            {
                _damage = cfg.Bind(s, "Damage", DefaultDamage, "Damage types, e.g. slash:80,pierce:20. Types: blunt slash pierce chop pickaxe fire frost lightning poison spirit");
                _damagePerLevel = cfg.Bind(s, "DamagePerLevel", DefaultDamagePerLevel, "Extra damage per upgrade level.");
            }
        }

        protected override void Setup(GameObject prefab, ItemDrop.ItemData.SharedData shared)
        {
            // A custom model file takes precedence. When one loads, BuildModel is never called and
            // only the grain pass runs on its textures.
            MeshBuilder builder = ModelUtil.LoadCustomModel(PrefabName, Materials.Length);
            if (builder == null)
            {
                builder = new MeshBuilder(Materials.Length)
                {
                    ProjectUvs = Plugin.TexturedModels.Value && Materials.Any(m => !string.IsNullOrEmpty(m.Texture)),
                };
                BuildModel(builder);
                if (Plugin.TexturedModels.Value) BorrowTextures(builder);
            }
            else if (Plugin.TexturedModels.Value)
            {
                AddGrain(builder);
            }
            // The icon and the world model both use this texture-merged material list, so they
            // match.
            MaterialSpec[] materials = ModelUtil.WithTextures(Materials, builder);
            Icon = ModelUtil.RenderIcon(builder, materials, IconAngle, 128, Quaternion.Euler(IconView));

            if (HasDamage)
            {
                // Both strings are read at setup time, so a config change takes effect only when
                // Setup runs again.
                shared.m_damages = ParseDamage(_damage.Value);
                shared.m_damagesPerLevel = ParseDamage(_damagePerLevel.Value);
            }
            shared.m_icons = new[] { Icon };

            ModelPlacement placement = new ModelPlacement
            {
                AutoAlign = AutoAlign,
                Rotation = ModelRotation,
                Offset = ModelOffset,
                Scale = ModelScale,
                CleanMaterials = CleanMaterials,
                WristMounted = WristMounted,
            };
            // The same world model that ReplaceModel returns is reused for the dual-wield copies
            // and handed to DecorateModel, so any decoration lands on the placed model.
            GameObject worldModel = ModelUtil.ReplaceModel(prefab, PrefabName, builder, materials, placement, null);
            if (DualWield)
            {
                ModelUtil.ReplaceSkinnedModel(prefab, PrefabName, worldModel, placement);
                ModelUtil.AddCrossedBackModel(prefab, PrefabName, worldModel, placement);
            }
            DecorateModel(worldModel);
        }

        /// <summary>Textures every part from the vanilla weapon named by MaterialSpec.Texture.</summary>
        private void BorrowTextures(MeshBuilder builder)
        {
            MaterialSpec[] materials = Materials;
            // The array has one slot per material, and parts without a usable texture keep a null
            // slot. AddGrain later checks for this null.
            builder.Textures = new Texture2D[materials.Length];
            for (int i = 0; i < materials.Length; i++)
            {
                if (string.IsNullOrEmpty(materials[i].Texture)) continue;
                // The material's Color tints the borrowed texture. Two parts that share a source
                // texture and a colour get the same cached texture from VanillaTextures.
                Texture2D texture = VanillaTextures.Get(materials[i].Texture, materials[i].Color, FindVanilla);
                if (!texture)
                {
                    Plugin.Log.LogWarning($"{PrefabName}: no texture from '{materials[i].Texture}', part {i} stays a flat colour");
                    continue;
                }
                builder.Textures[i] = texture;
                // UV scaling happens only after a texture is found, so a part that falls back to
                // flat colour keeps its original UVs.
                builder.ScaleUvs(i, materials[i].Tiling);
            }
        }

        /// <summary>Overlays a vanilla texture's grain and surface detail over the texture a part already has.</summary>
        private void AddGrain(MeshBuilder builder)
        {
            MaterialSpec[] materials = Materials;
            for (int i = 0; i < materials.Length; i++)
            {
                // A part with no grain name, or with a strength of zero or less, is left as it is.
                if (string.IsNullOrEmpty(materials[i].Grain) || materials[i].GrainStrength <= 0f) continue;
                // Custom models may carry fewer textures than materials, or none at all, so the
                // index is bounds-checked before use.
                Texture2D target = builder.Textures != null && i < builder.Textures.Length ? builder.Textures[i] : null;
                if (!target) continue;
                if (VanillaTextures.Overlay(target, materials[i].Grain, materials[i].GrainRepeats, materials[i].GrainStrength, FindVanilla))
                    Plugin.Log.LogInfo($"{PrefabName}: laid '{materials[i].Grain}' grain over part {i} at strength {materials[i].GrainStrength:0.00}");
                else
                    Plugin.Log.LogWarning($"{PrefabName}: no grain from '{materials[i].Grain}', part {i} keeps its own texture");
            }
        }

        /// <summary>
        /// Hook that runs last in Setup on the placed world model. The base version does nothing.
        /// </summary>
        public virtual void DecorateModel(GameObject model) { }

        /// <summary>The non-zero damage types as "slash:80,pierce:20", for the log.</summary>
        protected static string DescribeDamage(HitData.DamageTypes damage) => string.Join(",",
            typeof(HitData.DamageTypes).GetFields()
                .Where(f => f.FieldType == typeof(float) && (float)f.GetValue(damage) != 0f)
                .Select(f => $"{f.Name.Substring(2)}:{(float)f.GetValue(damage):0.#}"));

        /// <summary>"slash:80,pierce:20" to damage types.</summary>
        protected static HitData.DamageTypes ParseDamage(string spec)
        {
            // The struct is boxed once so that FieldInfo.SetValue writes into this single boxed
            // copy. Setting fields on an unboxed struct would change a temporary copy and lose
            // every value.
            object d = new HitData.DamageTypes();
            foreach (string part in spec.Split(','))
            {
                string[] kv = part.Split(':');
                if (kv.Length != 2) continue;
                // Type names are trimmed and lower-cased before the prefix is added. For example,
                // " Slash : 80" resolves to the field m_slash with the value 80.
                FieldInfo field = typeof(HitData.DamageTypes).GetField("m_" + kv[0].Trim().ToLowerInvariant());
                // Values are parsed with the invariant culture, so "2.5" works in every locale. An
                // unknown type or an unparsable amount is logged and skipped, and the other
                // entries still apply.
                if (field == null || !float.TryParse(kv[1].Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float value))
                { Plugin.Log.LogWarning($"Bad damage entry '{part}'"); continue; }
                // A type that appears twice keeps the last value given.
                field.SetValue(d, value);
            }
            return (HitData.DamageTypes)d;
        }
    }
}
