/*
 * Base for each added item. BindConfig puts per-item settings in a section named by PrefabName,
 * and GetOrCreatePrefab clones the first vanilla source found into a hidden, persistent holder,
 * where the subclass's Setup and Customize adjust it. RegisterNetPrefab adds prefabs to
 * ZNetScene's list and name-hash map, and AddRecipe builds the crafting recipe from the config
 * strings. BindConfig must run before the other two, and GetOrCreatePrefab before AddRecipe, which
 * dereferences Prefab. AddRecipe also fills a static trophy-gate map that a Harmony postfix on
 * Player.GetAvailableRecipes reads to hide recipes.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MysticalWeapons
{
    internal abstract class MysticalItem
    {
        public ConfigEntry<bool> Enabled;
        /// <summary>
        /// Null until BindConfig runs; AddRecipe reads all four.
        /// </summary>
        private ConfigEntry<string> _recipe, _station, _bossTrophy;
        private ConfigEntry<int> _stationLevel;

        /// <summary>
        /// Null until GetOrCreatePrefab succeeds, then returned unchanged on later calls.
        /// </summary>
        public GameObject Prefab { get; private set; }
        public string SourceName { get; private set; }
        public Sprite Icon { get; protected set; }
        /// <summary>
        /// Non-null only while Setup runs inside GetOrCreatePrefab.
        /// </summary>
        protected Func<string, GameObject> FindVanilla { get; private set; }

        /// <summary>
        /// Names the clone, its config section, its recipe as "Recipe_" + PrefabName, and its key
        /// in the trophy maps.
        /// </summary>
        public abstract string PrefabName { get; }
        /// <summary>
        /// Tried in order, and the first one findVanilla returns is cloned.
        /// </summary>
        public abstract string[] SourcePrefabs { get; }
        public abstract string DisplayName { get; }
        public abstract string Description { get; }
        protected abstract string DefaultRecipe { get; }
        protected abstract int DefaultStationLevel { get; }
        protected abstract void Setup(GameObject prefab, ItemDrop.ItemData.SharedData shared);

        // Optional related vanilla prefab.
        public virtual string VanillaPeer => null;
        // Default crafting station; override per item.
        protected virtual string DefaultStation => "forge";
        // Item-specific tweaks to the shared data after setup.
        protected virtual void Customize(ItemDrop.ItemData.SharedData shared) { }

        // Extra registrations for items that need more than the prefab and recipe.
        public virtual void RegisterExtras(ObjectDB db) { }
        public virtual void RegisterNetExtras(ZNetScene scene) { }
        // Re-applies the item's custom model.
        public virtual void ReloadCustomModel() { }

        public virtual void BindConfig(ConfigFile cfg)
        {
            var sec = PrefabName;
            Enabled = cfg.Bind(sec, "Enabled", true, "Add this item to the game.");
            _recipe = cfg.Bind(sec, "Recipe", DefaultRecipe, "Comma separated PrefabName:Amount list.");
            _station = cfg.Bind(sec, "CraftingStation", DefaultStation,
                "Prefab name of the crafting station (forge, piece_workbench, blackforge...). Empty = craft by hand.");
            // StationLevel becomes the recipe's m_minStationLevel.
            _stationLevel = cfg.Bind(sec, "StationLevel", DefaultStationLevel, "Minimum crafting station level.");
            // An optional boss trophy needed once to craft the item; the recipe stays hidden until the
            // trophy is known. Some items have a default.
            _bossTrophy = cfg.Bind(sec, "BossTrophy",
                BossTrophies.TryGetValue(sec, out var trophy) ? trophy : "",
                "Boss trophy also needed to craft it, once (upgrades don't take another). The recipe stays hidden until you have picked one up, so beat that boss first. Empty = no trophy.");
        }

        /// <summary>
        /// Logs an error and returns null when no source exists, leaving Prefab null so a later
        /// call tries again.
        /// </summary>
        public GameObject GetOrCreatePrefab(Func<string, GameObject> findVanilla)
        {
            if (Prefab) return Prefab;
            GameObject source = null;
            foreach (var name in SourcePrefabs)
                if ((source = findVanilla(name)) != null) break;
            if (!source) { Plugin.Log.LogError($"{PrefabName}: none of the source prefabs found ({string.Join(", ", SourcePrefabs)})"); return null; }
            SourceName = source.name;

            Prefab = CloneVanilla(source, PrefabName);
            var drop = Prefab.GetComponent<ItemDrop>();
            // The drop prefab points at the clone rather than at the vanilla source it was copied
            // from.
            drop.m_itemData.m_dropPrefab = Prefab;
            var shared = drop.m_itemData.m_shared;
            shared.m_name = DisplayName;
            shared.m_description = Description;

            // FindVanilla is set for Setup and cleared before Customize, so only Setup can borrow
            // from vanilla prefabs.
            FindVanilla = findVanilla;
            Setup(Prefab, shared);
            FindVanilla = null;
            Customize(shared);
            Plugin.Log.LogInfo($"Created {PrefabName} from {source.name}");
            return Prefab;
        }

        /// <summary>
        /// Instantiating under the inactive holder keeps the clone inactive in the hierarchy, so
        /// its components' Awake does not run there.
        /// </summary>
        protected static GameObject CloneVanilla(GameObject source, string name)
        {
            var go = UnityEngine.Object.Instantiate(source, Holder);
            go.name = name;
            return go;
        }

        /// <summary>A new, empty prefab under the same holder as the clones.</summary>
        public static GameObject NewPrefab(string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(Holder, false);
            return go;
        }

        /// <summary>
        /// Made on first use and again if destroyed; kept inactive and marked DontDestroyOnLoad so
        /// clones survive scene changes.
        /// </summary>
        private static Transform Holder
        {
            get
            {
                if (!_holder)
                {
                    var h = new GameObject("MysticalWeaponsPrefabs");
                    h.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(h);
                    _holder = h.transform;
                }
                return _holder;
            }
        }

        private static Transform _holder;

        /// <summary>
        /// Returns true if the prefab is already listed or gets added. A different prefab with the
        /// same name returns false and leaves the scene unchanged.
        /// </summary>
        public static bool RegisterNetPrefab(ZNetScene scene, GameObject prefab)
        {
            if (scene.m_prefabs.Contains(prefab)) return true;
            if (scene.m_prefabs.Exists(go => go && go.name == prefab.name)) return false;

            scene.m_prefabs.Add(prefab);
            var named = NamedPrefabs(scene);
            // The lookup is keyed by the name's stable hash; if the private map can't be read,
            // only the list is updated.
            if (named != null) named[prefab.name.GetStableHashCode()] = prefab;
            return true;
        }

        private static readonly AccessTools.FieldRef<ZNetScene, Dictionary<int, GameObject>> NamedPrefabs =
            AccessTools.FieldRefAccess<ZNetScene, Dictionary<int, GameObject>>("m_namedPrefabs");

        // Prefab names of items gated behind a boss trophy, with the trophy's item name.
        private static readonly Dictionary<string, string> TrophyGates = new Dictionary<string, string>();

        // Hide recipes whose boss trophy isn't known to the player yet.
        [HarmonyPatch(typeof(Player), nameof(Player.GetAvailableRecipes))]
        private static class TrophyGatePatch
        {
            /// <summary>
            /// Removes recipes whose item prefab name is gated and whose trophy's shared name the
            /// player doesn't know yet. It does nothing when no gates exist.
            /// </summary>
            private static void Postfix(Player __instance, ref List<Recipe> available)
            {
                if (TrophyGates.Count == 0 || available == null) return;
                available.RemoveAll(r =>
                    r && r.m_item && TrophyGates.TryGetValue(r.m_item.name, out var trophy)
                      && !__instance.IsMaterialKnown(trophy));
            }
        }

        /// <summary>
        /// Returns early if any recipe already makes this ItemDrop, so repeated calls add no
        /// duplicates.
        /// </summary>
        public void AddRecipe(ObjectDB db)
        {
            var drop = Prefab.GetComponent<ItemDrop>();
            if (db.m_recipes.Exists(r => r && r.m_item == drop)) return;

            CraftingStation station = null;
            // The station is looked up through any existing recipe whose station has that name; if
            // none matches, the recipe gets no station, the same as an empty setting.
            var stationName = _station.Value.Trim();
            if (stationName.Length > 0)
            {
                var stationRecipe = db.m_recipes.Find(r =>
                    r && r.m_craftingStation && r.m_craftingStation.name == stationName);
                station = stationRecipe ? stationRecipe.m_craftingStation : null;
                if (!station) Plugin.Log.LogWarning($"{PrefabName}: crafting station '{stationName}' not found");
            }

            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_" + PrefabName;
            recipe.m_item = drop;
            recipe.m_amount = 1;
            recipe.m_enabled = true;
            recipe.m_craftingStation = station;
            recipe.m_repairStation = station;
            recipe.m_minStationLevel = _stationLevel.Value;
            // Resources are parsed first and the trophy is appended. The gate map is set from the
            // trophy's shared name, or cleared when no trophy resolves.
            recipe.m_resources = WithBossTrophy(db, ParseRequirements(db, _recipe.Value), out var trophyDrop);
            if (trophyDrop) TrophyGates[PrefabName] = trophyDrop.m_itemData.m_shared.m_name;
            else TrophyGates.Remove(PrefabName);
            db.m_recipes.Add(recipe);
        }

        // Appends the boss trophy requirement (one, none more per upgrade level). Empty or an item not
        // in this game's DB = no requirement.
        private Piece.Requirement[] WithBossTrophy(ObjectDB db, Piece.Requirement[] resources, out ItemDrop trophyDrop)
        {
            // The trophy replaces any entry for it in the recipe. For example,
            // "Iron:20,TrophyBonemass:2" with BossTrophy TrophyBonemass keeps Iron and swaps the 2
            // for a single trophy with 0 per level.
            trophyDrop = null;
            var name = _bossTrophy.Value.Trim();
            if (name.Length == 0) return resources;
            var prefab = db.GetItemPrefab(name);
            trophyDrop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            if (!trophyDrop)
            {
                Plugin.Log.LogWarning($"{PrefabName}: boss trophy '{name}' not found; the recipe doesn't need one");
                return resources;
            }
            // Replace any entry for the trophy already in the recipe.
            var list = new List<Piece.Requirement>(resources);
            list.RemoveAll(r => r.m_resItem && r.m_resItem.name == name);
            list.Add(new Piece.Requirement { m_resItem = trophyDrop, m_amount = 1, m_amountPerLevel = 0, m_recover = true });
            return list.ToArray();
        }

        /// <summary>
        /// Entries are PrefabName:Amount. Entries without exactly one colon or an integer amount
        /// are skipped silently, so an empty string gives an empty array.
        /// </summary>
        private Piece.Requirement[] ParseRequirements(ObjectDB db, string spec)
        {
            var list = new List<Piece.Requirement>();
            foreach (var part in spec.Split(','))
            {
                var kv = part.Split(':');
                if (kv.Length != 2 || !int.TryParse(kv[1].Trim(), out var amount)) continue;
                var itemPrefab = db.GetItemPrefab(kv[0].Trim());
                if (!itemPrefab) { Plugin.Log.LogWarning($"{PrefabName}: recipe item '{kv[0].Trim()}' not found, skipping"); continue; }
                var item = itemPrefab.GetComponent<ItemDrop>();
                // Items with upgrade levels need no extra per level; others need half the amount
                // per level, at least 1, e.g. 5 gives 2 and 1 gives 1.
                bool quality = item && item.m_itemData.m_shared.m_maxQuality > 1;
                list.Add(new Piece.Requirement
                {
                    m_resItem = item,
                    m_amount = amount,
                    m_amountPerLevel = quality ? 0 : Mathf.Max(1, amount / 2),
                    m_recover = true
                });
            }
            return list.ToArray();
        }

        // Default boss trophy per item.
        private static readonly Dictionary<string, string> BossTrophies = new Dictionary<string, string>
        {
            { "ResurrectionStone", "TrophyBonemass" },
            { "ShardplateHelm", "TrophyDragonQueen" }, { "ShardplateBreastplate", "TrophyDragonQueen" }, { "ShardplateGreaves", "TrophyDragonQueen" },
            { "Anduril", "TrophyGoblinKing" }, { "Sylspear", "TrophyGoblinKing" }, { "Shardblade", "TrophyGoblinKing" },
            { "ElderWand", "TrophyFader" }
        };
    }
}
