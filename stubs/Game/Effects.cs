// Stand-in for the game's status effects, effect lists, projectiles and area hits (not the game's code): plain rules.
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// Runs timed status effects on a character and launches objects that deal hits. SEMan keeps one
/// running clone per name hash: adding a new one clones the template, then calls Setup and
/// SetLevel, while re-adding one already running only resets its time if asked and re-levels it.
/// Update ticks each effect, then stops and drops those that report done. The Modify calls pass one
/// ref value through the running effects in list order. EffectList instantiates its enabled prefabs
/// at a point, optionally under a named child. Projectile, Aoe and SpawnAbility get their owner
/// through IProjectile.Setup, hit nearby characters or spawn capped creatures, and destroy
/// themselves.
/// </summary>
public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public Sprite m_icon;
    public string m_tooltip = "";
    public bool m_hidden;
    public EffectList m_startEffects = new EffectList();
    public EffectList m_stopEffects = new EffectList();
    public MessageHud.MessageType m_startMessageType = MessageHud.MessageType.TopLeft;
    public string m_startMessage = "";
    public MessageHud.MessageType m_stopMessageType = MessageHud.MessageType.TopLeft;
    public string m_stopMessage = "";
    public MessageHud.MessageType m_repeatMessageType = MessageHud.MessageType.TopLeft;
    public string m_repeatMessage = "";
    public float m_repeatInterval;
    // 0 or less: runs until removed.
    public float m_ttl;

    protected Character m_character;
    protected float m_msgTimer;
    protected float m_time;
    protected bool m_isNew = true;
    protected GameObject[] m_startEffectInstances;
    int m_nameHash;

    public int NameHash()
    {
        if (m_nameHash == 0) m_nameHash = name.GetStableHashCode();
        return m_nameHash;
    }

    // A running copy for one character, with fresh runtime state.
    public StatusEffect Clone()
    {
        var copy = Instantiate(this);
        copy.name = name;
        copy.m_character = null;
        copy.m_time = 0f;
        copy.m_msgTimer = 0f;
        copy.m_isNew = true;
        copy.m_startEffectInstances = null;
        return copy;
    }

    public virtual void Setup(Character character)
    {
        m_character = character;
        if (!string.IsNullOrEmpty(m_startMessage)) m_character.Message(m_startMessageType, m_startMessage);
        TriggerStartEffects();
    }

    public virtual void SetLevel(int itemLevel, float skillLevel) { }

    protected void TriggerStartEffects()
    {
        var t = m_character.transform;
        m_startEffectInstances = m_startEffects.Create(t.position, t.rotation, t, m_character.GetRadius() * 2f);
    }

    public virtual void UpdateStatusEffect(float dt)
    {
        m_time += dt;
        if (m_repeatInterval > 0f && !string.IsNullOrEmpty(m_repeatMessage))
        {
            m_msgTimer += dt;
            if (m_msgTimer > m_repeatInterval)
            {
                m_msgTimer = 0f;
                m_character.Message(m_repeatMessageType, m_repeatMessage);
            }
        }
    }

    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;

    public virtual void Stop()
    {
        if (m_startEffectInstances != null)
            foreach (var go in m_startEffectInstances)
                if (go) Destroy(go);
        m_startEffectInstances = null;
        if (m_character)
        {
            var t = m_character.transform;
            m_stopEffects.Create(t.position, t.rotation, t);
            if (!string.IsNullOrEmpty(m_stopMessage)) m_character.Message(m_stopMessageType, m_stopMessage);
        }
    }

    public void ResetTime() => m_time = 0f;
    public float GetDuration() => m_time;
    public virtual bool CanAdd(Character character) => true;

    public virtual void ModifyStaminaRegen(ref float staminaRegen) { }
    public virtual void ModifyDamageMods(ref HitData.DamageModifiers modifiers) { }
    public virtual void ModifyRaiseSkill(Skills.SkillType skill, ref float value) { }
    public virtual void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) { }
    public virtual void ModifyStealth(float baseStealth, ref float stealth) { }
    public virtual void ModifyRunStaminaDrain(float baseDrain, ref float drain) { }
    public virtual void ModifySneakStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
    public virtual void ModifyMaxCarryWeight(float baseLimit, ref float limit) { }
    public virtual void ModifyAttackStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
    public virtual void ModifyAttack(Skills.SkillType skill, ref HitData hitData) { }
    public virtual void ModifyFallDamage(float baseDamage, ref float damage) { }
    public virtual void OnDamaged(HitData hit, Character attacker) { }
}

