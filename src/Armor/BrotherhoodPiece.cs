/*
 * Defines four armour pieces on a shared abstract base whose static fields hold the set's config
 * entries and its tiered status effects, so all four pieces share one copy of each. BindConfig has
 * to run before Customize, because Customize reads those entries' values to build the effects;
 * both guard with static checks, so the first piece to run does the work for every piece. Two
 * Harmony patches then act on the player through those effects: one keeps the stealth factor from
 * rising while crouch is toggled but not in effect, and the other turns a long fall under Creed
 * into a dodge roll. The cape also splits its single material into an outside and an inside drawn
 * with a recoloured lining texture.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MysticalWeapons.Armor
{
    /// <summary>
    /// Abstract base for the four pieces; everything static here is shared across the subclasses
    /// rather than held per piece.
    /// </summary>
    internal abstract class BrotherhoodPiece : MysticalArmor
    {
        // Two pieces for sneak speed, stamina, noise and visibility, three for Eagle
        // Vision, four for assassination and leap of faith.
        private const string SetName = "Brotherhood";

        /// <summary>
        /// The single set object for all four prefabs; tier bonuses are attached to it in Customize
        /// and it is registered in RegisterExtras.
        /// </summary>
        private static readonly ArmorSet Set = new ArmorSet(
            "Brotherhood",
            "BrotherhoodHood", "BrotherhoodRobe", "BrotherhoodLegs", "BrotherhoodCape");

        /// <summary>
        /// Palette used by the subclasses' IconColours; IconKeep is fully transparent.
        /// </summary>
        protected static readonly Color IconSlate = new Color32(72, 87, 110, 255);
        protected static readonly Color IconDarkGrey = new Color32(66, 70, 78, 255);
        protected static readonly Color IconLeather = new Color32(105, 72, 50, 255);
        protected static readonly Color IconCharcoal = new Color32(58, 60, 64, 255);
        protected static readonly Color IconKeep = Color.clear;

        protected override string DefaultStation => "piece_workbench";
        protected override int DefaultStationLevel => 2;
        protected override float DefaultArmor => 10f;
        protected override Color DefaultTint => Color.white;

        // Faster, cheaper and quieter sneaking, and less easily seen while crouched.
        private static SneakEffect _sneakEffect;
        /// <summary>
        /// Two-piece settings, read once when the sneak effect is built, which is why their
        /// descriptions say a restart is needed.
        /// </summary>
        private static ConfigEntry<float> _sneakSpeed;
        private static ConfigEntry<float> _sneakStamina;
        private static ConfigEntry<float> _sneakNoise;
        private static ConfigEntry<float> _sneakSkill;
        private static ConfigEntry<float> _sneakVisibility;

        // Eagle Vision, the three-piece bonus.
        private static EagleVision.Effect _eagleVision;
        /// <summary>
        /// Range, colours, opacity and message entries are handed to the effect as entries rather
        /// than values, so edits reach it without a restart.
        /// </summary>
        private static ConfigEntry<bool> _eagleVisionOn;
        private static ConfigEntry<float> _eagleVisionRange;
        private static ConfigEntry<Color> _hostileColour;
        private static ConfigEntry<Color> _starredColour;
        private static ConfigEntry<float> _inSightOpacity;
        private static ConfigEntry<bool> _eagleVisionMessage;
        private static ConfigEntry<float> _eagleVisionMessageCooldown;

        // Creed: no fall damage, and the hidden blades kill unaware foes in one blow.
        private static SE_Stats _creed;
        /// <summary>
        /// LeapOfFaith is read when Creed is built, but the roll entries are read on every landing.
        /// </summary>
        private static ConfigEntry<bool> _assassinationOn;
        private static ConfigEntry<bool> _leapOfFaith;
        private static ConfigEntry<bool> _landingRoll;
        private static ConfigEntry<float> _landingRollHeight;

        /// <summary>
        /// Harmony field references give read and write access to private game fields; the patches
        /// assign through them as well as read them.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, bool> CrouchToggled =
            AccessTools.FieldRefAccess<Player, bool>("m_crouchToggled");
        private static readonly AccessTools.FieldRef<Player, float> StealthFactor =
            AccessTools.FieldRefAccess<Player, float>("m_stealthFactor");
        private static readonly AccessTools.FieldRef<Character, ZNetView> NetView =
            AccessTools.FieldRefAccess<Character, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<Character, bool> GroundContact =
            AccessTools.FieldRefAccess<Character, bool>("m_groundContact");
        private static readonly AccessTools.FieldRef<Character, float> MaxAirAltitude =
            AccessTools.FieldRefAccess<Character, float>("m_maxAirAltitude");
        private static readonly AccessTools.FieldRef<Player, bool> DodgeInvincible =
            AccessTools.FieldRefAccess<Player, bool>("m_dodgeInvincible");

        public override void BindConfig(ConfigFile cfg)
        {
            base.BindConfig(cfg);
            // Every piece calls BindConfig, but the shared set entries are bound only on the first
            // call, while base.BindConfig still runs for each piece.
            if (_sneakSpeed != null) return;

            Set.ShowOn("BrotherhoodHiddenBlades");
            _sneakSpeed = cfg.Bind(SetName, "SneakSpeed", 0.25f,
                "2 pieces: extra speed while sneaking (0.25 = 25% faster). Restart to apply.");
            _sneakStamina = cfg.Bind(SetName, "SneakStaminaCost", -0.5f,
                "2 pieces: change in the stamina sneaking costs (-0.5 = half). Restart to apply.");
            _sneakNoise = cfg.Bind(SetName, "SneakNoise", -0.5f,
                "2 pieces: change in the noise you make (-0.5 = half as loud). Restart to apply.");
            _sneakSkill = cfg.Bind(SetName, "SneakSkillGain", 0.5f,
                "2 pieces: extra Sneak skill gain (0.5 = 50% faster levelling). Restart to apply.");
            _sneakVisibility = cfg.Bind(SetName, "SneakVisibility", -0.4f,
                "2 pieces: change in how easily creatures see you while crouched (-0.4 = 40% less), on top of darkness and your Sneak skill. The game's stealth eye shows the result. Restart to apply.");
            _eagleVisionOn = cfg.Bind(SetName, "EagleVision", true,
                "3 pieces: while crouched, nearby hostile creatures glow through walls, on your screen only. Restart to apply.");
            _eagleVisionRange = cfg.Bind(SetName, "EagleVisionRange", 30f,
                "3 pieces: how far away creatures glow, in metres.");
            _hostileColour = cfg.Bind(SetName, "EagleVisionHostileColour", new Color(1f, 0.1f, 0.1f, 0.7f),
                "3 pieces: glow of hostile creatures (alpha = how solid behind walls). Applies the next time you crouch.");
            _starredColour = cfg.Bind(SetName, "EagleVisionStarredColour", new Color(1f, 0.75f, 0.1f, 0.7f),
                "3 pieces: glow of starred hostile creatures (alpha = how solid behind walls). Applies the next time you crouch.");
            _inSightOpacity = cfg.Bind(SetName, "EagleVisionInSightOpacity", 0.1f,
                "3 pieces: how solid the glow is on creatures in plain sight (0 = none, 1 = solid colour), so you can still see which way they face. Applies the next time you crouch.");
            _eagleVisionMessage = cfg.Bind(SetName, "EagleVisionMessage", true,
                "3 pieces: show \"Eagle Vision\" mid-screen as it comes on when you crouch.");
            _eagleVisionMessageCooldown = cfg.Bind(SetName, "EagleVisionMessageCooldown", 30f,
                "3 pieces: seconds before the Eagle Vision message can show again, so sneaking doesn't repeat it.");
            _assassinationOn = cfg.Bind(SetName, "Assassination", true,
                "4 pieces, hidden blades in hand: a hit on a creature that hasn't noticed you takes a share of its health (all of it for most). Restart to apply.");
            // These entries are stored on Assassination, not on this class, so they are bound here
            // but used elsewhere.
            Assassination.GiantHealth = cfg.Bind(SetName, "AssassinationGiantHealth", 500f,
                "4 pieces: creatures with at least this base health (before stars) count as giants: trolls, Lox, Abominations... Giants and 2-star creatures take the smaller share below.");
            Assassination.HardShare = cfg.Bind(SetName, "AssassinationGiantShare", 0.5f,
                "4 pieces: share of a giant's or 2-star creature's health an assassination takes with no skill (0.5 = half). It rises to a kill as your Unarmed and Sneak skills grow.");
            Assassination.ChampionHealth = cfg.Bind(SetName, "AssassinationChampionHealth", 1200f,
                "4 pieces: creatures with at least this base health that aren't bosses count as champions: Seeker soldiers, Morgen, frost trolls, Hildir's bosses... They take the champion share below, never a kill.");
            Assassination.ChampionShare = cfg.Bind(SetName, "AssassinationChampionShare", 0.25f,
                "4 pieces: share of a champion's health an assassination takes with no skill.");
            Assassination.ChampionShareFull = cfg.Bind(SetName, "AssassinationChampionShareFullSkill", 0.5f,
                "4 pieces: share of a champion's health an assassination takes at full skill.");
            Assassination.BossShare = cfg.Bind(SetName, "AssassinationBossShare", 0.1f,
                "4 pieces: share of a boss's health an assassination takes with no skill, once per summoning.");
            Assassination.BossShareFull = cfg.Bind(SetName, "AssassinationBossShareFullSkill", 0.2f,
                "4 pieces: share of a boss's health an assassination takes at full skill.");
            Assassination.FullSkill = cfg.Bind(SetName, "AssassinationFullSkill", 80f,
                "4 pieces: average of your Unarmed and Sneak skills at which the shares above reach their full value.");
            _leapOfFaith = cfg.Bind(SetName, "LeapOfFaith", true,
                "4 pieces: no fall damage. Restart to apply.");
            _landingRoll = cfg.Bind(SetName, "LeapOfFaithRoll", true,
                "4 pieces, with LeapOfFaith on: land from a long fall in a roll instead of on your feet. It costs no stamina, makes no noise creatures hear and gives no dodge protection.");
            _landingRollHeight = cfg.Bind(SetName, "LeapOfFaithRollHeight", 4f,
                "4 pieces: you land in a roll from a fall longer than this, in metres, counted from the top of your jump. The game's fall damage starts above 4.");
        }

        // With the sneak effect on, crouch toggled and the player not actually crouching,
        // a rise in the stealth factor during the update is undone and the kept value is
        // sent on to the network.
        [HarmonyPatch(typeof(Player), "UpdateStealth")]
        private static class HoldStealthPatch
        {
            /// <summary>
            /// Stores the stealth factor from before the update so that Postfix can compare against
            /// it.
            /// </summary>
            private static void Prefix(Player __instance, out float __state)
            {
                __state = StealthFactor(__instance);
            }

            private static void Postfix(Player __instance, float __state)
            {
                // Nothing is done unless the sneak effect has been created and the update raised
                // the factor; for example, 0.3 going to 0.6 continues, while 0.6 going to 0.3
                // returns.
                if (!_sneakEffect || StealthFactor(__instance) <= __state) return;
                // The hold applies only in the gap where crouch is toggled on but the player is
                // not actually crouching.
                if (!CrouchToggled(__instance) || __instance.IsCrouching()) return;
                // The player must currently have the two-piece bonus.
                if (!__instance.GetSEMan().HaveStatusEffect(_sneakEffect.NameHash())) return;
                // Restores the earlier value; in the example above, 0.6 goes back to 0.3.
                StealthFactor(__instance) = __state;
                // The ZDO copy is written as well, so the value others read matches the restored
                // one; an invalid view is skipped.
                var view = NetView(__instance);
                if (view && view.IsValid())
                    view.GetZDO().Set(ZDOVars.s_stealth, __state);
            }
        }

        // The height of the fall is measured before the landing is handled; a long
        // enough fall with Creed on then ends in a dodge roll.
        [HarmonyPatch(typeof(Character), "UpdateGroundContact")]
        private static class LandingRollPatch
        {
            private static void Prefix(Character __instance, out float __state)
            {
                // The fall is measured only for the local player, and only when ground contact is
                // set before the landing is handled. For example, a jump topping out at y = 52 and
                // touching down at y = 45 gives 7.
                __state = __instance == Player.m_localPlayer && GroundContact(__instance)
                    ? MaxAirAltitude(__instance) - __instance.transform.position.y
                    : 0f;
            }

            /// <summary>
            /// Runs after the landing is handled, using the height from Prefix.
            /// </summary>
            private static void Postfix(Character __instance, float __state)
            {
                // Creed must exist, and both the leap and the roll options must be on; the roll
                // options are read live.
                if (!_creed || !_leapOfFaith.Value || !_landingRoll.Value) return;
                // Any other character has a height of 0, so with the default 4 m it returns here
                // before the cast below. In the example above, 7 > 4 rolls, while exactly 4 does
                // not.
                if (__state <= _landingRollHeight.Value) return;
                var player = (Player)__instance;
                // The player must actually wear the four-piece bonus, not merely have had Creed
                // created.
                if (!player.GetSEMan().HaveStatusEffect(_creed.NameHash())) return;
                // A roll would clash with any of these states, so the landing stays normal.
                if (player.IsDead() || player.InLiquid() || player.InAttack() || player.InDodge() ||
                    player.IsStaggering() || player.IsEncumbered())
                    return;

                // The roll gives no dodge protection.
                DodgeInvincible(player) = false;

                // Only the dodge animation trigger and its effects are played, with no stamina
                // spent.
                player.GetZAnim().SetTrigger("dodge");
                player.m_dodgeEffects.Create(player.transform.position, Quaternion.identity, player.transform);
            }
        }

        // The extra speed applies only while crouched, as a share of the base speed.
        private class SneakEffect : SE_Stats
        {
            /// <summary>
            /// Fraction of the base speed added while crouched; it is set from the SneakSpeed entry
            /// when the effect is built.
            /// </summary>
            public float SneakSpeed;

            public override void ModifySpeed(float baseSpeed, ref float speed,
                Character character, Vector3 dir)
            {
                base.ModifySpeed(baseSpeed, ref speed, character, dir);
                // For example, a base speed of 4 with SneakSpeed 0.25 adds 1, on top of whatever
                // the base SE_Stats applied.
                if (character && character.IsCrouching())
                    speed += baseSpeed * SneakSpeed;
            }
        }

        protected override void Customize(ItemDrop.ItemData.SharedData shared)
        {
            // Clears stats carried over from the source prefabs, so the pieces keep only what is
            // set here and in their overrides.
            shared.m_movementModifier = 0f;
            shared.m_eitrRegenModifier = 0f;
            shared.m_equipStatusEffect = null;
            // Each piece gets a fresh list; BrotherhoodRobe adds to it after calling this.
            shared.m_damageModifiers = [];

            // The source pieces' own set bonus is dropped.
            shared.m_setName = "";
            shared.m_setSize = 0;
            shared.m_setStatusEffect = null;

            // The effect is built once and shared. The tooltip numbers follow the config: 0.25
            // gives "25% faster", and a stamina change of -0.5 gives (1 + -0.5) × 100 = "50%".
            if (!_sneakEffect)
            {
                _sneakEffect = ScriptableObject.CreateInstance<SneakEffect>();
                _sneakEffect.name = "SE_BrotherhoodSneak";
                _sneakEffect.m_name = "Unseen Step";
                _sneakEffect.m_tooltip =
                    $"Sneak {_sneakSpeed.Value * 100f:0}% faster, quieter and less seen, for {(1f + _sneakStamina.Value) * 100f:0}% of the stamina.";
                _sneakEffect.m_icon = Icon;
                _sneakEffect.SneakSpeed = _sneakSpeed.Value;
                _sneakEffect.m_sneakStaminaUseModifier = _sneakStamina.Value;
                _sneakEffect.m_noiseModifier = _sneakNoise.Value;
                _sneakEffect.m_raiseSkill = Skills.SkillType.Sneak;
                _sneakEffect.m_raiseSkillModifier = _sneakSkill.Value;
                _sneakEffect.m_stealthModifier = _sneakVisibility.Value;
                Set.SetBonus(2, _sneakEffect);
            }
            // Eagle Vision is built only when enabled, so with it off tier 3 has no bonus and
            // SetTierIcon skips that tier.
            if (!_eagleVision && _eagleVisionOn.Value)
            {
                _eagleVision = ScriptableObject.CreateInstance<EagleVision.Effect>();
                _eagleVision.name = "SE_BrotherhoodEagleVision";
                _eagleVision.m_name = "Eagle Vision";
                _eagleVision.m_tooltip = "Crouch to see hostile creatures through walls.";
                _eagleVision.m_icon = Icon;
                _eagleVision.Range = _eagleVisionRange;
                _eagleVision.HostileColour = _hostileColour;
                _eagleVision.StarredColour = _starredColour;
                _eagleVision.InSightOpacity = _inSightOpacity;
                _eagleVision.Message = _eagleVisionMessage;
                _eagleVision.MessageCooldown = _eagleVisionMessageCooldown;
                Set.SetBonus(3, _eagleVision);
            }
            // Creed is built if either of its parts is on; with both off, tier 4 gets no bonus.
            if (!_creed && (_assassinationOn.Value || _leapOfFaith.Value))
            {
                _creed = ScriptableObject.CreateInstance<SE_Stats>();
                _creed.name = "SE_BrotherhoodCreed";
                _creed.m_name = "Creed";
                // string.Join writes a null as empty text, so when only one part is on a stray
                // space is left at one end, and Trim removes it.
                _creed.m_tooltip = string.Join(" ",
                    _leapOfFaith.Value ? "Falls don't hurt you." : null,
                    _assassinationOn.Value ? "With the hidden blades in hand, unaware foes fall in one blow." : null).Trim();
                _creed.m_icon = Icon;
                if (_leapOfFaith.Value)
                    _creed.m_fallDamageModifier = -1f;
                if (_assassinationOn.Value)
                    Assassination.SetBonus = _creed;
                Set.SetBonus(4, _creed);
            }

            // Each effect first takes the icon of whichever piece built it; pieces that list tiers
            // then assign their own icon to those tiers.
            foreach (int tier in IconTiers)
                SetTierIcon(tier, Icon);
        }

        public override void RegisterExtras(ObjectDB db)
        {
            Set.Register(db);
        }

        /// <summary>
        /// Tiers whose effect icon this piece supplies; the default is none.
        /// </summary>
        protected virtual int[] IconTiers => [];

        private static void SetTierIcon(int tier, Sprite icon)
        {
            // Maps a tier to its effect: 2 is the sneak effect, 3 Eagle Vision and 4 Creed; any
            // other tier gives null.
            var effect = tier switch
            {
                4 => (StatusEffect)_creed,
                3 => _eagleVision,
                2 => _sneakEffect,
                _ => null
            };
            // Tiers whose effect was never built, or a missing icon, leave things unchanged.
            if (effect && icon) effect.m_icon = icon;
        }

        /// <summary>
        /// True when the character is crouching, or when it is a player with crouch toggled, even
        /// if not actually crouching.
        /// </summary>
        internal static bool Crouched(Character character)
        {
            if (character.IsCrouching()) return true;
            return character is Player player && CrouchToggled(player);
        }
    }

    internal class BrotherhoodHood : BrotherhoodPiece
    {
        public override string PrefabName => "BrotherhoodHood";
        public override string[] SourcePrefabs => ["HelmetMage", "HelmetTrollLeather"];
        public override string DisplayName => "Brotherhood Hood";
        public override string Description => "A peaked hood that keeps your eyes in shadow. Nothing is true; everything is permitted.";

        protected override string DefaultRecipe => "WolfHairBundle:20,WolfPelt:2,LeatherScraps:5,Silver:2";

        /// <summary>
        /// The hood supplies the icons for Eagle Vision and Creed.
        /// </summary>
        protected override int[] IconTiers => [3, 4];
        protected override ModelUtil.IconColour[] IconColours =>
        [
            new(0.30f, IconDarkGrey, 0.38f),
            new(float.MinValue, IconKeep, 1.0f),
        ];
    }

    internal class BrotherhoodRobe : BrotherhoodPiece
    {
        public override string PrefabName => "BrotherhoodRobe";
        public override string[] SourcePrefabs => ["ArmorMageChest_Ashlands", "ArmorMageChest", "ArmorTrollLeatherChest"];
        public override string DisplayName => "Brotherhood Robe";
        public override string Description => "A fitted, belted coat with split tails, lined with wolf fur against the mountain cold.";

        protected override string DefaultRecipe => "WolfHairBundle:20,WolfPelt:5,LeatherScraps:10,Silver:4";

        // Leather body with a slate stripe.
        protected override ModelUtil.IconColour[] IconColours =>
        [
            new(0.25f, IconLeather, 0.31f),
            new(float.MinValue, IconSlate, 0.37f),
        ];

        /// <summary>
        /// The base must run first, since it replaces the damage modifier list that the frost
        /// resistance is added to.
        /// </summary>
        protected override void Customize(ItemDrop.ItemData.SharedData shared)
        {
            base.Customize(shared);
            shared.m_damageModifiers.Add(new HitData.DamageModPair
                { m_type = HitData.DamageType.Frost, m_modifier = HitData.DamageModifier.Resistant });
        }
    }

    internal class BrotherhoodLegs : BrotherhoodPiece
    {
        public override string PrefabName => "BrotherhoodLegs";
        public override string[] SourcePrefabs => ["ArmorMageLegs", "ArmorTrollLeatherLegs"];
        public override string DisplayName => "Brotherhood Legs";
        public override string Description => "Close-fitting trousers and tall soft boots that make no sound on stone.";

        protected override string DefaultRecipe => "WolfHairBundle:20,WolfPelt:5,LeatherScraps:10";

        // Leather boots, charcoal trouser legs.
        protected override ModelUtil.IconColour[] IconColours =>
        [
            new(0.12f, IconLeather, 0.35f),
            new(float.MinValue, IconCharcoal, 0.20f),
        ];
    }

    internal class BrotherhoodCape : BrotherhoodPiece
    {
        public override string PrefabName => "BrotherhoodCape";
        public override string[] SourcePrefabs => ["CapeLox", "CapeLinen"];
        public override string DisplayName => "Brotherhood Cape";
        public override string Description => "A long cape with a fur collar that falls without a rustle.";

        /// <summary>
        /// The cape starts at 1 armour instead of the base's 10, and gains 1 per level.
        /// </summary>
        protected override float DefaultArmor => 1f;
        protected override float DefaultArmorPerLevel => 1f;
        protected override string DefaultRecipe => "WolfHairBundle:10,WolfPelt:4,Silver:2";

        /// <summary>
        /// The cape supplies the sneak effect's icon.
        /// </summary>
        protected override int[] IconTiers => [2];

        // One slate swatch.
        protected override ModelUtil.IconColour[] IconColours =>
        [
            new(float.MinValue, IconSlate, 0.42f),
        ];
        /// <summary>
        /// Bound per prefab, under the cape's own section instead of the set's.
        /// </summary>
        private ConfigEntry<Color> _lining;
        /// <summary>
        /// Built from the first suitable renderer and then reused for every later one.
        /// </summary>
        private Texture2D _liningTexture;

        public override void BindConfig(ConfigFile cfg)
        {
            base.BindConfig(cfg);
            // The default is a dark red with alpha 1.
            _lining = cfg.Bind(PrefabName, "LiningColour",
                new Color(0.557f, 0.106f, 0.106f),
                "Colour of the cape's inside (RGBA hex). Restart to apply.");
        }

        protected override void Setup(GameObject prefab, ItemDrop.ItemData.SharedData shared)
        {
            base.Setup(prefab, shared);

            // A renderer with a single cullable material gets a second, front-culled copy
            // of it for the inside, drawn with the lining texture, while the outside is
            // culled at the back.
            foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                // Only renderers with exactly one material that has a cull property are changed;
                // all others are skipped.
                Material[] materials = renderer.sharedMaterials;
                if (materials.Length != 1 || !materials[0] || !materials[0].HasProperty("_Cull")) continue;
                var outside = materials[0];
                // _StyleTex is used when it exists and holds a texture; otherwise _MainTex is
                // used, and a renderer with neither texture is skipped.
                string textureProperty = outside.HasProperty("_StyleTex") && outside.GetTexture("_StyleTex")
                    ? "_StyleTex" : "_MainTex";
                if (!outside.HasProperty(textureProperty) || !outside.GetTexture(textureProperty)) continue;

                if (!_liningTexture)
                    _liningTexture = Lining(outside.GetTexture(textureProperty));
                // In Unity's cull modes, 2 culls back faces, so the outside draws only its front
                // faces.
                outside.SetFloat("_Cull", 2f);

                // The copy keeps every setting of the outside, and then culls front faces (1), so
                // it draws only the faces seen from inside.
                var inside = new Material(outside) { name = outside.name + "_lining" };
                inside.SetFloat("_Cull", 1f);
                inside.SetTexture(textureProperty, _liningTexture);

                // The lining has no metallic finish.
                if (inside.HasProperty("_MetallicGlossMap"))
                    inside.SetTexture("_MetallicGlossMap", null);
                if (inside.HasProperty("_Metallic"))
                    inside.SetFloat("_Metallic", 0f);

                // The outside comes first and the lining second; together they cover both sides of
                // the single mesh.
                renderer.sharedMaterials = [outside, inside];
                Plugin.Log.LogInfo($"{PrefabName}: lining on '{renderer.name}' through {textureProperty}, shader {outside.shader.name}");
            }
        }

        // A readable copy of the source texture blended towards the lining colour, by an
        // optional mask texture's red channel or fully without one; alpha is kept.
        private Texture2D Lining(Texture source)
        {
            // The source may not be readable, so the pixels are read from a copy.
            var map = ModelUtil.ReadableCopy(source);
            Color[] pixels = map.GetPixels();

            // Looks for an optional mask named after the prefab in the custom model texture
            // folder.
            string maskFile = System.IO.Path.Combine(ModelUtil.CustomModelDir, "textures", PrefabName + "_LiningMask.png");
            var mask = System.IO.File.Exists(maskFile) ? ModelUtil.LoadTexture(maskFile, true) : null;
            for (int y = 0; y < map.height; y++)
            for (int x = 0; x < map.width; x++)
            {
                int i = y * map.width + x;
                // The mask is sampled at each pixel centre with bilinear filtering, so it need not
                // match the texture's size. A red value of 0.5 moves a pixel halfway to the lining
                // colour; with no mask every pixel moves all the way.
                float strength = mask
                    ? mask.GetPixelBilinear((x + 0.5f) / map.width, (y + 0.5f) / map.height).r
                    : 1f;
                Color lined = Color.Lerp(pixels[i], _lining.Value, strength);
                // Only the colour channels change; the source alpha is kept, so the lining keeps
                // the same cut-outs as the outside.
                pixels[i] = new Color(lined.r, lined.g, lined.b, pixels[i].a);
            }
            // The temporary mask and the readable copy are destroyed once their pixels have been
            // used.
            if (mask) UnityEngine.Object.Destroy(mask);

            // A new RGBA texture with mipmaps holds the result, and Apply(true) uploads it and
            // rebuilds those mipmaps.
            var texture = new Texture2D(map.width, map.height, TextureFormat.RGBA32, true)
                { name = PrefabName + "_lining" };
            texture.SetPixels(pixels);
            texture.Apply(true);
            UnityEngine.Object.Destroy(map);
            return texture;
        }
    }
}
