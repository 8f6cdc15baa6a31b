/*
 * Tests the plug-in's weapons in a running game world by equipping each one on the local player,
 * spawning creatures in front of him, and checking item data, status effects, damage, skill gains
 * and visuals. The constructor starts the world and records every root object. Dispose unequips
 * and removes the held item, then destroys every root that has appeared since, so each test leaves
 * the scene as it found it. Helpers build hits as if the player made them, spawn alerted
 * creatures, and find live clones, model transforms, unmodded item data and the player's status
 * effects. Tests that change config entries or static fields put them back in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using MysticalWeapons.Weapons;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;
using Skill = Skills.SkillType;

namespace MysticalWeapons.Tests;

// The weapons in play: the local player holding the item the plug-in made, swinging it at creatures.
public class WeaponTests : IDisposable
{
    /// <summary>
    /// Expression-bodied, so every use reads World.Player as it is at that moment.
    /// </summary>
    private static Player P => World.Player;
    /// <summary>
    /// Roots present before the test ran; Dispose destroys only roots that are not in this set.
    /// </summary>
    private readonly HashSet<GameObject> _before;
    /// <summary>
    /// The last item Equip added. It stays null in tests that equip nothing, and then Dispose
    /// leaves the hands and inventory alone.
    /// </summary>
    private ItemDrop.ItemData _held;

    public WeaponTests()
    {
        // Runs before the snapshot, so whatever the world creates on start counts as already
        // there.
        World.Start();
        _before = Roots().ToHashSet();
    }

    /// <summary>
    /// Passing true includes inactive objects, and keeping only parentless transforms counts each
    /// hierarchy once, by its top object.
    /// </summary>
    private static IEnumerable<GameObject> Roots() =>
        Object.FindObjectsOfType<Transform>(true).Where(t => !t.parent).Select(t => t.gameObject);

    public void Dispose()
    {
        if (_held != null)
        {
            // Undoes a HideHandItems the test may have left in effect, then unequips the item and
            // takes it out of the inventory.
            P.ShowHandItems();
            P.UnequipItem(_held);
            P.GetInventory().RemoveItem(_held);
        }
        // Creatures, spirits, fireballs, strikes, the spren's ball.
        foreach (var go in Roots().Where(r => !_before.Contains(r)))
            if (go.GetComponent<ZNetView>()) ZNetScene.instance.Destroy(go);
            else Object.Destroy(go);
        // Unity destroys objects at the end of the frame, so this step lets the destroys above
        // land before the next test takes its snapshot; networked objects go through ZNetScene,
        // the rest through Object.Destroy.
        World.Step();
    }

    /// <summary>
    /// Adds one item from the named item's prefab, or from the given prefab (a rebuilt Sylspear),
    /// asserts that equipping it succeeds, and steps once so its equip effects apply.
    /// </summary>
    private void Equip(string name, GameObject prefab = null)
    {
        _held = P.GetInventory().AddItem(prefab ?? World.Item(name).Prefab, 1);
        Assert.True(P.EquipItem(_held));
        World.Step();
    }

    // A creature x to the side and z ahead of the player, facing him, which notices him in its first frame (no backstab).
    private static Character Spawn(string name, float x, float z)
    {
        // A yaw of 180 turns the creature to face back along z toward the player. The step after
        // it lets its AI run before the alert is asserted.
        var go = Object.Instantiate(ZNetScene.instance.GetPrefab(name), P.transform.position + new Vector3(x, 0f, z), Quaternion.Euler(0f, 180f, 0f));
        World.Step();
        Assert.True(go.GetComponent<BaseAI>().IsAlerted());
        return go.GetComponent<Character>();
    }

    private static HitData Swing(float slash, Skill skill = Skill.Swords, bool ranged = false, float lightning = 0f)
    {
        // Only slash and lightning damage are set; every other damage type stays at zero.
        var hit = new HitData { m_skill = skill, m_ranged = ranged, m_hitType = HitData.HitType.PlayerHit };
        (hit.m_damage.m_slash, hit.m_damage.m_lightning) = (slash, lightning);
        // Makes the player the attacker, as on a real swing.
        hit.SetAttacker(P);
        return hit;
    }

    /// <summary>
    /// Instantiate names copies with a "(Clone)" suffix, so this finds live instances and never the
    /// prefab itself. Without the true flag, inactive objects are skipped.
    /// </summary>
    private static List<T> Live<T>(string name) where T : Component =>
        Object.FindObjectsOfType<T>().Where(c => c.name == name + "(Clone)").ToList();

    /// <summary>
    /// Searches the item prefab, inactive children included, for the child named name + "_model".
    /// First throws if there is no such child.
    /// </summary>
    private static Transform ModelOf(string name) =>
        World.Item(name).Prefab.GetComponentsInChildren<Transform>(true).First(t => t.name == name + "_model");

    /// <summary>
    /// Shared data of an unmodded item, used as the reference for animations and hit effects.
    /// </summary>
    private static ItemDrop.ItemData.SharedData Vanilla(string name) => ObjectDB.instance.GetItemPrefab(name).GetComponent<ItemDrop>().m_itemData.m_shared;

    /// <summary>
    /// Looks an active effect up by the stable hash of its name. Tests cast the result to bool to
    /// check whether the effect is present.
    /// </summary>
    private static StatusEffect SE(string name) => P.GetSEMan().GetStatusEffect(name.GetStableHashCode());

    [Fact]
    public void BatlethBringsAGoodDayToDieAndSwingsFillItsBar()
    {
        var s = World.Shared("Batleth");
        Assert.Equal((90f, 4f, 20f, 8f, 12f, 3f, 3f), (s.m_attackForce, s.m_backstabBonus, s.m_maxAdrenaline, s.m_blockAdrenaline,
            s.m_perfectBlockAdrenaline, s.m_attack.m_attackAdrenaline, s.m_secondaryAttack.m_attackAdrenaline));
        var fury = (SE_Stats)s.m_fullAdrenalineSE;
        // Same, not Equal: the full-adrenaline effect must be the very instance registered in
        // ObjectDB.
        Assert.Same(fury, ObjectDB.instance.GetStatusEffect("SE_GoodDayToDie".GetStableHashCode()));
        Assert.Equal(("A good day to die", 30f, 50f, -0.5f, 1.2f, s.m_skillType),
            (fury.m_name, fury.m_ttl, fury.m_staminaUpFront, fury.m_attackStaminaUseModifier, fury.m_damageModifier, fury.m_modifyAttackSkill));

        // A swing at nothing adds none; one that hits adds HitAdrenaline.
        Equip("Batleth");
        // Subtracting 1000 empties the bar whatever it held before.
        P.AddAdrenaline(-1000f);
        // The first pass swings with nothing in reach and expects 0. That pass then spawns a
        // target, so the second swing hits it and adds 3, the attack's m_attackAdrenaline.
        foreach (var expected in new[] { 0f, 3f })
        {
            // Tops up stamina so StartAttack is not refused.
            P.AddStamina(100f);
            Assert.True(P.StartAttack(null, false));
            World.Step();
            Assert.Equal(expected, P.GetAdrenaline());
            if (expected == 0f) Spawn("Greydwarf", 0f, 1.5f).SetLevel(2); // lives through the blow
        }

        // A creature's blow: whole when not blocked; blocked, less the block power (10) for BlockAdrenaline;
        // with the block raised just as it lands, parried (power x1.5) for ParryAdrenaline.
        var foe = Spawn("Greydwarf", 0f, 3f);
        (float, float) Blow(float damage, bool block, int held)
        {
            P.AddAdrenaline(-1000f);
            // The fourth flag holds block. The other controls stay released.
            P.SetControls(Vector3.zero, false, false, block, false, false, false, false);
            // The number of steps the block is held before the blow decides block or parry; 0
            // means the block was raised in the same frame as the hit.
            World.Step(held);
            var hit = new HitData(damage) { m_hitType = HitData.HitType.EnemyHit };
            hit.SetAttacker(foe);
            var health = P.GetHealth();
            P.Damage(hit);
            P.SetControls(Vector3.zero, false, false, false, false, false, false, false);
            var taken = health - P.GetHealth();
            // Health is restored and adrenaline emptied on each call, so every blow starts from
            // the same state.
            P.SetHealth(P.GetMaxHealth());
            return (taken, P.GetAdrenaline());
        }
        // Traced: an unblocked 6 gives 6 taken and 0 adrenaline; a 12 blocked after 30 steps gives
        // 12 - 10 = 2 taken and 8 adrenaline; a 12 met by a fresh block is parried with power 15,
        // so 0 is taken and 12 adrenaline is gained.
        Assert.Equal(new[] { (6f, 0f), (2f, 8f), (0f, 12f) }, new[] { Blow(6f, false, 30), Blow(12f, true, 30), Blow(12f, true, 0) });
    }

    [Fact]
    public void BatlethsBarFillsOnADodgeAndAMeleeKillNotARangedOne()
    {
        Equip("Batleth");
        P.AddAdrenaline(-1000f);
        P.AddStamina(100f);
        // The last flag starts a dodge roll.
        P.SetControls(Vector3.zero, false, false, false, false, false, false, true);
        var health = P.GetHealth();
        // The roll avoids this 5-point hit, so health is unchanged and the dodge adds 7
        // adrenaline.
        P.Damage(new HitData(5f) { m_hitType = HitData.HitType.EnemyHit });
        Assert.Equal((health, 7f), (P.GetHealth(), P.GetAdrenaline()));
        World.Step(40); // the roll ends

        var ranged = Spawn("Greydwarf", 0f, 1.5f);
        // 1000 slash makes sure of the kill. A ranged kill leaves the bar at 7.
        ranged.Damage(Swing(1000f, ranged: true));
        Assert.Equal((true, 7f), (ranged.IsDead(), P.GetAdrenaline()));
        var melee = Spawn("Greydwarf", 0f, 1.5f);
        // A melee kill adds 10, so 7 + 10 = 17.
        melee.Damage(Swing(1000f));
        Assert.Equal((true, 17f), (melee.IsDead(), P.GetAdrenaline()));
    }

    [Fact]
    public void SylspearGivesWindrunnerAndSheathedSylFollowsTillDrawn()
    {
        var syl = new Color(0.55f, 0.8f, 1f);
        var glow = ModelOf("Sylspear").GetComponentInChildren<Light>(true);
        // The light sits 1.25 up the spear model and carries Syl's colour.
        Assert.Equal((new Vector3(0f, 1.25f, 0f), syl), (glow.transform.localPosition, glow.color));

        Assert.Equal((7d, 10d, 0d), World.Walk(run: true)); // a second's run and its stamina, training no Sneak
        Equip("Sylspear");
        Assert.Equal((7d, 7.5d, 0d), World.Walk(run: true)); // a quarter less with the spear
        // Windrunner is active while the spear is in hand.
        var wind = (SE_Stats)SE("SE_Windrunner");
        Assert.Equal((3f, 0.3f, -1f, 1.5f), (wind.m_maxMaxFallSpeed, wind.m_jumpModifier.y, wind.m_fallDamageModifier, wind.m_staminaRegenMultiplier));
        float fall = 50f;
        // With the -1 fall damage modifier, a fall worth 50 comes out as 0.
        P.GetSEMan().ModifyFallDamage(fall, ref fall);
        Assert.Equal(0f, fall);

        P.HideHandItems();
        P.HideHandItems();
        World.Step(2);
        // Only effects prefixed SE_Syl or SE_Wind are compared, and in this order: the sheathed
        // Windrunner comes before the spren.
        Assert.Equal(new[] { "SE_WindrunnerSheathed", "SE_SylSpren" }, P.GetSEMan().GetStatusEffects().Select(se => se.name).Where(n => n.StartsWith("SE_Syl") || n.StartsWith("SE_Wind")));
        Assert.True(SE("SE_WindrunnerSheathed").m_hidden); // Syl's icon stands for both
        var ball = Assert.Single(Live<Transform>("SylSpren"));
        Assert.Empty(P.GetComponent<VisEquipment>().m_backMelee.GetComponentsInChildren<Renderer>(true)); // Syl, not the spear on the back
        // The spren effect spawns the SylSpren prefab as its ball.
        Assert.Same(ZNetScene.instance.GetPrefab("SylSpren"), ((SE_Demister)SE("SE_SylSpren")).m_ballPrefab);
        // Each light and each particle start colour on the ball is Syl's colour, and a force field
        // is present. The next test shows that the SprenClearsMist switch removes that force
        // field.
        Assert.All(ball.GetComponentsInChildren<Light>(true), l => Assert.Equal(syl, l.color));
        Assert.All(ball.GetComponentsInChildren<ParticleSystem>(true), p => Assert.Equal(syl, p.main.startColor.color));
        Assert.NotEmpty(ball.GetComponentsInChildren<ParticleSystemForceField>(true));

        P.ShowHandItems();
        World.Step(2);
        // Once the spear is drawn, Windrunner is back, both sheathed effects are gone, and the
        // destroyed ball tests false.
        Assert.Equal((true, false, false, false), (SE("SE_Windrunner"), SE("SE_WindrunnerSheathed"), SE("SE_SylSpren"), (bool)ball));
    }

    [Fact]
    public void SylspearsSwitchesTakeTheMistClearingOrTheSpren()
    {
        // A spear built again with a switch off, as a restart would; the started one's statics are put back after.
        var statics = new[] { "_sheathedWindrunner", "_sprenEffect" }.Select(n => typeof(Sylspear).GetField(n, BindingFlags.NonPublic | BindingFlags.Static)).ToArray();
        var saved = statics.Select(f => f.GetValue(null)).ToArray();
        // Bind returns the plug-in's existing entry for the same section and key, so setting Value
        // here changes the live settings.
        var clears = Plugin.Instance.Config.Bind("Sylspear", "SprenClearsMist", true);
        var spren = Plugin.Instance.Config.Bind("Sylspear", "SprenWhenSheathed", true);
        var made = new List<GameObject>();
        // Builds a fresh Sylspear against the current config and records its prefab, so finally
        // can destroy it.
        GameObject Build()
        {
            var spear = new Sylspear();
            spear.BindConfig(Plugin.Instance.Config);
            made.Add(spear.GetOrCreatePrefab(ObjectDB.instance.GetItemPrefab));
            return made[^1];
        }
        try
        {
            clears.Value = false;
            Build();
            // The ball prefab made under this setting is recorded too, so it is destroyed
            // afterwards.
            made.Add(((SE_Demister)statics[1].GetValue(null)).m_ballPrefab);
            Assert.Empty(made[^1].GetComponentsInChildren<ParticleSystemForceField>(true));

            (clears.Value, spren.Value) = (true, false);
            // The spren effect is reset to null before the second build.
            statics[1].SetValue(null, null);
            var prefab = Build();
            // With the spren switched off, the rebuilt prefab has no attach_back, and the started
            // spear's attach_back stays inactive.
            Assert.Null(prefab.transform.Find("attach_back"));
            Assert.False(World.Item("Sylspear").Prefab.transform.Find("attach_back").gameObject.activeSelf);
            Equip(null, prefab);
            P.HideHandItems();
            World.Step();
            // Sheathed with the spren off: the sheathed Windrunner shows its own icon, and no
            // SylSpren effect is present.
            Assert.Equal((false, false), (SE("SE_WindrunnerSheathed").m_hidden, (bool)SE("SE_SylSpren")));
        }
        finally
        {
            // Switches, statics and built objects are all put back even if an assert failed.
            clears.Value = spren.Value = true;
            for (int i = 0; i < statics.Length; i++) statics[i].SetValue(null, saved[i]);
            foreach (var go in made) Object.Destroy(go);
        }
    }

    [Fact]
    public void ShardbladeIsUnbreakableWeightlessAndCutsStone()
    {
        var s = World.Shared("Shardblade");
        // Checks no durability, weight 0, tool tier 4, and chop and pickaxe damage of 100 and 80.
        Assert.Equal((false, 0f, 4, 80f, 3f, 100f, 80f), (s.m_useDurability, s.m_weight, s.m_toolTier, s.m_attackForce, s.m_backstabBonus, s.m_damages.m_chop, s.m_damages.m_pickaxe));
    }

    [Fact]
    public void AndurilHitsOnlyUndeadHarderAndOnlyInItsOwnHand()
    {
        Equip("Anduril");
        var draugr = Spawn("Draugr", 0f, 1.5f);
        var greydwarf = Spawn("Greydwarf", 1f, 1.5f);
        draugr.Damage(Swing(10f));
        greydwarf.Damage(Swing(10f));
        // From the same 10 slash, the draugr ends at 85 and the greydwarf at 90, so only the
        // undead take the larger blow.
        Assert.Equal((85f, 90f), (draugr.GetHealth(), greydwarf.GetHealth()));

        // Anduril is unequipped first; _held then refers to the Shardblade.
        P.UnequipItem(_held);
        Equip("Shardblade");
        draugr.Damage(Swing(10f));
        // Another 10 slash from the Shardblade takes exactly 10, from 85 to 75, so the bonus is
        // gone.
        Assert.Equal(75f, draugr.GetHealth());
    }

    [Fact]
    public void AndurilsSecondaryRaisesAtMostMaxSpirits()
    {
        var attack = World.Shared("Anduril").m_secondaryAttack;
        // The secondary costs 40 stamina and nothing else.
        Assert.Equal((40f, 0f, 0f, 0f), (attack.m_attackStamina, attack.m_attackEitr, attack.m_attackHealth, attack.m_attackHealthPercentage));
        Assert.Same(ZNetScene.instance.GetPrefab("Anduril_summon"), attack.m_attackProjectile);
        var spirit = ZNetScene.instance.GetPrefab("AndurilSpirit");
        Assert.Equal(("Oathbreaker", Skill.Swords), (spirit.GetComponent<Character>().m_name, spirit.GetComponent<Tameable>().m_levelUpOwnerSkill));
        // Every mesh has alpha 0.6, compared to 3 decimal places.
        Assert.All(spirit.GetComponentsInChildren<MeshRenderer>(true), r => Assert.Equal(0.6f, r.sharedMaterial.color.a, 3)); // a shade

        // Two at the start (not one per weapon level), and still two once Swords 60 reaches the Dead Raiser's step for three.
        var skills = P.GetSkills();
        // Saved so the Swords level can be put back after the loop.
        var swords = skills.GetSkillLevel(Skill.Swords);
        Equip("Anduril");
        for (int i = 0; i < 3; i++)
        {
            if (i == 2) skills.SetSkillLevel(Skill.Swords, 60f);
            P.AddStamina(100f);
            var health = P.GetHealth();
            Assert.True(P.StartAttack(null, true));
            // Stamina tops out at 50, so the 40-point cost leaves 10; health is untouched.
            Assert.Equal((10f, health), (P.GetStamina(), P.GetHealth()));
            World.Step(3);
            // Tamed spirits counted after each cast: 1, then 2, then still 2, even with Swords set
            // to 60 before the third cast.
            Assert.Equal(Math.Min(i + 1, 2), Live<Character>("AndurilSpirit").Count(c => c.IsTamed()));
        }
        skills.SetSkillLevel(Skill.Swords, swords);
    }

    [Fact]
    public void AndurilWithoutTheDeadRaiserKeepsItsSecondary()
    {
        var sword = new Anduril();
        sword.BindConfig(Plugin.Instance.Config);
        // The lookup returns null for StaffSkeleton only, so the build runs as if that item did
        // not exist.
        var prefab = sword.GetOrCreatePrefab(n => n == "StaffSkeleton" ? null : ObjectDB.instance.GetItemPrefab(n));
        var attack = prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_secondaryAttack;
        Object.Destroy(prefab);
        // No projectile, and the secondary falls back to the longsword's own swing.
        Assert.Equal((null, "swing_longsword_secondary"), (attack.m_attackProjectile, attack.m_attackAnimation));
    }

    [Fact]
    public void SulfurasCombosLikeAnAxeSlamsLikeASledgeAndBurns()
    {
        var s = World.Shared("Sulfuras");
        var sledge = Vanilla("SledgeDemolisher");
        var axe = Vanilla("BattleaxeSkullSplittur");
        var slam = s.m_secondaryAttack;
        // The primary attack uses the battleaxe's animation and the slam uses the sledge's, at a
        // damage multiplier of 1.
        Assert.Equal((axe.m_attack.m_attackAnimation, sledge.m_attack.m_attackAnimation, 1f), (s.m_attack.m_attackAnimation, slam.m_attackAnimation, slam.m_damageMultiplier));
        // Compares the hit effect prefabs one by one, in order.
        Assert.Equal(sledge.m_hitEffect.m_effectPrefabs.Select(e => e.m_prefab), slam.m_hitEffect.m_effectPrefabs.Select(e => e.m_prefab));
        Assert.Same(axe.m_hitEffect, s.m_hitEffect);

        var model = ModelOf("Sulfuras");
        Assert.Equal(new Vector3(0f, 0.93f, 0f), model.GetComponentInChildren<Light>(true).transform.localPosition);
        // Particle systems under "flames" named flames then sparks, in that order.
        Assert.Equal(new[] { "flames", "sparks" }, model.Find("flames").GetComponentsInChildren<ParticleSystem>(true).Select(p => p.name));

        Equip("Sulfuras");
        foreach (var (secondary, cost) in new[] { (false, 22f), (true, 28f) })
        {
            P.AddStamina(100f);
            Assert.True(P.StartAttack(null, secondary));
            // From a full 50: the primary costs 22, leaving 28, and the secondary costs 28,
            // leaving 22.
            Assert.Equal(50f - cost, P.GetStamina());
            // A step between the two attacks lets the next one start.
            World.Step();
        }
    }

    // Chance 0 then 1 within one frame: the first roll is the frame's only one.
    private static void RollTwiceInAFrame(BepInEx.Configuration.ConfigEntry<float> chance, Character a, Character b, Skill skill)
    {
        // Both hits land in the same frame with the given skill; each deals 1 slash.
        chance.Value = 0f;
        a.Damage(Swing(1f, skill));
        chance.Value = 1f;
        b.Damage(Swing(1f, skill));
    }

    [Fact]
    public void SulfurasRollsAFireballOncePerFrameWithACooldown()
    {
        // Steps past any cooldown left by an earlier test.
        World.Step(200); // past any earlier cooldown
        Equip("Sulfuras");
        var first = Spawn("Greydwarf", 0f, 3f);
        var second = Spawn("Greydwarf", 1f, 3f);
        int Fireballs() => Live<Projectile>("staff_fireball_projectile").Count;
        // Saved and put back in finally, since the test sets the chance to 0 and 1.
        var was = Sulfuras.FireballChance.Value;
        try
        {
            RollTwiceInAFrame(Sulfuras.FireballChance, first, second, Skill.Clubs);
            // The first roll, at chance 0, failed, and the second hit in the same frame did not
            // roll at all.
            Assert.Equal(0, Fireballs());
            // A new frame allows another roll, at chance 1.
            World.Step();
            first.Damage(Swing(1f, Skill.Clubs));
            var fireball = Assert.Single(Live<Projectile>("staff_fireball_projectile"));
            // The fireball deals 60 fire and trains no skill.
            Assert.Equal((60f, Skill.None), (fireball.m_damage.m_fire, fireball.m_skill));
            World.Step();
            first.Damage(Swing(1f, Skill.Clubs)); // in the cooldown
            Assert.Equal(1, Fireballs());
            World.Step(20);
            // The fireball reached its target and set off no other.
            Assert.Equal((0, 100f - 3f - 60f), (Fireballs(), first.GetHealth()));
            // 170 more steps pass the cooldown, and the next hit throws a fireball again.
            World.Step(170);
            first.Damage(Swing(1f, Skill.Clubs));
            Assert.Equal(1, Fireballs());
        }
        finally { Sulfuras.FireballChance.Value = was; }
    }

    [Fact]
    public void ThunderfuryCracklesAtTheOrbNotWithNidhoggsEmbers()
    {
        var model = ModelOf("Thunderfury");
        var prefab = World.Item("Thunderfury").Prefab;
        Assert.Equal(new Vector3(0f, 0.4f, 0f), model.Find("glow").localPosition);
        // Particle systems and lights outside the model are switched off.
        Assert.All(prefab.GetComponentsInChildren<ParticleSystem>(true).Where(p => !p.transform.IsChildOf(model)), p => Assert.False(p.gameObject.activeSelf));
        Assert.All(prefab.GetComponentsInChildren<Light>(true).Where(l => !l.transform.IsChildOf(model)), l => Assert.False(l.enabled));
        var crackle = model.Find("crackle");
        Assert.True(crackle.GetComponent<ParticleSystem>().emission.enabled);
        // Only the crackle's own system emits; its children do not.
        Assert.All(crackle.GetComponentsInChildren<ParticleSystem>(true).Where(p => p.transform != crackle), p => Assert.False(p.emission.enabled));
    }

    [Fact]
    public void ThunderfuryRollsOncePerFrameAndChainsToEachOnce()
    {
        // Steps past any cooldown or chain left by an earlier test.
        World.Step(150); // past any earlier cooldown and chain
        Equip("Thunderfury");
        var first = Spawn("Greydwarf", 0f, 1.5f);
        var second = Spawn("Greydwarf", 1f, 1.5f);
        var was = Thunderfury.LightningChance.Value;
        try
        {
            RollTwiceInAFrame(Thunderfury.LightningChance, first, second, Skill.Swords);
            Assert.Empty(Live<Aoe>("ChainLightning"));
            World.Step();
            first.Damage(Swing(1f));
            // After one 1-point hit each, the next frame's hit at chance 1 leaves the first at 100
            // - 2 - 60 = 38; the second stays at 99.
            Assert.Equal((100f - 2f - 60f, 99f), (first.GetHealth(), second.GetHealth()));
            Assert.Single(Live<Transform>("fx_chainlightning_hit"));
            var chain = Assert.Single(Live<Aoe>("ChainLightning"));
            Assert.Equal((60f, Skill.None), (chain.m_damage.m_lightning, chain.m_skill));

            // The chain leaps to the other creature, not back to the first, and not twice.
            World.Step();
            // One step later the chain has taken 60 from the second (99 to 39) and left the first
            // at 38.
            Assert.Equal((38f, 39f), (first.GetHealth(), second.GetHealth()));
            second.Damage(Swing(0f, Skill.None, lightning: 10f));
            // While the chain's window lasts, a further 10 lightning leaves the second at 39.
            Assert.Equal(39f, second.GetHealth());
            first.Damage(Swing(1f)); // in the cooldown
            Assert.Equal((37f, 1), (first.GetHealth(), Live<Aoe>("ChainLightning").Count));
            World.Step(250); // the chain's window is over
            second.Damage(Swing(0f, Skill.None, lightning: 10f));
            // After the window closes, the same 10 lightning takes the second from 39 to 29.
            Assert.Equal(29f, second.GetHealth());
        }
        finally { Thunderfury.LightningChance.Value = was; }
    }

    // The skinned pair the player shows in hand, with the names of the bones it rides.
    private static (SkinnedMeshRenderer, string[]) InHand(string name)
    {
        // Single throws unless exactly one such renderer is on the player.
        var hands = P.GetComponentsInChildren<SkinnedMeshRenderer>().Single(r => r.name == name + "_hands");
        // Every bone must belong to the player's body model, so the pair moves with his skeleton.
        Assert.All(hands.bones, b => Assert.Contains(b, P.GetComponent<VisEquipment>().m_bodyModel.bones));
        return (hands, hands.bones.Select(b => b.name).ToArray());
    }

    /// <summary>
    /// Start colours of the particle systems whose names begin with "fel_", inactive ones included.
    /// </summary>
    private static IEnumerable<Color> Aura(Transform holder) =>
        holder.GetComponentsInChildren<ParticleSystem>(true).Where(p => p.name.StartsWith("fel_")).Select(p => p.main.startColor.color);

    [Fact]
    public void WarglaivesAreDualWieldedWithAFelAura()
    {
        var prefab = World.Item("WarglaivesOfAzzinoth").Prefab;
        // One skinned copy holds both blades; the vanilla ones in hand and on the back are gone.
        var skin = Assert.Single(prefab.transform.Find("attach_skin").GetComponentsInChildren<SkinnedMeshRenderer>(true));
        // Two blade copies hang on the back.
        var back = prefab.transform.Find("attach_back").GetComponentsInChildren<MeshRenderer>(true).ToList();
        Assert.Equal(2, back.Count);

        var model = ModelOf("WarglaivesOfAzzinoth");
        // The mesh bounds' centre, mapped into the model's parent space, must sit at the origin
        // within 1e-4, so the blade is centred on its pivot.
        var centre = model.parent.InverseTransformPoint(model.TransformPoint(model.GetComponent<MeshFilter>().sharedMesh.bounds.center));
        Assert.True(centre.magnitude < 1e-4f, centre.ToString());
        // Every UpgraderGlow object is inactive.
        Assert.All(prefab.GetComponentsInChildren<Transform>(true).Where(t => t.name == "UpgraderGlow"), t => Assert.False(t.gameObject.activeSelf));

        // The aura is on the blade copies only.
        var fel = new[] { new Color(0.4f, 1f, 0.3f, 0.8f), new Color(0.4f, 1f, 0.3f) };
        var holders = back.Select(r => r.transform).Append(skin.transform).ToList();
        // Each of the three holders carries exactly two fel systems, one at alpha 0.8 and one
        // opaque.
        Assert.All(holders, h => Assert.Equal(fel, Aura(h)));
        // 3 holders × 2 systems = 6, so there is no fel aura anywhere else on the prefab.
        Assert.Equal(6, Aura(prefab.transform).Count());

        // In hand on the player: the pair on his hands, with its aura; sheathed: crossed on his back.
        Equip("WarglaivesOfAzzinoth");
        var (hands, bones) = InHand("WarglaivesOfAzzinoth");
        Assert.Equal(new[] { "RightHand", "LeftHand" }, bones);
        Assert.Equal(fel, Aura(hands.transform));
        var backMelee = P.GetComponent<VisEquipment>().m_backMelee;
        P.HideHandItems();
        World.Step();
        // Sheathed: the hands renderer is destroyed and the back shows 2 blades with 4 aura
        // systems, two per blade.
        Assert.Equal((false, 2, 4), ((bool)hands, backMelee.GetComponentsInChildren<MeshRenderer>().Length, Aura(backMelee).Count()));
        P.ShowHandItems();
        World.Step();
        // Drawn again: the pair is on the hands and the back is empty.
        Assert.Equal((2, 0), (InHand("WarglaivesOfAzzinoth").Item2.Length, backMelee.GetComponentsInChildren<MeshRenderer>().Length));
    }

    [Fact]
    public void HiddenBladesRideTheForearmsAndSpeedUpUnarmed()
    {
        var materials = ModelOf(HiddenBlades.Id).GetComponent<MeshRenderer>().sharedMaterials;
        // Metallic is 0.5 on the first material and 0 on the second.
        Assert.Equal((0.5f, 0f), (materials[0].GetFloat("_Metallic"), materials[1].GetFloat("_Metallic")));
        // The equip effect is the one registered under "SE_" followed by the item's Id.
        Assert.Same(World.Shared(HiddenBlades.Id).m_equipStatusEffect, ObjectDB.instance.GetStatusEffect(("SE_" + HiddenBlades.Id).GetStableHashCode()));

        // Worn on the forearms; a hit raises Unarmed by the swing's raise amount, half again.
        var skills = P.GetSkills();
        var level = skills.GetSkillLevel(Skill.Unarmed);
        Equip(HiddenBlades.Id);
        Assert.Equal(new[] { "RightForeArm", "LeftForeArm" }, InHand(HiddenBlades.Id).Item2);
        // The greydwarf ahead gives the swing something to hit.
        Spawn("Greydwarf", 0f, 1.5f);
        P.AddStamina(100f);
        Assert.True(P.StartAttack(null, false));
        World.Step();
        var raised = skills.GetSkillLevel(Skill.Unarmed);
        // The level is restored before the assert, so a failure still leaves Unarmed as it was.
        skills.SetSkillLevel(Skill.Unarmed, level);
        Assert.Equal(level + 1.5f * World.Shared(HiddenBlades.Id).m_attack.m_raiseSkillAmount, raised);
    }
}
