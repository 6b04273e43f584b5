/*
 * Holds server-synced radius settings and marks a game object as a no-build zone by giving it a
 * Location component with that radius. Other patches call SetupBuildExclusion with one of these
 * radii, so SetupConfig must run first.
 */
using HarmonyLib;
using BepInEx.Configuration;
using System;
using System.Linq;
using UnityEngine;

namespace ZalveTro
{
    public class BuildExclusion
    {
        // Configs
        public static ConfigEntry<float> _bossSummonExclusionRadius;
        public static ConfigEntry<float> _bossHookExclusionRadius;
        public static ConfigEntry<float> _dungeonExclusionRadius;
        public static ConfigEntry<float> _JCWorldBossExclusionRadius;

        public static void SetupConfig(Mod instance)
        {
            _bossSummonExclusionRadius = instance.SyncedConfig<float>("BuildExclusion", "Boss Summon Exclusion Radius", 75f, "Build exclusion zone around Boss Summoners (Offering Bowls)");
            _bossHookExclusionRadius = instance.SyncedConfig<float>("BuildExclusion", "Boss Hook Exclusion Radius", 75f, "Build exclusion zone around Boss Trophy Hooks");
            _dungeonExclusionRadius = instance.SyncedConfig<float>("BuildExclusion", "Dungeon Exclusion Radius", 20f, "Build exclusion zone around dungeons (Crypts, Burial Chambers, etc.)");
            _JCWorldBossExclusionRadius = instance.SyncedConfig<float>("BuildExclusion", "JC WorldBoss Exclusion Radius", 30f, "Build exclusion zone around Jewelcrafting WorldBoss events");
        }

        /// <summary>
        /// A new Location gets only the exterior radius and the no-build flag, with area clearing,
        /// random damage and interior all turned off; a negative radius becomes 0.
        /// </summary>
        public static void SetupBuildExclusion(GameObject go, float radius)
        {
            Location loc = go.GetComponent<Location>();
            if (loc == null)
            {
                loc = go.AddComponent<Location>();
                loc.m_exteriorRadius = Math.Max(0, radius);
                loc.m_noBuild = true;
                loc.m_clearArea = false;
                loc.m_applyRandomDamage = false;
                loc.m_hasInterior = false;
            } else
            {
                // An existing radius is only ever enlarged: 20 with a setting of 75 becomes 75,
                // and 100 stays 100.
                loc.m_exteriorRadius = Math.Max(loc.m_exteriorRadius, radius);
                loc.m_noBuild = true;
            }
        }
    }
}
