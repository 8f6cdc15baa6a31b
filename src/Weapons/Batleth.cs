/*
 * Builds the bat'leth item and its adrenaline bar. BindConfig must run first: Customize reads its
 * entries to set the shared item data and, when the fury option is on, creates the full-bar status
 * effect, which RegisterExtras then adds to ObjectDB. Hits, blocks and parries fill the bar
 * through values written on the shared data. Two Harmony patches add the rest: a dodge by the
 * local player, and a melee kill reported to the killer's game over an RPC. BuildModel draws the
 * curved blade in polar coordinates around a centre behind the grip.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MysticalWeapons.Weapons
{
    /// <summary>
    /// The bat'leth, the curved four-pronged sword of the Klingons: a good backstab,
    /// and an adrenaline bar - hits, kills, blocking, parrying and dodging fill it -
    /// that brings "A good day to die" when full: stamina back, cheaper and
    /// harder-hitting attacks, for a while. It shares the bar with a worn trinket.
    /// </summary>
    internal class Batleth : MysticalWeapon
    {
        private const string Name = "Batleth";
        private const float OuterRadius = 0.75f;
        private const float BladeWidth = 0.12f;
        private const float HalfAngle = 62f * Mathf.Deg2Rad;
        private const float BladeHalfThickness = 0.012f;

        /// <summary>
        /// Hash of the prefab name. KillPatch matches it against the hash VisEquipment keeps for
        /// the right-hand item, so it can tell the killer's weapon from its visible equipment.
        /// </summary>
        private static readonly int BatlethHash = Name.GetStableHashCode();
        /// <summary>
        /// Accessors for private game fields: the creature's last hit, read when it dies, and the
        /// right-hand item hash.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, HitData> LastHit =
            AccessTools.FieldRefAccess<Character, HitData>("m_lastHit");
        private static readonly AccessTools.FieldRef<VisEquipment, int> RightItemHash =
            AccessTools.FieldRefAccess<VisEquipment, int>("m_currentRightItemHash");
        /// <summary>
        /// Centre of the blade's arc. With OuterRadius 0.75, the outer edge at angle zero lies at x
        /// 0.30 and the inner edge at x 0.18, so the grip's bars, running from x 0 to 0.2, overlap
        /// the blade.
        /// </summary>
        private static readonly Vector2 Center = new Vector2(-0.45f, 0f);

        private ConfigEntry<bool> _fury;
        private ConfigEntry<float> _maxAdrenaline;
        private ConfigEntry<float> _hitAdrenaline;
        /// <summary>
        /// The kill and dodge values are static because the static patch classes read them. They
        /// stay null until BindConfig runs, and both patches check for that.
        /// </summary>
        private static ConfigEntry<float> _killAdrenaline;
        private ConfigEntry<float> _furyDuration;
        private ConfigEntry<float> _blockAdrenaline;
        private ConfigEntry<float> _parryAdrenaline;
        private static ConfigEntry<float> _dodgeAdrenaline;
        private ConfigEntry<float> _furyStamina;
        private ConfigEntry<float> _furyDamage;

        private SE_Stats _goodDay;

        public override string PrefabName => Name;
        public override string[] SourcePrefabs => new[] { "Battleaxe" };
        public override string DisplayName => "Bat'leth";

        public override string Description =>
            "The sword of honor. A curved Klingon blade with four points, forged for a warrior who intends to die " +
            "well - just not today.";

        protected override string DefaultDamage => "slash:80,pierce:20";
        protected override string DefaultDamagePerLevel => "slash:6";
        protected override string DefaultRecipe => "Battleaxe:1,Iron:30,FineWood:10,Bloodbag:5";
        protected override int DefaultStationLevel => 2;
        protected override float ModelScale => 0.9f;

        public override float IconAngle => 90f;

        public override MaterialSpec[] Materials => new[]
        {
            new MaterialSpec(new Color(0.72f, 0.72f, 0.76f), 0.75f, default(Color)),
            new MaterialSpec(new Color(0.22f, 0.13f, 0.07f), 0.2f, default(Color))
        };

        public override void BindConfig(ConfigFile cfg)
        {
            base.BindConfig(cfg);
            _fury = cfg.Bind(PrefabName, "GoodDayToDie", true,
                "Holding the bat'leth gives you an adrenaline bar, filled by its hits and kills and by blocking, parrying and dodging; when full you get \"A good day to die\". It shares the bar with a worn trinket. Restart to apply.");
            _maxAdrenaline = cfg.Bind(PrefabName, "MaxAdrenaline", 20f, "Adrenaline needed for \"A good day to die\". Restart to apply.");
            _hitAdrenaline = cfg.Bind(PrefabName, "HitAdrenaline", 3f, "Adrenaline per hit with the bat'leth. Restart to apply.");
            _killAdrenaline = cfg.Bind(PrefabName, "KillAdrenaline", 10f,
                "Extra adrenaline when the bat'leth's blow kills a creature. The kill is counted on the game that controls the creature, which uses its own value, so keep this the same for every player on a server.");
            _furyDuration = cfg.Bind(PrefabName, "GoodDayToDieDuration", 30f, "Seconds \"A good day to die\" lasts. Restart to apply.");
            _blockAdrenaline = cfg.Bind(PrefabName, "BlockAdrenaline", 8f, "Adrenaline when you block a blow with the bat'leth. Restart to apply.");
            _parryAdrenaline = cfg.Bind(PrefabName, "ParryAdrenaline", 12f, "Adrenaline when you parry a blow with the bat'leth (a block just as it lands). Restart to apply.");
            _dodgeAdrenaline = cfg.Bind(PrefabName, "DodgeAdrenaline", 7f,
                "Extra adrenaline when you dodge through a blow with the bat'leth in hand (a plain roll gives none, as in vanilla).");
            _furyStamina = cfg.Bind(PrefabName, "GoodDayToDieStamina", 50f, "Stamina restored at once when \"A good day to die\" starts. Restart to apply.");
            _furyDamage = cfg.Bind(PrefabName, "GoodDayToDieDamage", 0.2f, "Extra damage with axes during \"A good day to die\" (0.2 = +20%); attacks also cost half the stamina. Restart to apply.");
        }

        protected override void Customize(ItemDrop.ItemData.SharedData shared)
        {
            shared.m_attackForce = 90f;
            shared.m_backstabBonus = 4f;
            // With the option off, the item gets no adrenaline settings here and no status effect
            // is made, so RegisterExtras has nothing to add.
            if (!_fury.Value)
                return;
            _goodDay = ScriptableObject.CreateInstance<SE_Stats>();
            _goodDay.name = "SE_GoodDayToDie";
            _goodDay.m_name = "A good day to die";
            _goodDay.m_tooltip = "Today is a good day to die! The blood sings: your strength returns, and every swing costs less and cuts deeper.";
            _goodDay.m_icon = Icon;
            _goodDay.m_ttl = _furyDuration.Value;
            // Stamina back at once, and attacks cost half.
            _goodDay.m_staminaUpFront = _furyStamina.Value;
            // -0.5 halves the stamina each attack costs while the effect lasts.
            _goodDay.m_attackStaminaUseModifier = -0.5f;
            // The damage bonus applies to attacks of the item's own skill type. With
            // GoodDayToDieDamage 0.2, m_damageModifier is 1.2, a 20% rise.
            _goodDay.m_modifyAttackSkill = shared.m_skillType;
            _goodDay.m_damageModifier = 1f + _furyDamage.Value;
            _goodDay.m_startMessageType = MessageHud.MessageType.Center;
            _goodDay.m_startMessage = "Today is a good day to die!";
            // The bar is full at MaxAdrenaline, and filling it applies _goodDay.
            shared.m_maxAdrenaline = _maxAdrenaline.Value;
            shared.m_fullAdrenalineSE = _goodDay;
            shared.m_blockAdrenaline = _blockAdrenaline.Value;
            // Adrenaline for a parry: a block just as the blow lands.
            shared.m_perfectBlockAdrenaline = _parryAdrenaline.Value;
            // Both attacks give the hit's share.
            if (shared.m_attack != null)
                shared.m_attack.m_attackAdrenaline = _hitAdrenaline.Value;
            // Either attack may be absent on the source item, so each one is set only if present.
            if (shared.m_secondaryAttack != null)
                shared.m_secondaryAttack.m_attackAdrenaline = _hitAdrenaline.Value;
        }

        public override void RegisterExtras(ObjectDB db)
        {
            // The Contains check keeps a repeated registration from listing the effect twice.
            // _goodDay is null when the option is off.
            if (_goodDay && !db.m_StatusEffects.Contains(_goodDay))
                db.m_StatusEffects.Add(_goodDay);
        }

        /// <summary>
        /// Radius of the inner edge at an angle. t runs from 0 at the middle to 1 at the ends. At 0
        /// the band is the full 0.12 wide (inner 0.63). At 31 degrees, t is 0.5 and 1 - t³ is
        /// 0.875, so the inner radius is 0.645. At ±62 degrees the band is zero wide and the blade
        /// comes to a point.
        /// </summary>
        private static float InnerRadius(float angle)
        {
            float t = Mathf.Abs(angle) / HalfAngle;
            return OuterRadius - BladeWidth * (1f - t * t * t);
        }

        private static Vector2 Polar(float angle, float radius) =>
            Center + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius;

        /// <summary>A prong's coordinates: two points on the inner edge and its inward tip.</summary>
        private static Vector2[] Prong(float sign)
        {
            // At 36 degrees the inner radius is about 0.654. Adding 0.020 places both base points
            // inside the band, so the prong overlaps the blade.
            float angleA = 36f * Mathf.Deg2Rad * sign;
            float angleB = 48f * Mathf.Deg2Rad * sign;
            Vector2 a = Polar(angleA, InnerRadius(angleA) + 0.020f);
            Vector2 b = Polar(angleB, InnerRadius(angleB) + 0.020f);
            // The tip is the base midpoint moved 0.17 toward the centre and 0.03 toward the middle
            // line, so each prong points inward.
            return new[] { a, b, (a + b) * 0.5f + new Vector2(-0.17f, -0.03f * sign) };
        }

        public override void BuildModel(MeshBuilder b)
        {
            // The sickle blade: the band between the outer edge and the inner edge,
            // thinning toward its ends.
            const int seg = 48;
            // Each of the 48 steps spans about 2.6 degrees and adds three quads: the top face, the
            // bottom face and the inner edge wall. The outer points sit at z 0, which makes the
            // outer edge sharp.
            for (int i = 0; i < seg; i++)
            {
                float a0 = Mathf.Lerp(-HalfAngle, HalfAngle, i / (float)seg);
                float a1 = Mathf.Lerp(-HalfAngle, HalfAngle, (i + 1) / (float)seg);
                Vector2 in0 = Polar(a0, InnerRadius(a0));
                Vector2 in1 = Polar(a1, InnerRadius(a1));
                Vector3 out0 = MeshBuilder.V(Polar(a0, OuterRadius), 0f);
                Vector3 out1 = MeshBuilder.V(Polar(a1, OuterRadius), 0f);
                // Half thickness is 0.012 at the middle and falls linearly to 30% of that (0.0036)
                // at the tips.
                float t0 = BladeHalfThickness * (1f - Mathf.Abs(a0) / HalfAngle * 0.7f);
                float t1 = BladeHalfThickness * (1f - Mathf.Abs(a1) / HalfAngle * 0.7f);
                b.Quad(0, MeshBuilder.V(in0, t0), MeshBuilder.V(in1, t1), out1, out0);
                b.Quad(0, MeshBuilder.V(in0, -t0), MeshBuilder.V(in1, -t1), out1, out0);
                b.Quad(0, MeshBuilder.V(in0, t0), MeshBuilder.V(in1, t1),
                    MeshBuilder.V(in1, -t1), MeshBuilder.V(in0, -t0));
            }
            // The inner prongs, one on each side.
            foreach (var sign in new[] { 1f, -1f })
                b.Slab(0, Prong(sign), BladeHalfThickness);
            // Two steel bars joining the blade to the grip, and the wooden grip across the middle.
            b.Box(0, Rect.MinMaxRect(0f, 0.11f, 0.2f, 0.15f), 1.2f * BladeHalfThickness);
            b.Box(0, Rect.MinMaxRect(0f, -0.15f, 0.2f, -0.11f), 1.2f * BladeHalfThickness);
            b.Box(1, Rect.MinMaxRect(-0.02f, -0.15f, 0.02f, 0.15f), 2f * 0.011f);
        }

        /// <summary>Dodging through a blow with the bat'leth in hand adds adrenaline.</summary>
        [HarmonyPatch(typeof(Player), "RPC_HitWhileDodging")]
        private static class DodgePatch
        {
            /// <summary>
            /// Only the local player is handled, since AddAdrenaline changes that player's own bar.
            /// The weapon is matched by the prefab name of the held item.
            /// </summary>
            private static void Postfix(Player __instance)
            {
                if (_dodgeAdrenaline == null || _dodgeAdrenaline.Value <= 0f || __instance != Player.m_localPlayer)
                    return;
                var weapon = __instance.GetCurrentWeapon();
                if (weapon == null || !weapon.m_dropPrefab || weapon.m_dropPrefab.name != Name)
                    return;
                __instance.AddAdrenaline(_dodgeAdrenaline.Value);
            }
        }

        /// <summary>A melee kill by a player holding the bat'leth sends that player adrenaline.</summary>
        [HarmonyPatch(typeof(Character), "OnDeath")]
        private static class KillPatch
        {
            private static void Postfix(Character __instance)
            {
                // Player deaths are ignored. The kill is judged from the creature's last hit, read
                // through the private field.
                if (_killAdrenaline == null || _killAdrenaline.Value <= 0f || __instance.IsPlayer())
                    return;
                var hit = LastHit(__instance);
                // Ranged kills give nothing, keeping the bonus to blows dealt with the blade in
                // hand.
                if (hit == null || hit.m_ranged)
                    return;
                var killer = hit.GetAttacker() as Player;
                if (killer == null)
                    return;
                var visual = killer.GetComponent<VisEquipment>();
                // The killer may be another player, so the weapon is read from the killer's
                // visible right-hand item hash, not from this game's idea of what the killer
                // holds.
                if (!visual || RightItemHash(visual) != BatlethHash)
                    return;
                // The adrenaline is sent as an RPC on the killer's ZNetView, so the game that owns
                // the killer applies it. The amount is this game's config value.
                killer.GetComponent<ZNetView>()?.InvokeRPC("RPC_AddAdrenaline", _killAdrenaline.Value);
            }
        }
    }
}