// Stat changes while the effect runs.
public class SE_Stats : StatusEffect
{
    public float m_tickInterval;
    public float m_healthPerTick;
    public float m_staminaUpFront;
    public float m_eitrUpFront;
    public float m_healthRegenMultiplier = 1f;
    public float m_staminaRegenMultiplier = 1f;
    public Skills.SkillType m_raiseSkill;
    public float m_raiseSkillModifier;
    public Skills.SkillType m_modifyAttackSkill;
    public float m_damageModifier = 1f;
    public List<HitData.DamageModPair> m_mods = new List<HitData.DamageModPair>();
    public float m_noiseModifier;
    public float m_stealthModifier;
    public float m_addMaxCarryWeight;
    public float m_speedModifier;
    public Vector3 m_jumpModifier;
    public float m_maxMaxFallSpeed;
    public float m_fallDamageModifier;
    public float m_runStaminaDrainModifier;
    public float m_sneakStaminaUseModifier;
    public float m_attackStaminaUseModifier;

    float m_tickTimer;

    public override void Setup(Character character)
    {
        base.Setup(character);
        if (m_staminaUpFront > 0f) m_character.AddStamina(m_staminaUpFront);
        if (m_eitrUpFront > 0f) m_character.AddEitr(m_eitrUpFront);
    }

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        if (m_tickInterval <= 0f || m_healthPerTick == 0f) return;
        m_tickTimer += dt;
        if (m_tickTimer < m_tickInterval) return;
        m_tickTimer = 0f;
        if (m_healthPerTick > 0f) m_character.Heal(m_healthPerTick);
        else m_character.Damage(new HitData(-m_healthPerTick) { m_hitType = HitData.HitType.Self });
    }

    public override void ModifyStaminaRegen(ref float staminaRegen) => staminaRegen *= m_staminaRegenMultiplier;
    public override void ModifyDamageMods(ref HitData.DamageModifiers modifiers) => modifiers.Apply(m_mods);

    public override void ModifyRaiseSkill(Skills.SkillType skill, ref float value)
    {
        if (m_raiseSkill != Skills.SkillType.None && (m_raiseSkill == Skills.SkillType.All || m_raiseSkill == skill))
            value += value * m_raiseSkillModifier;
    }

    public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) => speed += baseSpeed * m_speedModifier;
    public override void ModifyStealth(float baseStealth, ref float stealth) => stealth += baseStealth * m_stealthModifier;
    public override void ModifyRunStaminaDrain(float baseDrain, ref float drain) => drain += baseDrain * m_runStaminaDrainModifier;
    public override void ModifySneakStaminaUsage(float baseStaminaUse, ref float staminaUse) => staminaUse += baseStaminaUse * m_sneakStaminaUseModifier;
    public override void ModifyMaxCarryWeight(float baseLimit, ref float limit) => limit += m_addMaxCarryWeight;
    public override void ModifyAttackStaminaUsage(float baseStaminaUse, ref float staminaUse) => staminaUse += baseStaminaUse * m_attackStaminaUseModifier;

    public override void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
        if (m_modifyAttackSkill != Skills.SkillType.None && (m_modifyAttackSkill == Skills.SkillType.All || m_modifyAttackSkill == skill))
            hitData.m_damage.Modify(m_damageModifier);
    }

    public override void ModifyFallDamage(float baseDamage, ref float damage) => damage = Mathf.Max(0f, damage + baseDamage * m_fallDamageModifier);
}

