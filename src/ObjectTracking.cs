/*
 * Keeps static sets of the dungeon generators, offering bowls and boss stones that have started in
 * the scene, filled by Harmony postfixes on their startup methods. Triggers reads these sets to
 * refuse wards placed near them. Each tracked crypt, cave, bowl or stone also becomes a no-build
 * zone through BuildExclusion.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace ZalveTro
{
    // Tracks BossStones, Offering Bowls, and DungeonGenerator prefabs, allowing other
    // patches to query for the presence of such objects, and if present in a target region.
    public class ObjectTracking
    {
        /// <summary>
        /// Only dungeons are removed (on Clear), so the other sets can hold destroyed Unity
        /// objects; readers check each entry for null.
        /// </summary>
        public static ISet<DungeonGenerator> dungeons = new HashSet<DungeonGenerator>();
        public static ISet<OfferingBowl> offeringBowls = new HashSet<OfferingBowl>();
        public static ISet<BossStone> bossStones = new HashSet<BossStone>();

        // Don't build near crypt and cave entrances
        [HarmonyPatch(typeof(DungeonGenerator), "Awake")]
        private static class DungeonGenerator_Awake_Patch
        {
            // Track DungeonGenerators, and block building near crypts and caves
            static void Postfix(DungeonGenerator __instance)
            {
                Debug.Log($"TrackerLog: Adding Dungeon {__instance.gameObject.name} to tracker - theme is {__instance.m_themes}");
                ObjectTracking.dungeons.Add(__instance);

                // m_themes is a flags value. Any of the three crypt themes, or Cave, earns a 20
                // unit zone; dungeons with other themes are tracked but get no zone.
                if(__instance.m_themes.HasFlag(Room.Theme.Crypt) ||
                   __instance.m_themes.HasFlag(Room.Theme.ForestCrypt) ||
                   __instance.m_themes.HasFlag(Room.Theme.SunkenCrypt) ||
                   __instance.m_themes.HasFlag(Room.Theme.Cave))
                {
                    BuildExclusion.SetupBuildExclusion(__instance.gameObject, 20f);
                }
            }
        }

        [HarmonyPatch(typeof(DungeonGenerator), "Clear")]
        private static class DungeonGenerator_Clear_Patch
        {
            static void Postfix(DungeonGenerator __instance)
            {
                Debug.Log("TrackerLog: Removing Dungeon from tracker");
                ObjectTracking.dungeons.Remove(__instance);
            }
        }

        // Don't build near Offering Bowls
        [HarmonyPatch(typeof(OfferingBowl), "Awake")]
        private static class OfferingBowl_Awake_Patch
        {
            static void Postfix(OfferingBowl __instance)
            {
                Debug.Log("TrackerLog: Adding OfferingBowl to tracker");
                ObjectTracking.offeringBowls.Add(__instance);
                // Bowls and boss stones get a 75 unit radius, wider than the one around dungeon
                // entrances.
                BuildExclusion.SetupBuildExclusion(__instance.gameObject, 75f);
            }
        }

        [HarmonyPatch(typeof(BossStone), "Start")]
        private static class BossStone_Start_Patch
        {
            static void Postfix(BossStone __instance)
            {
                Debug.Log("TrackerLog: Adding BossStone to tracker");
                ObjectTracking.bossStones.Add(__instance);
                BuildExclusion.SetupBuildExclusion(__instance.gameObject, 75f);
            }
        }
    }
}
