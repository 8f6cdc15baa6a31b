/*
 * Defines the Shardplate armor pieces on a shared base that sets their stats and a three-piece set
 * bonus, and adds the full-set visuals. Set options are bound once into static fields, and one set
 * status effect is built from them and shared by every piece. A component added to each player
 * polls the helmet, chest and leg hashes on its VisEquipment to grow the model and toggle a light.
 * A Character.Damage prefix spawns a lightning effect at the local player's melee hits when the
 * same three hashes match.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MysticalWeapons.Armor
{
    /// <summary>
    /// Shared base of the Shardplate pieces: common stats, the set bonus, and the full set's
    /// size, glow and lightning strikes.
    /// </summary>
    internal abstract class ShardplatePiece : MysticalArmor
    {
        /// <summary>
        /// WearsFullSet compares these stable hashes of the three prefab names with the item hashes
        /// VisEquipment stores for the helmet, chest and leg slots, so the set counts as worn only
        /// when all three match.
        /// </summary>
        private static readonly int HelmHash = StringExtensionMethods.GetStableHashCode("ShardplateHelm");
        private static readonly int ChestHash = StringExtensionMethods.GetStableHashCode("ShardplateBreastplate");
        private static readonly int LegsHash = StringExtensionMethods.GetStableHashCode("ShardplateGreaves");

        protected override string DefaultStation => "forge";
        protected override int DefaultStationLevel => 5;
        protected override float DefaultArmor => 30f;

        private const string SetName = "Shardplate";
        private static SE_Stats _setEffect;
        private static ConfigEntry<float> _carryWeight;
        private static ConfigEntry<float> _size;
        private static ConfigEntry<bool> _stormlight;
        private static ConfigEntry<bool> _storm;
        private static ConfigEntry<float> _stormCooldown;

        /// <summary>
        /// Every piece binds its own options; the set's options are bound once, by the first piece.
        /// </summary>
        public override void BindConfig(ConfigFile cfg)
        {
            base.BindConfig(cfg);
            // _carryWeight doubles as the marker that the set options exist. The first piece to
            // bind sees null and binds all five; later pieces return here, so the shared static
            // entries are bound once even though every piece calls this.
            if (_carryWeight != null)
            {
                return;
            }
            _carryWeight = cfg.Bind(SetName, "CarryWeight", 50f, "Full set: extra carry weight. Restart to apply.");
            _size = cfg.Bind(SetName, "Size", 1.25f,
                "Full set: the wearer looks this much bigger (1.25 = 25% taller), for everyone. Only the model grows; you still fit through doors.");
            _stormlight = cfg.Bind(SetName, "StormlightGlow", true,
                "Full set: a soft Stormlight-blue glow surrounds the wearer.");
            _storm = cfg.Bind(SetName, "StormStrikes", true,
                "Full set: lightning cracks where your melee blows land (looks only, no extra damage).");
            _stormCooldown = cfg.Bind(SetName, "StormStrikeCooldown", 0.4f,
                "Shortest time between two lightning cracks, in seconds.");
        }

        protected override Color DefaultTint => new Color(0.62f, 0.68f, 0.78f);
        protected override Color DefaultGlow => new Color(0.25f, 0.55f, 1f);
        protected override string CustomModelMaterialSource => "ArmorFlametalChest";
        protected override float DefaultCustomBrightness => 2.4f;
        protected override float DefaultCustomGlow => 1f;

        /// <summary>
        /// No movement penalty, no per-piece equip effect and no piece-level damage modifiers, so
        /// blunt resistance comes only from the set effect. The set size of 3 matches the helm,
        /// breastplate and greaves that WearsFullSet checks.
        /// </summary>
        protected override void Customize(ItemDrop.ItemData.SharedData shared)
        {
            shared.m_movementModifier = 0f;
            shared.m_weight = 10f;
            shared.m_maxDurability = 3000f;
            shared.m_equipStatusEffect = null;
            shared.m_damageModifiers = new List<HitData.DamageModPair>();
            shared.m_setName = SetName;
            shared.m_setSize = 3;
            shared.m_setStatusEffect = GetSetEffect();
        }

        private SE_Stats GetSetEffect()
        {
            // The effect is built once and cached statically, so every piece points at the same
            // instance. Carry weight is read from config only at that moment, which is why the
            // option needs a restart, and BindConfig must have run before the first Customize.
            if (_setEffect)
            {
                return _setEffect;
            }
            _setEffect = ScriptableObject.CreateInstance<SE_Stats>();
            _setEffect.name = "SE_Shardplate";
            _setEffect.m_name = SetName;
            _setEffect.m_tooltip = "Stormlight fills the plate: you stand a head taller, carry more, and crushing blows glance off you.";
            _setEffect.m_icon = Icon;
            _setEffect.m_addMaxCarryWeight = _carryWeight.Value;
            _setEffect.m_staminaRegenMultiplier = 1.25f;
            _setEffect.m_mods = new List<HitData.DamageModPair>
            {
                new HitData.DamageModPair { m_type = HitData.DamageType.Blunt, m_modifier = HitData.DamageModifier.Resistant }
            };
            return _setEffect;
        }

        public override void RegisterExtras(ObjectDB db)
        {
            // Skips when no piece has built the effect yet, and the Contains check keeps repeated
            // registrations from adding the same effect twice.
            if (_setEffect && !db.m_StatusEffects.Contains(_setEffect))
            {
                db.m_StatusEffects.Add(_setEffect);
            }
        }

        /// <summary>
        /// These accessors read VisEquipment's private fields: the three slot hashes that
        /// WearsFullSet compares, and m_visual, the model root that Stormlit scales.
        /// </summary>
        private static readonly AccessTools.FieldRef<VisEquipment, int> HelmetItemHash =
            AccessTools.FieldRefAccess<VisEquipment, int>("m_currentHelmetItemHash");
        private static readonly AccessTools.FieldRef<VisEquipment, int> ChestItemHash =
            AccessTools.FieldRefAccess<VisEquipment, int>("m_currentChestItemHash");
        private static readonly AccessTools.FieldRef<VisEquipment, int> LegItemHash =
            AccessTools.FieldRefAccess<VisEquipment, int>("m_currentLegItemHash");
        private static readonly AccessTools.FieldRef<VisEquipment, GameObject> VisualRoot =
            AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_visual");

        private static bool WearsFullSet(VisEquipment vis)
        {
            // Unity's bool conversion makes a null or destroyed VisEquipment count as not wearing
            // the set.
            return vis
                && HelmetItemHash(vis) == HelmHash
                && ChestItemHash(vis) == ChestHash
                && LegItemHash(vis) == LegsHash;
        }

        /// <summary>Gives every player the component that scales and lights the full set.</summary>
        [HarmonyPatch(typeof(Player), "Awake")]
        private static class AddStormlightPatch
        {
            private static void Postfix(Player __instance)
            {
                // It is added to every player object, not only the local one, so each client
                // scales and lights any full-set wearer it sees.
                __instance.gameObject.AddComponent<Stormlit>();
            }
        }

        /// <summary>
        /// While the full set is worn, the wearer's model grows to the configured size and a
        /// light shines around them. Only the visual is scaled; the collider keeps its size.
        /// </summary>
        private class Stormlit : MonoBehaviour
        {
            /// <summary>
            /// The equipment is polled every half second rather than every frame, so a change shows
            /// up within that delay.
            /// </summary>
            private const float Interval = 0.5f;
            private const float GrowSpeed = 0.5f; // scale a second, so it swells instead of popping

            private VisEquipment _vis;
            private Transform _visual;
            /// <summary>
            /// _baseScale is the visual root's own scale, captured once when the root is first
            /// found. _scale is the multiplier applied on top of it, and it eases toward _target.
            /// </summary>
            private Vector3 _baseScale = Vector3.one;
            private float _scale = 1f;
            private float _target = 1f;
            private float _next;
            private Light _glow;

            private void Awake()
            {
                _vis = GetComponent<VisEquipment>();
            }

            private void Update()
            {
                // The visual root may not be there yet in Awake, so look it up here.
                if (!_visual && _vis && VisualRoot(_vis))
                {
                    _visual = VisualRoot(_vis).transform;
                    _baseScale = _visual.localScale;
                }

                if (Time.time >= _next)
                {
                    _next = Time.time + Interval;
                    // _size is null until BindConfig has run, and then the set counts as not worn.
                    // The size is clamped to at least 0.1, so a zero or negative setting cannot
                    // flatten or flip the model.
                    bool worn = _size != null && WearsFullSet(_vis);
                    _target = worn ? Mathf.Max(0.1f, _size.Value) : 1f;
                    SetGlow(worn && _stormlight.Value);
                }

                // Ease toward the target scale.
                if (!_visual || Mathf.Approximately(_scale, _target))
                {
                    return;
                }
                // For example, at GrowSpeed 0.5 going from 1 to the default 1.25 takes half a
                // second, and taking a piece off eases back to 1 the same way.
                _scale = Mathf.MoveTowards(_scale, _target, GrowSpeed * Time.deltaTime);
                _visual.localScale = _baseScale * _scale;
            }

            /// <summary>
            /// The light is created on the first turn-on and afterwards only enabled or disabled,
            /// so a player who never wears the full set gets no extra object.
            /// </summary>
            private void SetGlow(bool on)
            {
                if (!on && !_glow)
                {
                    return;
                }
                if (!_glow)
                {
                    GameObject lightObject = new GameObject("ShardplateStormlight");
                    lightObject.transform.SetParent(transform, false);
                    lightObject.transform.localPosition = new Vector3(0f, 1.3f, 0.3f);
                    _glow = lightObject.AddComponent<Light>();
                    _glow.type = LightType.Point;
                    _glow.color = new Color(0.45f, 0.7f, 1f);
                    _glow.range = 4f;
                    _glow.intensity = 1.2f;
                    _glow.shadows = LightShadows.None;
                }
                _glow.enabled = on;
            }
        }

        private const string StrikeEffect = "fx_chainlightning_hit";
        /// <summary>
        /// These are static, so the cooldown and the one-time log are shared across all hits on
        /// this client.
        /// </summary>
        private static float _nextStrike;
        private static bool _loggedStrike;

        /// <summary>
        /// A melee blow by the local player wearing the full set spawns a lightning effect where
        /// it lands. Ranged hits and hits without a skill are skipped.
        /// </summary>
        [HarmonyPatch(typeof(Character), "Damage")]
        private static class StormStrikePatch
        {
            private static void Prefix(HitData hit)
            {
                // The cheapest checks run first. The cooldown advances only when an effect is
                // spawned, so with the default 0.4 s, hits at 1.0, 1.2 and 1.4 s give cracks at
                // 1.0 and 1.4 only.
                if (_storm == null || !_storm.Value || Time.time < _nextStrike)
                {
                    return;
                }
                if (hit.m_ranged || hit.m_skill == Skills.SkillType.None)
                {
                    return;
                }
                Player attacker = hit.GetAttacker() as Player;
                if (attacker == null || attacker != Player.m_localPlayer)
                {
                    return;
                }
                if (!WearsFullSet(attacker.GetComponent<VisEquipment>()))
                {
                    return;
                }
                GameObject fx = ZNetScene.instance ? ZNetScene.instance.GetPrefab(StrikeEffect) : null;
                if (!fx)
                {
                    // _loggedStrike is set on both paths, so only the first outcome, missing
                    // prefab or found prefab, is ever logged.
                    if (!_loggedStrike)
                    {
                        Plugin.Log.LogWarning($"Shardplate: no '{StrikeEffect}' prefab, no storm strikes");
                    }
                    _loggedStrike = true;
                    return;
                }
                if (!_loggedStrike)
                {
                    Plugin.Log.LogInfo($"Shardplate: storm strikes use '{StrikeEffect}' (synced: {fx.GetComponent<ZNetView>() != null})");
                    _loggedStrike = true;
                }
                _nextStrike = Time.time + _stormCooldown.Value;
                // The effect is spawned at the hit point with no rotation. The damage is
                // untouched, because this prefix changes nothing on the hit and lets the call run.
                Object.Instantiate(fx, hit.m_point, Quaternion.identity);
            }
        }
    }

    internal class ShardplateHelm : ShardplatePiece
    {
        /// <summary>
        /// This must equal the name hashed into HelmHash, or WearsFullSet never sees the helm as
        /// worn.
        /// </summary>
        public override string PrefabName => "ShardplateHelm";
        public override string[] SourcePrefabs => new[] { "HelmetDrake", "HelmetFlametal", "HelmetPadded" };
        public override string DisplayName => "Shardplate Helm";
        public override string Description =>
            "A seamless helm with a narrow eye-slit. When the visor locks, the world sharpens and Stormlight hums in your ears.\n\n<size=80%>Model: \"Shardplate\" by Evlaria, CC BY 4.0</size>";
        protected override string DefaultRecipe => "Silver:10,BlackMetal:10,Crystal:5";
        protected override Vector3 CustomModelRotation => new Vector3(-6f, 180f, 0f);
        protected override float CustomModelScale => 0.78f;
        protected override Vector3 CustomModelStretch => new Vector3(1.04f, 1f, 1f);
        protected override Vector3 CustomModelOffset => new Vector3(0f, -0.04f, 0.08f);
        protected override Vector3 CustomModelLightPosition => new Vector3(0f, 0.05f, -0.35f);
        protected override float DefaultCustomLight => 0.8f;

        protected override void Customize(ItemDrop.ItemData.SharedData shared)
        {
            // base.Customize runs first, so the shared stats and set membership are in place
            // before the helm adds hair and beard hiding.
            base.Customize(shared);
            // The helm hides the wearer's own hair and beard.
            shared.m_helmetHideHair = ItemDrop.ItemData.HelmetHairType.Hidden;
            shared.m_helmetHideBeard = ItemDrop.ItemData.HelmetHairType.Hidden;
        }
    }

    internal class ShardplateBreastplate : ShardplatePiece
    {
        /// <summary>
        /// This must equal the name hashed into ChestHash, or WearsFullSet never sees the
        /// breastplate as worn.
        /// </summary>
        public override string PrefabName => "ShardplateBreastplate";
        public override string[] SourcePrefabs => new[] { "ArmorFlametalChest", "ArmorPaddedCuirass" };
        public override string DisplayName => "Shardplate Breastplate";
        public override string Description =>
            "Overlapping plates that fit together without a seam. Cracks glow blue as Stormlight leaks out, then slowly seal themselves.\n\n<size=80%>Model: \"Shardplate\" by Evlaria, CC BY 4.0</size>";
        /// <summary>
        /// The recipe is double the helm's, and since nothing here is overridden, the breastplate
        /// keeps the base class's model placement and light defaults.
        /// </summary>
        protected override string DefaultRecipe => "Silver:20,BlackMetal:20,Crystal:10";
    }
}
