// Stand-in for the game's item, inventory, attack and hit classes (not the game's code): plain data and plain rules.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// Item, inventory, attack and hit data with simple rules, as plain Unity components and
/// serializable classes. ItemData holds per-item values (stack, quality, durability, grid slot)
/// beside a SharedData of prefab-wide values, and its quality getters add (quality − 1) times the
/// per-level amount, so a quality 3 item gets the per-level damage added twice. Inventory keeps
/// items in one list capped at width × height slots; it tops up stacks of the same name and quality
/// before taking the first free slot, and fires m_onChanged after each change. Attack.Start pays
/// the stamina, eitr and health costs and stores the character, weapon and target, and Trigger must
/// come after it, because it reads them to build a HitData and then fire projectiles, spawn an
/// object, or hit nearby characters. HitData carries eleven damage values that DamageModifiers
/// scale by fixed factors, and ApplyResistance reports a single modifier that sums up how the total
/// damage changed.
/// </summary>
public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    void Awake()
    {
        // A dropped copy points back at the prefab it was made from.
        if (!m_itemData.m_dropPrefab && ObjectDB.instance)
            m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject));
    }

    [Serializable]
    public class ItemData
    {
        public enum ItemType
        {
            None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6, Chest = 7,
            Ammo = 9, Customization = 10, Legs = 11, Hands = 12, Trophy = 13, TwoHandedWeapon = 14, Torch = 15, Misc = 16,
            Shoulder = 17, Utility = 18, Tool = 19, Attach_Atgeir = 20, Fish = 21, TwoHandedWeaponLeft = 22, AmmoNonEquipable = 23, Trinket = 24
        }

        public enum AnimationState { Unarmed, OneHanded, TwoHandedClub, Bow, Shield, Torch, LeftTorch, Atgeir, TwoHandedAxe, FishingRod, Crossbow, Knives, Staves, Greatsword, MagicItem, DualAxes }

        public enum HelmetHairType { Default, Hidden, HiddenHat, HiddenHood, HiddenNeck, HiddenScarf }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public bool IsWeapon() => m_shared.m_itemType == ItemType.OneHandedWeapon || m_shared.m_itemType == ItemType.TwoHandedWeapon
            || m_shared.m_itemType == ItemType.TwoHandedWeaponLeft || m_shared.m_itemType == ItemType.Bow || m_shared.m_itemType == ItemType.Torch;
        public bool IsEquipable() => m_shared.m_itemType switch
        {
            ItemType.None or ItemType.Material or ItemType.Consumable or ItemType.Trophy or ItemType.Misc or ItemType.Fish or ItemType.AmmoNonEquipable or ItemType.Customization => false,
            _ => true
        };
        public bool IsTwoHanded() => m_shared.m_itemType == ItemType.TwoHandedWeapon || m_shared.m_itemType == ItemType.TwoHandedWeaponLeft || m_shared.m_itemType == ItemType.Bow;
        public HitData.DamageTypes GetDamage() => GetDamage(m_quality);
        public HitData.DamageTypes GetDamage(int quality)
        {
            var d = m_shared.m_damages.Clone();
            d.Add(m_shared.m_damagesPerLevel, Mathf.Max(0, quality - 1));
            return d;
        }
        public float GetArmor() => GetArmor(m_quality);
        public float GetArmor(int quality) => m_shared.m_armor + Mathf.Max(0, quality - 1) * m_shared.m_armorPerLevel;
        public float GetWeight() => m_shared.m_weight * m_stack;
        public float GetMaxDurability() => m_shared.m_maxDurability + Mathf.Max(0, m_quality - 1) * m_shared.m_durabilityPerLevel;
        public float GetBlockPower(int quality) => m_shared.m_blockPower + Mathf.Max(0, quality - 1) * m_shared.m_blockPowerPerLevel;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting)
        {
            var s = item.m_shared;
            var text = new StringBuilder(s.m_description);
            text.Append("\n");
            if (s.m_maxQuality > 1) text.Append($"\nQuality: {qualityLevel}");
            text.Append($"\nWeight: {s.m_weight * (crafting ? 1 : item.m_stack):0.0}");
            var damage = item.GetDamage(qualityLevel);
            if (damage.GetTotalDamage() > 0f) text.Append($"\nDamage: {damage}");
            var armor = item.GetArmor(qualityLevel);
            if (armor > 0f) text.Append($"\nArmor: {armor:0}");
            if (s.m_blockPower > 0f) text.Append($"\nBlock: {item.GetBlockPower(qualityLevel):0}");
            if (s.m_movementModifier != 0f) text.Append($"\nMovement: {s.m_movementModifier * 100f:+0;-0}%");
            if (s.m_equipStatusEffect) text.Append($"\n{s.m_equipStatusEffect.m_name}: {s.m_equipStatusEffect.m_tooltip}");
            if (!string.IsNullOrEmpty(s.m_setName) && s.m_setStatusEffect)
                text.Append($"\nSet of {s.m_setSize}: {s.m_setStatusEffect.m_name}");
            return text.ToString();
        }

        public string GetTooltip() => GetTooltip(this, m_quality, false);

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public string m_description = "";
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public bool m_teleportable = true;
            public float m_equipDuration = 1f;
            public string m_setName = "";
            public int m_setSize;
            public StatusEffect m_setStatusEffect;
            public StatusEffect m_equipStatusEffect;
            public float m_movementModifier;
            public float m_eitrRegenModifier;
            public float m_armor;
            public float m_armorPerLevel = 1f;
            public Material m_armorMaterial;
            public HelmetHairType m_helmetHideHair;
            public HelmetHairType m_helmetHideBeard;
            public List<HitData.DamageModPair> m_damageModifiers = new List<HitData.DamageModPair>();
            public float m_blockPower = 10f;
            public float m_blockPowerPerLevel;
            public float m_timedBlockBonus = 1.5f;
            public float m_maxAdrenaline;
            public StatusEffect m_fullAdrenalineSE;
            public float m_blockAdrenaline;
            public float m_perfectBlockAdrenaline;
            public AnimationState m_animationState = AnimationState.OneHanded;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public int m_toolTier;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public float m_attackForce = 30f;
            public float m_backstabBonus = 4f;
            public bool m_dodgeable;
            public bool m_blockable;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public StatusEffect m_consumeStatusEffect;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public EffectList m_hitEffect = new EffectList();
            public EffectList m_hitTerrainEffect = new EffectList();
            public EffectList m_startEffect = new EffectList();
            public EffectList m_triggerEffect = new EffectList();
            public EffectList m_trailStartEffect = new EffectList();
            public GameObject m_spawnOnHit;
            public GameObject m_spawnOnHitTerrain;
        }
    }
}

