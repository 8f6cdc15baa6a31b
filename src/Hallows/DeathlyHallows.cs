/*
 * Joins items into a three-piece set that shares one Master of Death status effect, built lazily,
 * and adds that effect to the ObjectDB. It also changes what a death leaves behind. For the local
 * player only, the OnDeath prefix decides whether everything is kept and stores that in _keepAll;
 * the OnDeath postfix clears it, so the CreateTombStone patch acts on it only while OnDeath runs.
 * Otherwise, when ResurrectionStone.StaysOnDeath is set, resurrection stones are lifted out of the
 * pack before the tombstone is built and put back afterwards. BindConfig must run first, or no
 * death keeps items.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace MysticalWeapons.Hallows
{
    /// <summary>
    /// The three Deathly Hallows are a set. Wearing all three grants the Master of Death
    /// set effect, and (if configured) dying with it keeps everything the player carries.
    /// </summary>
    internal static class DeathlyHallows
    {
        private const string SetName = "DeathlyHallows";

        /// <summary>
        /// Null until the first JoinSet. Until then Register skips it and IsMasterOfDeath returns
        /// false.
        /// </summary>
        private static SE_Stats _masterOfDeath;
        private static ConfigEntry<bool> _masterKeepsItems;
        private static bool _keepAll;

        public static void JoinSet(ItemDrop.ItemData.SharedData shared, Sprite icon)
        {
            shared.m_setName = SetName;
            shared.m_setSize = 3;
            // Every Hallow gets the same effect object, so the game sees a single set bonus.
            shared.m_setStatusEffect = GetSetEffect(icon);
        }

        /// <summary>One instance per game run, shared by every Hallow.</summary>
        private static SE_Stats GetSetEffect(Sprite icon)
        {
            // This is a Unity null check, so a destroyed effect is rebuilt too. The icon from the
            // first caller is the one kept.
            if (_masterOfDeath) return _masterOfDeath;
            _masterOfDeath = ScriptableObject.CreateInstance<SE_Stats>();
            _masterOfDeath.name = "SE_MasterOfDeath";
            _masterOfDeath.m_name = "Master of Death";
            _masterOfDeath.m_tooltip = "You hold all three Hallows. Death greets you as an old friend: your wounds close quickly, poison and spirits cannot touch you, and if you fall you keep everything you carry.";
            _masterOfDeath.m_icon = icon;
            _masterOfDeath.m_healthRegenMultiplier = 1.5f;
            _masterOfDeath.m_staminaRegenMultiplier = 1.25f;
            // Poison damage is resisted and spirit damage ignored while the set effect is active.
            _masterOfDeath.m_mods = new List<HitData.DamageModPair>
            {
                new HitData.DamageModPair { m_type = HitData.DamageType.Poison, m_modifier = HitData.DamageModifier.Resistant },
                new HitData.DamageModPair { m_type = HitData.DamageType.Spirit, m_modifier = HitData.DamageModifier.Immune }
            };
            return _masterOfDeath;
        }

        public static void Register(ObjectDB db, params StatusEffect[] effects)
        {
            foreach (StatusEffect effect in effects)
            {
                // Null effects and effects already listed are skipped, so calling this again on
                // the same ObjectDB adds nothing twice.
                if (effect && !db.m_StatusEffects.Contains(effect))
                    db.m_StatusEffects.Add(effect);
            }
            if (_masterOfDeath && !db.m_StatusEffects.Contains(_masterOfDeath))
                db.m_StatusEffects.Add(_masterOfDeath);
        }

        public static void BindConfig(ConfigFile cfg)
        {
            _masterKeepsItems = cfg.Bind(SetName, "MasterOfDeathKeepsItems", true,
                "Die as Master of Death (all three Hallows) and you keep everything you carry: no tombstone.");
        }

        private static bool IsMasterOfDeath(Player player)
        {
            // Matched by the effect's name hash, so any active status effect named
            // SE_MasterOfDeath counts.
            return _masterOfDeath && player.GetSEMan().HaveStatusEffect(_masterOfDeath.NameHash());
        }

        /// <summary>This mod's "is it" question is always about prefab names.</summary>
        public static bool IsItem(ItemDrop.ItemData item, string prefabName)
        {
            // A null item, or one with no drop prefab, is never a match.
            return item != null && item.m_dropPrefab && item.m_dropPrefab.name == prefabName;
        }

        public static SE_Stats MakeEffect(string id, string name, string tooltip, Sprite icon)
        {
            // Returns a bare effect with no stat changes; callers fill in what it does.
            SE_Stats effect = ScriptableObject.CreateInstance<SE_Stats>();
            effect.name = id;
            effect.m_name = name;
            effect.m_tooltip = tooltip;
            effect.m_icon = icon;
            return effect;
        }

        [HarmonyPatch(typeof(Player), "OnDeath")]
        private static class PlayerDeathPatch
        {
            private static void Prefix(Player __instance)
            {
                // True only for the local player, with the config bound and switched on, and with
                // the set effect active.
                _keepAll = __instance == Player.m_localPlayer && _masterKeepsItems != null
                    && _masterKeepsItems.Value && IsMasterOfDeath(__instance);
            }

            private static void Postfix()
            {
                _keepAll = false;
            }
        }

        /// <summary>The stone comes off the pack before the tombstone is made, and goes back afterwards.</summary>
        [HarmonyPatch(typeof(Player), "CreateTombStone")]
        private static class TombStonePatch
        {
            private static bool Prefix(Player __instance, out List<ItemDrop.ItemData> __state)
            {
                // A null state tells the postfix there is nothing to put back.
                __state = null;
                if (__instance != Player.m_localPlayer) return true;

                if (_keepAll)
                {
                    __instance.Message(MessageHud.MessageType.Center, "Death greets you as an old friend, and takes nothing.");
                    // Returning false skips the original CreateTombStone, so no tombstone is made.
                    return false;
                }
                if (!ResurrectionStone.StaysOnDeath) return true;

                Inventory pack = __instance.GetInventory();
                // FindAll builds a separate list, so removing stones from the pack does not
                // disturb this loop.
                __state = pack.GetAllItems().FindAll(item => IsItem(item, "ResurrectionStone"));
                foreach (ItemDrop.ItemData item in __state)
                {
                    if (item.m_equipped) __instance.UnequipItem(item, false);
                    pack.RemoveItem(item);
                }
                return true;
            }

            private static void Postfix(Player __instance, List<ItemDrop.ItemData> __state)
            {
                // Harmony runs this postfix even when the prefix skipped the original, which is
                // why the state can be null here.
                if (__state == null) return;
                foreach (ItemDrop.ItemData item in __state)
                    __instance.GetInventory().AddItem(item);
            }
        }
    }
}
