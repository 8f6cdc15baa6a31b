/*
 * Builds a silvered copy of Nidhögg's sword with a mesh, a glowing orb and, optionally, sparks
 * borrowed from the Thundering sword, while silencing the source sword's own effects. A Harmony
 * prefix on Character.Damage rolls once per swing frame while the local player wields Thunderfury,
 * and a successful roll calls Strike. Strike damages the target and spawns a ChainLightning Aoe.
 * Static state ties these together: _nextLightning is the cooldown, _rolledFrame limits rolls, and
 * Struck with _strikeEnds lets each creature take one chain hit within a four-second window.
 */
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MysticalWeapons.Weapons;

// Nidhögg's sword, silvered, plus a chance per swing to loose chain lightning at the enemy.
internal class Thunderfury : MysticalWeapon
{
    private ConfigEntry<float> _grain;
    private ConfigEntry<bool> _orbCrackle;
    private ConfigEntry<float> _crackleSize;

    // Read by the Character.Damage patch, so bound once in BindConfig.
    internal static ConfigEntry<float> LightningChance;
    internal static ConfigEntry<float> LightningCooldown;
    internal static ConfigEntry<float> LightningDamage;

    private static readonly Color StormColor = new(0.65f, 0.85f, 1f);
    /// <summary>
    /// Frame number of the last roll, and -1 before any. Several hits landing in one frame count as
    /// one swing.
    /// </summary>
    private static int _rolledFrame = -1;

    /// <summary>
    /// Indexes into Materials: Steel is the first spec and Orb the second.
    /// </summary>
    private const int Steel = 0, Orb = 1;
    private const float OrbY = 0.4f; // height of the orb

    private const string ChainLightningPrefab = "ChainLightning";
    /// <summary>
    /// Time.time before which no new chain may start. It is set only after Strike reports success.
    /// </summary>
    private static float _nextLightning;
    private static float _strikeEnds;
    private const float StrikeWindow = 4f; // seconds a chain may go on leaping
    /// <summary>
    /// Instance IDs of creatures the current chain has already hit. Strike clears it before each
    /// new chain.
    /// </summary>
    private static readonly HashSet<int> Struck = new();
    private static readonly string[] StrikeEffects = ["fx_chainlightning_hit"];

    public override string PrefabName => "Thunderfury";
    public override string[] SourcePrefabs => ["SwordNiedhogg"];
    public override string VanillaPeer => "SwordNiedhoggLightning";
    public override string DisplayName => "Thunderfury, Blessed Blade of the Windseeker";

    public override string Description =>
        "Forged from the bindings that held Thunderaan, Prince of Air, the blade still hums with his storm. "
        + "Lightning leaps from it to all who stand against its wielder.";

    protected override bool CleanMaterials => true;
    protected override string DefaultDamage => "slash:145";
    protected override string DefaultDamagePerLevel => "slash:6";
    protected override string DefaultRecipe => "SwordNiedhoggLightning:1,FlametalNew:20,GemstoneBlue:2,Thunderstone:2";
    protected override string DefaultStation => "blackforge";
    protected override int DefaultStationLevel => 4;

    /// <summary>
    /// Also binds the static entries. Until this runs, the patch's null check lets every hit
    /// through untouched.
    /// </summary>
    public override void BindConfig(ConfigFile cfg)
    {
        base.BindConfig(cfg);
        _grain = cfg.Bind(PrefabName, "TextureGrain", 0.35f,
            "How strongly vanilla iron's grain shows on the blade and hilt (0 = off, 1 = full).");
        LightningChance = cfg.Bind(PrefabName, "LightningChance", 0.25f,
            "Chance (0 to 1) that a swing which hits a creature looses chain lightning at it. One roll per swing, however many it hits.");
        LightningCooldown = cfg.Bind(PrefabName, "LightningCooldown", 2f,
            "Minimum seconds between chain lightnings.");
        LightningDamage = cfg.Bind(PrefabName, "LightningDamage", 60f,
            "Lightning damage of each strike of the chain. Lightning hurts wet creatures more.");
        _orbCrackle = cfg.Bind(PrefabName, "OrbCrackle", true,
            "Small lightning sparks crackling around the orb.");
        _crackleSize = cfg.Bind(PrefabName, "OrbCrackleSize", 0.3f,
            "Size and amount of the orb's sparks, relative to Nidhogg the Thundering's.");
    }

    // True when a custom model replaces the built one.
    private bool Textured => File.Exists(Path.Combine(ModelUtil.CustomModelDir, PrefabName + ".obj"));

    /// <summary>
    /// _grain may not be bound yet when Materials is read, so the grain falls back to 0.35.
    /// </summary>
    public override MaterialSpec[] Materials =>
    [
        new MaterialSpec(new Color(0.7f, 0.74f, 0.8f), 0.7f).WithGrain("Iron", 4f, _grain?.Value ?? 0.35f),
        // The orb glows at 60% on the built model and in full on a custom one.
        new MaterialSpec(new Color(0.8f, 0.9f, 1f), 0.8f, Textured ? StormColor : StormColor * 0.6f),
    ];

