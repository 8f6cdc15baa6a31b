// Stand-in for the game's characters, players, skills and equipment visuals (not the game's code): plain rules.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// Characters join a shared static list in Awake and leave it in OnDestroy, and MonsterAI scans
/// that list to notice players. A hit flows through Damage, then the Player dodge and block hooks,
/// then status effects, backstab and resistances from GetDamageModifiers, then ApplyDamage, which
/// logs and ends in OnDeath at zero health. Humanoid keeps one field per equipment slot; every
/// equip or unequip runs SetupEquipment, which refreshes VisEquipment and swaps the equipment
/// status effects in the SEMan. Player moves its transform directly each update, spends and regains
/// stamina and eitr, eases its stealth factor, and on death moves its whole inventory into a
/// tombstone. VisEquipment rebuilds the visual of a slot only when that slot's prefab hash changes.
/// </summary>
public class Character : MonoBehaviour
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, Dverger, PlayerSpawned }

    static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_boss;
    public float m_health = 10f;
    public Transform m_eye;
    public HitData.DamageModifiers m_damageModifiers;
    public EffectList m_hitEffects = new EffectList();
    public EffectList m_deathEffects = new EffectList();
    public EffectList m_backstabHitEffects = new EffectList();

    protected ZNetView m_nview;
    protected SEMan m_seman;
    protected ZSyncAnimation m_zanim;
    protected BaseAI m_baseAI;
    protected HitData m_lastHit;
    protected Vector3 m_moveDir;
    protected bool m_groundContact;
    protected float m_maxAirAltitude = -10000f;
    protected string m_emote = "";
    protected int m_level = 1;
    protected bool m_tamed;
    protected float m_hp;
    protected bool m_dead;
    protected bool m_inLiquid;
    protected float m_staggerTimer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_baseAI = GetComponent<BaseAI>();
        m_seman = new SEMan(this, m_nview);
        m_hp = GetMaxHealth();
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    protected virtual void Update()
    {
        var dt = Time.deltaTime;
        m_staggerTimer = Mathf.Max(0f, m_staggerTimer - dt);
        m_seman.Update(dt);
        UpdateGroundContact(dt);
    }

    public static List<Character> GetAllCharacters() => s_characters;

    // Falls are not simulated; a landing is reported by the host through Land, handled here on the next update.
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void UpdateGroundContact(float dt)
    {
        if (!m_groundContact) return;
        var fall = m_maxAirAltitude - transform.position.y;
        if (fall > 4f)
        {
            var damage = Mathf.Clamp01((fall - 4f) / 16f) * 100f;
            m_seman.ModifyFallDamage(damage, ref damage);
            if (damage > 0f) Damage(new HitData(damage) { m_hitType = HitData.HitType.Fall, m_point = transform.position, m_dir = Vector3.down });
        }
        m_groundContact = false;
        m_maxAirAltitude = transform.position.y;
    }

    // The host's stand-in for physics: the character touches ground after falling from its highest point.
    public void Land(float fromAltitude)
    {
        m_maxAirAltitude = Mathf.Max(fromAltitude, transform.position.y);
        m_groundContact = true;
    }

    // Takes the hit (after the defender's effects, backstab and resistances) off health.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (IsDead() || hit == null) return;
        if (OnHitWhileDodging(hit)) return;
        var attacker = hit.GetAttacker();
        if (attacker) BlockAttack(hit);
        m_seman.OnDamaged(hit, attacker);
        if (m_baseAI && !m_baseAI.IsAlerted() && hit.m_backstabBonus > 1f)
            hit.ApplyModifier(hit.m_backstabBonus);
        var mods = GetDamageModifiers();
        hit.ApplyResistance(mods, out var significant);
        if (m_baseAI && attacker) m_baseAI.Alert();
        ApplyDamage(hit, true, true, significant);
    }

    // A dodging player is not hurt; see Player.
    protected virtual bool OnHitWhileDodging(HitData hit) => false;

    // A player holding block lessens a blow; see Player.
    protected virtual void BlockAttack(HitData hit) { }

    public HitData.DamageModifiers GetDamageModifiers()
    {
        var mods = m_damageModifiers;
        ApplyArmorDamageMods(ref mods);
        m_seman.ApplyDamageMods(ref mods);
        return mods;
    }

    public virtual void ApplyArmorDamageMods(ref HitData.DamageModifiers mods) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        if (IsDead()) return;
        var damage = hit.GetTotalDamage();
        if (damage <= 0f) return;
        m_lastHit = hit;
        m_hp = Mathf.Max(0f, m_hp - damage);
        if (triggerEffects) m_hitEffects.Create(hit.m_point, Quaternion.identity, transform);
        if (showDamageText) Debug.Log($"{GetHoverName()} takes {damage:0.#} ({hit.m_hitType}{(mod != HitData.DamageModifier.Normal ? ", " + mod : "")}), health {m_hp:0.#}/{GetMaxHealth():0.#}");
        if (m_hp <= 0f)
        {
            m_dead = true;
            OnDeath();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void OnDeath()
    {
        m_deathEffects.Create(transform.position, transform.rotation, transform);
        Debug.Log($"{GetHoverName()} died");
        if (ZNetScene.instance && m_nview) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }

    public void Heal(float hp) { if (!IsDead()) m_hp = Mathf.Min(GetMaxHealth(), m_hp + hp); }
    public float GetHealth() => m_hp;
    public void SetHealth(float health) => m_hp = Mathf.Clamp(health, 0f, GetMaxHealth());
    public virtual float GetMaxHealth() => m_health * m_level;
    public void UseHealth(float hp) => m_hp = Mathf.Max(1f, m_hp - hp);
    public bool IsDead() => m_dead;

    public virtual bool HaveStamina(float amount = 0f) => true;
    public virtual void UseStamina(float stamina) { }
    public virtual void AddStamina(float v) { }
    public virtual bool HaveEitr(float amount = 0f) => true;
    public virtual void UseEitr(float eitr) { }
    public virtual void AddEitr(float v) { }

    public string GetHoverName() => m_name.Length > 0 ? m_name : Utils.GetPrefabName(gameObject);
    public SEMan GetSEMan() => m_seman;
    public BaseAI GetBaseAI() => m_baseAI;
    public ZSyncAnimation GetZAnim() => m_zanim;
    public virtual bool IsPlayer() => false;
    public bool IsBoss() => m_boss;
    public int GetLevel() => m_level;
    public void SetLevel(int level) { m_level = Mathf.Max(1, level); m_hp = GetMaxHealth(); }
    public bool IsTamed() => m_tamed;
    public void SetTamed(bool tamed) { m_tamed = tamed; if (tamed) m_faction = Faction.PlayerSpawned; }
    public virtual float GetSkillLevel(Skills.SkillType skill) => 0f;
    public virtual bool IsCrouching() => false;
    public virtual bool InAttack() => false;
    public virtual bool InDodge() => false;
    public bool InLiquid() => m_inLiquid;
    public bool IsStaggering() => m_staggerTimer > 0f;
    public virtual bool IsEncumbered() => false;
    public Vector3 GetMoveDir() => m_moveDir;
    public bool IsOwner() => !m_nview || !m_nview.IsValid() || m_nview.IsOwner();
    public ZDOID GetZDOID() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    /// <summary>
    /// The radius is a fixed 0.5 for every character here, unlike the game, where it comes from the
    /// character's collider.
    /// </summary>
    public float GetRadius() => 0.5f;
    public Vector3 GetCenterPoint() => transform.position + Vector3.up;
    public Vector3 GetEyePoint() => m_eye ? m_eye.position : transform.position + Vector3.up * 1.6f;

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }

    protected virtual void StopEmote()
    {
        if (m_emote.Length == 0) return;
        m_emote = "";
        if (m_zanim) m_zanim.SetTrigger("emote_stop");
    }
}

