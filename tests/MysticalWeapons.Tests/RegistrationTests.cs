/*
 * Checks what the plug-in registers once World.Start has run: the config file it writes, each
 * item's clone, model and recipe in ObjectDB and ZNetScene, how recipe and damage strings are
 * parsed, and that registering again changes nothing. Later tests build a separate ObjectDB from
 * the base prefabs and register into it, so warnings, skips and disabled items can be seen without
 * touching the live database.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MysticalWeapons.Example;
using UnityEngine;
using Xunit;

namespace MysticalWeapons.Tests
{
    // The plug-in's start and its items reaching the game's databases.
    public class RegistrationTests
    {
        public RegistrationTests() => World.Start();

        [Fact]
        public void StartWritesEveryItemsSectionAndReadsEditedValues()
        {
            // The config file must contain a section for each item and for each shared group, and
            // must list each per-item key with a value.
            var text = File.ReadAllText(World.ConfigFile);
            foreach (var section in Plugin.Items.Select(i => i.PrefabName)
                         .Concat(new[] { "General", "Debug", "Shardplate", "Brotherhood", "DeathlyHallows" }))
                Assert.Contains("[" + section + "]", text);
            foreach (var key in new[] { "Enabled", "Recipe", "CraftingStation", "StationLevel", "BossTrophy" })
                Assert.Contains(key + " = ", text);
            // The damage edited in the file before the start is the one used.
            Assert.Equal(12.5f, World.Shared("Anduril").m_damages.m_slash);
        }

        [Fact]
        public void EveryItemIsClonedModelledAndRegisteredWithARecipe()
        {
            foreach (var item in Plugin.Items)
            {
                var prefab = item.Prefab;
                // Unity's bool conversion fails for a missing or destroyed prefab, and the item's
                // name is the failure message.
                Assert.True(prefab, item.PrefabName);
                Assert.Equal(item.PrefabName, prefab.name);
                Assert.Contains(prefab, ObjectDB.instance.m_items);
                Assert.Same(prefab, ObjectDB.instance.GetItemPrefab(item.PrefabName));
                Assert.Contains(prefab, ZNetScene.instance.m_prefabs);
                var shared = World.Shared(item.PrefabName);
                Assert.Equal(item.DisplayName, shared.m_name);
                Assert.Equal(item.Description, shared.m_description);
                Assert.True(shared.m_icons[0]);
                Assert.NotEmpty(World.RecipeOf(item.PrefabName).m_resources);
                if (item is MysticalWeapon)
                {
                    // For weapons, any clone renderer named like one in the source item is turned
                    // off unless it sits under the item's own model, so only the new model shows.
                    var model = prefab.GetComponentsInChildren<Transform>(true).First(t => t.name == item.PrefabName + "_model");
                    var vanilla = ObjectDB.instance.GetItemPrefab(item.SourceName).GetComponentsInChildren<Renderer>(true).Select(r => r.name).ToList();
                    Assert.All(prefab.GetComponentsInChildren<MeshRenderer>(true).Where(r => vanilla.Contains(r.name) && !r.transform.IsChildOf(model)),
                        r => Assert.False(r.enabled));
                }
            }
            var recipe = World.RecipeOf("Batleth");
            // The Batleth recipe needs the forge at level 2.
            Assert.Equal("forge", recipe.m_craftingStation.name);
            Assert.Equal(2, recipe.m_minStationLevel);
            // The source is left as it was.
            var source = ObjectDB.instance.GetItemPrefab("Battleaxe");
            // Changes made to the clone must not reach the Battleaxe it was copied from: the name
            // stays different and every renderer stays on.
            Assert.NotEqual("Bat'leth", source.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
            Assert.All(source.GetComponentsInChildren<MeshRenderer>(true), r => Assert.True(r.enabled));
        }

        [Fact]
        public void RecipeEntriesAreParsedWithThePerLevelRule()
        {
            var resources = World.RecipeOf("Shardblade").m_resources;
            // "malformed", "Nope:3" (no such item) and "Silver:x" are skipped.
            Assert.Equal(new[] { "Iron", "Crystal", "TrophyGoblinKing" }, resources.Select(r => r.m_resItem.name));
            // The first kept entry costs 5 with 2 per level, and the second costs 1 with 1 per
            // level.
            Assert.Equal((5, 2), (resources[0].m_amount, resources[0].m_amountPerLevel));
            Assert.Equal((1, 1), (resources[1].m_amount, resources[1].m_amountPerLevel));
            // An item with quality levels costs nothing more per level.
            var sword = World.RecipeOf("Anduril").m_resources[0];
            Assert.Equal("SwordIron", sword.m_resItem.name);
            Assert.Equal(0, sword.m_amountPerLevel);
        }

        [Fact]
        public void BossTrophyReplacesTheRecipesOwnEntryAndGatesTheRecipe()
        {
            // The trophy appears exactly once, with an amount of 1 and no per-level cost.
            var trophies = World.RecipeOf("Anduril").m_resources.Where(r => r.m_resItem.name == "TrophyGoblinKing").ToList();
            Assert.Single(trophies);
            Assert.Equal((1, 0), (trophies[0].m_amount, trophies[0].m_amountPerLevel));

            var player = World.Player;
            var available = new List<Recipe>();
            player.GetAvailableRecipes(ref available);
            // The trophy-gated recipe stays unavailable until the trophy is known, while an
            // ungated one is available already.
            Assert.DoesNotContain(World.RecipeOf("Anduril"), available);
            Assert.Contains(World.RecipeOf("Batleth"), available);

            // Once the player knows the trophy item, the recipe becomes available.
            player.AddKnownItem(trophies[0].m_resItem.m_itemData);
            player.GetAvailableRecipes(ref available);
            Assert.Contains(World.RecipeOf("Anduril"), available);
        }

        [Fact]
        public void DamageSpecsParseNamesAndInvariantDecimalsAndSkipUnknownTypes()
        {
            var damage = World.Shared("Anduril").m_damages;
            Assert.Equal(12.5f, damage.m_slash);
            Assert.Equal(2f, damage.m_fire);
            // 12.5 slash plus 2 fire gives a total of 14.5.
            Assert.Equal(14.5f, damage.GetTotalDamage());
        }

        [Fact]
        public void RegisteringAgainAddsNothingTwice()
        {
            int items = ObjectDB.instance.m_items.Count, recipes = ObjectDB.instance.m_recipes.Count, prefabs = ZNetScene.instance.m_prefabs.Count;
            // Running both registrations a second time must leave all three counts unchanged.
            Plugin.RegisterItems(ObjectDB.instance);
            Plugin.RegisterNetPrefabs(ZNetScene.instance);
            Assert.Equal(items, ObjectDB.instance.m_items.Count);
            Assert.Equal(recipes, ObjectDB.instance.m_recipes.Count);
            Assert.Equal(prefabs, ZNetScene.instance.m_prefabs.Count);
        }

        // A second database, as the game builds when it copies one; the live one stays in place.
        private static ObjectDB OtherDatabase(params GameObject[] extra)
        {
            var go = new GameObject("OtherDB");
            // Deactivating the object before AddComponent keeps the new ObjectDB from waking, so
            // the live instance stays in place.
            go.SetActive(false);
            var db = go.AddComponent<ObjectDB>();
            // Both lists are fresh copies, so registering into this database leaves BasePrefabs
            // unchanged.
            db.m_items = BasePrefabs.Items.Concat(extra).ToList();
            db.m_recipes = new List<Recipe>(BasePrefabs.Recipes);
            db.m_StatusEffects = new List<StatusEffect>();
            return db;
        }

        [Fact]
        public void ANameTakenByAnotherObjectIsSkippedWithAWarning()
        {
            // A plain object already named Batleth blocks only that item; the other items still
            // register, and a warning names the clash.
            var other = new GameObject("Batleth");
            var db = OtherDatabase(other);
            var log = World.Capture(() => Plugin.RegisterItems(db));
            Assert.DoesNotContain(World.Item("Batleth").Prefab, db.m_items);
            Assert.Contains(World.Item("Sylspear").Prefab, db.m_items);
            Assert.Contains("already adds an item named 'Batleth'", log);
        }

        [Fact]
        public void ADisabledItemStaysOutOfTheDatabase()
        {
            var item = World.Item("Sylspear");
            // Enabled is restored in finally so the other tests still see the item.
            item.Enabled.Value = false;
            try
            {
                var db = OtherDatabase();
                Plugin.RegisterItems(db);
                Assert.DoesNotContain(item.Prefab, db.m_items);
                Assert.DoesNotContain(db.m_recipes, r => r.m_item && r.m_item.name == "Sylspear");
                Assert.Contains(World.Item("Batleth").Prefab, db.m_items);
            }
            finally { item.Enabled.Value = true; }
        }

        [Fact]
        public void UnknownRecipeItemsAreWarnedAbout()
        {
            var db = OtherDatabase();
            var log = World.Capture(() => Plugin.RegisterItems(db));
            // The warning names the recipe's item and the missing ingredient, and registration
            // continues past it.
            Assert.Contains("Shardblade: recipe item 'Nope' not found, skipping", log);
        }
    }
}
