// Stand-in for the game Valheim: status effects and the manager that runs them on a character. Not the game's code.
using System.Collections.Generic;
using UnityEngine;

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl;
    public bool m_hidden;
    public EffectList m_startEffects = new EffectList();

    protected Character m_character;
    protected float m_time;
    protected GameObject[] m_startEffectInstances;

    public int NameHash() => name.GetStableHashCode();
    public StatusEffect Clone() => (StatusEffect)MemberwiseClone();

    public virtual void Setup(Character character)
    {
        m_character = character;
        TriggerStartEffects();
    }

    public virtual void SetAttacker(Character attacker) { }
    public virtual void SetLevel(int itemLevel, float skillLevel) { }
    public virtual void ResetTime() => m_time = 0f;
    public virtual void UpdateStatusEffect(float dt) => m_time += dt;
    public virtual void OnDamaged(HitData hit, Character attacker) { }
    public virtual string GetIconText() => "";
    public virtual bool IsDone() => m_ttl > 0f && m_time >= m_ttl;
    public virtual void Stop() => RemoveStartEffects();

    protected void TriggerStartEffects()
    {
        RemoveStartEffects();
        if (m_character == null || m_startEffects == null) return;
        Transform t = m_character.transform;
        m_startEffectInstances = m_startEffects.Create(m_character.GetCenterPoint(), t.rotation, t, 1f);
    }

    void RemoveStartEffects()
    {
        if (m_startEffectInstances != null)
            foreach (GameObject go in m_startEffectInstances)
                if (go != null) Object.Destroy(go);
        m_startEffectInstances = null;
    }
}

public class SE_Stats : StatusEffect
{
    /// <summary>
    /// m_speedModifier is only a stored field here; this stub has none of the game's other SE_Stats
    /// fields or its speed-modifying override.
    /// </summary>
    public float m_speedModifier;
}

public class SE_React : StatusEffect { }

public class SEMan
{
    public static readonly int s_statusEffectWet = "Wet".GetStableHashCode();

    readonly Character m_character;
    readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character) { m_character = character; }

    // A copy of the ObjectDB status, set up on the character; one already running restarts when asked.
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        StatusEffect se = GetStatusEffect(nameHash);
        if (se != null)
        {
            if (resetTime) se.ResetTime();
        }
        else
        {
            StatusEffect source = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
            if (source == null) return null;
            se = source.Clone();
            se.Setup(m_character);
            m_statusEffects.Add(se);
        }
        se.SetLevel(itemLevel, skillLevel);
        return se;
    }

    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.Find(se => se.NameHash() == nameHash);
    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;

    public void Update(float dt)
    {
        foreach (StatusEffect se in m_statusEffects.ToArray())
        {
            se.UpdateStatusEffect(dt);
            if (!se.IsDone()) continue;
            se.Stop();
            m_statusEffects.Remove(se);
        }
    }

    public void OnDamaged(HitData hit, Character attacker)
    {
        foreach (StatusEffect se in m_statusEffects.ToArray()) se.OnDamaged(hit, attacker);
    }
}
