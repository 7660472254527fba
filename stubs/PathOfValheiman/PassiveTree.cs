// Stand-in for the Path of Valheiman mod (thralls, eitr reserve, belts, gear levels). Not its code.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using PassiveTree;
using PassiveTree.Gear;
using UnityEngine;

namespace PathOfValheiman
{
    [BepInPlugin("treextr.pathofvalheiman", "Path of Valheiman", "1.0.0")]
    public class PovPlugin : BaseUnityPlugin
    {
        const string Guid = "treextr.pathofvalheiman";

        // A fresh session: no thralls, holds or belts; eitr held for thralls is taken off GetEitr.
        private void Awake()
        {
            Minions.Reset();
            MinionReserve.Reset();
            EquipmentApi.Reset();
            var harmony = new Harmony(Guid);
            harmony.UnpatchAll(Guid);
            harmony.Patch(AccessTools.Method(typeof(Player), nameof(Player.GetEitr)),
                postfix: new HarmonyMethod(typeof(PovPlugin), nameof(FreeEitr)));
        }

        static void FreeEitr(Player __instance, ref float __result) =>
            __result = Mathf.Max(0f, __result - MinionReserve.Held(__instance.GetPlayerID()));
    }
}

namespace PassiveTree
{
    public static class Minions
    {
        static readonly HashSet<string> Thralls = new();

        public static void Tag(GameObject prefab) => Thralls.Add(prefab.name);

        internal static void Reset() => Thralls.Clear();
    }

    // A thrall's life: counts down from its ZDO and unsummons it at the end.
    public class MinionLife : MonoBehaviour
    {
        float _life;
        bool _begun;

        internal bool Ended { get; private set; }

        public void Begin()
        {
            _life = GetComponent<ZNetView>().GetZDO().GetFloat("pt_minion_life", 0f);
            _begun = true;
        }

        private void Update()
        {
            if (!_begun || Ended)
            {
                return;
            }
            _life = Mathf.Max(0f, _life - Time.deltaTime);
            GetComponent<ZNetView>().GetZDO().Set("pt_minion_life", _life);
            if (_life <= 0f)
            {
                Dismiss();
            }
        }

        // The game's Tameable answers the RPC: effect, then removal.
        public void Dismiss()
        {
            if (Ended)
            {
                return;
            }
            Ended = true;
            GetComponent<ZNetView>().InvokeRPC(ZNetView.Everybody, "RPC_UnSummon");
        }

        public static bool IsActive(Character c)
        {
            MinionLife life = c != null && !c.IsDead() ? c.GetComponent<MinionLife>() : null;
            return life != null && life._begun && !life.Ended;
        }
    }

    // Eitr held for living thralls, taken off their keeper's free eitr.
    public static class MinionReserve
    {
        static readonly List<(ZDOID Id, float Eitr, float Until)> Holds = new();

        public static void Hold(ZDOID id, float eitr, float life, bool refundOnEnd)
        {
            Holds.RemoveAll(h => h.Id.Equals(id));
            Holds.Add((id, eitr, Time.time + life));
        }

        public static float Held(long playerID)
        {
            float held = 0f;
            Holds.RemoveAll(h => Thrall(h.Id, h.Until) == null);
            foreach (var hold in Holds)
            {
                if (Thrall(hold.Id, hold.Until).GetZDO().GetLong("pt_minion_keeper", 0L) == playerID)
                {
                    held += hold.Eitr;
                }
            }
            return held;
        }

        // The thrall's view while it lives (its MinionLife, or failing that the hold's time, not over).
        static ZNetView Thrall(ZDOID id, float until)
        {
            GameObject go = ZNetScene.instance?.FindInstance(id);
            if (go == null)
            {
                return null;
            }
            Character character = go.GetComponent<Character>();
            MinionLife life = go.GetComponent<MinionLife>();
            bool alive = (character == null || !character.IsDead()) && (life != null ? !life.Ended : Time.time < until);
            return alive ? go.GetComponent<ZNetView>() : null;
        }

        internal static void Reset() => Holds.Clear();
    }
}

namespace PassiveTree.Gear
{
    public static class EquipmentApi
    {
        static readonly Dictionary<string, int> Belts = new();

        public static void RegisterBelt(string itemName, int foodSlots)
        {
            if (string.IsNullOrEmpty(itemName))
            {
                throw new ArgumentException("belt item name is empty", nameof(itemName));
            }
            if (foodSlots < 1)
            {
                throw new ArgumentException("a belt needs at least one food slot", nameof(foodSlots));
            }
            Belts[itemName] = foodSlots;
        }

        public static int FoodSlots(string itemName) => itemName != null && Belts.TryGetValue(itemName, out int slots) ? slots : 0;

        internal static void Reset() => Belts.Clear();
    }
}

namespace PassiveTree.Loot
{
    public static class BiomeLevels
    {
        public static int Of(Heightmap.Biome biome) => biome switch
        {
            Heightmap.Biome.BlackForest => 2,
            Heightmap.Biome.Swamp or Heightmap.Biome.Ocean => 3,
            Heightmap.Biome.Mountain => 4,
            Heightmap.Biome.Plains => 5,
            Heightmap.Biome.Mistlands => 6,
            Heightmap.Biome.AshLands => 7,
            Heightmap.Biome.DeepNorth => 8,
            _ => 1
        };
    }

    public static class CraftLevel
    {
        // An item's gear level: its biome's tier, one more per quality above 1. Sea items come from the Ocean.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int Level(string prefab, int quality)
        {
            Heightmap.Biome biome = prefab != null && prefab.EndsWith("_RtD") ? Heightmap.Biome.Ocean : Heightmap.Biome.Meadows;
            return BiomeLevels.Of(biome) + Math.Max(0, quality - 1);
        }
    }
}