public class Humanoid : Character
{
    public ItemDrop m_unarmedWeapon;
    public GameObject[] m_defaultItems = new GameObject[0];

    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    protected ItemDrop.ItemData m_rightItem;
    protected ItemDrop.ItemData m_leftItem;
    protected ItemDrop.ItemData m_helmetItem;
    protected ItemDrop.ItemData m_chestItem;
    protected ItemDrop.ItemData m_legItem;
    protected ItemDrop.ItemData m_shoulderItem;
    protected ItemDrop.ItemData m_utilityItem;
    protected ItemDrop.ItemData m_hiddenRightItem;
    protected ItemDrop.ItemData m_hiddenLeftItem;
    protected VisEquipment m_visEquipment;
    protected Attack m_currentAttack;
    protected readonly HashSet<StatusEffect> m_eqipmentStatusEffects = new HashSet<StatusEffect>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponent<VisEquipment>();
        foreach (var prefab in m_defaultItems)
        {
            var item = m_inventory.AddItem(prefab, 1);
            if (item != null && item.IsEquipable()) EquipItem(item, false);
        }
    }

    protected override void Update()
    {
        base.Update();
        // An attack lands one update after it starts: there is no animation to wait for.
        if (m_currentAttack != null && !IsDead())
        {
            var attack = m_currentAttack;
            m_currentAttack = null;
            attack.Trigger();
        }
    }

    public Inventory GetInventory() => m_inventory;

    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null && m_rightItem.IsWeapon()) return m_rightItem;
        if (m_leftItem != null && m_leftItem.IsWeapon()) return m_leftItem;
        return m_unarmedWeapon ? m_unarmedWeapon.m_itemData : null;
    }

    public ItemDrop.ItemData GetRightItem() => m_rightItem;
    public ItemDrop.ItemData GetLeftItem() => m_leftItem;
    // The hand item put away, worn on the back.
    internal ItemDrop.ItemData GetBackItem() => m_hiddenRightItem ?? m_hiddenLeftItem;

    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && new[] { m_rightItem, m_leftItem, m_helmetItem, m_chestItem, m_legItem, m_shoulderItem, m_utilityItem }.Contains(item);

    // Puts the item in its slot (taking off what was there) and updates visuals and equipment effects.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || IsItemEquiped(item) || !item.IsEquipable() || !m_inventory.ContainsItem(item)) return false;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Torch:
                if (m_rightItem != null && m_rightItem.IsTwoHanded()) UnequipItem(m_rightItem, false);
                UnequipItem(m_rightItem, false);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shield:
                if (m_rightItem != null && m_rightItem.IsTwoHanded()) UnequipItem(m_rightItem, false);
                UnequipItem(m_leftItem, false);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                UnequipItem(m_rightItem, false);
                UnequipItem(m_leftItem, false);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.Tool:
                UnequipItem(m_rightItem, false);
                UnequipItem(m_leftItem, false);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Helmet: UnequipItem(m_helmetItem, false); m_helmetItem = item; break;
            case ItemDrop.ItemData.ItemType.Chest: UnequipItem(m_chestItem, false); m_chestItem = item; break;
            case ItemDrop.ItemData.ItemType.Legs: UnequipItem(m_legItem, false); m_legItem = item; break;
            case ItemDrop.ItemData.ItemType.Shoulder: UnequipItem(m_shoulderItem, false); m_shoulderItem = item; break;
            case ItemDrop.ItemData.ItemType.Utility:
            case ItemDrop.ItemData.ItemType.Trinket: UnequipItem(m_utilityItem, false); m_utilityItem = item; break;
            default: return false;
        }
        item.m_equipped = true;
        m_hiddenRightItem = m_hiddenLeftItem = null;
        SetupEquipment();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        else if (m_leftItem == item) m_leftItem = null;
        else if (m_helmetItem == item) m_helmetItem = null;
        else if (m_chestItem == item) m_chestItem = null;
        else if (m_legItem == item) m_legItem = null;
        else if (m_shoulderItem == item) m_shoulderItem = null;
        else if (m_utilityItem == item) m_utilityItem = null;
        else return;
        item.m_equipped = false;
        SetupEquipment();
    }

    public void UnequipAllItems()
    {
        foreach (var item in new[] { m_rightItem, m_leftItem, m_helmetItem, m_chestItem, m_legItem, m_shoulderItem, m_utilityItem })
            UnequipItem(item, false);
        m_hiddenRightItem = m_hiddenLeftItem = null;
    }

    // Puts the hand items away (sheathes them); ShowHandItems takes them out again.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HideHandItems()
    {
        if (m_rightItem == null && m_leftItem == null) return;
        var right = m_rightItem;
        var left = m_leftItem;
        UnequipItem(right, false);
        UnequipItem(left, false);
        m_hiddenRightItem = right;
        m_hiddenLeftItem = left;
        SetupEquipment();
    }

    public void ShowHandItems()
    {
        var right = m_hiddenRightItem;
        var left = m_hiddenLeftItem;
        m_hiddenRightItem = m_hiddenLeftItem = null;
        if (left != null) EquipItem(left, false);
        if (right != null) EquipItem(right, false);
    }

    protected void SetupEquipment()
    {
        if (m_visEquipment) m_visEquipment.UpdateEquipmentVisuals();
        UpdateEquipmentStatusEffects();
    }

    // Keeps the SEMan in step with what is worn: each item's equip effect, and a set's effect once enough of its pieces are on.
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void UpdateEquipmentStatusEffects()
    {
        var wanted = new HashSet<StatusEffect>();
        var equipped = new[] { m_rightItem, m_leftItem, m_helmetItem, m_chestItem, m_legItem, m_shoulderItem, m_utilityItem }.Where(i => i != null).ToList();
        foreach (var item in equipped)
        {
            if (item.m_shared.m_equipStatusEffect) wanted.Add(item.m_shared.m_equipStatusEffect);
            var set = item.m_shared.m_setName;
            if (!string.IsNullOrEmpty(set) && item.m_shared.m_setStatusEffect && item.m_shared.m_setSize > 0
                && equipped.Count(i => i.m_shared.m_setName == set) >= item.m_shared.m_setSize)
                wanted.Add(item.m_shared.m_setStatusEffect);
        }
        foreach (var se in m_eqipmentStatusEffects)
            if (se && !wanted.Contains(se)) m_seman.RemoveStatusEffect(se.NameHash());
        foreach (var se in wanted)
            if (!m_eqipmentStatusEffects.Contains(se)) m_seman.AddStatusEffect(se);
        m_eqipmentStatusEffects.Clear();
        m_eqipmentStatusEffects.UnionWith(wanted);
    }

    public override void ApplyArmorDamageMods(ref HitData.DamageModifiers mods)
    {
        foreach (var item in new[] { m_helmetItem, m_chestItem, m_legItem, m_shoulderItem, m_utilityItem })
            if (item != null) mods.Apply(item.m_shared.m_damageModifiers);
    }

    // Starts the current weapon's attack, paying its stamina, eitr and health cost; false when none starts.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (IsDead() || InAttack() || InDodge()) return false;
        var weapon = GetCurrentWeapon();
        if (weapon == null) return false;
        var attack = secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
        if (attack == null || (secondaryAttack && string.IsNullOrEmpty(attack.m_attackAnimation) && !attack.m_attackProjectile && !attack.m_spawnOnTrigger)) return false;
        var swing = attack.Clone();
        if (!swing.Start(this, weapon, target, secondaryAttack)) return false;
        StopEmote();
        if (m_zanim && !string.IsNullOrEmpty(swing.m_attackAnimation)) m_zanim.SetTrigger(swing.m_attackAnimation);
        m_currentAttack = swing;
        return true;
    }

    public override bool InAttack() => m_currentAttack != null;

    public bool IsTeleportable(bool showMessage)
    {
        var ok = m_inventory.IsTeleportable();
        if (!ok && showMessage) Message(MessageHud.MessageType.Center, "$msg_noteleport");
        return ok;
    }
}

