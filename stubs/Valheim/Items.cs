// Stand-in for the game Valheim: hits and damage, items, effect lists. Not the game's code.
using System.Collections.Generic;
using UnityEngine;

public class HitData
{
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak }

    public enum HitType { EnemyHit, PlayerHit }

    [System.Serializable]
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public float GetTotalDamage() =>
            m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;

        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier; m_chop *= multiplier;
            m_pickaxe *= multiplier; m_fire *= multiplier; m_frost *= multiplier; m_lightning *= multiplier; m_poison *= multiplier;
            m_spirit *= multiplier;
        }

        public void Add(DamageTypes other, float multiplier = 1f)
        {
            m_damage += other.m_damage * multiplier; m_blunt += other.m_blunt * multiplier; m_slash += other.m_slash * multiplier;
            m_pierce += other.m_pierce * multiplier; m_chop += other.m_chop * multiplier; m_pickaxe += other.m_pickaxe * multiplier;
            m_fire += other.m_fire * multiplier; m_frost += other.m_frost * multiplier; m_lightning += other.m_lightning * multiplier;
            m_poison += other.m_poison * multiplier; m_spirit += other.m_spirit * multiplier;
        }

        // What lands on a target with these modifiers (the untyped part is never resisted).
        internal float Apply(DamageModifiers m) =>
            m_damage + m_blunt * Factor(m.m_blunt) + m_slash * Factor(m.m_slash) + m_pierce * Factor(m.m_pierce)
            + m_chop * Factor(m.m_chop) + m_pickaxe * Factor(m.m_pickaxe) + m_fire * Factor(m.m_fire) + m_frost * Factor(m.m_frost)
            + m_lightning * Factor(m.m_lightning) + m_poison * Factor(m.m_poison) + m_spirit * Factor(m.m_spirit);

        static float Factor(DamageModifier m) => m switch
        {
            DamageModifier.Resistant => 0.5f, DamageModifier.VeryResistant => 0.25f, DamageModifier.SlightlyResistant => 0.75f,
            DamageModifier.Weak => 1.5f, DamageModifier.VeryWeak => 2f, DamageModifier.SlightlyWeak => 1.25f,
            DamageModifier.Immune or DamageModifier.Ignore => 0f,
            _ => 1f
        };
    }

    [System.Serializable]
    public struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public Skills.SkillType m_skill;
    public float m_skillLevel;
    public HitType m_hitType;
    public bool m_blockable, m_dodgeable, m_ranged;
    public float m_pushForce;
    public float m_staggerMultiplier = 1f;
    public int m_statusEffectHash;
    Character m_attacker;

    public void SetAttacker(Character attacker) => m_attacker = attacker;
    /// <summary>
    /// The attacker is kept here as a direct Character reference. The game's HitData stores the
    /// attacker's ZDOID and looks the character up through ZNetScene.
    /// </summary>
    public Character GetAttacker() => m_attacker != null ? m_attacker : null;
    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public HitData Clone() => (HitData)MemberwiseClone();
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [System.Serializable]
    public class ItemData
    {
        public enum ItemType { None, OneHandedWeapon, Shield, TwoHandedWeapon, Misc, Shoulder, Utility }

        public enum AnimationState { OneHanded }

        public SharedData m_shared = new SharedData();
        [System.NonSerialized] public GameObject m_dropPrefab;
        public int m_quality = 1;

        public ItemData Clone() => (ItemData)MemberwiseClone();

        [System.Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public ItemType m_attachOverride;
            public AnimationState m_animationState = AnimationState.OneHanded;
            public Sprite[] m_icons = new Sprite[0];
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public float m_armor, m_armorPerLevel;
            public float m_blockPower, m_blockPowerPerLevel, m_deflectionForce;
            public float m_timedBlockBonus = 1.5f;
            public float m_movementModifier, m_eitrRegenModifier;
            public float m_attackForce = 30f, m_backstabBonus = 4f;
            public bool m_blockable = true, m_dodgeable = true, m_buildBlockCharges;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public StatusEffect m_attackStatusEffect, m_perfectBlockStatusEffect, m_equipStatusEffect, m_setStatusEffect;
            public float m_attackStatusEffectChance = 1f;
            public EffectList m_hitEffect = new EffectList(), m_hitTerrainEffect = new EffectList(), m_blockEffect = new EffectList();
            public EffectList m_startEffect = new EffectList(), m_triggerEffect = new EffectList(), m_trailStartEffect = new EffectList();
        }
    }
}

[System.Serializable]
public class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];

    [System.Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public int m_variant = -1;
        public bool m_attach, m_follow, m_inheritParentRotation, m_inheritParentScale, m_multiplyParentVisualScale, m_randomRotation, m_scale;
        public string m_childTransform = "";
    }

    // Each enabled prefab at the spot; attached ones go under the parent (or its named child), keeping their world pose.
    public GameObject[] Create(Vector3 pos, Quaternion rot, Transform parent = null, float scale = 1f)
    {
        var made = new List<GameObject>();
        // m_variant, m_follow, m_inheritParentRotation, m_inheritParentScale and
        // m_multiplyParentVisualScale are never read here, and Create takes no variant argument.
        // The game's EffectList.Create filters entries by variant and honours those flags.
        foreach (EffectData e in m_effectPrefabs)
        {
            if (e == null || !e.m_enabled || e.m_prefab == null) continue;
            GameObject go = Object.Instantiate(e.m_prefab, pos, e.m_randomRotation ? Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) : rot);
            if (e.m_scale) go.transform.localScale *= scale;
            if (e.m_attach && parent != null)
                go.transform.SetParent(!string.IsNullOrEmpty(e.m_childTransform) && parent.Find(e.m_childTransform) != null
                    ? parent.Find(e.m_childTransform) : parent, true);
            made.Add(go);
        }
        return made.ToArray();
    }
}
