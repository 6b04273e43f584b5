/*
 * Three server-synced settings for ship water-impact damage. They are copied onto the ship each
 * time ShipControlls handles a control request, just before the original handler runs.
 */
using ServerSync;
using BepInEx.Configuration;
using System;
using HarmonyLib;

namespace ZalveTro
{
    public class ShipMod
    {
        public static ConfigEntry<float> _shipDamageInterval;
        public static ConfigEntry<float> _shipDamage;
        public static ConfigEntry<float> _shipMinDamageForce;

        /// <summary>
        /// Called from Mod.Awake. All three entries sit in the ShipDamage section, with defaults of
        /// a 2 s interval, 10 damage and a minimum force of 2.5.
        /// </summary>
        public static void SetupConfig(Mod instance)
        {
            _shipDamageInterval = instance.SyncedConfig("ShipDamage", "Ship Damage Min Interval (secs)", 2.0f, "Minimum time interval between ship damage occurrences due to water");
            _shipDamage = instance.SyncedConfig("ShipDamage", "Ship Damage", 10.0f, "Damage applied to ships from water forces");
            _shipMinDamageForce = instance.SyncedConfig("ShipDamage", "Ship Damage Min Force", 2.5f, "Minimum water force required before damage is applied");
        }
    }

    [HarmonyPatch(typeof(ShipControlls), "RPC_RequestControl")]
    public class ShipControlsPatch
    {
        public static bool Prefix(ShipControlls __instance)
        {
            if (__instance.m_ship != null)
            {
                // Each value is clamped to a floor: the interval to at least 0.1 s, and damage and
                // force to at least 0. For example, a configured interval of 0 becomes 0.1 and a
                // damage of -5 becomes 0.
                __instance.m_ship.m_minWaterImpactInterval = Math.Max(0.1f, ShipMod._shipDamageInterval.Value);
                __instance.m_ship.m_waterImpactDamage = Math.Max(0.0f, ShipMod._shipDamage.Value);
                __instance.m_ship.m_minWaterImpactForce = Math.Max(0.0f, ShipMod._shipMinDamageForce.Value);
            }

            // Returning true lets the original RPC_RequestControl run with the values just
            // applied.
            return true;
        }
    }
}
