/*
 * Defines wrist-mounted, dual-wielded blades cloned from a claw weapon. BindConfig must run before
 * Customize, which builds an equip status effect that raises Unarmed skill gain and puts it on the
 * item; RegisterExtras then adds that effect to ObjectDB. BuildModel draws two wraps, a binding
 * and a blade, and turns and shifts only some of them by noting where each part starts in the
 * vertex list. DecorateModel then adjusts the resulting materials.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace MysticalWeapons.Weapons
{
    /// <summary>
    /// Hidden blades: a wrist-mounted blade on each arm, dual-wielded, that speed
    /// up the Unarmed skill while equipped.
    /// </summary>
    internal class HiddenBlades : MysticalWeapon
    {
        public const string Id = "BrotherhoodHiddenBlades";

        /// <summary>
        /// Material indices. BuildModel uses them as submesh slots and DecorateModel uses them to
        /// pick from sharedMaterials, so they must follow the order of Materials.
        /// </summary>
        private const int Steel = 0;
        private const int Leather = 1;

        private ConfigEntry<float> _unarmedSkill;
        private SE_Stats _equipEffect;

        public override string PrefabName => Id;
        public override string[] SourcePrefabs => new[] { "FistFenrirClaw" };
        public override string DisplayName => "Hidden Blades";
        public override string Description => "A blade under each wrist, unseen until it strikes.";

        protected override string DefaultDamage => "slash:20,pierce:40";
        protected override string DefaultDamagePerLevel => "slash:1,pierce:3";
        protected override string DefaultRecipe => "Silver:10,LeatherScraps:6,WolfFang:6";
        protected override int DefaultStationLevel => 3;
        protected override bool DualWield => true;
        protected override bool WristMounted => true;

        protected override bool CleanMaterials => true;

        protected override bool AutoAlign => false;
        public override void BindConfig(ConfigFile cfg)
        {
            base.BindConfig(cfg);
            _unarmedSkill = cfg.Bind(PrefabName, "UnarmedSkillGain", 0.5f,
                "Extra Unarmed skill gain with the blades in hand (0.5 = 50% faster levelling). Restart to apply.");
        }

        public override MaterialSpec[] Materials => new[]
        {
            new MaterialSpec(new Color(0.82f, 0.84f, 0.86f), 0.85f, new Color(0.1f, 0.1f, 0.1f)),
            new MaterialSpec(new Color(0.28f, 0.18f, 0.11f), 0.3f, default(Color))
        };

        protected override void Setup(GameObject prefab, ItemDrop.ItemData.SharedData shared)
        {
            // Logs the damage, block and attack data as the shared data holds them before
            // base.Setup runs, including the equip effect it holds at that point.
            Plugin.Log.LogInfo(PrefabName + ": the Flesh Rippers deal " + DescribeDamage(shared.m_damages) +
                $", per level {DescribeDamage(shared.m_damagesPerLevel)}, backstab x{shared.m_backstabBonus:0.#}, skill {shared.m_skillType}, " +
                $"block {shared.m_blockPower:0.#} (+{shared.m_blockPowerPerLevel:0.#}/level, parry x{shared.m_timedBlockBonus:0.#}); " +
                $"attacks '{shared.m_attack?.m_attackAnimation}'/'{shared.m_secondaryAttack?.m_attackAnimation}' " +
                $"({shared.m_animationState}); replacing equip effect '{(shared.m_equipStatusEffect ? shared.m_equipStatusEffect.name : "")}'");
            base.Setup(prefab, shared);
        }

        protected override void Customize(ItemDrop.ItemData.SharedData shared)
        {
            _equipEffect = ScriptableObject.CreateInstance<SE_Stats>();
            _equipEffect.name = "SE_" + PrefabName;
            _equipEffect.m_name = DisplayName;
            _equipEffect.m_tooltip = "Unarmed levels faster.";
            _equipEffect.m_raiseSkill = Skills.SkillType.Unarmed;
            // A value of 0.5 means 50% faster Unarmed levelling. The effect takes the place of
            // whatever equip effect the shared data held.
            _equipEffect.m_raiseSkillModifier = _unarmedSkill.Value;
            shared.m_equipStatusEffect = _equipEffect;
        }

        public override void RegisterExtras(ObjectDB db)
        {
            // The Contains check stops a repeated registration from adding the effect twice.
            if (_equipEffect && !db.m_StatusEffects.Contains(_equipEffect))
                db.m_StatusEffects.Add(_equipEffect);
        }

        public override void BuildModel(MeshBuilder b)
        {
            // Two leather wrap bands round the wrist.
            b.Taper(Leather, -0.16f, -0.135f, 0.059f, 0.058f, sides: 12);
            b.Taper(Leather, -0.08f, -0.055f, 0.057f, 0.056f, sides: 12);
            // The binding across the wrist.
            int bindingStart = b.Verts.Count;
            b.Box(Leather, new Rect(-0.008f, -0.1f, 0.016f, 0.085f), 0.0095f);
            // The blade.
            int bladeStart = b.Verts.Count;
            b.Blade(Steel, new[]
            {
                new MeshBuilder.Station(-0.040f, 0.0090f, 0.0040f),
                new MeshBuilder.Station(0.010f, 0.0120f, 0.0045f),
                new MeshBuilder.Station(0.060f, 0.0125f, 0.0045f),
                new MeshBuilder.Station(0.260f, 0.0095f, 0.0040f),
                new MeshBuilder.Station(0.330f, 0.0045f, 0.0025f),
                new MeshBuilder.Station(0.370f, 0.0f, 0.0010f),
            });
            // The blade alone is turned a quarter about the up axis; the wraps and
            // the binding stay as they are.
            Quaternion quarterTurn = Quaternion.AngleAxis(90f, Vector3.up);
            // Rotating about the origin before the shift keeps the blade on its axis. Its width,
            // built along x, ends up along z. The normals turn with the vertices so the lighting
            // stays right.
            for (int i = bladeStart; i < b.Verts.Count; i++)
            {
                b.Verts[i] = quarterTurn * b.Verts[i];
                b.Normals[i] = quarterTurn * b.Normals[i];
            }
            // The binding and the blade are moved out along z.
            for (int i = bindingStart; i < b.Verts.Count; i++)
                b.Verts[i] += new Vector3(0f, 0f, 0.052f);
        }

        /// <summary>
        /// Lowers the steel's metallic to 0.5 so it reads polished, and the
        /// leather's to 0 so it isn't black in shade.
        /// </summary>
        public override void DecorateModel(GameObject model)
        {
            var materials = model.GetComponent<MeshRenderer>().sharedMaterials;
            // If the steel material is missing or has no _Metallic property, nothing is changed,
            // and that includes the leather.
            if (!materials[Steel] || !materials[Steel].HasProperty("_Metallic"))
                return;
            materials[Steel].SetFloat("_Metallic", 0.5f);
            if (materials[Leather])
                materials[Leather].SetFloat("_Metallic", 0f);
            Plugin.Log.LogInfo(PrefabName + ": steel metallic lowered to 0.5 so it reads polished, leather to 0 so it isn't black in shade");
        }
    }
}