// A simple integer grid position, for item slots.
[Serializable]
public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public class Inventory
{
    public Action m_onChanged;
    readonly string m_name;
    readonly Sprite m_bkg;
    readonly int m_width, m_height;
    readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(string name, Sprite bkg, int w, int h) { m_name = name; m_bkg = bkg; m_width = w; m_height = h; }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public List<ItemDrop.ItemData> GetEquippedItems() => m_inventory.FindAll(i => i.m_equipped);
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public int NrOfItems() => m_inventory.Count;
    public float GetTotalWeight() => m_inventory.Sum(i => i.GetWeight());
    public bool IsTeleportable() => m_inventory.All(i => i.m_shared.m_teleportable);

    public bool HaveEmptySlot() => m_inventory.Count < m_width * m_height;

    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || m_inventory.Contains(item)) return false;
        // Stackable items top up a stack of the same name and quality first.
        if (item.m_shared.m_maxStackSize > 1)
            foreach (var have in m_inventory)
            {
                if (have.m_shared.m_name != item.m_shared.m_name || have.m_quality != item.m_quality) continue;
                var room = Mathf.Min(have.m_shared.m_maxStackSize - have.m_stack, item.m_stack);
                have.m_stack += room;
                item.m_stack -= room;
                if (item.m_stack <= 0) { Changed(); return true; }
            }
        if (!HaveEmptySlot()) { Changed(); return false; }
        item.m_gridPos = FreeSlot();
        m_inventory.Add(item);
        Changed();
        return true;
    }

    // Adds a fresh copy of a prefab's item (amount, quality); returns it, or null when it does not fit.
    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        var drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        if (!drop) return null;
        var item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        item.m_durability = item.GetMaxDurability();
        return AddItem(item) ? item : null;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    public bool RemoveOneItem(ItemDrop.ItemData item) => RemoveItem(item, 1);

    public int CountItems(string name) => m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);

    // By item name, or by prefab name; a quality below 0 takes any.
    public ItemDrop.ItemData GetItem(string name, int quality = -1, bool isPrefabName = false) => m_inventory.Find(i =>
        (isPrefabName ? i.m_dropPrefab && i.m_dropPrefab.name == name : i.m_shared.m_name == name) && (quality < 0 || i.m_quality == quality));

    Vector2i FreeSlot()
    {
        for (var y = 0; y < m_height; y++)
            for (var x = 0; x < m_width; x++)
                if (!m_inventory.Exists(i => i.m_gridPos.x == x && i.m_gridPos.y == y)) return new Vector2i(x, y);
        return new Vector2i(0, 0);
    }

    void Changed() => m_onChanged?.Invoke();
}