public class Player : Humanoid
{
    public class MinorActionData
    {
        public string m_progressText = "";
        public float m_time;
        public float m_duration;
    }

    public static Player m_localPlayer;
    static readonly List<Player> s_players = new List<Player>();

    public float m_maxCarryWeight = 300f;
    public float m_baseStamina = 50f;
    public float m_staminaRegen = 6f;
    // Eitr the player has without food, and how fast it comes back.
    public float m_baseEitr;
    public float m_eitrRegen = 2f;
    public float m_dodgeStaminaUsage = 10f;
    // Ground speeds in m/s, and the stamina per second that running and sneaking cost.
    public float m_walkSpeed = 4f;
    public float m_runSpeed = 7f;
    public float m_crouchSpeed = 2f;
    public float m_runStaminaDrain = 10f;
    public float m_sneakStaminaDrain = 5f;
    // Seconds after raising block in which a blow is parried.
    public float m_perfectBlockInterval = 0.25f;
    public EffectList m_dodgeEffects = new EffectList();
    public GameObject m_tombstone;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();

    protected Skills m_skills;
    protected float m_stamina;
    protected float m_eitr;
    protected float m_maxEitr;
    protected float m_adrenaline;
    protected bool m_crouchToggled;
    protected bool m_run;
    protected bool m_blocking;
    protected float m_blockStartTime;
    protected float m_stealthFactor = 1f;
    protected bool m_dodgeInvincible;
    protected float m_dodgeTimer;
    protected bool m_inBed;
    protected bool m_attached;
    protected bool m_teleporting;
    protected Vector3 m_teleportTargetPos;
    protected Quaternion m_teleportTargetRot;
    protected readonly HashSet<string> m_knownMaterial = new HashSet<string>();
    protected readonly List<MinorActionData> m_actionQueue = new List<MinorActionData>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        m_faction = Faction.Players;
        m_skills = GetComponent<Skills>() ?? gameObject.AddComponent<Skills>();
        m_stamina = m_baseStamina;
        m_eitr = m_maxEitr = m_baseEitr;
        m_inventory.m_onChanged = UpdateKnownMaterials;
        if (m_nview)
        {
            m_nview.Register<float>("RPC_AddAdrenaline", (sender, amount) => AddAdrenaline(amount));
            m_nview.Register("RPC_HitWhileDodging", sender => RPC_HitWhileDodging(sender));
        }
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    protected override void Update()
    {
        base.Update();
        var dt = Time.deltaTime;
        if (m_teleporting)
        {
            transform.SetPositionAndRotation(m_teleportTargetPos, m_teleportTargetRot);
            m_teleporting = false;
        }
        m_dodgeTimer = Mathf.Max(0f, m_dodgeTimer - dt);
        if (m_dodgeTimer <= 0f) m_dodgeInvincible = false;
        var drained = UpdateMovement(dt);
        var regen = 1f;
        m_seman.ModifyStaminaRegen(ref regen);
        if (!InAttack() && !InDodge())
        {
            if (!drained) m_stamina = Mathf.Min(GetMaxStamina(), m_stamina + m_staminaRegen * regen * dt);
            m_eitr = Mathf.Min(m_maxEitr, m_eitr + m_eitrRegen * dt);
        }
        if (m_actionQueue.Count > 0)
        {
            var action = m_actionQueue[0];
            action.m_time += dt;
            if (action.m_time >= action.m_duration) m_actionQueue.RemoveAt(0);
        }
        UpdateStealth(dt);
    }

