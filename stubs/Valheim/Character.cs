// Stand-in for the game Valheim: characters, humanoids, the player and what hangs on them. Not the game's code.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Demon, MountainMonsters, SeaMonsters, PlainsMonsters }

    static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_boss;
    public float m_health = 10f;
    public HitData.DamageModifiers m_damageModifiers;
    public Transform m_eye;

    protected SEMan m_seman;
    protected ZNetView m_nview;
    float m_currentHealth;
    bool m_isDead, m_tamed;
    float m_staggerUntil = -1f;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_seman = new SEMan(this);
        m_currentHealth = m_health;
        s_characters.Add(this);
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    protected virtual void Update() => m_seman.Update(Time.deltaTime);

    public static List<Character> GetAllCharacters() => s_characters;

    // Appends those within radius of the point (feet position).
    public static void GetCharactersInRange(Vector3 point, float radius, List<Character> characters)
    {
        foreach (Character c in s_characters)
            if (Vector3.Distance(c.transform.position, point) <= radius) characters.Add(c);
    }

    public bool IsDead() => m_isDead;
    public bool IsPlayer() => this is Player;
    public bool IsBoss() => m_boss;
    public bool IsTamed() => m_tamed;
    public void SetTamed(bool tamed) => m_tamed = tamed;
    public bool IsOwner() => m_nview == null || m_nview.IsOwner();
    public ZDOID GetZDOID() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().m_uid : ZDOID.None;
    public SEMan GetSEMan() => m_seman;
    public float GetHealth() => m_currentHealth;
    public Vector3 GetEyePoint() => m_eye != null ? m_eye.position : transform.position + Vector3.up * 1.6f;
    public Vector3 GetCenterPoint() => (transform.position + GetEyePoint()) * 0.5f;
    public virtual float GetSkillLevel(Skills.SkillType skill) => 0f;
    public virtual bool IsBlocking() => false;
    public bool IsStaggering() => Time.time < m_staggerUntil;
    public void Stagger(Vector3 forceDirection) => m_staggerUntil = Time.time + 1f;

    // The game's hit, plainly: block, resistances, health and death, push, stagger, the statuses hear of it, status.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (hit == null || m_isDead) return;
        Character attacker = hit.GetAttacker();
        // In the game a block can fail or only lessen the damage, depending on block power and
        // stamina. Here a blocking humanoid that holds any blocker cancels the whole hit, because
        // BlockAttack always returns true once it has an item.
        if (hit.m_blockable && this is Humanoid humanoid && humanoid.IsBlocking() && humanoid.BlockAttack(hit, attacker)) return;
        float damage = hit.m_damage.Apply(m_damageModifiers);
        m_currentHealth -= Mathf.Max(0f, damage);
        if (m_currentHealth <= 0f)
        {
            m_isDead = true;
            CharacterDrop drop = GetComponent<CharacterDrop>();
            if (drop != null) drop.DropItems();
            ZNetScene.Remove(gameObject);
            return;
        }
        if (hit.m_pushForce > 0f)
        {
            // The game pushes through the character's physics body. This stub moves the position
            // straight away by pushForce times 0.05 along the flat hit direction, so a push force
            // of 20 moves it 1 unit.
            Vector3 push = hit.m_dir;
            push.y = 0f;
            transform.position += push.normalized * (hit.m_pushForce * 0.05f);
        }
        // The game adds up stagger damage over time against a limit set for each creature. This
        // stub staggers on a single hit whose damage times m_staggerMultiplier reaches 0.4 of
        // m_health, which is 4 for the default health of 10, and the stagger then lasts a fixed
        // second.
        if (hit.m_staggerMultiplier > 0f && damage * hit.m_staggerMultiplier >= m_health * 0.4f) Stagger(hit.m_dir);
        // The statuses already on hear of the hit; one the hit brings does not.
        m_seman.OnDamaged(hit, attacker);
        if (hit.m_statusEffectHash != 0)
            m_seman.AddStatusEffect(hit.m_statusEffectHash, true, 0, hit.m_skillLevel)?.SetAttacker(attacker);
    }
}

public class Humanoid : Character
{
    ItemDrop.ItemData m_rightItem, m_leftItem, m_shoulderItem, m_utilityItem;
    bool m_blocking;
    float m_blockTimer = -1f;

    protected override void Update()
    {
        base.Update();
        if (m_blocking) m_blockTimer += Time.deltaTime;
    }

