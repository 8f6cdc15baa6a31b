/*
 * Groups three items into one set whose single shared status effect speeds health and stamina
 * regeneration, resists poison and blocks spirit damage. It also decides what the local player
 * loses on death. JoinSet links each item to the lazily built set effect, and Register adds that
 * effect and any extra ones to the ObjectDB. Two Harmony patches share the _keepAll flag: the
 * death patch raises it for the span of Player.OnDeath, and the tombstone patch reads it to skip
 * the tombstone. Otherwise the tombstone patch keeps resurrection stones out of it.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MysticalWeapons.Hallows
{
    // Helpers shared by the three Hallows (set bonus, items on death).
    internal static class DeathlyHallows
    {
        private const string SetName = "DeathlyHallows";
        /// <summary>
        /// Null until the first JoinSet; Register and IsMasterOfDeath both treat a missing effect
        /// as no set bonus.
        /// </summary>
        private static SE_Stats _masterOfDeath;
        private static ConfigEntry<bool> _masterKeepsItems;
        /// <summary>
        /// True only between the prefix and postfix of Player.OnDeath, so the tombstone patch sees
        /// it only when CreateTombStone runs inside that call.
        /// </summary>
        private static bool _keepAll;

        public static void JoinSet(ItemDrop.ItemData.SharedData shared, Sprite icon)
        {
            shared.m_setName = SetName;
            shared.m_setSize = 3;
            shared.m_setStatusEffect = GetSetEffect(icon);
        }

        // One set effect, created once and shared by the three pieces.
        private static SE_Stats GetSetEffect(Sprite icon)
        {
            // Unity's bool test is false for a destroyed object too, so a destroyed effect is
            // rebuilt rather than returned.
            if (_masterOfDeath) return _masterOfDeath;
            _masterOfDeath = ScriptableObject.CreateInstance<SE_Stats>();
            _masterOfDeath.name = "SE_MasterOfDeath";
            _masterOfDeath.m_name = "Master of Death";
            _masterOfDeath.m_tooltip = "You hold all three Hallows. Death greets you as an old friend: your wounds close quickly, poison and spirits cannot touch you, and if you fall you keep everything you carry.";
            _masterOfDeath.m_icon = icon;
            _masterOfDeath.m_healthRegenMultiplier = 1.5f;
            _masterOfDeath.m_staminaRegenMultiplier = 1.25f;
            _masterOfDeath.m_mods = new List<HitData.DamageModPair> {
                new HitData.DamageModPair { m_type = HitData.DamageType.Poison, m_modifier = HitData.DamageModifier.Resistant },
                new HitData.DamageModPair { m_type = HitData.DamageType.Spirit, m_modifier = HitData.DamageModifier.Immune },
            };
            return _masterOfDeath;
        }

        // Adds the given effects and the set effect to the ObjectDB.
        public static void Register(ObjectDB db, params StatusEffect[] effects)
        {
            // Null or already listed effects are skipped, so calling Register again on the same
            // ObjectDB adds no duplicates.
            foreach (var effect in effects)
                if (effect && !db.m_StatusEffects.Contains(effect)) db.m_StatusEffects.Add(effect);
            // The set effect is added only once some item has called JoinSet; registering before
            // that leaves it out.
            if (_masterOfDeath && !db.m_StatusEffects.Contains(_masterOfDeath)) db.m_StatusEffects.Add(_masterOfDeath);
        }

        public static void BindConfig(ConfigFile cfg)
        {
            // Read at death time by the OnDeath prefix; until this runs the entry is null and
            // keeping items is off.
            _masterKeepsItems = cfg.Bind(SetName, "MasterOfDeathKeepsItems", true,
                "Die as Master of Death (all three Hallows) and you keep everything you carry: no tombstone.");
        }

        private static bool IsMasterOfDeath(Player player) =>
            _masterOfDeath && player.GetSEMan().HaveStatusEffect(_masterOfDeath.NameHash());

        // Matched by prefab name.
        public static bool IsItem(ItemDrop.ItemData item, string prefabName) =>
            item != null && item.m_dropPrefab && item.m_dropPrefab.name == prefabName;

        public static SE_Stats MakeEffect(string id, string name, string tooltip, Sprite icon)
        {
            var effect = ScriptableObject.CreateInstance<SE_Stats>();
            effect.name = id;
            effect.m_name = name;
            effect.m_tooltip = tooltip;
            effect.m_icon = icon;
            return effect;
        }

        // Decides on death whether the local player keeps everything.
        [HarmonyPatch(typeof(Player), "OnDeath")]
        private static class PlayerDeathPatch
        {
            /// <summary>
            /// Every condition must hold: the dying player is the local one, the option is bound
            /// and on, and the set effect is active.
            /// </summary>
            private static void Prefix(Player __instance) =>
                _keepAll = __instance == Player.m_localPlayer && _masterKeepsItems != null
                    && _masterKeepsItems.Value && IsMasterOfDeath(__instance);
            /// <summary>
            /// Cleared after every death so the flag never carries over into a later tombstone
            /// call.
            /// </summary>
            private static void Postfix() => _keepAll = false;
        }

        [HarmonyPatch(typeof(Player), "CreateTombStone")]
        private static class TombStonePatch
        {
            // Master of Death skips the tombstone; otherwise resurrection
            // stones are held back from it and put back into the inventory.
            private static bool Prefix(Player __instance, out List<ItemDrop.ItemData> __state)
            {
                // Harmony hands __state from this prefix to the postfix; null tells the postfix
                // there is nothing to put back.
                __state = null;
                if (__instance != Player.m_localPlayer) return true;
                if (_keepAll)
                {
                    __instance.Message(MessageHud.MessageType.Center, "Death greets you as an old friend, and takes nothing.");
                    // Returning false skips the original, so no tombstone is made; the postfix
                    // still runs but finds __state null.
                    return false;
                }
                if (!ResurrectionStone.StaysOnDeath) return true;
                var inv = __instance.GetInventory();
                // Collected into a separate list first, so the inventory can be changed while
                // looping over the stones.
                __state = inv.GetAllItems().FindAll(i => IsItem(i, "ResurrectionStone"));
                foreach (var item in __state)
                {
                    if (item.m_equipped) __instance.UnequipItem(item, false);
                    inv.RemoveItem(item);
                }
                return true;
            }
            private static void Postfix(Player __instance, List<ItemDrop.ItemData> __state)
            {
                if (__state == null) return;
                // Runs after the original CreateTombStone, so the held-back stones return to the
                // player's inventory.
                foreach (var item in __state)
                    __instance.GetInventory().AddItem(item);
            }
        }
    }
}