    // Walks, runs or sneaks along the move direction on flat ground; true when running or sneaking spent stamina.
    private bool UpdateMovement(float dt)
    {
        var dir = new Vector3(m_moveDir.x, 0f, m_moveDir.z);
        if (IsDead() || dir.magnitude < 0.01f) return false;
        dir = dir.normalized;
        var running = m_run && m_stamina > 0f;
        var crouching = IsCrouching();
        var speed = crouching ? m_crouchSpeed : running ? m_runSpeed : m_walkSpeed;
        m_seman.ModifySpeed(speed, ref speed, this, dir);
        transform.position += dir * speed * dt;
        if (!running && !crouching) return false;
        if (crouching && m_skills) m_skills.RaiseSkill(Skills.SkillType.Sneak, dt); // sneaking trains Sneak by the seconds walked
        var drain = running ? m_runStaminaDrain : m_sneakStaminaDrain;
        if (running) m_seman.ModifyRunStaminaDrain(drain, ref drain);
        else m_seman.ModifySneakStaminaUsage(drain, ref drain);
        UseStamina(drain * dt);
        return true;
    }

    public void SetLocalPlayer() => m_localPlayer = this;

    public override bool IsPlayer() => true;

    public Skills GetSkills() => m_skills;
    public override float GetSkillLevel(Skills.SkillType skill) => m_skills ? m_skills.GetSkillLevel(skill) : 0f;