// Absorbs incoming damage until used up or timed out.
public class SE_Shield : StatusEffect
{
    public float m_absorbDamage = 100f;
    public float m_absorbDamagePerSkillLevel;
    public EffectList m_breakEffects = new EffectList();
    public EffectList m_hitEffects = new EffectList();

    float m_totalAbsorbDamage;
    float m_damage;

    public override void Setup(Character character)
    {
        base.Setup(character);
        if (m_totalAbsorbDamage <= 0f) m_totalAbsorbDamage = m_absorbDamage;
    }

    public override void SetLevel(int itemLevel, float skillLevel) => m_totalAbsorbDamage = m_absorbDamage + m_absorbDamagePerSkillLevel * skillLevel;

    public override bool IsDone() => m_damage >= m_totalAbsorbDamage || base.IsDone();

    public override void OnDamaged(HitData hit, Character attacker)
    {
        var total = hit.GetTotalDamage();
        if (total <= 0f) return;
        var absorbed = Mathf.Min(total, m_totalAbsorbDamage - m_damage);
        m_damage += absorbed;
        hit.m_damage.Modify((total - absorbed) / total);
        m_hitEffects.Create(hit.m_point, Quaternion.identity, m_character.transform);
        if (m_damage >= m_totalAbsorbDamage) m_breakEffects.Create(m_character.transform.position, Quaternion.identity);
    }
}

// The wisp: a ball that follows its owner while the effect runs.
public class SE_Demister : StatusEffect
{
    public GameObject m_ballPrefab;
    public Vector3 m_offset = new Vector3(0f, 2f, 0f);
    public float m_maxDistance = 50f;
    public float m_ballAcceleration = 4f;
    public float m_ballMaxSpeed = 10f;

    GameObject m_ballInstance;
    Vector3 m_ballVel;

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        if (!m_character) return;
        var target = m_character.transform.position + m_character.transform.rotation * m_offset;
        if (!m_ballInstance)
        {
            if (!m_ballPrefab) return;
            m_ballInstance = Instantiate(m_ballPrefab, target, Quaternion.identity);
            m_ballVel = Vector3.zero;
        }
        var to = target - m_ballInstance.transform.position;
        if (to.magnitude > m_maxDistance) m_ballInstance.transform.position = target;
        m_ballVel = Vector3.MoveTowards(m_ballVel, to.normalized * Mathf.Min(m_ballMaxSpeed, to.magnitude / Mathf.Max(dt, 0.0001f)), m_ballAcceleration * dt);
        m_ballInstance.transform.position += m_ballVel * dt;
    }

    public override void Stop()
    {
        base.Stop();
        if (m_ballInstance) Destroy(m_ballInstance);
        m_ballInstance = null;
    }
}

// The mist-clearing area around a wisp; its reach is its force field's.
public class Demister : MonoBehaviour
{
    public ParticleSystemForceField m_forceField;

    void Awake() => m_forceField = GetComponent<ParticleSystemForceField>();
}

// The status effects running on one character.
public class SEMan
{
    readonly Character m_character;
    readonly ZNetView m_nview;
    readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    readonly List<StatusEffect> m_removeStatusEffects = new List<StatusEffect>();

