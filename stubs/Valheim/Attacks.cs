// Stand-in for the game Valheim: attacks, projectiles and areas of effect. Not the game's code.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

[System.Serializable]
public class Attack
{
    public GameObject m_attackProjectile;
    public float m_projectileVel = 10f;
    public float m_attackEitr;
    public float m_attackStamina = 20f;
    public float m_attackHitNoise;
    public GameObject m_spawnOnTrigger;
    public EffectList m_startEffect = new EffectList();
    public EffectList m_triggerEffect = new EffectList();

    public Attack Clone() => (Attack)MemberwiseClone();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetAttackEitr(Character character, ItemDrop.ItemData weapon) => weapon.m_shared.m_attack.m_attackEitr;

    // The attack at once: costs, cast effects, the projectile in front of the eyes, the spawn at the feet.
    public bool Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        float eitr = GetAttackEitr(character, weapon);
        Player player = character as Player;
        if (player != null)
        {
            if (!player.HaveEitr(eitr))
            {
                if (Hud.instance != null) Hud.instance.EitrBarEmptyFlash();
                return false;
            }
            if (!player.HaveStamina(m_attackStamina)) return false;
            player.UseEitr(eitr);
            player.UseStamina(m_attackStamina);
        }
        Transform t = character.transform;
        Vector3 look = player != null ? player.GetLookDir() : t.forward;
        m_startEffect?.Create(t.position, t.rotation, t);
        ItemDrop.ItemData.SharedData shared = weapon.m_shared;
        var hit = new HitData
        {
            m_damage = shared.m_damages,
            m_skillLevel = character.GetSkillLevel(shared.m_skillType),
            m_pushForce = shared.m_attackForce,
            m_blockable = shared.m_blockable,
            m_ranged = m_attackProjectile != null
        };
        if (shared.m_attackStatusEffect != null && Random.value <= shared.m_attackStatusEffectChance)
            hit.m_statusEffectHash = shared.m_attackStatusEffect.NameHash();
        hit.SetAttacker(character);
        if (m_attackProjectile != null)
            Launch(Object.Instantiate(m_attackProjectile, character.GetEyePoint() + look * 0.5f, Quaternion.LookRotation(look)),
                character, look * m_projectileVel, m_attackHitNoise, hit, weapon);
        if (m_spawnOnTrigger != null)
            Launch(Object.Instantiate(m_spawnOnTrigger, t.position, t.rotation), character, look * m_projectileVel, m_attackHitNoise, hit, weapon);
        m_triggerEffect?.Create(t.position, t.rotation, t);
        return true;
    }

    // Sets up what an attack or projectile spawns, as either kind.
    internal static void Launch(GameObject go, Character owner, Vector3 velocity, float hitNoise, HitData hit, ItemDrop.ItemData item)
    {
        Projectile projectile = go.GetComponent<Projectile>();
        Aoe aoe = go.GetComponent<Aoe>();
        if (projectile != null) projectile.Setup(owner, velocity, hitNoise, hit, item, null);
        else if (aoe != null) aoe.Setup(owner, velocity, hitNoise, hit, item, null);
    }
}

public class Projectile : MonoBehaviour
{
    public GameObject m_visual;
    public EffectList m_hitEffects = new EffectList();
    public float m_ttl = 4f;
    public float m_gravity;
    public float m_rayRadius;
    public bool m_onlySpawnedProjectilesDealDamage;
    public GameObject m_spawnOnHit;
    public int m_spawnCount = 1;
    public float m_spawnOnHitChance = 1f;
    public bool m_spawnOnTerrain = true, m_spawnOnCharacters = true, m_spawnOnWearNTear, m_spawnOnTtl;
    public bool m_groundHitOnly, m_staticHitOnly, m_projectilesInheritHitData;

