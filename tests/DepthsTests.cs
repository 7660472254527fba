/*
 * Exercises the icy-water depths status through damageless feeder hits from the player. It checks
 * the stack counts, read as text through World.Stacks, and the slow and heavy wet visual at three
 * stacks. It also checks the burst into a geyser at five, the lockout after a burst, the boss
 * exemptions and the shoal's rate limit. Each test calls World.Boot first, so the world is fresh
 * and Host.Player exists before Soak names it as attacker.
 */
using Example;
using SeaShardArsenal;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class DepthsTests
    {
        // A damageless hit from the player carrying a feeder, as pools, whirlpool, shoal and parry deliver them.
        static void Soak(Character target, string feeder)
        {
            // A skill level of 50 is what the geyser damage scales by: lerp(0.4, 1, 50 / 100) =
            // 0.7.
            var hit = new HitData { m_statusEffectHash = feeder.GetStableHashCode(), m_skillLevel = 50f };
            hit.SetAttacker(Host.Player);
            target.Damage(hit);
        }

        [Fact]
        public void IcyWaterStacksFromEachFeederSlowsDripsAndBurstsIntoAGeyser()
        {
            World.Boot();
            var fish = Host.Spawn("CatFish_RtD", new Vector3(0f, 31f, 10f));
            Soak(fish, Plugin.PuddleFeedName);
            Soak(fish, Plugin.WhirlFeedName);
            // Two different feeders each add one stack, and the heavy wet visual is not attached
            // until the third.
            Assert.Equal("2", World.Stacks(fish));
            Assert.Null(fish.transform.Find("vfx_Wet_SeaShardHeavy(Clone)"));
            Soak(fish, Plugin.ShoalFeedName);
            Assert.Equal("3", World.Stacks(fish));
            // Three stacks already slow the target by 0.18 but do not stagger it; the stagger
            // comes only with the burst.
            Assert.Equal(-0.18f, World.Depths(fish).m_speedModifier, 0.001f);
            Assert.NotNull(fish.transform.Find("vfx_Wet_SeaShardHeavy(Clone)"));
            Assert.False(fish.IsStaggering());

            // The parry adds two: five bursts into a geyser of 56 frost x lerp(0.4, 1, 50 / 100).
            Soak(fish, Plugin.ParryFeedName);
            // 56 × 0.7 = 39.2 frost comes off the fish's 1200 health.
            Assert.Equal(1200f - 39.2f, fish.GetHealth(), 0.01f);
            Assert.True(fish.IsStaggering());
            // The burst clears the state entirely: no stack text and no slow remain, rather than
            // five stacks being taken off.
            Assert.Equal("", World.Stacks(fish));
            Assert.Equal(0f, World.Depths(fish).m_speedModifier);
            Assert.NotEmpty(World.Live("SeaShard_geyser"));
        }

        [Fact]
        public void ABurstEmptiesTheStacksAndIgnoresFeedsForThreeSecondsAndBossesStayUnslowedAndUnstaggered()
        {
            World.Boot();
            var fish = Host.Spawn("CatFish_RtD", new Vector3(0f, 31f, 10f));
            var boss = Host.Spawn("Belzor_RtD", new Vector3(10f, 31f, 10f));
            // Four puddle soaks leave both targets one stack short of a burst.
            for (var i = 0; i < 4; i++)
            {
                Soak(fish, Plugin.PuddleFeedName);
                Soak(boss, Plugin.PuddleFeedName);
            }
            Assert.Equal(("4", "4"), (World.Stacks(fish), World.Stacks(boss)));
            // The boss carries stacks but never gets the speed modifier.
            Assert.Equal(0f, World.Depths(boss).m_speedModifier);

            // Feeding three onto four passes five, so the fish bursts and its stacks empty at
            // once.
            World.Depths(fish).Feed(3, 0f);
            Assert.Equal("", World.Stacks(fish));
            // The lockout ends between 87 and 91 frames after the burst: a feed after 87 frames is
            // ignored, one after 91 counts.
            Host.RunFrames(87);
            World.Depths(fish).Feed(1, 0f);
            Assert.Equal("", World.Stacks(fish));
            Host.RunFrames(4);
            World.Depths(fish).Feed(1, 0f);
            Assert.Equal("1", World.Stacks(fish));

            var health = boss.GetHealth();
            // This fifth stack bursts on the boss, so it loses health but is not staggered.
            Soak(boss, Plugin.PuddleFeedName);
            Assert.True(boss.GetHealth() < health);
            Assert.False(boss.IsStaggering());
        }

        [Fact]
        public void TheShoalFeedsOncePerTwoSecondsAndAParryStartsFreshDepthsAtTwo()
        {
            World.Boot();
            var fish = Host.Spawn("CatFish_RtD", new Vector3(0f, 31f, 10f));
            // A parry on a target with no depths starts it at two, not one.
            Soak(fish, Plugin.ParryFeedName);
            Assert.Equal("2", World.Stacks(fish));
            // The first shoal soak takes the stacks to three. The second, at once, and the third,
            // 45 frames later, add nothing, while the fourth, 61 frames after the first, counts.
            Soak(fish, Plugin.ShoalFeedName);
            Soak(fish, Plugin.ShoalFeedName);
            Host.RunFrames(45);
            Soak(fish, Plugin.ShoalFeedName);
            Assert.Equal("3", World.Stacks(fish));
            Host.RunFrames(16);
            Soak(fish, Plugin.ShoalFeedName);
            Assert.Equal("4", World.Stacks(fish));

            // A shoal's hits in one moment on a target with no depths yet add one stack together.
            var fresh = Host.Spawn("CatFish_RtD", new Vector3(5f, 31f, 10f));
            Soak(fresh, Plugin.ShoalFeedName);
            Soak(fresh, Plugin.ShoalFeedName);
            Assert.Equal("1", World.Stacks(fresh));
        }
    }
}