    public long GetPlayerID() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetOwner() : 0L;
    public string GetPlayerName() => this == m_localPlayer && Game.instance ? Game.instance.GetPlayerProfile().GetName() : m_name;

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    /// <summary>
    /// The maximum stamina here is only the base value, unlike the game, where eaten food raises it
    /// above the base.
    /// </summary>
    public float GetMaxStamina() => m_baseStamina;
    public float GetStamina() => m_stamina;
    public override bool HaveStamina(float amount = 0f) => m_stamina >= amount;
    public override void UseStamina(float stamina) => m_stamina = Mathf.Max(0f, m_stamina - stamina);
    public override void AddStamina(float v) => m_stamina = Mathf.Min(GetMaxStamina(), m_stamina + v);
    public float GetEitr() => m_eitr;
    public override bool HaveEitr(float amount = 0f) => m_eitr >= amount;
    public override void UseEitr(float eitr) => m_eitr = Mathf.Max(0f, m_eitr - eitr);
    public override void AddEitr(float v) => m_eitr = Mathf.Min(m_maxEitr, m_eitr + v);

    public float GetAdrenaline() => m_adrenaline;

    // Fills the bar of the worn item that has one; a full bar starts that item's effect and empties.
    public void AddAdrenaline(float v)
    {
        var item = m_inventory.GetEquippedItems().Find(i => i.m_shared.m_maxAdrenaline > 0f);
        if (item == null) return;
        m_adrenaline = Mathf.Max(0f, m_adrenaline + v);
        if (m_adrenaline < item.m_shared.m_maxAdrenaline) return;
        m_adrenaline = 0f;
        if (item.m_shared.m_fullAdrenalineSE) m_seman.AddStatusEffect(item.m_shared.m_fullAdrenalineSE, true);
    }

    public float GetMaxCarryWeight()
    {
        var limit = m_maxCarryWeight;
        m_seman.ModifyMaxCarryWeight(m_maxCarryWeight, ref limit);
        return limit;
    }

    public override bool IsEncumbered() => m_inventory.GetTotalWeight() > GetMaxCarryWeight();

