/*
 * Plays the Elder Wand's attacks and block shield, the Invisibility Cloak's stealth and fade, the
 * Resurrection Stone on death, and the Master of Death effect from holding all three. The
 * constructor snapshots the tombstones, projectiles and area effects already present, so tests can
 * pick out only new ones. Set changes config values and queues their restore, Give adds and equips
 * items, Spawn creates extra players and Die kills them while capturing output. Dispose restores
 * config, destroys spawned players and new leftovers, strips plugin items from the world player,
 * clears the shield, refills stamina, releases the controls and makes the world player local
 * again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MysticalWeapons.Example;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace MysticalWeapons.Tests
{
    // The three Hallows in play, through the game stand-in's own calls for the local player. Deaths happen to a
    // player spawned as Game.Start spawns one; it is taken away afterwards and the world's player is local again.
    public class HallowsTests : IDisposable
    {
        /// <summary>
        /// Players made by Spawn. They are destroyed through ZNetScene only if still alive as Unity
        /// objects.
        /// </summary>
        private readonly List<Player> _spawned = new List<Player>();
        /// <summary>
        /// Leftover objects present before the test. Anything not in this set is treated as the
        /// test's own.
        /// </summary>
        private readonly HashSet<Object> _before;
        /// <summary>
        /// Run in the order they were added, which differs from CustomModelTests.
        /// </summary>
        private readonly List<Action> _undo = new List<Action>();

        public HallowsTests()
        {
            World.Start();
            _before = new HashSet<Object>(Leftovers());
        }

        public void Dispose()
        {
            foreach (var undo in _undo) undo();
            foreach (var p in _spawned) if (p) ZNetScene.instance.Destroy(p.gameObject);
            // TombStone, Projectile and Aoe are all components, so the cast reaches their game
            // objects.
            foreach (var o in Leftovers().Where(o => !_before.Contains(o))) Object.Destroy(((Component)o).gameObject);
            var me = World.Player;
            // Keeps only items whose drop prefab is a plugin item prefab. ToList copies them
            // first, so the inventory is not changed while it is being enumerated.
            foreach (var item in me.GetInventory().GetAllItems().Where(i => i.m_dropPrefab && Plugin.Items.Any(m => m.Prefab == i.m_dropPrefab)).ToList())
            {
                me.UnequipItem(item);
                me.GetInventory().RemoveItem(item);
            }
            me.GetSEMan().RemoveStatusEffect("Staff_shield".GetStableHashCode());
            me.AddStamina(me.GetMaxStamina());
            me.SetControls(Vector3.zero, false, false, false, false, false, false, false); // block let go
            me.SetLocalPlayer();
            World.Step();
        }

        private static IEnumerable<Object> Leftovers() =>
            Object.FindObjectsOfType<TombStone>(true).Cast<Object>().Concat(Object.FindObjectsOfType<Projectile>(true)).Concat(Object.FindObjectsOfType<Aoe>(true));

        /// <summary>
        /// Binds with value as the default, then reads the entry's current value before overwriting
        /// it, so the undo restores what was there.
        /// </summary>
        private void Set<T>(string section, string key, T value)
        {
            var entry = Host.Plugin.Config.Bind(section, key, value);
            var old = entry.Value;
            entry.Value = value;
            _undo.Add(() => entry.Value = old);
        }

        private static ItemDrop.ItemData Give(Player p, string prefab, bool equip = true)
        {
            var item = p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(prefab), 1);
            // Equipping must succeed, or the test fails here.
            if (equip) Assert.True(p.EquipItem(item));
            return item;
        }

        // As Game.Start does: the net scene's Player prefab, made the local player when asked.
        private Player Spawn(bool local = true)
        {
            var p = Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), Vector3.zero, Quaternion.identity).GetComponent<Player>();
            _spawned.Add(p);
            if (local) p.SetLocalPlayer();
            // Skill level 40, so a death that costs skills shows as 30 in the tests below.
            p.GetSkills().SetSkillLevel(Skills.SkillType.ElementalMagic, 40f);
            return p;
        }

        /// <summary>
        /// Repeats 1000-point hits until the player is dead and returns the output captured
        /// meanwhile.
        /// </summary>
        private static string Die(Player p) => World.Capture(() =>
        {
            while (!p.IsDead()) p.Damage(new HitData(1000f));
        });

        private List<TombStone> NewTombStones() => Object.FindObjectsOfType<TombStone>(true).Where(t => !_before.Contains(t)).ToList();

        private static bool Has(Player p, string effect) => p.GetSEMan().HaveStatusEffect(effect.GetStableHashCode());
        /// <summary>
        /// Drop prefab names, sorted and comma-joined, such as "ElderWand,Wood".
        /// </summary>
        private static string Names(Inventory inv) => string.Join(",", inv.GetAllItems().Select(i => i.m_dropPrefab.name).OrderBy(n => n));

        // ---- Elder Wand ----

        [Fact]
        public void ElderWandCastsLightningThenRootsEachWithItsOwnDamage()
        {
            var shared = World.Shared("ElderWand");
            var source = ObjectDB.instance.GetItemPrefab(World.Item("ElderWand").SourceName).GetComponent<ItemDrop>().m_itemData.m_shared;
            var lightning = ObjectDB.instance.GetItemPrefab("StaffLightning").GetComponent<ItemDrop>().m_itemData.m_shared;
            var roots = ObjectDB.instance.GetItemPrefab("StaffGreenRoots").GetComponent<ItemDrop>().m_itemData.m_shared;
            Assert.Equal(source.m_attack.m_attackAnimation, shared.m_attack.m_attackAnimation);
            Assert.Same(lightning.m_attack.m_attackProjectile, shared.m_attack.m_attackProjectile);
            Assert.Same(roots.m_attack.m_spawnOnTrigger, shared.m_secondaryAttack.m_spawnOnTrigger);
            foreach (var a in new[] { shared.m_attack, shared.m_secondaryAttack })
                Assert.Equal((25f, 10f, 0f, 0f), (a.m_attackEitr, a.m_attackStamina, a.m_attackHealth, a.m_attackHealthPercentage));
            Assert.Equal((Skills.SkillType.ElementalMagic, false, 0.5f), (shared.m_skillType, shared.m_useDurability, shared.m_weight));

            var me = World.Player;
            var wand = Give(me, "ElderWand");
            // Advances 30 seconds of game time. By the assertion below the pool then holds 60
            // eitr.
            Frame.Step(30f); // the eitr pool full
            var stamina = me.GetStamina();
            // The true flag casts the roots attack, whose damages the wand takes on at once.
            Assert.True(me.StartAttack(null, true));
            Assert.Equal(roots.m_damages, wand.m_shared.m_damages);
            // One cast costs 10 stamina and 25 eitr, leaving 60 - 25 = 35 eitr.
            Assert.Equal((stamina - 10f, 60f - 25f), (me.GetStamina(), me.GetEitr()));
            World.Step();
            // The roots cast spawns exactly one new Aoe with 20 poison.
            var spawned = Object.FindObjectsOfType<Aoe>().Single(a => !_before.Contains(a));
            Assert.Equal(20f, spawned.m_damage.m_poison);

            Assert.True(me.StartAttack(null, false));
            // The other attack switches the wand to lightning 18, plus 1.2 per level, and clears
            // the poison.
            Assert.Equal((18f, 1.2f), (wand.m_shared.m_damages.m_lightning, wand.m_shared.m_damagesPerLevel.m_lightning));
            Assert.Equal(0f, wand.m_shared.m_damages.m_poison);
            // A second start while the bolt is still to be cast leaves the damages alone.
            me.StartAttack(null, true);
            Assert.Equal(18f, wand.m_shared.m_damages.m_lightning);
            World.Step();
            var bolt = Object.FindObjectsOfType<Projectile>().Single(p => !_before.Contains(p));
            Assert.StartsWith("staff_lightning_projectile", bolt.name);
            Assert.Equal(18f, bolt.m_damage.m_lightning);
            // The pool is spent: no third cast.
            Assert.False(me.StartAttack(null, false));
        }

        [Fact]
        public void BlockingWithTheWandPutsUpTheShieldOncePerCooldown()
        {
            var me = World.Player;
            // Advances 21 seconds, so a shield raised earlier is off cooldown.
            Frame.Step(21f); // past any earlier shield's cooldown
            void Block() => me.SetControls(Vector3.zero, false, false, true, false, false, false, false);
            Block();
            Assert.False(Has(me, "Staff_shield")); // nothing in hand
            Give(me, "ElderWand");
            Set("ElderWand", "ShieldOnBlock", false);
            Block();
            Assert.False(Has(me, "Staff_shield"));
            Set("ElderWand", "ShieldOnBlock", true);
            Block();
            Assert.IsType<SE_Shield>(me.GetSEMan().GetStatusEffect("Staff_shield".GetStableHashCode()));
            me.GetSEMan().RemoveStatusEffect("Staff_shield".GetStableHashCode());
            // 19 seconds after the shield went up, blocking does nothing. After 1.5 more seconds
            // (20.5) it works, so the cooldown lies between the two.
            Frame.Step(19f);
            Block();
            Assert.False(Has(me, "Staff_shield"));
            Frame.Step(1.5f);
            Block();
            Assert.True(Has(me, "Staff_shield"));
        }

        // ---- Invisibility Cloak ----

        [Fact]
        public void CloakHidesACrouchingWearerAsAShadeInFadeColor()
        {
            var me = World.Player;
            void Crouch() => me.SetControls(Vector3.zero, false, false, false, false, true, false, false);
            // Crouch toggles, so the undo crouches again only if the player is still crouching,
            // which stands them up.
            _undo.Add(() => { if (me.IsCrouching()) Crouch(); });
            var cloak = Give(me, "InvisibilityCloak");
            Assert.True(Has(me, "SE_InvisibilityCloak"));
            Frame.Step(0.5f);
            Assert.NotEqual(0f, me.GetStealthFactor());
            Assert.True(World.Noticed(10f));
            var renderers = me.GetComponentsInChildren<Renderer>(true).Where(r => !(r is ParticleSystemRenderer)).ToList();
            // Snapshot of each renderer's own material array, compared after the fade ends.
            var own = renderers.ToDictionary(r => r, r => r.sharedMaterials);
            Assert.Contains(renderers, r => r != me.GetComponent<VisEquipment>().m_bodyModel); // the worn cloak

            Crouch();
            // Crouching takes effect at once, without a step: stealth factor 0 and not noticed.
            Assert.Equal((0f, false), (me.GetStealthFactor(), World.Noticed(10f)));
            Frame.Step(0.5f);
            var fade = Host.Plugin.Config.Bind("InvisibilityCloak", "FadeColor", Color.black).Value;
            // While hidden, every material of every non-particle renderer shows the configured
            // fade colour.
            Assert.All(renderers, r => Assert.All(r.sharedMaterials, m => Assert.Equal(fade, m.color)));

            Crouch();
            Frame.Step(0.5f);
            Assert.NotEqual(0f, me.GetStealthFactor());
            Assert.All(renderers, r => Assert.Equal(own[r], r.sharedMaterials));

            // RequireSneak off: worn is enough; taken off: seen again even while crouching.
            Set("InvisibilityCloak", "RequireSneak", false);
            // With RequireSneak off, wearing the cloak alone hides the player straight away.
            Assert.Equal(0f, me.GetStealthFactor());
            Crouch();
            me.UnequipItem(cloak);
            Frame.Step(0.5f);
            Assert.NotEqual(0f, me.GetStealthFactor());
        }

        [Fact]
        public void WithoutFadeTheHiddenWearerKeepsItsOwnMaterials()
        {
            var me = World.Player;
            void Crouch() => me.SetControls(Vector3.zero, false, false, false, false, true, false, false);
            Set("InvisibilityCloak", "FadeWhileHidden", false);
            Give(me, "InvisibilityCloak");
            Frame.Step(0.5f);
            var own = me.GetComponentsInChildren<Renderer>(true).ToDictionary(r => r, r => r.sharedMaterials);
            Crouch();
            _undo.Add(Crouch);
            Frame.Step(0.5f);
            Assert.Equal(0f, me.GetStealthFactor());
            // With FadeWhileHidden off, every renderer keeps its own material array while hidden.
            Assert.All(own, pair => Assert.Equal(pair.Value, pair.Key.sharedMaterials));
        }

        // ---- Resurrection Stone ----

        [Fact]
        public void DyingWithTheStoneSparesSkillsAndKeepsTheStoneOutOfTheTombstone()
        {
            var p = Spawn();
            Give(p, "ResurrectionStone");
            // Wood is carried, not equipped, and must be what ends up in the tombstone.
            Give(p, "Wood", false);
            Assert.True(Has(p, "SE_ResurrectionStone"));
            var said = Die(p);
            Assert.Contains("The Resurrection Stone turns... your skills are spared.", said);
            Assert.Equal(40f, p.GetSkillLevel(Skills.SkillType.ElementalMagic));
            // Only the stone stays in the inventory, and the wood goes to the tombstone.
            Assert.Equal("ResurrectionStone", Names(p.GetInventory()));
            Assert.Equal("Wood", Names(NewTombStones().Single().m_inventory));
        }

        [Fact]
        public void DyingWithoutTheStoneLosesSkillsAndACarriedStoneStaysOnlyWhenConfigured()
        {
            var p = Spawn();
            Give(p, "ResurrectionStone", false);
            var said = Die(p);
            Assert.DoesNotContain("Resurrection Stone", said);
            // A carried but unequipped stone does not spare skills, which drop from 40 to 30. By
            // default the stone still stays in the inventory.
            Assert.Equal(30f, p.GetSkillLevel(Skills.SkillType.ElementalMagic));
            Assert.Equal("ResurrectionStone", Names(p.GetInventory()));
            Assert.Empty(NewTombStones());

            Set("ResurrectionStone", "StaysOnDeath", false);
            var q = Spawn();
            Give(q, "ResurrectionStone");
            Die(q);
            Assert.Equal(40f, q.GetSkillLevel(Skills.SkillType.ElementalMagic));
            // With StaysOnDeath off, the equipped stone still spares skills but goes into the
            // tombstone.
            Assert.Empty(q.GetInventory().GetAllItems());
            Assert.Equal("ResurrectionStone", Names(NewTombStones().Single().m_inventory));
        }

        // ---- Master of Death ----

        private static void WearHallows(Player p)
        {
            foreach (var name in new[] { "ElderWand", "ResurrectionStone", "InvisibilityCloak" }) Give(p, name);
            Give(p, "Wood", false);
        }

        [Fact]
        public void MasterOfDeathKeepsEverythingOnceThenTheNextDeathMakesATombstone()
        {
            Assert.Equal("Master of Death", ObjectDB.instance.GetStatusEffect("SE_MasterOfDeath".GetStableHashCode()).m_name);
            var p = Spawn();
            Give(p, "ElderWand");
            Give(p, "ResurrectionStone");
            // The status appears only once all three Hallows are equipped.
            Assert.False(Has(p, "SE_MasterOfDeath"));
            Give(p, "InvisibilityCloak");
            Give(p, "Wood", false);
            Assert.True(Has(p, "SE_MasterOfDeath"));
            var said = Die(p);
            Assert.Contains("Death greets you as an old friend, and takes nothing.", said);
            Assert.Empty(NewTombStones());
            // Everything stays with the player, and no tombstone is made.
            Assert.Equal("ElderWand,InvisibilityCloak,ResurrectionStone,Wood", Names(p.GetInventory()));

            var next = Spawn();
            Give(next, "ElderWand");
            Give(next, "Wood", false);
            Die(next);
            // A later player holding only the wand gets an ordinary tombstone.
            Assert.Equal("ElderWand,Wood", Names(NewTombStones().Single().m_inventory));
        }

        [Fact]
        public void KeepAllIsOnlyForTheLocalPlayerAndOnlyWhenConfigured()
        {
            var other = Spawn(local: false);
            WearHallows(other);
            Assert.True(Has(other, "SE_MasterOfDeath"));
            Die(other);
            // A non-local player wearing all three keeps nothing, gets a tombstone, and loses
            // skills from 40 to 30.
            Assert.Equal("ElderWand,InvisibilityCloak,ResurrectionStone,Wood", Names(NewTombStones().Single().m_inventory));
            Assert.Equal(30f, other.GetSkillLevel(Skills.SkillType.ElementalMagic));
            Object.Destroy(NewTombStones().Single().gameObject);

            Set("DeathlyHallows", "MasterOfDeathKeepsItems", false);
            var p = Spawn();
            WearHallows(p);
            Die(p);
            // With MasterOfDeathKeepsItems off, everything goes into the tombstone except the
            // equipped stone, which stays with the player.
            Assert.Equal("ElderWand,InvisibilityCloak,Wood", Names(NewTombStones().Single().m_inventory));
            Assert.Equal("ResurrectionStone", Names(p.GetInventory()));
        }
    }
}