    // Shields go to the left hand, capes and belts are just worn, the rest is held in the right hand.
    public bool EquipItem(ItemDrop.ItemData item)
    {
        if (item == null) return false;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Shield: m_leftItem = item; break;
            case ItemDrop.ItemData.ItemType.Shoulder: m_shoulderItem = item; return true;
            case ItemDrop.ItemData.ItemType.Utility: m_utilityItem = item; return true;
            default: m_rightItem = item; break;
        }
        VisEquipment vis = GetComponent<VisEquipment>();
        if (vis != null) vis.Attach(item == m_leftItem, item);
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item)
    {
        VisEquipment vis = GetComponent<VisEquipment>();
        if (item == null) return;
        if (item == m_rightItem) m_rightItem = null;
        else if (item == m_leftItem) m_leftItem = null;
        else if (item == m_shoulderItem) m_shoulderItem = null;
        else if (item == m_utilityItem) m_utilityItem = null;
        else return;
        if (vis != null && item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shoulder
            && item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Utility)
            vis.Attach(item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield, null);
    }

    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;
    ItemDrop.ItemData GetCurrentBlocker() => m_leftItem ?? GetCurrentWeapon();

    // Stand-in for the block input: the timer counts from 0 while held, -1 when not.
    public void SetBlocking(bool blocking)
    {
        if (blocking && !m_blocking) m_blockTimer = 0f;
        if (!blocking) m_blockTimer = -1f;
        m_blocking = blocking;
    }

    public override bool IsBlocking() => m_blocking && !IsDead();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool BlockAttack(HitData hit, Character attacker)
    {
        ItemDrop.ItemData blocker = GetCurrentBlocker();
        if (blocker == null) return false;
        StatusEffect perfect = blocker.m_shared.m_perfectBlockStatusEffect;
        if (m_blockTimer >= 0f && m_blockTimer < 0.25f && blocker.m_shared.m_timedBlockBonus > 1f && perfect != null)
            m_seman.AddStatusEffect(perfect.NameHash(), true);
        return true;
    }

    public bool StartAttack(Character target, bool secondaryAttack)
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null || IsDead()) return false;
        Attack attack = secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
        return attack != null && attack.Clone().Start(this, weapon);
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    public float m_eitr = 100f, m_maxEitr = 100f, m_stamina = 100f, m_maxStamina = 100f;
    readonly Dictionary<Skills.SkillType, float> m_skills = new Dictionary<Skills.SkillType, float>();
    Vector3 m_lookDir;

    protected override void Awake()
    {
        base.Awake();
        // Every Player that wakes becomes m_localPlayer here, and the last one to wake wins. In
        // the game only the locally controlled player is set.
        m_localPlayer = this;
    }

    protected override void OnDestroy()
    {
        if (m_localPlayer == this) m_localPlayer = null;
        base.OnDestroy();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetEitr() => m_eitr;
    public bool HaveEitr(float amount = 0f) => GetEitr() >= amount;
    public void UseEitr(float v) => m_eitr = Mathf.Max(0f, m_eitr - v);
    public float GetStamina() => m_stamina;
    public bool HaveStamina(float amount = 0f) => m_stamina >= amount;
    public void UseStamina(float v) => m_stamina = Mathf.Max(0f, m_stamina - v);

    public override float GetSkillLevel(Skills.SkillType skill) => m_skills.TryGetValue(skill, out float level) ? level : 0f;
    public void SetSkillLevel(Skills.SkillType skill, float level) => m_skills[skill] = level;

    /// <summary>
    /// The ID is fixed at 1 here, so every player shares it. In the game each player has its own
    /// ID.
    /// </summary>
    public long GetPlayerID() => 1L;

    public Vector3 GetLookDir() => m_lookDir.sqrMagnitude > 0f ? m_lookDir : transform.forward;

    public void SetLookDir(Vector3 dir)
    {
        m_lookDir = dir.normalized;
        if (GameCamera.instance != null) GameCamera.instance.Follow();
    }

    /// <summary>
    /// The game shows this text on the message HUD. This stub only prints the type and the
    /// localized text to the console.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg) =>
        System.Console.WriteLine($"[{type}] {Localization.instance.Localize(msg)}");
}

public class BaseAI : MonoBehaviour
{
    // Players and tamed creatures on one side, every other creature on the other.
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        return Side(a) != Side(b);
    }

    static bool Side(Character c) => c.IsPlayer() || c.m_faction == Character.Faction.Players || c.IsTamed();
}

public static class Skills
{
    public enum SkillType { None, Swords, ElementalMagic, BloodMagic }
}

public class Heightmap
{
    [System.Flags]
    public enum Biome
    {
        None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64,
        Ocean = 256, Mistlands = 512
    }
}

// The hands: an equipped item shows as a copy of its prefab's "attach" child under the hand.
public class VisEquipment : MonoBehaviour
{
    public Transform m_rightHand, m_leftHand;
    GameObject m_rightInstance, m_leftInstance;

    internal void Attach(bool left, ItemDrop.ItemData item)
    {
        ref GameObject current = ref left ? ref m_leftInstance : ref m_rightInstance;
        if (current != null) Object.Destroy(current);
        current = null;
        Transform hand = left ? m_leftHand : m_rightHand;
        Transform attach = item?.m_dropPrefab != null ? item.m_dropPrefab.transform.Find("attach") : null;
        if (hand != null && attach != null) current = Object.Instantiate(attach.gameObject, hand, false);
    }
}

public class Tameable : MonoBehaviour
{
    public bool m_commandable;
    public float m_unsummonDistance;
    public EffectList m_unSummonEffect = new EffectList();

    void Awake()
    {
        ZNetView view = GetComponent<ZNetView>();
        if (view != null) view.Register("RPC_UnSummon", RPC_UnSummon);
    }

    void RPC_UnSummon(long sender)
    {
        m_unSummonEffect.Create(transform.position, transform.rotation);
        ZNetScene.Remove(gameObject);
    }

    public void Command(Humanoid user, bool message = true)
    {
        // In the game, commanding a tame creature makes it start or stop following the user. This
        // stub only marks the character as tamed, which moves it to the players' side in
        // BaseAI.IsEnemy.
        Character character = GetComponent<Character>();
        if (character != null) character.SetTamed(true);
    }
}

public class CharacterDrop : MonoBehaviour
{
    [System.Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1, m_amountMax = 1;
        public float m_chance = 1f;
    }

    public List<Drop> m_drops = new List<Drop>();

    internal void DropItems()
    {
        foreach (Drop d in m_drops)
        {
            if (d.m_prefab == null || Random.value > d.m_chance) continue;
            for (int i = Random.Range(d.m_amountMin, d.m_amountMax + 1); i > 0; i--)
                Object.Instantiate(d.m_prefab, transform.position + Vector3.up * 0.5f, Quaternion.identity);
        }
    }
}