    public SEMan(Character character, ZNetView nview)
    {
        m_character = character;
        m_nview = nview;
    }

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        var template = ObjectDB.instance ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        return template ? AddStatusEffect(template, resetTime, itemLevel, skillLevel) : null;
    }

    // Adds a running copy of the template; when one with that name already runs, it is kept (and its time reset if asked).
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, int effectLevel = -1)
    {
        if (!statusEffect || m_character.IsDead()) return null;
        var running = GetStatusEffect(statusEffect.NameHash());
        if (running)
        {
            if (resetTime) running.ResetTime();
            running.SetLevel(itemLevel, skillLevel);
            return null;
        }
        if (!statusEffect.CanAdd(m_character)) return null;
        var copy = statusEffect.Clone();
        m_statusEffects.Add(copy);
        copy.Setup(m_character);
        copy.SetLevel(itemLevel, skillLevel);
        return copy;
    }

    public bool RemoveStatusEffect(StatusEffect se, bool quiet = false) => se && RemoveStatusEffect(se.NameHash(), quiet);

    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        var se = GetStatusEffect(nameHash);
        if (!se) return false;
        // Quiet removal skips the stop message.
        if (quiet) se.m_stopMessage = "";
        se.Stop();
        m_statusEffects.Remove(se);
        return true;
    }

    public void RemoveAllStatusEffects(bool quiet = false)
    {
        foreach (var se in m_statusEffects.ToArray()) RemoveStatusEffect(se.NameHash(), quiet);
    }

    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash);

    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.Find(se => se && se.NameHash() == nameHash);

    // Ticks every running effect by dt and stops and drops those that are done.
    public void Update(float dt)
    {
        foreach (var se in m_statusEffects.ToArray())
        {
            if (!se) continue;
            se.UpdateStatusEffect(dt);
            if (se.IsDone()) m_removeStatusEffects.Add(se);
        }
        foreach (var se in m_removeStatusEffects)
        {
            se.Stop();
            m_statusEffects.Remove(se);
        }
        m_removeStatusEffects.Clear();
    }

    public void OnDamaged(HitData hit, Character attacker)
    {
        foreach (var se in m_statusEffects.ToArray()) se.OnDamaged(hit, attacker);
    }

    public void ModifyStaminaRegen(ref float staminaRegen) { foreach (var se in m_statusEffects) se.ModifyStaminaRegen(ref staminaRegen); }
    public void ApplyDamageMods(ref HitData.DamageModifiers mods) { foreach (var se in m_statusEffects) se.ModifyDamageMods(ref mods); }
    public void ModifyRaiseSkill(Skills.SkillType skill, ref float value) { foreach (var se in m_statusEffects) se.ModifyRaiseSkill(skill, ref value); }
    public void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) { foreach (var se in m_statusEffects) se.ModifySpeed(baseSpeed, ref speed, character, dir); }
    public void ModifyStealth(float baseStealth, ref float stealth) { foreach (var se in m_statusEffects) se.ModifyStealth(baseStealth, ref stealth); }
    public void ModifyRunStaminaDrain(float baseDrain, ref float drain) { foreach (var se in m_statusEffects) se.ModifyRunStaminaDrain(baseDrain, ref drain); }
    public void ModifySneakStaminaUsage(float baseStaminaUse, ref float staminaUse) { foreach (var se in m_statusEffects) se.ModifySneakStaminaUsage(baseStaminaUse, ref staminaUse); }
    public void ModifyMaxCarryWeight(float baseLimit, ref float limit) { foreach (var se in m_statusEffects) se.ModifyMaxCarryWeight(baseLimit, ref limit); }
    public void ModifyAttackStaminaUsage(float baseStaminaUse, ref float staminaUse) { foreach (var se in m_statusEffects) se.ModifyAttackStaminaUsage(baseStaminaUse, ref staminaUse); }
    public void ModifyAttack(Skills.SkillType skill, ref HitData hitData) { foreach (var se in m_statusEffects) se.ModifyAttack(skill, ref hitData); }
    public void ModifyFallDamage(float baseDamage, ref float damage) { foreach (var se in m_statusEffects) se.ModifyFallDamage(baseDamage, ref damage); }
}

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public int m_variant = -1;
        public bool m_attach;
        public bool m_inheritParentRotation;
        public bool m_randomRotation;
        public bool m_scale;
        public string m_childTransform = "";
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    // Spawns each enabled effect prefab at the spot (under the parent when it attaches) and returns the instances.
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        var made = new List<GameObject>();
        if (m_effectPrefabs == null) return made.ToArray();
        foreach (var e in m_effectPrefabs)
        {
            if (e == null || !e.m_enabled || !e.m_prefab || (variant >= 0 && e.m_variant >= 0 && e.m_variant != variant)) continue;
            var parent = baseParent && !string.IsNullOrEmpty(e.m_childTransform) ? FindChild(baseParent, e.m_childTransform) ?? baseParent : baseParent;
            var rot = e.m_randomRotation ? Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) : baseRot;
            var go = Object.Instantiate(e.m_prefab, basePos, rot);
            if (e.m_scale) go.transform.localScale = e.m_prefab.transform.localScale * scale;
            if (e.m_attach && parent)
            {
                go.transform.SetParent(parent, true);
                if (e.m_inheritParentRotation) go.transform.rotation = parent.rotation;
            }
            made.Add(go);
        }
        return made.ToArray();
    }

    static Transform FindChild(Transform t, string name)
    {
        foreach (Transform c in t)
        {
            if (c.name == name) return c;
            var found = FindChild(c, name);
            if (found) return found;
        }
        return null;
    }
}

