/*
 * Checks the sea gear: the shield's parry wave and blocked-melee splash with their cooldowns, and
 * the harpoon and staff balance after Apply. It also checks the drop chances and the textures and
 * icons each item wears. Foe spawns Greydwarfs level with the player. ShieldUp boots, swaps the
 * staff for the shield and raises it. Strike sends a blockable 5-slash hit from the given
 * character at the player. Toggling SetBlocking off and on restarts the raise, so the next strike
 * is a parry; a strike without it is a plain block.
 */
using System.Linq;
using Example;
using SeaShardArsenal;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class GearTests
    {
        static Character Foe(float x, float z) => Host.Spawn("Greydwarf", new Vector3(x, 31f, z));

        // The staff takes both hands: it goes to the bag for the shield. The long frame ends any earlier cooldown.
        static Player ShieldUp()
        {
            World.Boot();
            Host.RunFrames(1, 6f);
            var p = Host.Player;
            p.UnequipItem(p.GetCurrentWeapon());
            Host.Equip("SeaScaleShield_RtD");
            p.SetBlocking(true);
            return p;
        }

        static void Strike(Character by, bool ranged = false)
        {
            var hit = new HitData { m_blockable = true, m_ranged = ranged };
            hit.m_damage.m_slash = 5f;
            hit.SetAttacker(by);
            Host.Player.Damage(hit);
        }

        [Fact]
        public void ShieldParryWaveHitsAroundAndABlockedMeleeHitSplashesTheAttacker()
        {
            ShieldUp();
            var s = World.Shared("SeaScaleShield_RtD");
            // These use the same rounding that LoadTests checks: 132 becomes 152 and 1.5 becomes
            // 1.73.
            Assert.Equal((152f, 1.73f, 58f, -0.05f), (s.m_blockPower, s.m_timedBlockBonus, s.m_deflectionForce, s.m_movementModifier));
            Character near = Foe(2f, 0f), attacker = Foe(0f, 4f);
            var slow = "SeaShardParrySlowed".GetStableHashCode();
            // The first strike after raising is a parry. Within 30 frames its wave has hit the
            // Greydwarf 2 m away, taking it to 10, pushed it past x 3 and slowed it, while the
            // attacker keeps 40.
            Strike(attacker);
            Host.RunFrames(30);
            Assert.Equal(10f, near.GetHealth());
            Assert.True(near.transform.position.x > 3f && near.GetSEMan().HaveStatusEffect(slow));
            Assert.Equal(40f, attacker.GetHealth());
            // Without a fresh raise this is a plain block, so the splash hits the melee attacker
            // instead: 40 to 10, pushed past z 4 and slowed.
            Strike(attacker);
            Assert.Equal(10f, attacker.GetHealth());
            Assert.True(attacker.transform.position.z > 4f && attacker.GetSEMan().HaveStatusEffect(slow));
        }

        [Fact]
        public void ParryWaveWaitsFiveSecondsForTheLocalPlayerAndTheSplashOnceASecondForNearMeleeHits()
        {
            var p = ShieldUp();
            Character a = Foe(0f, 4f), far = Foe(0f, 6f), b = Foe(-4f, 0f);
            // Called directly with a foe rather than the local player, ReleaseParryWave returns
            // false.
            Assert.False(Plugin.Instance.ReleaseParryWave(a));
            // This parry releases a wave. The 4.5-second frame keeps the next parry inside the
            // five-second wait, so d, 2 m away, keeps 40 through it.
            Strike(far);
            Host.RunFrames(1, 4.5f);
            var d = Foe(2f, 0f);
            p.SetBlocking(false);
            p.SetBlocking(true);
            Strike(far);
            Host.RunFrames(30);
            Assert.Equal(40f, d.GetHealth());
            p.SetBlocking(false);
            p.SetBlocking(true);
            // After 30 more frames the five seconds have passed, so this parry's wave reaches d,
            // while a, the parried attacker 4 m off, is not hit.
            Strike(a);
            Host.RunFrames(30);
            Assert.Equal((10f, 40f), (d.GetHealth(), a.GetHealth()));
            // As plain blocks, a ranged hit from a and a melee hit from far, 6 m out, both leave
            // their attackers untouched.
            Strike(a, true);
            Strike(far);
            Assert.Equal((40f, 40f), (a.GetHealth(), far.GetHealth()));
            // The splash hits a. Its one-second rest still holds after 27 frames but not after 31,
            // so only the second strike from b splashes.
            Strike(a);
            Host.RunFrames(27);
            Strike(b);
            Assert.Equal((10f, 40f), (a.GetHealth(), b.GetHealth()));
            Host.RunFrames(4);
            Strike(b);
            Assert.Equal(10f, b.GetHealth());
        }

        [Fact]
        public void HarpoonCarriesItsBalanceAndDropsFromFishFolkAndAlwaysFromBelzor()
        {
            World.Boot();
            var s = World.Shared("SeaShardSpear_RtD");
            // Apply clears the per-level pierce set here and rewrites the base damage to 136
            // pierce and 60 poison.
            s.m_damagesPerLevel.m_pierce = 6f;
            World.Call("Apply");
            Assert.Equal((136f, 60f, 0f), (s.m_damages.m_pierce, s.m_damages.m_poison, s.m_damagesPerLevel.m_pierce));
            Assert.Equal((76f, 2.3f, 23f, 16f, 18f),
                (s.m_blockPower, s.m_timedBlockBonus, s.m_deflectionForce, s.m_attack.m_attackStamina, s.m_secondaryAttack.m_attackStamina));
            var spear = ZNetScene.instance.GetPrefab("SeaShardSpear_RtD");
            // Single also proves that each creature's drop table holds exactly one harpoon entry:
            // 0.05 for the fish folk and 1 for Belzor.
            foreach (var name in new[] { "CatFish_RtD", "Reptile_RtD", "MirLizard_RtD", "MirRake_RtD", "Belzor_RtD" })
                Assert.Equal(name == "Belzor_RtD" ? 1f : 0.05f,
                    ZNetScene.instance.GetPrefab(name).GetComponent<CharacterDrop>().m_drops.Single(d => d.m_prefab == spear).m_chance);
        }

        [Fact]
        public void StaffAndCapeCarryTheirBalance()
        {
            World.Boot();
            var staff = World.Shared("SeaShardStaff_RtD");
            // As with the harpoon, Apply zeroes the per-level frost, and 112 frost is the staff's
            // entire damage.
            staff.m_damagesPerLevel.m_frost = 9f;
            World.Call("Apply");
            Assert.Equal((112f, 112f, 0f), (staff.m_damages.m_frost, staff.m_damages.GetTotalDamage(), staff.m_damagesPerLevel.m_frost));
            Assert.Equal((55f, 2.3f, 23f), (staff.m_blockPower, staff.m_timedBlockBonus, staff.m_deflectionForce));
            var cape = World.Shared("SeaFareCape_RtD");
            Assert.Equal((14f, 2.3f), (cape.m_armor, cape.m_armorPerLevel));
        }

        [Fact]
        public void HarpoonShieldCapeAndBeltWearTheirTexturesAndIcons()
        {
            World.Boot();
            // Each item needs a material whose main texture is the look name plus _albedo, tinted
            // white, and exactly one icon named icon_ plus the look name. Only the cape must also
            // keep a material whose name starts with CapeAsksvin.
            foreach (var (item, look) in new[] { ("SeaShardSpear_RtD", "spear"), ("SeaScaleShield_RtD", "shield"), ("SeaFareCape_RtD", "cape"), ("OceanBelt_RtD", "belt") })
            {
                var m = ObjectDB.instance.GetItemPrefab(item).GetComponentInChildren<Renderer>(true).sharedMaterial;
                Assert.Equal((look + "_albedo", Color.white), (m.mainTexture.name, m.color));
                Assert.Equal("icon_" + look, Assert.Single(World.Shared(item).m_icons).texture.name);
                Assert.True(item != "SeaFareCape_RtD" || m.name.StartsWith("CapeAsksvin"));
            }
        }
    }
}