    /// <summary>
    /// The orb prism spans 0.375 to 0.425, centred on OrbY at 0.4, where the glow and the sparks
    /// are also placed.
    /// </summary>
    public override void BuildModel(MeshBuilder b)
    {
        b.Blade(Steel,                                                          // blade
        [
            new(0.1f, 0.11f, 0.02f),
            new(0.3f, 0.07f, 0.016f),
            new(0.9f, 0.03f, 0.01f),
            new(1f, 0f, 0.002f),
        ]);
        b.Prism(Steel, 0.02f, 0.1f, 0.03f);                                    // guard
        b.Prism(Steel, -0.18f, 0.02f, 0.018f);                                 // grip
        b.Taper(Steel, -0.29f, -0.18f, 0.005f, 0.03f);                         // pommel
        b.Prism(Orb, 0.375f, 0.425f, 0.028f);                                  // orb
    }

    /// <summary>
    /// The glow always goes on, and the sparks only when OrbCrackle is on.
    /// </summary>
    public override void DecorateModel(GameObject model)
    {
        ModelUtil.AddGlow(model, new Vector3(0f, OrbY, 0f), StormColor, 1.5f, 1f);
        SilenceSourceEffects(model);
        if (_orbCrackle.Value)
            AddOrbCrackle(model);
    }

    // Turns off the source sword's own particles and lights, leaving the new model's.
    private void SilenceSourceEffects(GameObject model)
    {
        // The source sword's parts sit beside the model under its parent. A model with no parent
        // leaves nothing to silence.
        var root = model.transform.parent;
        if (!root)
            return;
        // Includes inactive objects, but skips anything under the new model. Particles are
        // silenced by deactivating their whole GameObject, while lights are only disabled.
        foreach (var particles in root.GetComponentsInChildren<ParticleSystem>(true))
        {
            if (particles.transform.IsChildOf(model.transform))
                continue;
            Plugin.Log.LogInfo(PrefabName + ": turning off Nidhögg's particles '" + particles.name + "'");
            particles.gameObject.SetActive(false);
        }
        foreach (var light in root.GetComponentsInChildren<Light>(true))
        {
            if (light.transform.IsChildOf(model.transform))
                continue;
            Plugin.Log.LogInfo(PrefabName + ": turning off Nidhögg's light '" + light.name + "'");
            light.enabled = false;
        }
    }

    // Borrows the Thundering sword's lightning sparks, shrunk around the orb.
    private void AddOrbCrackle(GameObject model)
    {
        var source = FindVanilla("SwordNiedhoggLightning");
        // FindAttach searches the Thundering sword for its attach transform. If the sword or the
        // attach is missing, no sparks are added.
        var attach = source ? FindAttach(source.transform) : null;
        if (!attach)
        {
            Plugin.Log.LogWarning(PrefabName + ": no Nidhögg the Thundering found, orb stays without sparks");
            return;
        }

        Transform lightning = null;
        // Takes the first particle system named Lightning under the attach, inactive ones
        // included.
        foreach (var particles in attach.GetComponentsInChildren<ParticleSystem>(true))
        {
            if (particles.name == "Lightning")
            {
                lightning = particles.transform;
                break;
            }
        }
        if (!lightning)
        {
            Plugin.Log.LogWarning(PrefabName + ": Nidhögg the Thundering has no 'Lightning' to borrow");
            return;
        }

        var size = _crackleSize.Value;
        // The copy goes under the model and is scaled by OrbCrackleSize, so 0.3 makes it 30% of
        // the source's size.
        var crackle = Object.Instantiate(lightning.gameObject, model.transform, false);
        crackle.name = "crackle";
        crackle.transform.localPosition = new Vector3(0f, OrbY, 0f);
        crackle.transform.localRotation = Quaternion.identity;
        crackle.transform.localScale = Vector3.one * size;
        crackle.SetActive(true);

        foreach (var particles in crackle.GetComponentsInChildren<ParticleSystem>(true))
        {
            particles.gameObject.SetActive(true);
            var main = particles.main;
            // Hierarchy scaling lets the transform's scale shrink the particles themselves, not
            // only their positions.
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            var renderer = particles.GetComponent<ParticleSystemRenderer>();
            // With no renderer or material the name is empty, so neither prefix matches.
            var materialName = renderer && renderer.sharedMaterial ? renderer.sharedMaterial.name : "";
            if (materialName.StartsWith("wispysmoke") || materialName.StartsWith("DraugrFangGlow"))
            {
                // No smoke or glow around the orb.
                var emission = particles.emission;
                emission.enabled = false;
            }
            else if (particles.transform == crackle.transform)
            {
                main.playOnAwake = true;
                var shape = particles.shape;
                shape.enabled = true;
                shape.shapeType = ParticleSystemShapeType.Sphere;
                shape.position = Vector3.zero;
                shape.rotation = Vector3.zero;
                shape.scale = Vector3.one;
                // The emitter radius is divided by size because Hierarchy scaling multiplies it
                // back. For example, size 0.3 gives 0.1333, and 0.1333 × 0.3 is 0.04. Max stops a
                // size of zero from dividing by zero.
                shape.radius = 0.04f / Mathf.Max(size, 0.01f);
            }
        }
        Plugin.Log.LogInfo($"{PrefabName}: orb crackle copied from '{lightning.name}' at size {size:0.00}");
    }