// What spawned attack objects are given when launched.
public interface IProjectile
{
    void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo);
}

// Flies along its velocity and hits the first character it reaches (not its owner).
public class Projectile : MonoBehaviour, IProjectile
{
    public HitData.DamageTypes m_damage;
    public float m_attackForce;
    public float m_backstabBonus = 4f;
    public string m_statusEffect = "";
    public Skills.SkillType m_skill;
    public float m_gravity;
    public float m_rayRadius;
    public float m_aoe;
    public float m_ttl = 4f;
    public EffectList m_hitEffects = new EffectList();
    public GameObject m_spawnOnHit;

    Character m_owner;
    Vector3 m_vel;
    ItemDrop.ItemData m_weapon;
    bool m_didHit;

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        m_weapon = item;
        if (hitData != null)
        {
            m_damage = hitData.m_damage;
            m_attackForce = hitData.m_pushForce;
            m_backstabBonus = hitData.m_backstabBonus;
            m_skill = hitData.m_skill;
            if (string.IsNullOrEmpty(m_statusEffect)) m_statusEffect = hitData.m_statusEffect;
        }
        if (velocity.sqrMagnitude > 0f) transform.rotation = Quaternion.LookRotation(velocity);
    }

    void Update()
    {
        if (m_didHit) return;
        var dt = Time.deltaTime;
        m_ttl -= dt;
        if (m_ttl <= 0f) { Destroy(gameObject); return; }
        m_vel += Vector3.down * m_gravity * dt;
        var from = transform.position;
        transform.position = from + m_vel * dt;
        foreach (var c in Character.GetAllCharacters().ToArray())
        {
            if (!c || c == m_owner || c.IsDead()) continue;
            if (Vector3.Distance(c.GetCenterPoint(), transform.position) > Mathf.Max(m_rayRadius, 0.5f) + c.GetRadius()) continue;
            OnHit(c);
            return;
        }
    }

    void OnHit(Character target)
    {
        m_didHit = true;
        var point = transform.position;
        var targets = new List<Character> { target };
        if (m_aoe > 0f)
            foreach (var c in Character.GetAllCharacters())
                if (c && c != target && c != m_owner && Vector3.Distance(c.transform.position, point) <= m_aoe) targets.Add(c);
        foreach (var c in targets)
        {
            var hit = new HitData
            {
                m_damage = m_damage, m_pushForce = m_attackForce, m_backstabBonus = m_backstabBonus, m_point = point,
                m_dir = m_vel.normalized, m_statusEffect = m_statusEffect, m_skill = m_skill, m_ranged = true,
                m_hitType = m_owner is Player ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit,
            };
            hit.SetAttacker(m_owner);
            c.Damage(hit);
        }
        m_hitEffects.Create(point, Quaternion.identity);
        if (m_spawnOnHit)
        {
            var spawned = Instantiate(m_spawnOnHit, point, Quaternion.identity);
            foreach (var p in spawned.GetComponentsInChildren<IProjectile>(true)) p.Setup(m_owner, Vector3.zero, -1f, null, m_weapon, null);
        }
        Destroy(gameObject);
    }
}

