// Stand-in for the RtD Ocean mod (soloredis.rtdocean): its sea gear, creatures and effects, built in code
// and registered through Jotunn as a mod does. Not the mod's code or assets.
using System.Linq;
using BepInEx;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using static Kit;
using Faction = Character.Faction;
using Kind = ItemDrop.ItemData.ItemType;

namespace RtDOcean
{
    [BepInPlugin("soloredis.rtdocean", "RtDOcean", "1.0.0")]
    [BepInDependency(Jotunn.Main.ModGuid)]
    public class RtDOceanPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            var h = Holder("RtDOcean_prefabs");
            var sea = new Color(0.2f, 0.7f, 0.8f, 0.6f);
            var foam = new Color(0.8f, 0.95f, 1f, 0.7f);
            var impact = Sound(h, "sfx_watercastImpact_RtD_new");
            var whoosh = Sound(h, "sfx_watercastAOE_RtD_new");

            var crystal = Go("SeaCrystal_RtD", h);
            Model<MeshRenderer>(crystal, "crystal", Mat("SeaCrystal_mat", "Standard", new Color(0.6f, 0.95f, 1f), new Color(0.3f, 0.7f, 0.8f)));
            Lamp(crystal, new Color(0.6f, 0.95f, 0.95f), 1.2f, 5f);

            var orb = Go("projectile_serpent_green_RtD", h);
            orb.AddComponent<ZNetView>();
            var projectile = orb.AddComponent<Projectile>();
            projectile.m_hitEffects = Fx(impact);
            projectile.m_visual = Model<MeshRenderer>(orb, "default", Mat("serpent_orb_mat", "Standard", new Color(0.3f, 0.9f, 0.4f, 0.8f), new Color(0.2f, 0.8f, 0.3f))).gameObject;
            Ps(orb, "fire", 40f, 0, 0.4f, 0.3f, 0.5f, new Color(0.4f, 1f, 0.3f, 0.8f));
            Ps(orb, "sparks", 20f, 0, 0.6f, 0.05f, 2f, new Color(0.7f, 1f, 0.5f));
            Lamp(orb, new Color(0.3f, 0.9f, 0.4f), 1.5f, 4f);

            var aura = Go("WaterAOESOL_RtD", h);
            aura.layer = LayerMask.NameToLayer("effect");
            aura.AddComponent<ZNetView>();
            var aoe = aura.AddComponent<Aoe>();
            (aoe.m_radius, aoe.m_ttl, aoe.m_hitInterval, aoe.m_attackForce, aoe.m_activationDelay) = (4.5f, 4f, 0.5f, 10f, 0.3f);
            (aoe.m_damage, aoe.m_skill, aoe.m_useAttackSettings) = (new HitData.DamageTypes { m_frost = 20f, m_poison = 10f }, Skills.SkillType.ElementalMagic, true);
            (aoe.m_hitEffects, aoe.m_initiateEffect) = (Fx(), Fx(whoosh));
            var trigger = aura.AddComponent<SphereCollider>();
            (trigger.isTrigger, trigger.radius) = (true, 4.5f);
            Ps(aura, "FlatColor", 3f, 0, 2f, 9f, 0f, sea, 0.1f);
            Ps(aura, "WaveCircles", 2f, 0, 2f, 4f, 0f, foam, 1f);
            Ps(aura, "AuraSpinningWater", 20f, 0, 1.5f, 0.6f, 1f, sea, 4f);
            Ps(aura, "WaterSplash", 10f, 0, 1f, 0.3f, 3f, foam, 4f);
            Lamp(aura, new Color(0.3f, 0.7f, 0.9f), 1.5f, 6f);

            var burst = Go("WaterExplosionWandSOL_RtD", h);
            burst.AddComponent<ZNetView>();
            Ps(burst, "WaterExplosionSmall", 0f, 16, 0.8f, 1.5f, 3f, foam, 0.3f);
            Ps(burst, "WaterDroplets", 0f, 30, 1.2f, 0.1f, 6f, foam, 0.3f);
            Ps(burst, "WaterBubbles", 0f, 10, 1.5f, 0.2f, 1f, sea, 0.5f);
            burst.AddComponent<CamShaker>();
            Sfx(burst, "sfx_waterexplosion");
            Lamp(burst, new Color(0.4f, 0.8f, 1f), 2f, 6f);
            Timed(burst, 3f);

