// Boots the stand-in game with the mods, then plays a short scene: three water bolts and a whirlpool at a CatFish.
using System;
using UnityEngine;

namespace Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Host.Boot(args.Length > 0 ? args[0] : "./BepInEx/config");
            var player = Host.Player;
            var fish = Host.Spawn("CatFish_RtD", new Vector3(0f, 31f, 8f));
            // Aims from the eye point to the fish's centre, so the bolts below fly straight at it.
            player.SetLookDir((fish.GetCenterPoint() - player.GetEyePoint()).normalized);
            for (var i = 0; i < 3; i++)
            {
                player.StartAttack(null, false);
                // Twenty frames, two thirds of a second at the default 1/30 step, pass between
                // bolts.
                Host.RunFrames(20);
            }
            player.StartAttack(null, true);
            Host.RunFrames(150);
            // Unity's overloaded == makes a destroyed fish compare equal to null. A CatFish
            // removed on death is therefore reported as dead rather than read.
            var depths = fish != null ? fish.GetSEMan().GetStatusEffect("SeaShardDepths".GetStableHashCode()) : null;
            Console.WriteLine($"CatFish_RtD: health {(fish != null ? $"{fish.GetHealth():0}/{fish.m_health:0}" : "dead")}, " +
                $"Icy Water stacks {(depths != null && depths.GetIconText() != "" ? depths.GetIconText() : "0")}; player eitr {player.GetEitr():0}/{player.m_maxEitr:0}");
        }
    }
}