    // Crouch is toggled by the crouch control; running keeps the player from crouching while it stays toggled.
    public override bool IsCrouching() => m_crouchToggled && !m_run && !InAttack() && !InDodge();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool secondaryAttack, bool block, bool jump, bool crouch, bool run, bool dodge)
    {
        m_moveDir = movedir;
        m_run = run;
        if (block && !m_blocking) m_blockStartTime = Time.time;
        m_blocking = block;
        if (crouch) m_crouchToggled = !m_crouchToggled;
        if (dodge) Dodge();
        if (attack || secondaryAttack) StartAttack(null, secondaryAttack);
    }

    void Dodge()
    {
        if (InDodge() || InAttack() || !HaveStamina(m_dodgeStaminaUsage)) return;
        UseStamina(m_dodgeStaminaUsage);
        m_dodgeTimer = 0.6f;
        m_dodgeInvincible = true;
        if (m_zanim) m_zanim.SetTrigger("dodge");
        m_dodgeEffects.Create(transform.position, Quaternion.identity, transform);
    }

    public override bool InDodge() => m_dodgeTimer > 0f;

    protected override bool OnHitWhileDodging(HitData hit)
    {
        if (!m_dodgeInvincible || !InDodge() || !hit.m_dodgeable && hit.m_hitType != HitData.HitType.EnemyHit) return false;
        if (m_nview && m_nview.IsValid()) m_nview.InvokeRPC("RPC_HitWhileDodging");
        else RPC_HitWhileDodging(0L);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_HitWhileDodging(long sender)
    {
        Debug.Log($"{GetPlayerName()} dodged a hit");
    }

    // Holding block takes the weapon's block power off the blow, more on a parry, and credits the weapon's block adrenaline.
    protected override void BlockAttack(HitData hit)
    {
        var blocker = GetCurrentWeapon();
        if (!m_blocking || blocker == null) return;
        var parry = Time.time - m_blockStartTime < m_perfectBlockInterval;
        var power = blocker.GetBlockPower(blocker.m_quality) * (parry ? blocker.m_shared.m_timedBlockBonus : 1f);
        var total = hit.GetTotalDamage();
        if (total > 0f) hit.m_damage.Modify(Mathf.Max(0f, total - power) / total);
        AddAdrenaline(parry ? blocker.m_shared.m_perfectBlockAdrenaline : blocker.m_shared.m_blockAdrenaline);
        Debug.Log($"{GetPlayerName()} {(parry ? "parried" : "blocked")} a blow");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetStealthFactor() => m_stealthFactor;

    // Crouching lowers how visible the player is; standing raises it back. Both move gradually.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateStealth(float dt)
    {
        var target = IsCrouching() ? 0.5f : 1f;
        if (IsCrouching()) m_seman.ModifyStealth(target, ref target);
        target = Mathf.Clamp01(target);
        m_stealthFactor = Mathf.MoveTowards(m_stealthFactor, target, dt);
        if (m_nview && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_stealth, m_stealthFactor);
    }

    // The action in progress (equipping and the like), for the progress bar.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetActionProgress(out string name, out float progress, out MinorActionData data)
    {
        name = null;
        progress = 0f;
        data = null;
        if (m_actionQueue.Count == 0) return;
        data = m_actionQueue[0];
        name = data.m_progressText;
        progress = data.m_duration > 0f ? Mathf.Clamp01(data.m_time / data.m_duration) : 1f;
    }

    // Uses a consumable: starts its effect and spends one.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item)
    {
        if (item == null || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable || !inventory.ContainsItem(item)) return false;
        var effect = item.m_shared.m_consumeStatusEffect;
        if (effect && m_seman.HaveStatusEffect(effect.NameHash())) return false;
        if (effect) m_seman.AddStatusEffect(effect, true);
        inventory.RemoveOneItem(item);
        return true;
    }

    // Every enabled recipe: the stand-in keeps no list of known recipes.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetAvailableRecipes(ref List<Recipe> available)
    {
        available.Clear();
        if (!ObjectDB.instance) return;
        foreach (var recipe in ObjectDB.instance.m_recipes)
            if (recipe && recipe.m_enabled && recipe.m_item) available.Add(recipe);
    }

    public bool IsMaterialKnown(string materialName) => m_knownMaterial.Contains(materialName);

    public void AddKnownItem(ItemDrop.ItemData item)
    {
        if (m_knownMaterial.Add(item.m_shared.m_name) && this == m_localPlayer)
            Message(MessageHud.MessageType.TopLeft, "$msg_newitem " + item.m_shared.m_name);
    }

    void UpdateKnownMaterials()
    {
        foreach (var item in m_inventory.GetAllItems()) AddKnownItem(item);
    }

    public void StartEmote(string emote, bool oneshot = true)
    {
        if (InAttack() || IsDead()) return;
        m_emote = emote;
        if (m_zanim) m_zanim.SetTrigger("emote_" + emote);
    }

    public string GetEmote() => m_emote;

    public bool InBed() => m_inBed;
    public void SetSleeping(bool sleep) => m_inBed = sleep;
    public bool IsAttached() => m_attached;
    public bool IsTeleporting() => m_teleporting;

    // Moves the player on the next update, when the area is there.
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsTeleporting() || !IsTeleportable(false) && distantTeleport) return false;
        m_teleportTargetPos = pos;
        m_teleportTargetRot = rot;
        m_teleporting = true;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnDeath()
    {
        CreateTombStone();
        m_skills.OnDeath();
        m_seman.RemoveAllStatusEffects();
        Message(MessageHud.MessageType.Center, "$msg_youdied");
        Debug.Log($"{GetPlayerName()} died");
    }

    // Everything carried goes into a tombstone where the player fell.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CreateTombStone()
    {
        if (m_inventory.NrOfItems() == 0) return;
        UnequipAllItems();
        var go = m_tombstone ? Instantiate(m_tombstone, GetCenterPoint(), transform.rotation) : new GameObject("Player_tombstone");
        go.transform.position = GetCenterPoint();
        var stone = go.GetComponent<TombStone>() ?? go.AddComponent<TombStone>();
        stone.m_ownerName = GetPlayerName();
        foreach (var item in m_inventory.GetAllItems().ToArray())
        {
            m_inventory.RemoveItem(item);
            stone.m_inventory.AddItem(item);
        }
    }
}

// What a dead player leaves: the carried items.
public class TombStone : MonoBehaviour
{
    public string m_ownerName = "";
    public Inventory m_inventory = new Inventory("Grave", null, 8, 6);
}

public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8, ElementalMagic = 9,
        BloodMagic = 10, Unarmed = 11, Pickaxes = 12, WoodCutting = 13, Crossbows = 14, Jump = 100, Sneak = 101, Run = 102, Swim = 103,
        Fishing = 104, Ride = 110, All = 999
    }

    // Share of each skill's level lost on death.
    public float m_DeathLowerFactor = 0.25f;

    readonly Dictionary<SkillType, float> m_skillData = new Dictionary<SkillType, float>();

    public float GetSkillLevel(SkillType skillType) => m_skillData.TryGetValue(skillType, out var level) ? level : 0f;

    public void SetSkillLevel(SkillType skillType, float level) => m_skillData[skillType] = Mathf.Clamp(level, 0f, 100f);

    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        if (skillType == SkillType.None) return;
        var player = GetComponent<Player>();
        if (player) player.GetSEMan().ModifyRaiseSkill(skillType, ref factor);
        // The factor goes straight onto the level, which is capped at 100, so RaiseSkill(Sneak,
        // 0.5f) takes a level of 10 to 10.5. This is unlike the game, where the factor fills an
        // accumulator and the level rises by a whole step only once enough has built up.
        SetSkillLevel(skillType, GetSkillLevel(skillType) + factor);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath()
    {
        foreach (var skill in m_skillData.Keys.ToList())
            m_skillData[skill] -= m_skillData[skill] * m_DeathLowerFactor;
        GetComponent<Player>()?.Message(MessageHud.MessageType.TopLeft, "$msg_skills_lowered");
    }
}

