/*
 * Tests the neck wand and the tide sphere wand. For the neck wand it covers calling two thralls
 * for eitr, their stronger bite and look, dismissing the aimed one and then all, the free-eitr
 * check, the short lock after a call and the removal of strays. For the tide sphere it covers the
 * status whose charges rise with hits and lapse with time, and whose fifth charge releases a wave.
 * Necks gathers live characters whose name starts with NeckSummon_RtD, so it also counts strays
 * the test spawns.
 */
using System.Collections.Generic;
using System.Linq;
using Example;
using SeaShardArsenal;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class NeckTests
    {
        static List<Character> Necks() => Character.GetAllCharacters().Where(c => c.name.StartsWith("NeckSummon_RtD")).ToList();

        [Fact]
        public void NeckWandCallsThrallsByEitrThatBiteHarderAndDismissesTheAimedOneThenAll()
        {
            // The long frame is past any call window or lock an earlier session left.
            World.Boot();
            Host.RunFrames(1, 16f);
            Host.Equip("SeaNeckWand_RtD");
            var p = Host.Player;
            // One primary press calls two necks 2 m apart. Both are active minions kept under this
            // player's id.
            p.StartAttack(null, false);
            Host.RunFrames(2);
            var necks = Necks();
            Assert.Equal(2, necks.Count);
            Assert.Equal(2f, Vector3.Distance(necks[0].transform.position, necks[1].transform.position), 3);
            Assert.All(necks, n => Assert.True(PassiveTree.MinionLife.IsActive(n)
                && n.GetComponent<ZNetView>().GetZDO().GetLong("pt_minion_keeper") == p.GetPlayerID()));
            // Eitr is 30 while both live, 90 after one is dismissed and 150 after both, so each
            // neck holds 60.
            Assert.Equal(30f, p.GetEitr());
            // One call makes two arrival effects but only one arrival sound.
            Assert.Equal((2, 1), (World.Live("SeaShard_neckarrive(Clone)").Count, World.Live("SeaShard_neckarrive_sfx(Clone)").Count));
            var body = necks[0].transform.Find("Visual/Body").GetComponent<Renderer>().sharedMaterial;
            Assert.Equal(("neck_albedo", "neck_emission"), (body.mainTexture.name, body.GetTexture("_EmissionMap").name));
            // Body and lilies share one material, so a change to it shows on both.
            Assert.Same(body, necks[0].transform.Find("Visual/Lillies").GetComponent<Renderer>().sharedMaterial);
            var foe = Host.Spawn("Greydwarf", new Vector3(5f, 31f, 5f));
            var bite = new HitData();
            bite.m_damage.m_slash = 10f;
            bite.SetAttacker(necks[0]);
            foe.Damage(bite);
            // A neck's 10-slash bite takes the foe to 22.
            Assert.Equal(22f, foe.GetHealth(), 3);
            p.SetLookDir(necks[1].GetCenterPoint() - p.GetEyePoint());
            // A secondary press aimed at necks[1] dismisses only that one and logs it.
            Assert.Contains("Sea Necks dismissed", World.Log(() => { p.StartAttack(null, true); Host.RunFrames(1); }));
            Assert.Equal(new[] { necks[0] }, Necks());
            Assert.Equal((1, 90f), (World.Live("SeaShard_neckdismiss(Clone)").Count, p.GetEitr()));
            Host.RunFrames(20);
            // Looking away and pressing secondary again, 20 frames later, dismisses every neck
            // that remains.
            p.SetLookDir(Vector3.back);
            p.StartAttack(null, true);
            Host.RunFrames(1);
            Assert.Empty(Necks());
            Assert.Equal(150f, p.GetEitr());
        }

        [Fact]
        public void NeckCallNeedsSixtyFreeEitrLocksBrieflyAndUnsummonsStrays()
        {
            World.Boot();
            Host.RunFrames(1, 16f);
            Host.Equip("SeaNeckWand_RtD");
            var p = Host.Player;
            // 59 free eitr is one short of the 60 a call needs, so the call is refused with a log
            // line.
            p.m_eitr = 59f;
            Assert.Contains("Not enough free eitr", World.Log(() => Assert.False(p.StartAttack(null, false))));
            p.m_eitr = 150f;
            // Even with 150 eitr this press is refused, and only after 19 frames does one succeed.
            // A press straight after it is refused again.
            Assert.False(p.StartAttack(null, false));
            Host.RunFrames(19);
            Assert.True(p.StartAttack(null, false));
            Assert.False(p.StartAttack(null, false));
            // Necks that no call made, one 70 m away and one spawned after the call, are gone
            // within two frames, leaving the called two.
            var far = Host.Spawn("NeckSummon_RtD", new Vector3(0f, 31f, 70f));
            Host.RunFrames(2);
            var late = Host.Spawn("NeckSummon_RtD", new Vector3(3f, 31f, 3f));
            Host.RunFrames(2);
            Assert.Equal((2, false, false), (Necks().Count, (bool)far, (bool)late));
            // A dismiss locks the call as well, so the next press is refused until 19 frames pass.
            p.StartAttack(null, true);
            Assert.False(p.StartAttack(null, false));
            Host.RunFrames(19);
            // A call the game turns down for stamina is taken back: a stray is unsummoned and the next press calls.
            p.m_stamina = 2f;
            Assert.False(p.StartAttack(null, false));
            var stray = Host.Spawn("NeckSummon_RtD", new Vector3(3f, 31f, 3f));
            Host.RunFrames(30);
            p.m_stamina = 150f;
            // The stray spawned after the stamina refusal is gone within 30 frames, and the next
            // press calls two fresh necks.
            Assert.True(!stray && p.StartAttack(null, false));
            Host.RunFrames(2);
            Assert.Equal(2, Necks().Count);
        }

        [Fact]
        public void TideSphereCastGivesTheStatusWhoseFifthHitWithinFourSecondsReleasesTheWave()
        {
            World.Boot();
            var wand = ObjectDB.instance.GetItemPrefab("SeaShardWand_RtD");
            var s = wand.GetComponent<ItemDrop>().m_itemData.m_shared;
            // The wand fires the tide sphere cast under blood magic, while the game's
            // StaffFrostOrbs still fires staff_frostorbs_aoe.
            Assert.Equal(("SeaShard_tidesphere_cast", Skills.SkillType.BloodMagic, "$seashard_sphere", "staff_frostorbs_aoe"),
                (s.m_attack.m_attackProjectile.name, s.m_skillType, s.m_name,
                ObjectDB.instance.GetItemPrefab("StaffFrostOrbs").GetComponent<ItemDrop>().m_itemData.m_shared.m_attack.m_attackProjectile.name));
            var look = wand.transform.Find("attach").GetComponentInChildren<Renderer>(true).sharedMaterial;
            Assert.Equal(("sphere_albedo", "sphere_emission", "icon_sphere"),
                (look.mainTexture.name, look.GetTexture("_EmissionMap").name, Assert.Single(s.m_icons).texture.name));
            var p = Host.Player;
            Host.Equip("SeaShardWand_RtD");
            p.StartAttack(null, false);
            Host.RunFrames(10);
            // After the cast the player has the tide sphere status and a glow object whose ZDO
            // holds the charge count.
            Assert.True(p.GetSEMan().HaveStatusEffect("SeaShard_TideSphere".GetStableHashCode()));
            var glow = p.GetComponentInChildren<TideSphereVisual>();
            var charges = glow.GetComponent<ZNetView>().GetZDO();
            Character lox = Host.Spawn("Lox", new Vector3(0f, 31f, 3f)), boss = Host.Spawn("Belzor_RtD", new Vector3(-4f, 31f, 0f)),
                deer = Host.Spawn("Deer", new Vector3(6f, 31f, 0f));
            void Hits(int n)
            {
                for (var i = 0; i < n; i++)
                {
                    var hit = new HitData();
                    hit.m_damage.m_blunt = 1f;
                    hit.SetAttacker(lox);
                    p.Damage(hit);
                }
                Host.RunFrames(1);
            }
            // Two hits are still held 111 frames later but cleared by 126, so charges lapse in
            // that span after the last hit.
            Host.RunFrames(125);
            Hits(2);
            Host.RunFrames(110);
            Assert.Equal(2, charges.GetInt(TideSphereVisual.ChargeKey));
            Host.RunFrames(15);
            Assert.Equal(0, charges.GetInt(TideSphereVisual.ChargeKey));
            Hits(4);
            // Each hit adds a charge and a block splash, and at four charges the glow's emission
            // blue is 2.2 times the material's.
            Assert.Equal((4, 4), (charges.GetInt(TideSphereVisual.ChargeKey), World.Live("SeaShard_blocksplash(Clone)").Count));
            var r = glow.GetComponentInChildren<MeshRenderer>();
            var block = new MaterialPropertyBlock();
            r.GetPropertyBlock(block);
            Assert.Equal(r.sharedMaterial.GetColor("_EmissionColor").b * 2.2f, block.GetColor("_EmissionColor").b, 3);
            // The fifth hit releases the wave. The lox loses 88.55 and moves from z 3 to 7, the
            // boss is hurt but not moved, and the deer 6 m away keeps 10.
            Hits(1);
            Assert.Equal(1000f - 88.55f, lox.GetHealth(), 2);
            Assert.Equal((7f, -4f, 10f), (lox.transform.position.z, boss.transform.position.x, deer.GetHealth()));
            Assert.True(boss.GetHealth() < 6000f);
        }
    }
}
