/*
 * Defines a dual-wield weapon built from the vanilla KnifeSkollAndHati prefab, with its recipe,
 * damage, materials and a procedural model. BindConfig must run before Setup, which reads the aura
 * option without a null check. When the aura is on, Setup clones the particle systems under the
 * StaffSkeleton's "equiped" child onto the skinned blades in hand and onto each mesh on the back.
 * The clones are resized, multiplied and recoloured fel green. DecorateModel centres the dropped
 * model among the vanilla knives beside it.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace MysticalWeapons.Weapons
{
    // A pair of fel-green twin blades, made from the vanilla Skoll and Hati
    // knives: dual-wield, with a fel flame aura borrowed from the Dead Raiser.
    internal class Warglaives : MysticalWeapon
    {
        /// <summary>
        /// Indices 0 and 1 follow the order of the two entries in Materials: blade first, grip
        /// second.
        /// </summary>
        private const int Blade = 0;
        private const int Grip = 1;

        private static readonly Color FelColor = new Color(0.4f, 1f, 0.3f);

        private ConfigEntry<bool> _aura;
        private ConfigEntry<float> _auraSize;
        private ConfigEntry<float> _auraDensity;
        private ConfigEntry<float> _glow;

        public override string PrefabName => "WarglaivesOfAzzinoth";
        public override string[] SourcePrefabs => new[] { "KnifeSkollAndHati" };
        public override string DisplayName => "Warglaives of Azzinoth";

        public override string Description
            => "Twin blades torn from the guardian of the Black Temple.";

        protected override string DefaultRecipe
            => "KnifeSkollAndHati:1,FlametalNew:15,SurtlingCore:6";
        protected override string DefaultStation => "blackforge";
        protected override int DefaultStationLevel => 3;
        protected override string DefaultDamage => "slash:63,pierce:63,poison:30";
        protected override string DefaultDamagePerLevel => "slash:1,pierce:1,poison:3";
        protected override bool DualWield => true;
        protected override bool CleanMaterials => true;

        protected override Vector3 ModelRotation => new Vector3(0f, -110f, 0f);
        protected override Vector3 IconView => new Vector3(0f, 90f, 0f);

        public override void BindConfig(ConfigFile cfg)
        {
            base.BindConfig(cfg);
            _aura = cfg.Bind(PrefabName, "FelAura", true,
                "Fel green aura around the blades, in hand and holstered on the back.");
            _auraSize = cfg.Bind(PrefabName, "FelAuraSize", 0.15f,
                "Size of the fel flames, relative to the Dead Raiser's.");
            _auraDensity = cfg.Bind(PrefabName, "FelAuraDensity", 3f,
                "How many fel flames, relative to the Dead Raiser's.");
            _glow = cfg.Bind(PrefabName, "FelGlowStrength", 1.5f,
                "How brightly the fel blades glow (0 = not at all). Brighter blades give off a halo. Needs the models folder.");
        }

        /// <summary>
        /// Checked on every read, so adding or removing the model file changes the glow the next
        /// time Materials is read.
        /// </summary>
        private bool Textured => File.Exists(Path.Combine(ModelUtil.CustomModelDir, PrefabName + ".obj"));

        // The blade glows at the configured strength only with a custom model;
        // the procedural one gets a faint glow.
        public override MaterialSpec[] Materials => new[]
        {
            new MaterialSpec(new Color(0.35f, 0.9f, 0.3f), 0.8f, FelColor * (Textured ? _glow?.Value ?? 1.5f : 0.25f)),
            new MaterialSpec(new Color(0.3f, 0.2f, 0.12f), 0.6f),
        };

        protected override void Setup(GameObject prefab, ItemDrop.ItemData.SharedData shared)
        {
            // Logged before base.Setup, so it shows the damage as the source prefab carries it.
            Plugin.Log.LogInfo(PrefabName + ": Skoll and Hati deal " + DescribeDamage(shared.m_damages)
                + ", per level " + DescribeDamage(shared.m_damagesPerLevel));
            base.Setup(prefab, shared);
            if (_aura.Value) AddAura(prefab);
        }

        // The Dead Raiser's own flame particles, tinted fel green, attached to
        // the blades in hand and holstered on the back.
        private void AddAura(GameObject prefab)
        {
            var staff = FindVanilla("StaffSkeleton");
            // Only particle systems whose direct parent is named "equiped" are taken, inactive
            // ones included.
            var sources = staff
                ? staff.GetComponentsInChildren<ParticleSystem>(true)
                    .Where(p => p.transform.parent && p.transform.parent.name == "equiped")
                    .ToArray()
                : new ParticleSystem[0];
            // Without a source the prefab is left as it is, with no aura.
            if (sources.Length == 0)
            {
                Plugin.Log.LogWarning(PrefabName + ": no Dead Raiser (StaffSkeleton) particles found, blades stay without an aura");
                return;
            }
            foreach (var p in sources)
            {
                var r = p.GetComponent<ParticleSystemRenderer>();
                var main = p.main;
                Plugin.Log.LogInfo(PrefabName + ": borrowing StaffSkeleton particles '" + p.name + "' (under '" + p.transform.parent?.name
                    + "', material '" + (r && r.sharedMaterial ? r.sharedMaterial.name : "") + "', shader '" + (r && r.sharedMaterial ? r.sharedMaterial.shader.name : "")
                    + "', " + $"rate {p.emission.rateOverTimeMultiplier:0.#}, size {main.startSizeMultiplier:0.###}, life {main.startLifetimeMultiplier:0.##}, "
                    + $"colour {main.startColor.color}, shape {p.shape.shapeType})");
            }

            // The blades in hand are skinned; those on the back are plain meshes.
            var handParent = prefab.transform.Find("attach_skin");
            // The first skinned renderer that has a mesh, since the mesh shape needs one to emit
            // from.
            var handRenderer = handParent
                ? handParent.GetComponentsInChildren<SkinnedMeshRenderer>(true).FirstOrDefault(s => s.sharedMesh)
                : null;
            if (handRenderer)
                AddAura(sources, handRenderer.transform, handRenderer,
                    _auraSize.Value, _auraDensity.Value);
            var backParent = prefab.transform.Find("attach_back");
            // Every mesh renderer under attach_back gets its own copy of each source.
            if (backParent)
                foreach (var back in backParent.GetComponentsInChildren<MeshRenderer>(true))
                    AddAura(sources, back.transform, back,
                        _auraSize.Value, _auraDensity.Value);
        }

        private static void AddAura(ParticleSystem[] sources, Transform parent, Renderer emitter,
            float size, float density)
        {
            foreach (var source in sources)
            {
                // Instantiated as a child with worldPositionStays false; the local transform is
                // then reset so the emitter sits exactly on the blade.
                var go = UnityEngine.Object.Instantiate(source.gameObject, parent, false);
                go.name = "fel_" + source.name;
                // Only the emitter itself is kept, without its children.
                foreach (Transform t in go.transform)
                    UnityEngine.Object.Destroy(t.gameObject);
                go.transform.localPosition = Vector3.zero;
                go.transform.localRotation = Quaternion.identity;
                go.transform.localScale = Vector3.one;
                // Forced active so a source that was disabled on the staff still plays here.
                go.SetActive(true);
                var ps = go.GetComponent<ParticleSystem>();
                var main = ps.main;
                main.playOnAwake = true;
                // World simulation leaves emitted flames behind as the blade moves, instead of
                // carrying them along.
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                // Local scaling uses only the emitter's own scale, set to one above, so the
                // holder's scale does not resize the flames.
                main.scalingMode = ParticleSystemScalingMode.Local;
                // With the default 0.15, flames start at 15% of the source size.
                main.startSizeMultiplier *= size;
                // Rounded up: a source limit of 7 at density 0.5 gives ceil(3.5) = 4, and 1000 at
                // the default 3 gives 3000.
                main.maxParticles = Mathf.CeilToInt(main.maxParticles * density);
                var em = ps.emission;
                em.rateOverTimeMultiplier *= density;
                // Recoloured fel green, keeping the source's alpha and fade.
                main.startColor = new ParticleSystem.MinMaxGradient(new Color(FelColor.r, FelColor.g, FelColor.b, StartAlpha(main.startColor)));
                var col = ps.colorOverLifetime;
                if (col.enabled)
                {
                    // White colour keys leave the hue to the start colour, which Unity multiplies
                    // by the lifetime colour; only the alpha keys are kept, with a fade from 1 to
                    // 0 when the source has no gradient.
                    var g = new Gradient();
                    g.SetKeys(
                        new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                        col.color.gradient?.alphaKeys
                            ?? new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
                    col.color = new ParticleSystem.MinMaxGradient(g);
                }
                // Emitted from the surface of the blade it is attached to.
                var shape = ps.shape;
                shape.enabled = true;
                // Offsets from the source shape are cleared so emission follows the blade mesh
                // itself.
                shape.position = Vector3.zero;
                shape.rotation = Vector3.zero;
                shape.scale = Vector3.one;
                if (emitter is SkinnedMeshRenderer skinned)
                {
                    shape.shapeType = ParticleSystemShapeType.SkinnedMeshRenderer;
                    shape.skinnedMeshRenderer = skinned;
                }
                else
                {
                    shape.shapeType = ParticleSystemShapeType.MeshRenderer;
                    // Any non-skinned emitter is cast to MeshRenderer; the caller passes only
                    // these two kinds.
                    shape.meshRenderer = (MeshRenderer)emitter;
                }
                // A copy of the particle material, tinted fel green.
                var r = go.GetComponent<ParticleSystemRenderer>();
                if (r && r.sharedMaterial)
                {
                    // A new copy, so the staff's own shared material keeps its colours.
                    var m = new Material(r.sharedMaterial) { name = "fel_" + r.sharedMaterial.name };
                    foreach (var prop in new[] { "_Color", "_TintColor", "_EmissionColor" })
                        if (m.HasProperty(prop))
                            m.SetColor(prop, new Color(FelColor.r, FelColor.g, FelColor.b, m.GetColor(prop).a));
                    r.sharedMaterial = m;
                }
            }
        }

        // Alpha of a start colour in any of the Unity gradient modes.
        private static float StartAlpha(ParticleSystem.MinMaxGradient c)
        {
            // For example, TwoColors with alphas 0.3 and 0.8 gives 0.8; gradients are sampled at
            // time 0, the particle's birth.
            switch (c.mode)
            {
                case ParticleSystemGradientMode.Color: return c.color.a;
                case ParticleSystemGradientMode.TwoColors: return Mathf.Max(c.colorMin.a, c.colorMax.a);
                case ParticleSystemGradientMode.TwoGradients: return Mathf.Max(c.gradientMin.Evaluate(0f).a, c.gradientMax.Evaluate(0f).a);
                // Gradient and RandomColor read the single gradient; with none set, the result is
                // fully opaque.
                default: return c.gradient?.Evaluate(0f).a ?? 1f;
            }
        }

        // Centres the model between the vanilla knives beside it and turns
        // their upgrade glow off.
        public override void DecorateModel(GameObject model)
        {
            var parent = model.transform.parent;
            var sum = Vector3.zero;
            // Counts only siblings that have a mesh; the model itself is skipped.
            var count = 0;
            foreach (Transform leftover in parent)
            {
                if (leftover == model.transform) continue;
                var glow = leftover.Find("UpgraderGlow");
                if (glow) glow.gameObject.SetActive(false);
                var mesh = leftover.GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh)
                {
                    // Each sibling's mesh centre is taken to world space and back into the shared
                    // parent's space, so all centres can be averaged.
                    sum += parent.InverseTransformPoint(leftover.TransformPoint(mesh.bounds.center));
                    count++;
                }
            }
            // With no vanilla mesh beside it, the model keeps its position.
            if (count == 0) return;
            // The model must carry a MeshFilter with a mesh, whose bounds centre is the point to
            // be centred.
            var centre = model.GetComponent<MeshFilter>().sharedMesh.bounds.center;
            // Moves the model so its mesh centre, rotated and scaled by localScale.x alone, lands
            // on the average: knives at x −0.1 and 0.1 average to 0, and a model centre of (0,
            // 0.2, 0) with no rotation and scale 1 gives localPosition (0, −0.2, 0).
            model.transform.localPosition = sum / count
                - model.transform.localRotation * (centre * model.transform.localScale.x);
            Plugin.Log.LogInfo($"{PrefabName}: dropped model centred at {sum / count} between {count} vanilla knives, their glow off");
        }

        public override void BuildModel(MeshBuilder b)
        {
            b.Blade(Blade, new[] {
                new MeshBuilder.Station(0.060f, 0.030f, 0.008f),
                new MeshBuilder.Station(0.350f, 0.025f, 0.007f),
                new MeshBuilder.Station(0.450f, 0.000f, 0.002f) });
            b.Prism(Grip, -0.08f, 0.06f, 0.015f, 8, 0f);
        }
    }
}
