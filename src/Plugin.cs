using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using MysticalWeapons.Weapons;
using UnityEngine;

namespace MysticalWeapons
{
    [BepInPlugin(Guid, "Mystical Weapons from Far Off Lands", Version)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// The Harmony instance id and the plugin id; changing it orphans existing config files.
        /// </summary>
        public const string Guid = "omm.valheim.mysticalweapons";
        public const string Version = "1.6.3";

        internal static Plugin Instance;
        internal static ManualLogSource Log;
        internal static ConfigEntry<bool> TexturedModels;

        /// <summary>
        /// Its presence signals vanilla data is loaded; the registration methods bail out until it
        /// appears.
        /// </summary>
        private const string VanillaProbe = "Wood"; // a base-game item, to tell whether vanilla data is already loaded

        /// <summary>
        /// Order here is the order of config binding, registration and recipe creation.
        /// </summary>
        internal static readonly List<MysticalItem> Items = new()
        {
            new Weapons.Batleth(),
            new Weapons.Sylspear(),
            new Weapons.Shardblade(),
            new Weapons.Anduril(),
            new Weapons.Sulfuras(),
            new Weapons.Thunderfury(),
            new Weapons.Warglaives(),
            new Weapons.HiddenBlades(),
            new Armor.ShardplateHelm(),
            new Armor.ShardplateBreastplate(),
            new Armor.ShardplateGreaves(),
            new Armor.BrotherhoodHood(),
            new Armor.BrotherhoodRobe(),
            new Armor.BrotherhoodLegs(),
            new Armor.BrotherhoodCape(),
            new Hallows.ElderWand(),
            new Hallows.ResurrectionStone(),
            new Hallows.InvisibilityCloak(),
            new Items.PortalScroll(),
        };

        private void Awake()
        {
            Instance = this;
            Log = Logger;

            TexturedModels = Config.Bind("General", "TexturedModels", true,
                "Texture code-built weapons with tinted textures borrowed from vanilla items. Off = flat colours.");

            // Every item binds config, even disabled ones, so their toggles exist in the file.
            foreach (var item in Items) item.BindConfig(Config);
            Hallows.DeathlyHallows.BindConfig(Config);
            ItemReport.BindConfig(Config);

            // PatchAll applies every Harmony patch class in this assembly, including the nested
            // ones.
            new Harmony(Guid).PatchAll();
            Log.LogInfo($"Loaded {Items.Count} mystical items.");
        }

        /// <summary>
        /// Every mystical item joins the live prefab databases. Each is independent: a bad one
        /// is logged and skipped, never takes the others down with it.
        /// </summary>
        internal static void RegisterItems(ObjectDB db)
        {
            // Only once the base game's items are in the database.
            if (db.m_items == null || !db.m_items.Exists(go => go && go.name == VanillaProbe))
                return; // vanilla content not ready - this call will be retried later

            // Build everything first; one change to the database's secondary tables at the end.
            bool added = false;
            // Disabled items are skipped entirely, so they never reach the database or get a
            // recipe.
            foreach (var item in Items)
            {
                if (!item.Enabled.Value) continue;
                Guard(item, () =>
                {
                    // The lookup is passed in so the item clones its source from this database,
                    // not another.
                    var prefab = item.GetOrCreatePrefab(n => db.m_items.Find(go => go && go.name == n));
                    if (!prefab) return; // no usable source item

                    // Re-running for the same database adds nothing twice; extras are still
                    // refreshed.
                    if (!db.m_items.Contains(prefab))
                    {
                        // A different object with our name wins, and ours stays out of the list.
                        if (TakenByOther(db.m_items, prefab)) return;
                        db.m_items.Add(prefab);
                        added = true;
                    }
                    item.RegisterExtras(db);
                });
            }
            // UpdateRegisters is found by reflection, and the null-conditional skips it if the
            // method no longer exists.
            if (added)
                Guard(null, () => AccessTools.Method(typeof(ObjectDB), "UpdateRegisters")?.Invoke(db, null));

            // Recipes come after the secondary tables are rebuilt, and only for items that
            // actually made it into the list.
            foreach (var item in Items)
                if (item.Enabled.Value && item.Prefab && db.m_items.Contains(item.Prefab))
                    Guard(item, () => item.AddRecipe(db));

            ItemReport.Schedule(db); // diagnostics only: after a grace period, never blocking
        }

        /// <summary>
        /// Items and their networked extras (the Anduril's spirit) join the ZNetScene prefab
        /// list, once the scene holds the base game's prefabs.
        /// </summary>
        internal static void RegisterNetPrefabs(ZNetScene scene)
        {
            // The same vanilla probe as the item database, so nothing registers against an empty
            // scene.
            if (!scene.m_prefabs.Exists(go => go && go.name == VanillaProbe)) return;
            foreach (var item in Items)
                if (item.Enabled.Value)
                    Guard(item, () =>
                    {
                        var prefab = item.GetOrCreatePrefab(n => scene.m_prefabs.Find(go => go && go.name == n));
                        if (!prefab) return;

                        if (!scene.m_prefabs.Contains(prefab))
                        {
                            // Skipped items still lose their extras, since the return also
                            // bypasses RegisterNetExtras.
                            if (TakenByOther(scene.m_prefabs, prefab)) return;
                            MysticalItem.RegisterNetPrefab(scene, prefab);
                        }
                        item.RegisterNetExtras(scene);
                    });
        }

        /// <summary>Skip, rather than break, when another mod already uses the prefab name.</summary>
        private static bool TakenByOther(List<GameObject> prefabs, GameObject ours)
        {
            // Matches by name only against objects other than ours, so finding our own prefab is
            // not a clash.
            if (!prefabs.Exists(go => go && go != ours && go.name == ours.name)) return false;
            Log.LogWarning("Another mod already adds an item named '" + ours.name
                + "'; skipping ours. If that is the old Bat'leth mod, uninstall it - Mystical Weapons includes the bat'leth.");
            return true;
        }

        private static void Guard(MysticalItem item, Action action)
        {
            // A null item is reported under the generic "Registration" label.
            try { action(); }
            catch (Exception e) { Log.LogError($"{item?.PrefabName ?? "Registration"} failed: {e}"); }
        }
    }
}