[Serializable]
public class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area, TriggerProjectile }

    public AttackType m_attackType;
    public string m_attackAnimation = "";
    public bool m_loopingAttack;
    public float m_attackStamina = 20f;
    public float m_attackEitr;
    public float m_attackHealth;
    public float m_attackHealthPercentage;
    public float m_attackAdrenaline;
    public float m_attackHitNoise = 30f;
    public float m_damageMultiplier = 1f;
    public float m_lastChainDamageMultiplier = 2f;
    public float m_forceMultiplier = 1f;
    public float m_staggerMultiplier = 1f;
    public float m_raiseSkillAmount = 1f;
    public string m_attackOriginJoint = "";
    public float m_attackRange = 1.5f;
    public float m_attackHeight = 0.6f;
    public float m_attackOffset;
    public GameObject m_spawnOnTrigger;
    public bool m_useCharacterFacing;
    public bool m_useCharacterFacingYAim;
    public bool m_bowDraw;
    public bool m_requiresReload;
    public GameObject m_attackProjectile;
    public float m_projectileVel = 10f;
    public float m_projectileVelMin = 2f;
    public float m_projectileAccuracy = 10f;
    public float m_projectileAccuracyMin = 20f;
    public bool m_randomVelocity;
    public int m_projectiles = 1;
    public int m_projectileBursts = 1;
    public float m_burstInterval;
    public float m_launchAngle;
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_hitTerrainEffect = new EffectList();
    public EffectList m_startEffect = new EffectList();
    public EffectList m_triggerEffect = new EffectList();
    public EffectList m_trailStartEffect = new EffectList();
    public EffectList m_burstEffect = new EffectList();
    public GameObject m_spawnOnHit;

    [NonSerialized] Humanoid m_character;
    [NonSerialized] ItemDrop.ItemData m_weapon;
    [NonSerialized] Character m_target;
    [NonSerialized] bool m_secondary;

    public Attack Clone() => (Attack)MemberwiseClone();

    public float GetAttackStamina(Humanoid character)
    {
        var stamina = m_attackStamina;
        character.GetSEMan().ModifyAttackStaminaUsage(m_attackStamina, ref stamina);
        return Mathf.Max(0f, stamina);
    }

    public float GetAttackHealth(Humanoid character) => m_attackHealth + character.GetMaxHealth() * m_attackHealthPercentage / 100f;

    // Pays the costs and remembers the swing; the hit lands on the character's next update (see Trigger).
    public bool Start(Humanoid character, ItemDrop.ItemData weapon, Character target, bool secondary)
    {
        var stamina = GetAttackStamina(character);
        if (!character.HaveStamina(stamina) || !character.HaveEitr(m_attackEitr)) return false;
        var health = GetAttackHealth(character);
        if (health > 0f && character.GetHealth() <= health) return false;
        character.UseStamina(stamina);
        character.UseEitr(m_attackEitr);
        if (health > 0f) character.UseHealth(health);
        m_character = character;
        m_weapon = weapon;
        m_target = target;
        m_secondary = secondary;
        m_startEffect.Create(character.transform.position, character.transform.rotation, character.transform);
        return true;
    }

    public void Trigger()
    {
        var t = m_character.transform;
        var origin = m_character.GetCenterPoint() + t.forward * m_attackOffset;
        m_triggerEffect.Create(origin, t.rotation);
        var hit = MakeHit(m_attackProjectile || m_spawnOnTrigger);
        if (m_attackProjectile)
        {
            for (var i = 0; i < Mathf.Max(1, m_projectiles * Mathf.Max(1, m_projectileBursts)); i++)
            {
                var dir = m_target ? (m_target.GetCenterPoint() - origin).normalized : t.forward;
                var go = Object.Instantiate(m_attackProjectile, origin, Quaternion.LookRotation(dir));
                foreach (var p in go.GetComponentsInChildren<IProjectile>(true))
                    p.Setup(m_character, dir * m_projectileVel, m_attackHitNoise, hit.Clone(), m_weapon, null);
            }
        }
        else if (m_spawnOnTrigger)
        {
            var go = Object.Instantiate(m_spawnOnTrigger, m_target ? m_target.transform.position : origin, t.rotation);
            foreach (var p in go.GetComponentsInChildren<IProjectile>(true))
                p.Setup(m_character, Vector3.zero, m_attackHitNoise, hit.Clone(), m_weapon, null);
        }
        else
        {
            // Melee: the target if given, else everyone in reach in front.
            var targets = m_target ? new List<Character> { m_target } : Character.GetAllCharacters();
            var hits = 0;
            foreach (var c in targets.ToArray())
            {
                if (!c || c == m_character || c.IsDead()) continue;
                var to = c.transform.position - t.position;
                if (to.magnitude > m_attackRange + 0.5f || (!m_target && Vector3.Dot(to, t.forward) < 0f)) continue;
                var h = hit.Clone();
                h.m_point = c.GetCenterPoint();
                h.m_dir = to.normalized;
                m_hitEffect.Create(h.m_point, Quaternion.identity);
                c.Damage(h);
                hits++;
                if (m_spawnOnHit) Object.Instantiate(m_spawnOnHit, h.m_point, Quaternion.identity);
            }
            // A swing that hits trains the weapon's skill and fills the adrenaline bar; a miss does neither.
            if (hits > 0 && m_character is Player player)
            {
                player.GetSkills().RaiseSkill(m_weapon.m_shared.m_skillType, m_raiseSkillAmount);
                if (m_attackAdrenaline > 0f) player.AddAdrenaline(m_attackAdrenaline);
            }
        }
    }

    HitData MakeHit(bool ranged)
    {
        var hit = new HitData
        {
            m_damage = m_weapon.GetDamage(),
            m_pushForce = m_weapon.m_shared.m_attackForce * m_forceMultiplier,
            m_backstabBonus = m_weapon.m_shared.m_backstabBonus,
            m_staggerMultiplier = m_staggerMultiplier,
            m_toolTier = (short)m_weapon.m_shared.m_toolTier,
            m_skill = m_weapon.m_shared.m_skillType,
            m_skillLevel = m_character.GetSkillLevel(m_weapon.m_shared.m_skillType),
            m_ranged = ranged,
            m_dodgeable = m_weapon.m_shared.m_dodgeable,
            m_blockable = m_weapon.m_shared.m_blockable,
            m_hitType = m_character is Player ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit,
            m_dir = m_character.transform.forward,
        };
        hit.m_damage.Modify(m_damageMultiplier);
        m_character.GetSEMan().ModifyAttack(m_weapon.m_shared.m_skillType, ref hit);
        hit.SetAttacker(m_character);
        return hit;
    }
}

