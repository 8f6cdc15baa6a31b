/*
 * Adds a large extra hit when the local player, wielding the hidden blades with the set bonus
 * active, strikes a creature that is not alerted. A Harmony prefix on Character.Damage runs a
 * chain of early returns and then asks Share what fraction of the target's max health to deal.
 * That fraction rises with the player's Unarmed and Sneak skills and is capped for strong,
 * high-health and boss targets. LastAssassinated keeps each creature's last hit time so it cannot
 * be struck this way again within the cooldown. SetBonus must be assigned before the patch acts at
 * all.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MysticalWeapons.Armor
{
    /// <summary>
    /// The brotherhood armour's set bonus: with the hidden blades, a hit on an unaware foe removes a share
    /// of its max health, scaled by your unarmed and sneak skills.
    /// </summary>
    internal static class Assassination
    {
        /// <summary>
        /// While this is null the prefix returns at once; its name hash is also what the player
        /// must carry as an active effect.
        /// </summary>
        internal static StatusEffect SetBonus;
        internal static ConfigEntry<float> GiantHealth;   // level 3+ or at least this base max health: at least HardShare
        internal static ConfigEntry<float> HardShare;
        internal static ConfigEntry<float> ChampionHealth; // at least this base max health: at most ChampionShare
        internal static ConfigEntry<float> ChampionShare;
        /// <summary>
        /// The champion cap at full skill; Share lerps from ChampionShare toward it.
        /// </summary>
        internal static ConfigEntry<float> ChampionShareFull;
        internal static ConfigEntry<float> BossShare;     // bosses: at most this
        internal static ConfigEntry<float> BossShareFull;
        /// <summary>
        /// Skill level counted as full; Share treats anything below 1 as 1.
        /// </summary>
        internal static ConfigEntry<float> FullSkill;

        // a creature can be assassinated again after five minutes
        private const float Cooldown = 300f;

        /// <summary>
        /// skill is the average of Unarmed and Sneak divided by FullSkill, clamped to 0..1.
        /// Ordinary targets get 1, the whole max health, and each later tier can only lower the
        /// share through Min. Example: with FullSkill 100, Unarmed 40 and Sneak 60, skill is 0.5. A
        /// level-3 foe with HardShare 0.4 gets Lerp(0.4, 1, 0.5) = 0.7. If it is also a boss with
        /// BossShare 0.05 and BossShareFull 0.15, the share drops to 0.1.
        /// </summary>
        private static float Share(Character target, Player player)
        {
            var skills = player.GetSkills();
            var skill = Mathf.Clamp01((skills.GetSkillLevel(Skills.SkillType.Unarmed) + skills.GetSkillLevel(Skills.SkillType.Sneak)) / 2f / Mathf.Max(1f, FullSkill.Value));
            var share = 1f;
            if (target.GetLevel() >= 3 || target.m_health >= GiantHealth.Value)
            {
                share = Mathf.Lerp(HardShare.Value, 1f, skill);
            }
            if (target.m_health >= ChampionHealth.Value)
            {
                share = Mathf.Min(share, Mathf.Lerp(ChampionShare.Value, ChampionShareFull.Value, skill));
            }
            if (target.IsBoss())
            {
                share = Mathf.Min(share, Mathf.Lerp(BossShare.Value, BossShareFull.Value, skill));
            }
            return share;
        }

        /// <summary>
        /// Maps each creature ZDOID to the Time.time of its last assassination; it is pruned once
        /// it holds more than 64 entries.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<ZDOID, float> LastAssassinated = new System.Collections.Generic.Dictionary<ZDOID, float>();

        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static class DamagePatch
        {
            /// <summary>
            /// Runs before the game applies damage, so the edits to hit below feed into its normal
            /// damage handling.
            /// </summary>
            private static void Prefix(Character __instance, HitData hit)
            {
                if (!SetBonus)
                {
                    return;
                }
                var attacker = Player.m_localPlayer;
                // Only hits by this client's own player on living, untamed, non-player characters
                // qualify.
                if (!attacker || hit.GetAttacker() != attacker || __instance.IsPlayer() || __instance.IsTamed() || __instance.IsDead())
                {
                    return;
                }
                var weapon = attacker.GetCurrentWeapon();
                // The weapon is recognised by its drop prefab's name; a weapon with no drop prefab
                // never qualifies.
                if (weapon?.m_dropPrefab == null || weapon.m_dropPrefab.name != "BrotherhoodHiddenBlades")
                {
                    return;
                }
                // The right weapon alone is not enough: the set bonus effect must be active on the
                // player.
                if (!attacker.GetSEMan().HaveStatusEffect(SetBonus.NameHash()))
                {
                    return;
                }
                var baseAI = __instance.GetBaseAI();
                // A target with no BaseAI, or one whose AI is alerted, takes normal damage.
                if (!baseAI || baseAI.IsAlerted())
                {
                    return;
                }
                var key = __instance.GetZDOID();
                if (LastAssassinated.TryGetValue(key, out var lastHit))
                {
                    // a boss is assassinated only once, anyone else again after the cooldown
                    if (__instance.IsBoss() || Time.time - lastHit < Cooldown)
                    {
                        return;
                    }
                }
                var share = Share(__instance, attacker);
                // Example: a 0.7 share of 500 max health gives 350.
                var damage = share * __instance.GetMaxHealth();
                var dealt = hit.GetTotalDamage();
                // extra is the larger of the share damage and what the backstab bonus would have
                // added (dealt × bonus − dealt). Example: dealt 40 with bonus 3 would add 80, so a
                // 350 share wins. The bonus is then set to 1 so the game does not multiply the hit
                // again on top of this.
                var extra = Mathf.Max(damage, dealt * hit.m_backstabBonus - dealt);
                hit.m_backstabBonus = 1f;
                // The extra goes into the hit's plain m_damage field, not into any typed damage.
                hit.m_damage.m_damage += extra;
                // An entry is dropped only when its cooldown has passed and its creature is no
                // longer found in the scene. While ZNetScene.instance is null, the lookup yields
                // null and every expired entry is dropped.
                if (LastAssassinated.Count > 64)
                {
                    // Keys are gathered first because a dictionary cannot be changed while it is
                    // being enumerated.
                    var expired = new System.Collections.Generic.List<ZDOID>();
                    foreach (var pair in LastAssassinated)
                    {
                        if (Time.time - pair.Value >= Cooldown && !ZNetScene.instance?.FindInstance(pair.Key))
                        {
                            expired.Add(pair.Key);
                        }
                    }
                    foreach (var expiredKey in expired)
                    {
                        LastAssassinated.Remove(expiredKey);
                    }
                }
                // Recording the time starts this creature's cooldown, or ends a boss's chances
                // while the entry is kept.
                LastAssassinated[key] = Time.time;
                // Plays the target's own backstab effect at the point of impact.
                __instance.m_backstabHitEffects.Create(hit.m_point, Quaternion.identity, __instance.transform, 1f);
                Plugin.Log.LogInfo("BrotherhoodHiddenBlades: assassinated " + __instance.m_name + " (level " + __instance.GetLevel() +
                    ", base health " + __instance.m_health.ToString("0") + (__instance.IsBoss() ? ", boss" : "") + ") for " +
                    extra.ToString("0") + " extra, " + share.ToString("P0") + " share");
            }
        }
    }
}
