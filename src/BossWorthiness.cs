/*
 * Tracks per-player worthiness for each boss, gates guardian powers on it, and replaces how
 * creature drops are rolled. A boss death is turned into a short boss name and broadcast with the
 * boss's position. Each client within 150 units of that position records a unique key on its local
 * player. Activating a guardian power at an item stand is refused unless the local player holds
 * the key for that power's boss.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ZalveTro
{
    public class BossWorthiness
    {
        public static string worthyVFX = "vfx_offering";

        public static void RegisterRPC()
        {
            // Must be registered before the death patch broadcasts "MakeWorthy"; the arguments are
            // the boss name and the boss's position.
            ZRoutedRpc.instance.Register<string, Vector3>("MakeWorthy", RPC_MakeWorthy);
        }

        public static string WorthyKey(string bossName)
        {
            // For example, "eikthyr" gives "tyr_eikthyr_worthy", which is the key stored in the
            // player's unique set.
            return "tyr_" + bossName + "_worthy";
        }

        public static bool IsWorthy(Player p, string bossName)
        {
            return p.m_uniques.Contains(WorthyKey(bossName));
        }
        
        public static void MakeWorthy(Player p, string bossName)
        {
            // This check keeps the key from being added twice when both the local call and the
            // routed call arrive.
            if (!p.HaveUniqueKey(WorthyKey(bossName)))
            {
                p.m_uniques.Add(WorthyKey(bossName));
            }
        }
        
        public static string PowerNameToBossName(string powerName)
        {
            // Takes the segment after the first underscore and lowercases it, so a name such as
            // "GP_Eikthyr" gives "eikthyr"; a name with no underscore throws.
            return powerName.Split('_')[1].ToLower();
        }

        public static string BossEventToBossName(string bossEventName)
        {
            // Takes the second underscore-separated segment and maps three event names to boss
            // names, so "boss_goblinking" gives "yagluth"; any other segment passes through
            // unchanged.
            return bossEventName.Split('_')[1]
                .Replace("goblinking", "yagluth")
                .Replace("gdking", "theelder")
                .Replace("dragon", "moder");
        }

        public static void RPC_MakeWorthy(long sender, string bossName, Vector3 bossPosition)
        {
            const float radius = 150;
            
            // The distance is measured in 3D from the local player to where the boss died, and
            // only players strictly within 150 units are marked.
            if (Player.m_localPlayer != null && Vector3.Distance(Player.m_localPlayer.transform.position, bossPosition) < radius)
            {
                MakeWorthy(Player.m_localPlayer, bossName);
            }
        }
    }

    [HarmonyPatch(typeof(Character), "OnDeath")]
    public class Boss_Death_Patch
    {
        public static bool Prefix(Character __instance)
        {
            if (__instance.IsBoss() && !string.IsNullOrEmpty(__instance.m_bossEvent))
            {
                string name = BossWorthiness.BossEventToBossName(__instance.m_bossEvent);
                Vector3 pos = __instance.transform.position;

                // Marks the local client directly, then routes the same call to every peer.
                BossWorthiness.RPC_MakeWorthy(0, name, pos);
                ZRoutedRpc.instance.InvokeRoutedRPC(ZNetView.Everybody, "MakeWorthy", name, pos);
            }

            return true;
        }
    }

    [HarmonyPatch(typeof(ItemStand), "DelayedPowerActivation")]
    public class PowerActivationPatch
    {
        public static bool Prefix(ItemStand __instance)
        {
            // The power's boss name must match the key recorded at the boss death, so a power
            // named "GP_Eikthyr" needs "tyr_eikthyr_worthy".
            if (Player.m_localPlayer != null && !BossWorthiness.IsWorthy(Player.m_localPlayer, BossWorthiness.PowerNameToBossName(__instance.m_guardianPower.m_name)))
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, "The spirit of " + __instance.m_guardianPower.m_name + " does not find you worthy");
                TyrRaven.Message(Messages.notWorthy);
                // Returning false skips the original power activation.
                return false;
            }

            return true;
        }
    }

    [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
    public class CharacterDrop_GenerateDropList_Patch
    {
        public static bool Prefix(CharacterDrop __instance, ref List<KeyValuePair<GameObject, int>> __result)
        {
            List<KeyValuePair<GameObject, int>> dropList = new List<KeyValuePair<GameObject, int>>();
            // Doubles for each level above 1: level 1 gives 1, level 2 gives 2, level 3 gives 4. A
            // missing character uses 1.
            int levelFactor = __instance.m_character == null ? 1 : Mathf.Max(1, (int)Mathf.Pow(2f, __instance.m_character.GetLevel() - 1));

            foreach (CharacterDrop.Drop drop in __instance.m_drops)
            {
                if (drop.m_prefab == null)
                {
                    continue;
                }

                float chance = drop.m_chance;
                if (drop.m_levelMultiplier)
                {
                    // A scaled chance can exceed 1, and then the roll always passes.
                    chance *= levelFactor;
                }

                if (UnityEngine.Random.value <= chance)
                {
                    // Unity's integer Random.Range returns a value from the minimum up to, but not
                    // including, the maximum.
                    int amount = UnityEngine.Random.Range(drop.m_amountMin, drop.m_amountMax);
                    if (drop.m_levelMultiplier)
                    {
                        amount *= levelFactor;
                    }

                    if (drop.m_onePerPlayer)
                    {
                        // Replaces any rolled amount with the number of players within 150 units,
                        // measured horizontally, of the creature's center.
                        amount = Player.GetPlayersInRangeXZ(__instance.m_character.GetCenterPoint(), 150f);
                    }

                    if (amount > 0)
                    {
                        dropList.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, amount));
                    }
                }
            }

            __result = dropList;
            // The original GenerateDropList never runs; this list becomes its result.
            return false;
        }
    }
}