// Animation triggers and values, kept so they can be seen; there is no animator.
public class ZSyncAnimation : MonoBehaviour
{
    public readonly List<string> m_triggers = new List<string>();

    public void SetTrigger(string name) => m_triggers.Add(name);
}

// Creature awareness: alerted once it has been hit or has noticed a foe.
public class BaseAI : MonoBehaviour
{
    protected bool m_alerted;
    // Seconds since the alerted creature last noticed a foe.
    protected float m_unseenTime;

    public bool IsAlerted() => m_alerted;
    public void SetAlerted(bool alert) { m_alerted = alert; m_unseenTime = 0f; }
    public void Alert() => SetAlerted(true);

    public static bool IsEnemy(Character a, Character b)
    {
        if (!a || !b || a == b) return false;
        bool Friendly(Character c) => c.m_faction == Character.Faction.Players || c.m_faction == Character.Faction.PlayerSpawned || c.IsTamed();
        if (Friendly(a) && Friendly(b)) return false;
        if (Friendly(a) != Friendly(b)) return true;
        // Monsters of different factions leave each other alone unless one is a boss's.
        return a.m_faction != b.m_faction && (a.m_faction == Character.Faction.Boss || b.m_faction == Character.Faction.Boss);
    }
}

public class MonsterAI : BaseAI
{
    public float m_viewRange = 30f;
    public float m_viewAngle = 90f;
    // Seconds without noticing a foe before an alerted creature calms down.
    public float m_calmDownTime = 10f;

    // Notices a hostile player in front within view range, shrunk by how hidden the player is; calms down when it notices none for a while.
    void Update()
    {
        var self = GetComponent<Character>();
        if (Character.GetAllCharacters().Any(c => c is Player player && !player.IsDead() && IsEnemy(self, player) && Sees(player))) Alert();
        else if (m_alerted && (m_unseenTime += Time.deltaTime) >= m_calmDownTime) SetAlerted(false);
    }

    bool Sees(Player player)
    {
        var to = player.transform.position - transform.position;
        to.y = 0f;
        return to.magnitude <= m_viewRange * player.GetStealthFactor()
            && Vector3.Dot(transform.forward, to.normalized) >= Mathf.Cos(m_viewAngle / 2f * Mathf.Deg2Rad);
    }
}

// A tamed creature; its level can follow its owner's skill.
public class Tameable : MonoBehaviour
{
    public Skills.SkillType m_levelUpOwnerSkill;
    public float m_levelUpFactor = 1f;

    void Start()
    {
        var c = GetComponent<Character>();
        if (c && c.IsTamed() && m_levelUpOwnerSkill != Skills.SkillType.None && Player.m_localPlayer)
            c.SetLevel(1 + (int)(Player.m_localPlayer.GetSkillLevel(m_levelUpOwnerSkill) * m_levelUpFactor / 50f));
    }
}

// Keeps a dropped item at the water line; the collider says how tall it is.
public class Floating : MonoBehaviour
{
    /// <summary>
    /// No buoyancy is applied here: the component only finds the collider. This is unlike the
    /// game's component, which pushes the body up toward the water line.
    /// </summary>
    Collider m_collider;

    void Awake() => m_collider = GetComponentInChildren<Collider>();

    public Collider GetCollider() => m_collider;
}

public class VisEquipment : MonoBehaviour
{
    public SkinnedMeshRenderer m_bodyModel;
    public Transform m_leftHand;
    public Transform m_rightHand;
    public Transform m_helmet;
    public Transform m_backShield;
    public Transform m_backMelee;
    public GameObject m_visual;

    int m_currentRightItemHash;
    int m_currentLeftItemHash;
    int m_currentHelmetItemHash;
    int m_currentChestItemHash;
    int m_currentLegItemHash;
    int m_currentShoulderItemHash;
    int m_currentUtilityItemHash;
    int m_currentBackItemHash;
    GameObject m_rightItemInstance;
    GameObject m_leftItemInstance;
    GameObject m_backItemInstance;
    List<GameObject> m_rightSkinInstances;
    List<GameObject> m_leftSkinInstances;
    GameObject m_helmetItemInstance;
    List<GameObject> m_chestItemInstances;
    List<GameObject> m_legItemInstances;
    List<GameObject> m_shoulderItemInstances;
    List<GameObject> m_utilityItemInstances;
    readonly Dictionary<string, int> m_wanted = new Dictionary<string, int>();

    void Awake()
    {
        if (!m_visual) m_visual = transform.Find("Visual")?.gameObject ?? gameObject;
        if (!m_bodyModel) m_bodyModel = GetComponentInChildren<SkinnedMeshRenderer>(true);
    }

    void LateUpdate() => UpdateVisuals();