            var spear = Item(h, "SeaShardSpear_RtD", Kind.OneHandedWeapon, Atk(null, 0f, 12f), Atk(null, 0f, 20f));
            Model<MeshRenderer>(Go("attach", spear.gameObject), "default", Mat("ChitinKnife_mat"));
            var s = spear.m_itemData.m_shared;
            (s.m_damages, s.m_blockPower, s.m_timedBlockBonus, s.m_deflectionForce) = (new HitData.DamageTypes { m_pierce = 100f, m_poison = 30f }, 40f, 2f, 20f);

            var staff = Item(h, "SeaShardStaff_RtD", Kind.TwoHandedWeapon, Atk(orb, 35f, 5f, 30f, null, Fx(whoosh)),
                Atk(null, 60f, 20f, 0f, aura));
            var staffMat = Mat("SeaShardStaff_mat");
            staffMat.SetTexture("_MainTex", Tex("SeaShardStaff_d"));
            Model<MeshRenderer>(Go("attach", staff.gameObject), "default", staffMat);
            s = staff.m_itemData.m_shared;
            (s.m_damages, s.m_skillType, s.m_blockPower, s.m_timedBlockBonus, s.m_deflectionForce) =
                (new HitData.DamageTypes { m_frost = 60f, m_pierce = 20f }, Skills.SkillType.ElementalMagic, 40f, 1.5f, 10f);

            var wand = Item(h, "SeaShardWand_RtD", Kind.OneHandedWeapon, Atk(orb, 20f, 5f, 25f));
            Model<MeshRenderer>(Go("attach", wand.gameObject), "default", Mat("SeaShardWand_mat"));
            var shield = Item(h, "SeaScaleShield_RtD", Kind.Shield);
            Model<MeshRenderer>(Go("attach", shield.gameObject), "default", Mat("SerpentScaleShield_mat"));
            s = shield.m_itemData.m_shared;
            (s.m_blockPower, s.m_timedBlockBonus, s.m_deflectionForce) = (80f, 1.5f, 40f);
            var cape = Item(h, "SeaFareCape_RtD", Kind.Shoulder);
            Model<SkinnedMeshRenderer>(cape.gameObject, "attach_skin", Mat("OdinCape", "Custom/Creature"));
            (cape.m_itemData.m_shared.m_armor, cape.m_itemData.m_shared.m_armorPerLevel) = (8f, 1f);
            Model<MeshRenderer>(Go("attach", Item(h, "OceanBelt_RtD", Kind.Utility).gameObject), "default", Mat("Belt1_Mat"));

            var neck = Creature(h, "NeckSummon_RtD", Faction.SeaMonsters, 150f);
            neck.gameObject.AddComponent<Tameable>().m_unSummonEffect = Fx(impact);
            var visual = Go("Visual", neck.gameObject);
            Model<SkinnedMeshRenderer>(visual, "Body", Mat("SeaNeck_mat", "Custom/Creature"));
            Model<SkinnedMeshRenderer>(visual, "Lillies", Mat("SeaNeckLillies_mat", "Custom/Creature"));
            Model<MeshRenderer>(Go("attach", Item(h, "SeaNeckWand_RtD", Kind.OneHandedWeapon, Atk(neck.gameObject, 0f, 5f), Atk(null, 0f, 5f)).gameObject),
                "default", Mat("SeaNeckWand_mat"));

            Drops(Creature(h, "CatFish_RtD", Faction.SeaMonsters, 1200f), (spear.gameObject, 0.02f));
            Drops(Creature(h, "Reptile_RtD", Faction.SeaMonsters, 300f, HitData.DamageModifier.Resistant), (spear.gameObject, 0.02f));
            Drops(Creature(h, "MirLizard_RtD", Faction.SeaMonsters, 400f), (spear.gameObject, 0.03f), (crystal, 0.5f));
            Drops(Creature(h, "MirRake_RtD", Faction.SeaMonsters, 500f, HitData.DamageModifier.Weak), (spear.gameObject, 0.03f));
            Drops(Creature(h, "Belzor_RtD", Faction.SeaMonsters, 6000f, HitData.DamageModifier.Resistant, true), (crystal, 1f));

            var all = h.transform.Cast<Transform>().Select(t => t.gameObject).ToList();
            foreach (var go in all)
            {
                if (go.GetComponent<ItemDrop>() != null) ItemManager.Instance.AddItem(new CustomItem(go, false));
                else PrefabManager.Instance.AddPrefab(go);
            }
            Logger.LogInfo($"Registered {all.Count(g => g.GetComponent<ItemDrop>() != null)} items and {all.Count(g => g.GetComponent<ItemDrop>() == null)} prefabs");
        }
    }
}
