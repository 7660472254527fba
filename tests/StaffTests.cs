/*
 * Tests the sea shard staff end to end. Primary fires a water bolt whose frost pools tick damage
 * and stacks. Secondary opens a whirlpool at the crosshair that shoves, pulls and bursts. The
 * tests also cover the water guard shown while blocking, the parry throw with its range and rest,
 * the model and icon, the aim point and the whirl pulses. Strike lowers and raises the block and
 * waits the given frames before a 20-slash blockable hit from the front, so a short wait makes it
 * a perfect parry. Near compares positions to within 1 cm.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Example;
using SeaShardArsenal;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class StaffTests
    {
        /// <summary>
        /// Joins an effect list's prefab names with commas, so a test can compare the whole list or
        /// search it.
        /// </summary>
        static string Names(EffectList list) => string.Join(",", list.m_effectPrefabs.Select(e => e.m_prefab.name));

        static void Near(Vector3 want, Vector3 got) => Assert.True(Vector3.Distance(want, got) < 0.01f, $"{want} != {got}");

        // The attacker lands a blockable melee hit on the player, who raised the staff `raised` frames before.
        static void Strike(Character attacker, int raised = 1)
        {
            var player = Host.Player;
            player.SetBlocking(false);
            player.SetBlocking(true);
            Host.RunFrames(raised);
            var hit = new HitData { m_damage = { m_slash = 20f }, m_blockable = true, m_dir = Vector3.back, m_point = player.GetCenterPoint() };
            hit.SetAttacker(attacker);
            player.Damage(hit);
        }

        [Fact]
        public void PrimaryFiresAWaterBoltThatSoaksTheTargetAndSpillsTwoFrostPools()
        {
            World.Boot();
            var player = Host.Player;
            // Raising the water to 32 puts the fish, at y 31, under the surface, and the test then
            // expects the water-hit effect.
            ZoneSystem.instance.m_waterLevel = 32f;
            var fish = Host.Spawn("CatFish_RtD", new Vector3(0f, 31f, 8f));
            player.SetLookDir(fish.GetCenterPoint() - player.GetEyePoint());
            var attack = player.GetCurrentWeapon().m_shared.m_attack;
            var bolt = attack.m_attackProjectile;
            Assert.Equal("SeaPoisonStaff_projectile", bolt.name);
            Assert.Same(bolt, ZNetScene.instance.GetPrefab(bolt.name));
            Assert.NotNull(bolt.GetComponentInChildren<Light>(true));
            Assert.NotNull(bolt.transform.Find("sfx_stafforbofahri_projectile_loop").GetComponent<ZSFX>());
            Assert.Equal("SeaPoisonStaff_hit,sfx_jotunwitch_attackball_impact", Names(bolt.GetComponent<Projectile>().m_hitEffects));
            Assert.Contains("sfx_icestaff_start", Names(attack.m_startEffect));
            Assert.Contains("SeaPoisonStaff_release", Names(attack.m_triggerEffect));

            // The cast's eitr and stamina costs are taken at once, before any frame runs.
            Assert.True(player.StartAttack(null, false));
            Assert.Equal((137f, 128f), (player.GetEitr(), player.GetStamina()));
            Host.RunFrames(10);
            Assert.NotEmpty(World.Live("fx_float_hitwater"));
            // Ten frames are enough for the bolt to land: one stack, one hit effect and two pools.
            Assert.Equal("1", World.Stacks(fish));
            var impact = World.Live("SeaPoisonStaff_hit").Single().transform.position;
            var pools = World.Live("SeaPoisonStaff_puddle");
            Assert.Equal(2, pools.Count);
            // Measured flat, each pool lies 0.8 to 2.5 m from the impact, so the pools spill
            // around it rather than on it.
            foreach (var pool in pools)
                Assert.InRange(Vector3.Distance(new Vector3(impact.x, 0f, impact.z), new Vector3(pool.transform.position.x, 0f, pool.transform.position.z)), 0.8f, 2.5f);

            // The fish wanders into a pool: frost 15 and one more stack a second.
            fish.transform.position = pools[0].transform.position;
            var health = fish.GetHealth();
            // The 40 frames give two ticks, which is 30 health, and take the stacks from 1 to 3.
            Host.RunFrames(40);
            Assert.Equal(health - 30f, fish.GetHealth());
            Assert.Equal("3", World.Stacks(fish));
        }

        [Fact]
        public void SecondaryOpensAWhirlpoolAtTheCrosshairThatShovesPullsAndSwirls()
        {
            World.Boot();
            var player = Host.Player;
            var near = Host.Spawn("Greydwarf", new Vector3(0f, 31f, -1.5f));
            var fish = Host.Spawn("CatFish_RtD", new Vector3(0f, 31f, 14f));
            player.SetLookDir(new Vector3(0f, 31f, 10f) - player.GetEyePoint());
            var spin = player.GetCurrentWeapon().m_shared.m_secondaryAttack;
            Assert.Equal(("sfx_watercastAOE_RtD_new", "sfx_watercastImpact_RtD_new"), (Names(spin.m_startEffect), Names(spin.m_triggerEffect)));
            Assert.NotNull(player.GetCurrentWeapon().m_dropPrefab.transform.Find("attach/default/SeaShardArsenal_trail").GetComponent<MeleeWeaponTrail>());

            // The shove happens before any frame runs: the Greydwarf at z -1.5 is thrown 4 m out
            // to -5.5.
            Assert.True(player.StartAttack(null, true));
            Assert.Equal((120f, 117f), (player.GetEitr(), player.GetStamina()));
            Assert.Equal(-5.5f, near.transform.position.z, 0.01f);
            // Whirlpool and shoal both sit on the ground at the crosshair, z 10.
            Near(new Vector3(0f, 31f, 10f), World.Live("SeaPoisonStaff_whirlpool").Single().transform.position);
            Near(new Vector3(0f, 31f, 10f), World.Live("SeaPoisonStaff_shoal").Single().transform.position);
            Host.RunFrames(40);
            // Over 40 frames the fish at z 14 is pulled to between 10 and 11.
            Assert.InRange(fish.transform.position.z, 10f, 11f);
            Assert.NotNull(World.Stacks(fish));
            // By 125 frames the whirlpool has ended in exactly one spin burst that staggers the
            // fish.
            Host.RunFrames(85);
            Assert.Single(World.Live("SeaPoisonStaff_spinburst"));
            Assert.True(fish.IsStaggering());
        }

        [Fact]
        public void BlockingShowsTheWaterGuardAndAPerfectParryThrowsTheAttackerBack()
        {
            World.Boot();
            var player = Host.Player;
            var guard = player.GetComponentInChildren<StaffWaterGuard>();
            // The guard's particles play a frame after blocking starts and stop a frame after it
            // ends.
            player.SetBlocking(true);
            Host.RunFrames(1);
            Assert.All(World.Get<ParticleSystem[]>(guard, "_particles"), p => Assert.True(p.isPlaying));
            player.SetBlocking(false);
            Host.RunFrames(1);
            Assert.All(World.Get<ParticleSystem[]>(guard, "_particles"), p => Assert.False(p.isPlaying));

            var attacker = Host.Spawn("Greydwarf", new Vector3(0f, 31f, 2f));
            // A hit one frame after raising is a perfect parry: the attacker at z 2 is thrown to 5
            // and gets two stacks, and the player keeps 100 health.
            Strike(attacker);
            Assert.Equal(5f, attacker.transform.position.z, 0.01f);
            Assert.Equal("2", World.Stacks(attacker));
            Assert.Equal(100f, player.GetHealth());
        }

        [Fact]
        public void StaffWearsTheRootsModelWithAGlowingHeadAndItsOwnIcon()
        {
            World.Boot();
            var staff = ObjectDB.instance.GetItemPrefab("SeaShardStaff_RtD");
            var model = staff.transform.Find("attach/default");
            var materials = model.GetComponent<MeshRenderer>().sharedMaterials;
            // Slot order matters: slot 0 must be the body material and slot 1 the glow whose
            // emission color is fixed here.
            Assert.StartsWith("TentacleStaff_mat", materials[0].name);
            Assert.StartsWith("TentacleStaff_Glow_Mat", materials[1].name);
            Assert.Equal(new Color(0.11f, 0.73f, 0.69f, 0.75f), materials[1].GetColor("_EmissionColor"));
            Assert.NotNull(model.Find("SeaShardArsenal_head").GetComponent<Light>());
            var icon = Assert.Single(staff.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons);
            // The custom icon is 128 wide; with Custom staff icon off, the icon has another width.
            Assert.Equal(128, icon.texture.width);

            World.Boot(dir => File.WriteAllText(World.ConfigFile(dir), "[Visuals]\nCustom staff icon = false\n"));
            icon = ObjectDB.instance.GetItemPrefab("SeaShardStaff_RtD").GetComponent<ItemDrop>().m_itemData.m_shared.m_icons[0];
            Assert.NotEqual(128, icon.texture.width);
        }

        [Fact]
        public void WhirlpoolAimsAtTheCrosshairGroundWithinRange()
        {
            World.Boot();
            var player = Host.Player;
            // A box on the character layer sits 2 m ahead at chest height, and the aim results
            // below must still reach the ground past it.
            var shield = new GameObject("guard") { layer = LayerMask.NameToLayer("character") };
            shield.transform.SetParent(player.transform, false);
            shield.transform.localPosition = new Vector3(0f, 1.3f, 2f);
            shield.AddComponent<BoxCollider>();
            // Aim sets the look direction and asks AimPoint for a ground point within 25 m.
            Vector3 Aim(Vector3 look) { player.SetLookDir(look); return Plugin.AimPoint(player, 25f); }

            Near(new Vector3(0f, 31f, 10f), Aim(new Vector3(0f, 31f, 10f) - player.GetEyePoint()));
            // A look at z 30 is cut to the 25 m range, and a shallow look along +x gives 25 m on
            // x.
            Near(new Vector3(0f, 31f, 25f), Aim(new Vector3(0f, 31f, 30f) - player.GetEyePoint()));
            Near(new Vector3(25f, 31f, 0f), Aim(new Vector3(1f, 0.2f, 0f)));
            // From 100 m up, looking straight down, the point is 25 m along the player's facing,
            // +x after the 90° turn, at the player's height.
            player.transform.position = new Vector3(0f, 100f, 0f);
            player.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
            Near(new Vector3(25f, 100f, 0f), Aim(Vector3.down));
        }

        [Fact]
        public void WhirlPulsesPullEnemiesByAtMostOneAndAHalfMetresAndTheCloseStaggers()
        {
            World.Boot();
            var centre = new Vector3(0f, 31f, 50f);
            Character At(string prefab, float x) => Host.Spawn(prefab, centre + new Vector3(x, 0f, 0f));
            var (two, four, ten, near, boss, friend) =
                (At("Greydwarf", 2f), At("Greydwarf", -4f), At("Greydwarf", 10f), At("Greydwarf", -1.1f), At("Belzor_RtD", 0f), At("Greydwarf", 0f));
            boss.transform.position += Vector3.forward * 4f;
            friend.transform.position += Vector3.back * 4f;
            friend.SetTamed(true);
            // The Greydwarf at 2 ends at the centre, the ones at -4 and 10 move 2.45 m inward, and
            // the one at -1.1 stays. The boss and the tamed Greydwarf do not move.
            Plugin.Instance.WhirlPulse(Host.Player, centre, 20f, false);
            // The stand-in moves a character pushForce * 0.05: travel 1 pulls 2 m, the capped 1.5 about 2.45 m.
            Assert.Equal(0f, two.transform.position.x, 0.01f);
            Assert.Equal(-1.55f, four.transform.position.x, 0.01f);
            Assert.Equal(7.55f, ten.transform.position.x, 0.01f);
            Assert.Equal(-1.1f, near.transform.position.x, 0.01f);
            Assert.Equal(54f, boss.transform.position.z, 0.01f);
            Assert.Equal(46f, friend.transform.position.z, 0.01f);
            // A pulse with false staggers no one. With true the Greydwarf at 10 staggers, while
            // the boss and the tamed one do not.
            Assert.False(ten.IsStaggering());

            Plugin.Instance.WhirlPulse(Host.Player, centre, 20f, true);
            Assert.True(ten.IsStaggering());
            Assert.False(boss.IsStaggering());
            Assert.False(friend.IsStaggering());
        }

        [Fact]
        public void StaffParryNeedsAPerfectBlockWithinFiveMetresAndRestsASecond()
        {
            World.Boot();
            var enemy = Host.Spawn("Greydwarf", new Vector3(0f, 31f, 2f));
            var far = Host.Spawn("Greydwarf", new Vector3(0f, 31f, 5.5f));
            // A strike 10 frames after raising is no perfect block, and the Greydwarf at 5.5 m is
            // past five metres, so neither is thrown and neither starts the rest.
            Strike(enemy, 10);
            Strike(far);
            Assert.Equal((2f, 5.5f), (enemy.transform.position.z, far.transform.position.z));
            Strike(enemy);
            Assert.Equal(5f, enemy.transform.position.z, 0.01f);
            enemy.transform.position = new Vector3(0f, 31f, 2f);
            // A perfect parry right after a throw is ignored. After 30 frames the next one throws
            // again, so the rest ends within that time.
            Strike(enemy);
            Assert.Equal(2f, enemy.transform.position.z);
            Host.RunFrames(30);
            Strike(enemy);
            Assert.Equal(5f, enemy.transform.position.z, 0.01f);
        }
    }
}