    // Reads what the humanoid wears into the slot hashes that UpdateVisuals draws from.
    public void UpdateEquipmentVisuals()
    {
        var h = GetComponent<Humanoid>();
        if (!h) return;
        var worn = h.GetInventory().GetEquippedItems();
        int Hash(ItemDrop.ItemData.ItemType[] types)
        {
            var item = worn.Find(i => types.Contains(i.m_shared.m_itemType) && i.m_dropPrefab);
            return item != null ? item.m_dropPrefab.name.GetStableHashCode() : 0;
        }
        int HashOf(ItemDrop.ItemData item) => item != null && item.m_dropPrefab ? item.m_dropPrefab.name.GetStableHashCode() : 0;
        m_wanted["right"] = HashOf(h.GetRightItem());
        m_wanted["left"] = HashOf(h.GetLeftItem());
        m_wanted["back"] = HashOf(h.GetBackItem());
        m_wanted["helmet"] = Hash(new[] { ItemDrop.ItemData.ItemType.Helmet });
        m_wanted["chest"] = Hash(new[] { ItemDrop.ItemData.ItemType.Chest });
        m_wanted["legs"] = Hash(new[] { ItemDrop.ItemData.ItemType.Legs });
        m_wanted["shoulder"] = Hash(new[] { ItemDrop.ItemData.ItemType.Shoulder });
        m_wanted["utility"] = Hash(new[] { ItemDrop.ItemData.ItemType.Utility, ItemDrop.ItemData.ItemType.Trinket });
    }

    // Rebuilds each slot whose item changed since the last update.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateVisuals()
    {
        UpdateEquipmentVisuals();
        int Want(string slot) => m_wanted.TryGetValue(slot, out var v) ? v : 0;
        if (m_currentRightItemHash != Want("right"))
        {
            if (m_rightItemInstance) Destroy(m_rightItemInstance);
            UpdateArmor(ref m_currentRightItemHash, ref m_rightSkinInstances, Want("right"));
            m_rightItemInstance = AttachItem(m_currentRightItemHash, m_rightHand);
        }
        if (m_currentLeftItemHash != Want("left"))
        {
            if (m_leftItemInstance) Destroy(m_leftItemInstance);
            UpdateArmor(ref m_currentLeftItemHash, ref m_leftSkinInstances, Want("left"));
            m_leftItemInstance = AttachItem(m_currentLeftItemHash, m_leftHand);
        }
        if (m_currentBackItemHash != Want("back"))
        {
            if (m_backItemInstance) Destroy(m_backItemInstance);
            m_currentBackItemHash = Want("back");
            // Its back model, or else the one held in hand.
            var back = ItemPrefab(m_currentBackItemHash);
            m_backItemInstance = AttachItem(m_currentBackItemHash, m_backMelee, back && back.transform.Find("attach_back") ? "attach_back" : "attach");
        }
        if (m_currentHelmetItemHash != Want("helmet"))
        {
            if (m_helmetItemInstance) Destroy(m_helmetItemInstance);
            m_currentHelmetItemHash = Want("helmet");
            m_helmetItemInstance = AttachItem(m_currentHelmetItemHash, m_helmet);
        }
        UpdateArmor(ref m_currentChestItemHash, ref m_chestItemInstances, Want("chest"));
        UpdateArmor(ref m_currentLegItemHash, ref m_legItemInstances, Want("legs"));
        UpdateArmor(ref m_currentShoulderItemHash, ref m_shoulderItemInstances, Want("shoulder"));
        UpdateArmor(ref m_currentUtilityItemHash, ref m_utilityItemInstances, Want("utility"));
    }

    void UpdateArmor(ref int current, ref List<GameObject> instances, int wanted)
    {
        if (current == wanted) return;
        if (instances != null) foreach (var go in instances) if (go) Destroy(go);
        current = wanted;
        instances = wanted != 0 ? AttachArmor(wanted) : null;
    }

    static GameObject ItemPrefab(int itemHash) => itemHash != 0 && ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(itemHash) : null;

    // The item's "attach" child (or another), copied into the joint (or the visual root when there is none).
    GameObject AttachItem(int itemHash, Transform joint, string child = "attach")
    {
        var prefab = ItemPrefab(itemHash);
        var attach = prefab ? prefab.transform.Find(child) : null;
        if (!attach) return null;
        var go = Instantiate(attach.gameObject, joint ? joint : m_visual.transform, false);
        go.SetActive(true);
        return go;
    }

    // The item's "attach_skin" children, copied onto the body, and its "attach_<bone>" pieces onto that body bone.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private List<GameObject> AttachArmor(int itemHash)
    {
        var prefab = ItemPrefab(itemHash);
        var made = new List<GameObject>();
        if (!prefab) return made;
        foreach (Transform child in prefab.transform)
        {
            if (!child.name.StartsWith("attach_") || child.name == "attach_back") continue;
            var bone = child.name == "attach_skin" || !m_bodyModel ? null : m_bodyModel.bones.FirstOrDefault(b => b && b.name == child.name.Substring(7));
            var go = Instantiate(child.gameObject, bone ? bone : m_visual.transform, false);
            go.SetActive(true);
            // Skinned pieces share the body's bone order, so they follow the wearer's bones.
            if (m_bodyModel)
                foreach (var smr in go.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    smr.bones = m_bodyModel.bones;
                    smr.rootBone = m_bodyModel.rootBone;
                }
            made.Add(go);
        }
        return made;
    }
}