public class HitData
{
    [Flags]
    public enum DamageType
    {
        Blunt = 1, Slash = 2, Pierce = 4, Chop = 8, Pickaxe = 16, Fire = 32, Frost = 64, Lightning = 128, Poison = 256, Spirit = 512,
        Damage = 1024, Physical = 31, Elemental = 224
    }

    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak }

    public enum HitType
    {
        Undefined, EnemyHit, PlayerHit, Fall, Drowning, Burning, Freezing, Poisoned, Water, Smoke, EdgeOfWorld, Impact, Cart, Tree,
        Self, Structural, Turret, Boat, Stalagtite, Catapult, CinderFire, AshlandOcean
    }

    [Serializable]
    public struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }

    [Serializable]
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public DamageTypes Clone() => this;

        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;

        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier; m_chop *= multiplier; m_pickaxe *= multiplier;
            m_fire *= multiplier; m_frost *= multiplier; m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }

        public void Add(DamageTypes other, int multiplier = 1)
        {
            m_damage += other.m_damage * multiplier; m_blunt += other.m_blunt * multiplier; m_slash += other.m_slash * multiplier;
            m_pierce += other.m_pierce * multiplier; m_chop += other.m_chop * multiplier; m_pickaxe += other.m_pickaxe * multiplier;
            m_fire += other.m_fire * multiplier; m_frost += other.m_frost * multiplier; m_lightning += other.m_lightning * multiplier;
            m_poison += other.m_poison * multiplier; m_spirit += other.m_spirit * multiplier;
        }

        // Each typed damage scaled by how the modifiers take it.
        public void ApplyModifiers(DamageModifiers mods)
        {
            m_blunt *= Factor(mods.m_blunt); m_slash *= Factor(mods.m_slash); m_pierce *= Factor(mods.m_pierce);
            m_chop *= Factor(mods.m_chop); m_pickaxe *= Factor(mods.m_pickaxe); m_fire *= Factor(mods.m_fire);
            m_frost *= Factor(mods.m_frost); m_lightning *= Factor(mods.m_lightning); m_poison *= Factor(mods.m_poison);
            m_spirit *= Factor(mods.m_spirit);
        }

        public static float Factor(DamageModifier mod) => mod switch
        {
            DamageModifier.Resistant => 0.5f,
            DamageModifier.VeryResistant => 0.25f,
            DamageModifier.SlightlyResistant => 0.75f,
            DamageModifier.Weak => 1.5f,
            DamageModifier.VeryWeak => 2f,
            DamageModifier.SlightlyWeak => 1.25f,
            DamageModifier.Immune or DamageModifier.Ignore => 0f,
            _ => 1f
        };

        public override string ToString()
        {
            object boxed = this;
            return string.Join(", ", typeof(DamageTypes).GetFields()
                .Where(f => (float)f.GetValue(boxed) != 0f).Select(f => $"{f.Name.Substring(2)} {(float)f.GetValue(boxed):0.#}"));
        }
    }

    [Serializable]
    public struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public void Apply(List<DamageModPair> modifiers)
        {
            if (modifiers == null) return;
            foreach (var pair in modifiers)
            {
                if ((pair.m_type & DamageType.Blunt) != 0) ApplyIfMoreResistant(ref m_blunt, pair.m_modifier);
                if ((pair.m_type & DamageType.Slash) != 0) ApplyIfMoreResistant(ref m_slash, pair.m_modifier);
                if ((pair.m_type & DamageType.Pierce) != 0) ApplyIfMoreResistant(ref m_pierce, pair.m_modifier);
                if ((pair.m_type & DamageType.Chop) != 0) ApplyIfMoreResistant(ref m_chop, pair.m_modifier);
                if ((pair.m_type & DamageType.Pickaxe) != 0) ApplyIfMoreResistant(ref m_pickaxe, pair.m_modifier);
                if ((pair.m_type & DamageType.Fire) != 0) ApplyIfMoreResistant(ref m_fire, pair.m_modifier);
                if ((pair.m_type & DamageType.Frost) != 0) ApplyIfMoreResistant(ref m_frost, pair.m_modifier);
                if ((pair.m_type & DamageType.Lightning) != 0) ApplyIfMoreResistant(ref m_lightning, pair.m_modifier);
                if ((pair.m_type & DamageType.Poison) != 0) ApplyIfMoreResistant(ref m_poison, pair.m_modifier);
                if ((pair.m_type & DamageType.Spirit) != 0) ApplyIfMoreResistant(ref m_spirit, pair.m_modifier);
            }
        }

        // A worn or granted modifier replaces the current one only when it lets less damage through.
        static void ApplyIfMoreResistant(ref DamageModifier current, DamageModifier mod)
        {
            if (mod == DamageModifier.Ignore) return;
            if (DamageTypes.Factor(mod) < DamageTypes.Factor(current)) current = mod;
        }

        public DamageModifier GetModifier(DamageType type) => type switch
        {
            DamageType.Blunt => m_blunt, DamageType.Slash => m_slash, DamageType.Pierce => m_pierce, DamageType.Chop => m_chop,
            DamageType.Pickaxe => m_pickaxe, DamageType.Fire => m_fire, DamageType.Frost => m_frost, DamageType.Lightning => m_lightning,
            DamageType.Poison => m_poison, DamageType.Spirit => m_spirit, _ => DamageModifier.Normal
        };
    }

    public DamageTypes m_damage;
    public bool m_dodgeable;
    public bool m_blockable;
    public bool m_ranged;
    public short m_toolTier;
    public float m_pushForce;
    public float m_backstabBonus = 1f;
    public float m_staggerMultiplier = 1f;
    public Vector3 m_point = Vector3.zero;
    public Vector3 m_dir = Vector3.zero;
    public string m_statusEffect = "";
    public HitType m_hitType;
    public Skills.SkillType m_skill;
    public float m_skillLevel;
    public ZDOID m_attacker = ZDOID.None;
    Character m_attackerCharacter;

    public HitData() { }
    public HitData(float damage) { m_damage.m_damage = damage; }

    public HitData Clone()
    {
        var copy = (HitData)MemberwiseClone();
        return copy;
    }

    public void SetAttacker(Character attacker)
    {
        m_attackerCharacter = attacker;
        m_attacker = attacker ? attacker.GetZDOID() : ZDOID.None;
    }

    public Character GetAttacker()
    {
        if (m_attackerCharacter) return m_attackerCharacter;
        if (m_attacker.IsNone() || !ZNetScene.instance) return null;
        var view = ZNetScene.instance.FindInstance(m_attacker);
        return view ? view.GetComponent<Character>() : null;
    }

    public float GetTotalDamage() => m_damage.GetTotalDamage();

    public void ApplyModifier(float multiplier) => m_damage.Modify(multiplier);

    public void ApplyResistance(DamageModifiers mods, out DamageModifier significantModifier)
    {
        var before = GetTotalDamage();
        m_damage.ApplyModifiers(mods);
        var after = GetTotalDamage();
        significantModifier = after <= 0f && before > 0f ? DamageModifier.Immune
            : after < before ? DamageModifier.Resistant : after > before ? DamageModifier.Weak : DamageModifier.Normal;
    }

    public override string ToString() => $"hit {m_hitType} ({m_damage}) by {(GetAttacker() ? GetAttacker().m_name : "nobody")}";
}