    /// <summary>
    /// Depth-first search that tests a transform before its children, so it returns the first
    /// transform named attach, or null if there is none.
    /// </summary>
    private static Transform FindAttach(Transform t)
    {
        if (t.name == "attach")
            return t;
        foreach (Transform child in t)
        {
            var found = FindAttach(child);
            if (found)
                return found;
        }
        return null;
    }

    // Strikes the target and sets a chain lightning leaping from it.
    private static bool Strike(Player attacker, Character target, HitData swing)
    {
        // Without a scene, nothing is struck and false is returned, so the patch sets no cooldown.
        var scene = ZNetScene.instance;
        if (!scene)
            return false;

        var point = target.GetCenterPoint();
        // No skill and no slash damage is exactly how the patch tells a chain hit from a swing.
        var hit = new HitData
        {
            m_damage = new HitData.DamageTypes { m_lightning = LightningDamage.Value },
            m_point = point,
            m_dir = swing.m_dir,
            m_skill = Skills.SkillType.None,
        };
        hit.SetAttacker(attacker);

        // The set is cleared and the window opened before Damage runs. The target's own strike
        // then passes the patch's chain branch and adds the target to Struck, so the chain cannot
        // hit it again.
        Struck.Clear();
        _strikeEnds = Time.time + StrikeWindow;
        target.Damage(hit);

        foreach (var name in StrikeEffects)
        {
            var effect = scene.GetPrefab(name);
            if (effect)
                Object.Instantiate(effect, point, Quaternion.identity);
            else
                Plugin.Log.LogWarning("Thunderfury: no '" + name + "' prefab");
        }

        var chainPrefab = scene.GetPrefab(ChainLightningPrefab);
        var chain = chainPrefab ? Object.Instantiate(chainPrefab, point, Quaternion.identity) : null;
        var aoe = chain ? chain.GetComponent<Aoe>() : null;
        if (!aoe)
        {
            Plugin.Log.LogWarning("Thunderfury: no 'ChainLightning' with an Aoe, lightning won't leap");
            if (chain)
                Object.Destroy(chain);
            // Still returns true, so the cooldown starts even though no chain leaps.
            return true;
        }
        // The Aoe is given the attacker and the lightning hit, so its strikes come back through
        // the patch as chain hits. Damage and skill are then set again to match.
        aoe.Setup(attacker, Vector3.zero, -1f, hit, null, null);
        aoe.m_damage = hit.m_damage;
        aoe.m_skill = Skills.SkillType.None;
        return true;
    }

    [HarmonyPatch(typeof(Character), "Damage")]
    private static class ChainLightningPatch
    {
        /// <summary>
        /// Always lets Damage run, except for a repeat chain hit. A chain hit has no skill, no
        /// slash and some lightning; within the window it passes only the first time Struck.Add
        /// sees that creature, and after the window every such hit passes. All of this applies only
        /// while the local player attacks with Thunderfury.
        /// </summary>
        private static bool Prefix(Character __instance, HitData hit)
        {
            if (LightningChance == null)
                return true;
            if (hit.GetAttacker() is not Player player || player != Player.m_localPlayer)
                return true;
            var weapon = player.GetCurrentWeapon();
            if (weapon?.m_dropPrefab == null || weapon.m_dropPrefab.name != "Thunderfury")
                return true;

            // The chain's own strikes: each creature is struck once per chain.
            if (hit.m_skill == Skills.SkillType.None && hit.m_damage.m_slash <= 0f && hit.m_damage.m_lightning > 0f)
                return Time.time > _strikeEnds || Struck.Add(__instance.GetInstanceID());

            // Only a melee slash with a skill counts as a swing. Ranged hits, and anything else,
            // pass without a roll.
            if (hit.m_ranged || hit.m_skill == Skills.SkillType.None || hit.m_damage.m_slash <= 0f)
                return true;

            // One roll per swing, however many it hits.
            if (_rolledFrame == Time.frameCount)
                return true;
            // The frame is used up even when the cooldown or the roll then fails, so other targets
            // hit in the same frame get no second chance.
            _rolledFrame = Time.frameCount;

            // Random.value is never below 0, so a chance of 0 never fires, while 0.25 fires when
            // the value is under 0.25.
            if (Time.time < _nextLightning || Random.value >= LightningChance.Value)
                return true;
            // For example, a strike at 10 s with a cooldown of 2 blocks new chains until Time.time
            // reaches 12.
            if (Strike(player, __instance, hit))
                _nextLightning = Time.time + LightningCooldown.Value;
            return true;
        }
    }
}
