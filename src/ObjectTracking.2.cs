/*
 * Keeps sets of live dungeon generators, offering bowls and boss stones, and places build
 * exclusion zones around those objects and some other world structures as they wake or start. Each
 * patch takes its radius from BuildExclusion's synced settings, so those entries must exist before
 * any of these objects load. Dungeons leave their set when cleared, while offering bowls and boss
 * stones are never removed here.
 */
using System;
using System.Collections.Generic;

using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;

using UnityEngine;
using System.Linq;


namespace ZalveTro
{
    public class ObjectTracking
    {
        /// <summary>
        /// Hash sets, so a repeated add of the same instance stores it once.
        /// </summary>
        public static ISet<DungeonGenerator> dungeons = new HashSet<DungeonGenerator>();
        public static ISet<OfferingBowl> offeringBowls = new HashSet<OfferingBowl>();
        public static ISet<BossStone> bossStones = new HashSet<BossStone>();

        [HarmonyPatch(typeof(DungeonGenerator), "Awake")]
        private static class DungeonGenerator_Awake_Patch
        {
            private static void Postfix(DungeonGenerator __instance)
            {
                dungeons.Add(__instance);
                // A generator with any of these four theme flags gets the dungeon radius; other
                // themes are only tracked.
                if (__instance.m_themes.HasFlag(Room.Theme.Crypt) ||
                    __instance.m_themes.HasFlag(Room.Theme.ForestCrypt) ||
                    __instance.m_themes.HasFlag(Room.Theme.SunkenCrypt) ||
                    __instance.m_themes.HasFlag(Room.Theme.Cave))
                {
                    BuildExclusion.SetupBuildExclusion(__instance.gameObject, BuildExclusion._dungeonExclusionRadius.Value);
                }                
            }
        }

        [HarmonyPatch(typeof(DungeonGenerator), "Clear")]
        private static class DungeonGenerator_Clear_Patch
        {
            private static void Postfix(DungeonGenerator __instance)
            {
                dungeons.Remove(__instance);
            }
        }

        [HarmonyPatch(typeof(OfferingBowl), "Awake")]
        private static class OfferingBowl_Awake_Patch
        {
            private static void Postfix(OfferingBowl __instance)
            {
                offeringBowls.Add(__instance);
                BuildExclusion.SetupBuildExclusion(__instance.gameObject, BuildExclusion._bossSummonExclusionRadius.Value);
            }
        }

        [HarmonyPatch(typeof(BossStone), "Start")]
        private static class BossStone_Start_Patch
        {
            private static void Postfix(BossStone __instance)
            {
                bossStones.Add(__instance);
                BuildExclusion.SetupBuildExclusion(__instance.gameObject, BuildExclusion._bossHookExclusionRadius.Value);
            }
        }

        [HarmonyPatch(typeof(Destructible), "Start")]
        private static class Destructible_Start_Patch
        {
            /// <summary>
            /// Stable hashes of three prefab names, compared against the prefab hash stored in each
            /// destructible's ZDO.
            /// </summary>
            static List<int> JCBossPrefabHashes = new List<int> { 
                "Crystal_Soul_Reaper_Cage".GetStableHashCode(),
                "Crystal_Flame_Reaper_Cage".GetStableHashCode(),
                "Crystal_Frost_Reaper_Cage".GetStableHashCode()
            };

            private static void Postfix(Destructible __instance)
            {
                // Objects without a valid network view or ZDO cannot be identified and are
                // skipped.
                if (!__instance.m_nview.IsValid() || __instance.m_nview.GetZDO() == null)
                {
                    return;
                }

                int prefab = __instance.m_nview.GetZDO().GetPrefab();
                if (JCBossPrefabHashes.Contains(prefab))
                {
                    BuildExclusion.SetupBuildExclusion(__instance.gameObject, BuildExclusion._JCWorldBossExclusionRadius.Value);
                }
            }
        }

        [HarmonyPatch(typeof(LocationProxy), "Awake")]
        private static class LocationProxy_Awake_Patch
        {
            /// <summary>
            /// Stable hashes of specific location names, compared against the location hash stored
            /// on each proxy's ZDO.
            /// </summary>
            static List<int> proxyHashes = new List<int> {
                "DrakeNest01".GetStableHashCode(),
                "Mistlands_DvergrBossEntrance1".GetStableHashCode(),
                "Mistlands_DvergrTownEntrance1".GetStableHashCode(),
                "Mistlands_DvergrTownEntrance2".GetStableHashCode(),
                "MountainCave02".GetStableHashCode()
            };

            private static void Postfix(LocationProxy __instance)
            {
                if (__instance.m_nview == null || !__instance.m_nview.IsValid() || __instance.m_nview.GetZDO() == null)
                {
                    return;
                }

                int location = __instance.m_nview.GetZDO().GetInt(ZDOVars.s_location);
                if (proxyHashes.Contains(location))
                {
                        // These nests and entrances use the same radius as dungeons.
                        BuildExclusion.SetupBuildExclusion(__instance.gameObject, BuildExclusion._dungeonExclusionRadius.Value);
                }
            }
        }
    }
}
