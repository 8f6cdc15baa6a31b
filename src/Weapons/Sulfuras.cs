/*
 * Turns a vanilla sledge into a two-attack hammer with a built mesh, a glowing and flaming head,
 * and melee hits that may hurl fireballs. BindConfig must run before Setup, DecorateModel and the
 * patch, since they read its config entries. Setup makes the sledge's swing the secondary slam and
 * a battleaxe's swing the primary combo, and the hit and spawn effects are moved with them.
 * BuildModel's Molten and Hot slots index the two entries of Materials. The Harmony prefix on
 * Character.Damage shares the static _rolledFrame and _nextFireball to allow one roll per frame
 * and a cooldown, and Hurl marks its projectile with no skill so the fireball's own hit never
 * rolls again.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
namespace MysticalWeapons.Weapons;

internal class Sulfuras : MysticalWeapon {
    // The battleaxes whose swing becomes the primary combo; the first one found is used.
    static readonly string[] ComboSources = { "BattleaxeSkullSplittur", "BattleaxeBlackmetal", "Battleaxe" };

    /// <summary>
    /// Set in BindConfig, and Setup reads the stamina and slam values, so BindConfig must come
    /// first.
    /// </summary>
    ConfigEntry<float> _grain, _comboStamina, _slamStamina, _slamDamage;
    /// <summary>
    /// Static so the nested patch can read them; FireballChance stays null until BindConfig runs,
    /// and the patch returns early while it is.
    /// </summary>
    internal static ConfigEntry<float> FireballChance, FireballCooldown, FireballDamage;
    private ConfigEntry<bool> _headFlames;
    /// <summary>
    /// Material slots passed to the mesh builder, matching the order of the Materials array: 0 is
    /// the molten body, 1 the hot trim.
    /// </summary>
    const int Molten = 0, Hot = 1;
    /// <summary>
    /// HeadY is the head's centre height, shared by the head spikes, the glow and the flame holder;
    /// FlameSize scales both particle size and emission rate.
    /// </summary>
    const float HeadY = 0.93f, FlameSize = 0.8f;
    const string FireballPrefab = "staff_fireball_projectile";
    const float FireballSpeed = 25f;
    static readonly Color HeatColor = new Color(1f, 0.5f, 0.15f);
    /// <summary>
    /// Time.time before which no fireball may be hurled; it is moved forward only after a
    /// successful Hurl.
    /// </summary>
    static float _nextFireball;
    // One roll per swing, however many creatures its two hits find.
    static int _rolledFrame = -1;
    public override string PrefabName => "Sulfuras";
    public override string[] SourcePrefabs => new[] { "SledgeDemolisher", "SledgeIron" };
    public override string DisplayName => "Sulfuras, Hand of Ragnaros";
    public override string Description => "The hammer of Ragnaros the Firelord, forged of flaming elementium and etched with runes that flow like lava. Those it strikes are wreathed in fire.";
    protected override bool CleanMaterials => true;
    protected override string DefaultDamage => "blunt:165";
    protected override string DefaultDamagePerLevel => "blunt:6";
    protected override string DefaultRecipe => "SledgeDemolisher:1,FlametalNew:20,SurtlingCore:10";
    protected override string DefaultStation => "blackforge";
    protected override int DefaultStationLevel => 3;

    public override void BindConfig(ConfigFile cfg) {
        base.BindConfig(cfg);
        _grain = cfg.Bind(PrefabName, "TextureGrain", 0.55f, "How strongly vanilla flametal's grain shows on the molten body (0 = off, 1 = full).");
        _comboStamina = cfg.Bind(PrefabName, "ComboStamina", 22f, "Stamina used per swing of the primary combo.");
        _slamStamina = cfg.Bind(PrefabName, "SlamStamina", 28f, "Stamina used by the secondary ground slam.");
        _slamDamage = cfg.Bind(PrefabName, "SlamDamageMultiplier", 1f, "Damage of the secondary ground slam, as a multiple of the weapon's damage.");
        // Compared against Random.value, so 0 never fires and 0.2 fires on about one roll in five.
        FireballChance = cfg.Bind(PrefabName, "FireballChance", 0.2f, "Chance (0 to 1) that a swing which hits a creature hurls a fireball at it. One roll per swing, however many it hits.");
        FireballCooldown = cfg.Bind(PrefabName, "FireballCooldown", 3f, "Minimum seconds between fireballs.");
        FireballDamage = cfg.Bind(PrefabName, "FireballDamage", 60f, "Fire damage of the fireball. Fire also sets the target burning.");
        _headFlames = cfg.Bind(PrefabName, "HeadFlames", true, "Small flames licking off the hammer's head.");
    }

    // The sledge's own swing becomes the secondary slam; a battleaxe's swing becomes the primary combo.
    protected override void Setup(GameObject prefab, ItemDrop.ItemData.SharedData shared) {
        base.Setup(prefab, shared);
        // Tries ComboSources in order and keeps the first that resolves to a prefab with an
        // ItemDrop; if the first name is missing the next is tried.
        ItemDrop.ItemData.SharedData axe = null;
        foreach (var s in ComboSources) {
            var src = FindVanilla(s);
            var drop = src ? src.GetComponent<ItemDrop>() : null;
            if (drop) { axe = drop.m_itemData.m_shared; break; }
        }
        // With no battleaxe the item keeps the sledge's attack and effects, and the slam stamina
        // and damage settings go unused.
        if (axe == null) { Plugin.Log.LogWarning($"{PrefabName}: no battleaxe found, keeping the sledge's single slam"); return; }

        // Taken before m_attack is replaced below, so the slam keeps the sledge's swing rather
        // than the axe's.
        var slam = shared.m_attack.Clone(); // the sledge's swing, already sledge-tuned
        slam.m_attackStamina = _slamStamina.Value;
        slam.m_damageMultiplier = _slamDamage.Value;
        shared.m_secondaryAttack = slam;
        shared.m_attack = axe.m_attack.Clone(); // primary: the battleaxe's combo
        shared.m_attack.m_attackStamina = _comboStamina.Value;
        // Uses the axe's animation state so that the cloned combo attack is played with it.
        shared.m_animationState = axe.m_animationState;
        // The slam carries the sledge's effects on top of its own.
        slam.m_hitEffect = Merge(slam.m_hitEffect, shared.m_hitEffect);
        slam.m_hitTerrainEffect = Merge(slam.m_hitTerrainEffect, shared.m_hitTerrainEffect);
        slam.m_startEffect = Merge(slam.m_startEffect, shared.m_startEffect);
        slam.m_triggerEffect = Merge(slam.m_triggerEffect, shared.m_triggerEffect);
        slam.m_trailStartEffect = Merge(slam.m_trailStartEffect, shared.m_trailStartEffect);
        // Only fills an empty slam spawn; a spawn the slam already has is kept.
        if (!slam.m_spawnOnHit) slam.m_spawnOnHit = shared.m_spawnOnHit;
        // The sledge's terrain spawn is dropped; the weapon's own effects and spawns become the battleaxe's.
        if (shared.m_spawnOnHitTerrain) Plugin.Log.LogInfo($"{PrefabName}: dropping the sledge's '{shared.m_spawnOnHitTerrain.name}' on terrain hits");
        Plugin.Log.LogInfo($"{PrefabName}: moved to the slam: {Names(shared.m_hitEffect)} {Names(shared.m_hitTerrainEffect)} {(Names(shared.m_triggerEffect) + " " + (shared.m_spawnOnHit ? shared.m_spawnOnHit.name : "")).Trim()}");
        // From here the item-level effects and spawns are the battleaxe's, used alongside the
        // primary combo.
        shared.m_hitEffect = axe.m_hitEffect;
        shared.m_hitTerrainEffect = axe.m_hitTerrainEffect;
        shared.m_startEffect = axe.m_startEffect;
        shared.m_triggerEffect = axe.m_triggerEffect;
        shared.m_trailStartEffect = axe.m_trailStartEffect;
        shared.m_spawnOnHit = axe.m_spawnOnHit;
        shared.m_spawnOnHitTerrain = axe.m_spawnOnHitTerrain;
    }

    /// <summary>
    /// Copies a's entries then b's into a new list; a null list or array counts as empty, so two
    /// nulls give an empty list, never null.
    /// </summary>
    static EffectList Merge(EffectList a, EffectList b) {
        var all = new List<EffectList.EffectData>();
        if (a?.m_effectPrefabs != null) all.AddRange(a.m_effectPrefabs);
        if (b?.m_effectPrefabs != null) all.AddRange(b.m_effectPrefabs);
        return new EffectList { m_effectPrefabs = all.ToArray() };
    }
    /// <summary>
    /// Space-joined prefab names, "?" for an entry without a prefab, and empty text for a null list
    /// or array.
    /// </summary>
    static string Names(EffectList e) => e?.m_effectPrefabs == null ? "" : string.Join(" ", System.Array.ConvertAll(e.m_effectPrefabs, d => d.m_prefab ? d.m_prefab.name : "?"));

    /// <summary>
    /// Checked on every read, so adding or removing the model file changes later Materials results.
    /// </summary>
    bool Textured => System.IO.File.Exists(System.IO.Path.Combine(ModelUtil.CustomModelDir, PrefabName + ".obj"));

    // Molten body with flametal grain and hot trim; the emission is brighter when a custom model is present.
    public override MaterialSpec[] Materials => new[] {
        new MaterialSpec(new Color(0.42f, 0.07f, 0.03f), 0.45f,
            Textured ? new Color(1f, 0.45f, 0.1f) : new Color(0.12f, 0.02f, 0f)).WithGrain("FlametalNew", repeats: 4f, strength: _grain?.Value ?? 0.55f),
        new MaterialSpec(new Color(1f, 0.6f, 0.18f), 0.75f,
            Textured ? new Color(0.9f, 0.8f, 0.6f) : new Color(0.55f, 0.28f, 0.05f)),
    };

    /// <summary>
    /// Built upward along y: the pommel point starts at -0.26, the head block spans 0.78 to 1.08,
    /// and the top spike reaches 1.22.
    /// </summary>
    public override void BuildModel(MeshBuilder b) {
        // Pommel end with a spike below it.
        b.Taper(Molten, -0.26f, -0.24f, 0.03f, 0.04f, sides: 8, x: 0f);
        b.Prism(Molten, -0.24f, -0.14f, 0.04f, sides: 8, x: 0f);
        b.Prism(Hot, -0.14f, -0.12f, 0.036f, sides: 8, x: 0f);
        // Points straight down from just above the pommel's bottom, so with length 0.15 its tip
        // lands near -0.405.
        Spike(b, new Vector3(0f, -0.255f, 0f), Vector3.down, Vector3.right, 0.03f, 0.03f, 0.15f);

        // Four spikes around the pommel, slanted outward and down.
        foreach (var o in new[] { Vector3.right, Vector3.left, Vector3.forward, Vector3.back }) {
            // Each base sits 0.035 out from the axis, inside the 0.04 pommel radius; for right the
            // direction (1, -0.35, 0) slants about 19 degrees below horizontal.
            Spike(b, new Vector3(0f, -0.19f, 0f) + o * 0.035f, o + Vector3.down * 0.35f, Vector3.up, 0.022f, 0.022f, 0.11f);
        }
        // Haft.
        b.Prism(Molten, -0.12f, 0.34f, 0.026f, sides: 8, x: 0f);
        // Neck widening up to the head.
        b.Prism(Hot, 0.34f, 0.36f, 0.055f, sides: 8, x: 0f);
        b.Taper(Molten, 0.36f, 0.41f, 0.055f, 0.09f, sides: 8, x: 0f);
        b.Taper(Molten, 0.41f, 0.74f, 0.09f, 0.082f, sides: 8, x: 0f);
        b.Prism(Molten, 0.74f, 0.78f, 0.06f, sides: 8, x: 0f);
        // Head block with bevelled sides.
        b.Box(Molten, Rect.MinMaxRect(-0.11f, 0.78f, 0.11f, 1.08f), 0.08f);
        // For s = -1, Mirror flips the bevel outline onto the left side of the head.
        foreach (float s in new[] { 1f, -1f }) {
            b.Slab(Molten, Mirror(s, new[] {
                new Vector2(0.11f, 0.78f), new Vector2(0.12f, 0.76f), new Vector2(0.13f, 0.76f), new Vector2(0.14f, 0.78f),
                new Vector2(0.14f, 1.08f), new Vector2(0.13f, 1.10f), new Vector2(0.12f, 1.10f), new Vector2(0.11f, 1.08f),
            }), 0.09f);
        }

        // Each side: a blade, a block past the bevel, a large side spike, two slanted spikes above and below,
        // and a small spike front or back.
        foreach (float s in new[] { 1f, -1f }) {
            b.Slab(Molten, Mirror(s, new[] {
                new Vector2(0.34f, 0.72f), new Vector2(0.42f, 0.68f), new Vector2(0.44f, 0.18f), new Vector2(0.42f, -0.20f),
                new Vector2(0.30f, -0.22f), new Vector2(0.34f, 0.50f),
            }), 0.09f);
            // The rectangle is picked per side rather than mirrored, covering x 0.14 to 0.24 on
            // the right and -0.24 to -0.14 on the left.
            b.Box(Molten, s > 0f ? Rect.MinMaxRect(0.14f, 0.8f, 0.24f, 1.06f) : Rect.MinMaxRect(-0.24f, 0.8f, -0.14f, 1.06f), 0.07f);
            // Based at the outer face of that block, 0.24 out, pointing sideways 0.20 beyond it.
            Spike(b, new Vector3(0.24f * s, HeadY, 0f), Vector3.right * s, Vector3.up, 0.10f, 0.06f, 0.20f);
            foreach (float t in new[] { 1f, -1f }) {
                // Bases at HeadY ± 0.165, that is 1.095 and 0.765, just past the head's top and
                // bottom edges, with direction (0.75s, t, 0) slanting outward and up or down.
                Spike(b, new Vector3(0.125f * s, HeadY + 0.165f * t, 0f), new Vector3(0.75f * s, t, 0f), Vector3.forward, 0.025f, 0.025f, 0.13f);
            }
            // Front for s = 1 and back for s = -1; the diagonal across turns its square base 45
            // degrees.
            Spike(b, new Vector3(0f, HeadY, 0.08f * s), Vector3.forward * s, new Vector3(1f, 1f, 0f), 0.034f, 0.034f, 0.05f);
        }

        // Spike on top of the head.
        Spike(b, new Vector3(0f, 1.08f, 0f), Vector3.up, Vector3.right, 0.05f, 0.05f, 0.14f);
    }

    // A glow at the head and, if enabled, flames borrowed from the vanilla fire sword's particle systems.
    public override void DecorateModel(GameObject model) {
        ModelUtil.AddGlow(model, new Vector3(0f, HeadY, 0f), HeatColor, 3f, 1.2f);
        // _headFlames is read without a null check, so DecorateModel also needs BindConfig to have
        // run.
        if (_headFlames.Value) AddHeadFlames(model);
    }

    void AddHeadFlames(GameObject model) {
        var src = FindVanilla("SwordIronFire");
        if (!src) { Plugin.Log.LogWarning($"{PrefabName}: no Dyrnwyn (SwordIronFire) found, head stays without flames"); return; }
        var fx = new GameObject("flames");
        fx.transform.SetParent(model.transform, false);
        fx.transform.localPosition = new Vector3(0f, HeadY, 0f);
        foreach (var ps in src.GetComponentsInChildren<ParticleSystem>(true)) {
            var r = ps.GetComponent<ParticleSystemRenderer>();
            string materialName = r && r.sharedMaterial ? r.sharedMaterial.name : "";
            // Only systems whose material name starts with "flame" or "gnista" are copied; those
            // without a renderer or material get empty text and are skipped.
            if (!materialName.StartsWith("flame") && !materialName.StartsWith("gnista")) continue;
            var o = Object.Instantiate(ps.gameObject, fx.transform, false);
            o.name = ps.name;
            // Nested systems are removed from the copy because GetComponentsInChildren visits them
            // on their own and copies them if they match.
            foreach (Transform sub in o.transform) Object.Destroy(sub.gameObject);
            o.transform.localPosition = Vector3.zero;
            o.transform.localRotation = Quaternion.identity;
            o.transform.localScale = Vector3.one;
            o.SetActive(true);
            var flame = o.GetComponent<ParticleSystem>();
            var main = flame.main;
            main.playOnAwake = true;
            main.startSizeMultiplier *= FlameSize;
            main.simulationSpace = ParticleSystemSimulationSpace.World; // particles trail behind the moving head
            // Slow starts and a negative gravity modifier let the flames drift upward from the
            // head.
            main.startSpeed = new ParticleSystem.MinMaxCurve(0f, 0.15f);
            main.gravityModifier = -0.25f;
            // Turned off so motion taken over from the sword doesn't push the flames.
            var vel = flame.velocityOverLifetime; vel.enabled = false;
            var force = flame.forceOverLifetime; force.enabled = false;
            var shape = flame.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.BoxShell;
            shape.position = Vector3.zero;
            shape.rotation = Vector3.zero;
            // The box shell, 0.54 by 0.36 by 0.2, sits slightly outside the head block, which
            // measures 0.48 across the side blocks and 0.3 tall.
            shape.scale = new Vector3(0.54f, 0.36f, 0.2f);
            var emission = flame.emission;
            emission.rateOverTimeMultiplier *= FlameSize;
        }
        // If no system matched, the empty holder is removed.
        if (fx.transform.childCount == 0) { Plugin.Log.LogWarning($"{PrefabName}: Dyrnwyn has no flames to borrow"); Object.Destroy(fx); }
    }

    // A four-sided pyramid: a rectangular base centred on baseCentre, the tip at length along dir.
    // across orients the base; halfAcross and halfOther are its half-extents.
    static void Spike(MeshBuilder b, Vector3 baseCentre, Vector3 dir, Vector3 across, float halfAcross, float halfOther, float length) {
        // across need not be perpendicular to dir, as the two cross products build a right-angled
        // frame, but it must not be parallel or the base collapses; for dir down and across right,
        // third is forward and s is right.
        dir = dir.normalized;
        Vector3 third = Vector3.Cross(dir, across).normalized, s = Vector3.Cross(third, dir).normalized;
        Vector3 tip = baseCentre + dir * length;
        Vector3[] c = {
            baseCentre + s * halfAcross + third * halfOther, baseCentre - s * halfAcross + third * halfOther,
            baseCentre - s * halfAcross - third * halfOther, baseCentre + s * halfAcross - third * halfOther,
        };
        // Four side faces join the tip to consecutive base corners, with the modulo closing the
        // last face back to corner 0.
        for (int i = 0; i < 4; i++) b.Tri(Hot, tip, c[i], c[(i + 1) % 4]);
        b.Quad(Hot, c[0], c[1], c[2], c[3]); // base
    }

    // Fires a fireball from the attacker at the target; false if the prefab or its projectile is missing.
    static bool Hurl(Player attacker, Character target) {
        var prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(FireballPrefab) : null;
        if (!prefab) { Plugin.Log.LogWarning($"Sulfuras: no '{FireballPrefab}' prefab, no fireball"); return false; }
        // Starts 0.4 ahead of the attacker's centre along its facing and aims straight at the
        // target's centre.
        Vector3 origin = attacker.GetCenterPoint() + attacker.transform.forward * 0.4f;
        Vector3 dir = (target.GetCenterPoint() - origin).normalized;
        var go = Object.Instantiate(prefab, origin, Quaternion.LookRotation(dir));
        var proj = go.GetComponent<Projectile>();
        if (!proj) { Object.Destroy(go); return false; }
        proj.Setup(attacker, dir * FireballSpeed, -1f, null, null, null);
        // Replaces the damage with pure fire of the configured amount.
        proj.m_damage = new HitData.DamageTypes { m_fire = FireballDamage.Value };
        // No skill, so the patch below ignores the fireball's own hit.
        proj.m_skill = Skills.SkillType.None;
        return true;
    }
    /// <summary>
    /// For negative s, negates each x and reverses the point order; the reversal keeps the outline
    /// turning the same way after the flip, so the right bevel's last point (0.11, 1.08) becomes
    /// the left's first (-0.11, 1.08).
    /// </summary>
    static Vector2[] Mirror(float s, Vector2[] pts) => s > 0f ? pts : pts.Select((p, i) => new Vector2(-pts[pts.Length - 1 - i].x, pts[pts.Length - 1 - i].y)).ToArray();

    // Prefix on Character.Damage: a local player's non-ranged hit with Sulfuras may hurl a fireball at the target.
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    static class FireballPatch {
        /// <summary>
        /// Runs before every Character.Damage call, for any character and any attacker.
        /// </summary>
        static void Prefix(Character __instance, HitData hit) {
            if (FireballChance == null) return;
            // Skill None excludes the fireball's own hit, so fireballs never chain.
            if (hit.m_ranged || hit.m_skill == Skills.SkillType.None) return;
            var attacker = hit.GetAttacker() as Player;
            // Only the local player's hits roll, so each client rolls for its own swings.
            if (attacker == null || attacker != Player.m_localPlayer) return;
            var weapon = attacker.GetCurrentWeapon();
            if (weapon?.m_dropPrefab == null || weapon.m_dropPrefab.name != "Sulfuras") return;
            // Hits landing in the same frame share one roll, so a swing striking three creatures
            // at once rolls once.
            if (_rolledFrame == Time.frameCount) return; // one roll per frame
            _rolledFrame = Time.frameCount;
            // The frame is marked before the cooldown and chance checks, so a roll blocked by
            // either still uses up that frame.
            if (Time.time < _nextFireball || UnityEngine.Random.value >= FireballChance.Value) return;
            // The cooldown starts only when Hurl succeeds; if the prefab is missing, rolls
            // continue on later hits.
            if (Hurl(attacker, __instance)) _nextFireball = Time.time + FireballCooldown.Value;
        }
    }
}