// Hits every character inside its radius once, then lasts out its ttl.
public class Aoe : MonoBehaviour, IProjectile
{
    public HitData.DamageTypes m_damage;
    public float m_attackForce;
    public float m_backstabBonus = 1f;
    public string m_statusEffect = "";
    public Skills.SkillType m_skill;
    public float m_radius = 4f;
    public float m_ttl = 4f;
    public bool m_hitOwner;
    public bool m_hitFriendly = true;
    public EffectList m_hitEffects = new EffectList();

    Character m_owner;
    bool m_done;

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        if (hitData != null)
        {
            m_damage = hitData.m_damage;
            m_attackForce = hitData.m_pushForce;
            m_backstabBonus = hitData.m_backstabBonus;
            m_skill = hitData.m_skill;
            if (string.IsNullOrEmpty(m_statusEffect)) m_statusEffect = hitData.m_statusEffect;
        }
    }

    void Update()
    {
        m_ttl -= Time.deltaTime;
        if (!m_done)
        {
            m_done = true;
            foreach (var c in Character.GetAllCharacters().ToArray())
            {
                if (!c || c.IsDead() || (c == m_owner && !m_hitOwner)) continue;
                if (!m_hitFriendly && m_owner && c != m_owner && !BaseAI.IsEnemy(m_owner, c)) continue;
                if (Vector3.Distance(c.transform.position, transform.position) > m_radius) continue;
                var hit = new HitData
                {
                    m_damage = m_damage, m_pushForce = m_attackForce, m_backstabBonus = m_backstabBonus, m_point = c.GetCenterPoint(),
                    m_dir = (c.transform.position - transform.position).normalized, m_statusEffect = m_statusEffect, m_skill = m_skill,
                    m_hitType = m_owner is Player ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit,
                };
                hit.SetAttacker(m_owner);
                m_hitEffects.Create(hit.m_point, Quaternion.identity);
                c.Damage(hit);
            }
        }
        if (m_ttl <= 0f) Destroy(gameObject);
    }
}

// Spawns creatures for its owner, up to a cap of live ones.
public class SpawnAbility : MonoBehaviour, IProjectile
{
    [Serializable]
    public class LevelUpSettings
    {
        public Skills.SkillType m_skill;
        public int m_skillLevel;
        public int m_setLevel;
        public int m_maxSpawns;
    }

    public GameObject[] m_spawnPrefab = new GameObject[0];
    public bool m_setMaxInstancesFromWeaponLevel;
    public int m_maxSpawned = 3;
    public float m_spawnRadius = 3f;
    public bool m_setTamed = true;
    public List<LevelUpSettings> m_levelUpSettings = new List<LevelUpSettings>();
    public EffectList m_spawnEffects = new EffectList();

    Character m_owner;
    ItemDrop.ItemData m_weapon;

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_weapon = item;
    }

    void Start()
    {
        var cap = m_setMaxInstancesFromWeaponLevel && m_weapon != null ? m_weapon.m_quality : m_maxSpawned;
        var level = 1;
        if (m_owner)
            foreach (var step in m_levelUpSettings)
                if (m_owner.GetSkillLevel(step.m_skill) >= step.m_skillLevel) { level = step.m_setLevel; cap = step.m_maxSpawns; }
        foreach (var prefab in m_spawnPrefab)
        {
            if (!prefab) continue;
            var live = Character.GetAllCharacters().FindAll(c => c && Utils.GetPrefabName(c.gameObject) == prefab.name).Count;
            if (live >= cap) continue;
            var offset = UnityEngine.Random.insideUnitSphere * m_spawnRadius;
            var go = Instantiate(prefab, transform.position + new Vector3(offset.x, 0f, offset.z), Quaternion.identity);
            var c2 = go.GetComponent<Character>();
            if (c2)
            {
                c2.SetLevel(level);
                if (m_setTamed) c2.SetTamed(true);
            }
            m_spawnEffects.Create(go.transform.position, Quaternion.identity);
        }
        Destroy(gameObject);
    }
}