    Character m_owner;
    Vector3 m_vel;
    float m_hitNoise, m_age;
    HitData m_hitData;
    ItemDrop.ItemData m_item;
    bool m_done;

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        (m_owner, m_vel, m_hitNoise, m_hitData, m_item) = (owner, velocity, hitNoise, hitData, item);
        if (velocity.sqrMagnitude > 0f) transform.rotation = Quaternion.LookRotation(velocity);
    }

    // Flies, then ends on the first enemy along the way, on the ground, or at the end of its time.
    void Update()
    {
        if (m_done) return;
        float dt = Time.deltaTime;
        m_age += dt;
        m_vel += Vector3.down * (m_gravity * dt);
        Vector3 from = transform.position, to = from + m_vel * dt;
        transform.position = to;
        if (m_vel.sqrMagnitude > 0f) transform.rotation = Quaternion.LookRotation(m_vel);

        // In the game a projectile finds what it hits with a ray or sphere cast of m_rayRadius
        // against colliders, but this stub checks each living enemy character by hand: it takes
        // the flat distance from the step to the character's feet and allows m_rayRadius plus 0.5
        // of reach, and the step must overlap the height between the feet and the eyes.
        foreach (Character c in Character.GetAllCharacters().ToArray())
        {
            if (c == null || c.IsDead() || c == m_owner || (m_owner != null && !BaseAI.IsEnemy(m_owner, c))) continue;
            Vector3 p = c.transform.position, d = to - from;
            float flat = d.x * d.x + d.z * d.z;
            float k = flat > 0f ? Mathf.Clamp01(((p.x - from.x) * d.x + (p.z - from.z) * d.z) / flat) : 0f;
            Vector3 near = from + d * k;
            float reach = m_rayRadius + 0.5f, dx = near.x - p.x, dz = near.z - p.z;
            if (dx * dx + dz * dz <= reach * reach && Mathf.Min(from.y, to.y) <= c.GetEyePoint().y + reach
                && Mathf.Max(from.y, to.y) >= p.y - reach)
            {
                Hit(c, near);
                return;
            }
        }

        Vector3 step = to - from;
        int mask = LayerMask.GetMask("terrain", "static_solid", "Default", "piece");
        if (step.sqrMagnitude > 0f)
            foreach (RaycastHit rh in Physics.RaycastAll(from, step.normalized, step.magnitude, mask, QueryTriggerInteraction.Ignore))
                if (!rh.collider.transform.IsChildOf(transform))
                {
                    Hit(null, rh.point);
                    return;
                }
        if (ZoneSystem.instance != null && to.y <= ZoneSystem.instance.GetGroundHeight(to))
        {
            Hit(null, new Vector3(to.x, ZoneSystem.instance.GetGroundHeight(to), to.z));
            return;
        }
        if (m_age >= m_ttl)
        {
            m_done = true;
            if (m_spawnOnTtl) Spawn(to);
            ZNetScene.Remove(gameObject);
        }
    }

    void Hit(Character c, Vector3 point)
    {
        m_done = true;
        if (c != null && m_hitData != null && !m_onlySpawnedProjectilesDealDamage)
        {
            HitData hit = m_hitData.Clone();
            hit.m_point = point;
            hit.m_dir = m_vel.normalized;
            c.Damage(hit);
        }
        m_hitEffects?.Create(point, transform.rotation);
        if (c != null ? m_spawnOnCharacters : m_spawnOnTerrain) Spawn(point);
        ZNetScene.Remove(gameObject);
    }

    void Spawn(Vector3 point)
    {
        if (m_spawnOnHit == null || Random.value > m_spawnOnHitChance) return;
        for (int i = 0; i < m_spawnCount; i++)
            Attack.Launch(Object.Instantiate(m_spawnOnHit, point, Quaternion.identity), m_owner, Vector3.zero, m_hitNoise,
                m_projectilesInheritHitData ? m_hitData : null, m_item);
    }
}

public class Aoe : MonoBehaviour
{
    public float m_radius = 4f;
    public float m_ttl = 4f;
    public float m_ttlMax;
    public float m_hitInterval = 1f;
    public float m_attackForce;
    public float m_activationDelay;
    public HitData.DamageTypes m_damage;
    public HitData.DamageTypes m_damagePerLevel;
    public bool m_hitOwner, m_useAttackSettings = true, m_hitSame, m_hitFriendly, m_hitProps = true, m_useTriggers;
    public string m_statusEffect = "", m_statusEffectIfBoss = "", m_statusEffectIfPlayer = "";
    public Skills.SkillType m_skill;
    public EffectList m_hitEffects = new EffectList();
    public EffectList m_initiateEffect = new EffectList();

    Character m_owner;
    ItemDrop.ItemData m_item;
    float m_age, m_hitTimer;
    bool m_initiated;
    readonly List<Character> m_hitList = new List<Character>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        // In the game, when m_useAttackSettings is set, Aoe.Setup takes the damage, push force and
        // status effect from the hit it is given. This stub keeps only the owner and the item and
        // ignores velocity, hitNoise, hitData and ammo, so an area always deals its own m_damage.
        m_owner = owner;
        m_item = item;
    }

    // After the delay: a hit pass every m_hitInterval (each character once a pass), or every frame hitting each once.
    void Update()
    {
        float dt = Time.deltaTime;
        m_age += dt;
        if (!m_initiated)
        {
            m_initiated = true;
            m_initiateEffect?.Create(transform.position, Quaternion.identity);
        }
        if (m_age >= m_activationDelay)
        {
            if (m_hitInterval > 0f)
            {
                m_hitTimer -= dt;
                if (m_hitTimer <= 0f)
                {
                    m_hitTimer = m_hitInterval;
                    m_hitList.Clear();
                    CheckHits();
                }
            }
            else
            {
                if (m_hitSame) m_hitList.Clear();
                CheckHits();
            }
        }
        if (m_ttl > 0f && m_age >= m_ttl) ZNetScene.Remove(gameObject);
    }

    void CheckHits()
    {
        // Only characters are gathered here. The game's Aoe can also damage props and building
        // pieces, controlled by m_hitProps, which this stub never reads.
        var inRange = new List<Character>();
        Character.GetCharactersInRange(transform.position, m_radius, inRange);
        foreach (Character c in inRange)
        {
            if (c == null || c.IsDead() || m_hitList.Contains(c)) continue;
            if (c == m_owner ? !m_hitOwner : m_owner != null && !m_hitFriendly && !BaseAI.IsEnemy(m_owner, c)) continue;
            m_hitList.Add(c);
            Vector3 dir = c.transform.position - transform.position;
            dir.y = 0f;
            var hit = new HitData
            {
                m_damage = m_damage,
                m_pushForce = m_attackForce,
                m_skillLevel = m_owner != null ? m_owner.GetSkillLevel(m_skill) : 0f,
                m_point = c.GetCenterPoint(),
                m_dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector3.up
            };
            if (m_item != null) hit.m_damage.Add(m_damagePerLevel, m_item.m_quality - 1);
            string se = c.IsBoss() && !string.IsNullOrEmpty(m_statusEffectIfBoss) ? m_statusEffectIfBoss
                : c.IsPlayer() && !string.IsNullOrEmpty(m_statusEffectIfPlayer) ? m_statusEffectIfPlayer : m_statusEffect;
            if (!string.IsNullOrEmpty(se)) hit.m_statusEffectHash = se.GetStableHashCode();
            hit.SetAttacker(m_owner);
            c.Damage(hit);
            m_hitEffects?.Create(hit.m_point, Quaternion.identity);
        }
    }
}
