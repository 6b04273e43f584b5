/*
 * Hooks the game's raven so that Munin is taken over as TyrRaven's messenger, with its text and
 * landing spot supplied by this mod. Awake hands Munin to TyrRaven.SnatchMunin. Each spawn check
 * first runs the location triggers, which may queue texts. GetBestText then returns TyrRaven's
 * queue head for that raven, and FindSpawnPoint picks a spot ahead of the local player. For any
 * other raven, each prefix returns true and the game's code runs.
 */
using HarmonyLib;
using UnityEngine;

namespace ZalveTro
{
    [HarmonyPatch(typeof(Raven), "Awake")]
    internal static class Raven_Awake_Patch
    {
        private static bool Prefix(Raven __instance)
        {
            // SnatchMunin keeps only the first Munin. The game's own Awake still runs afterwards.
            if (__instance.m_isMunin)
            {
                TyrRaven.SnatchMunin(__instance);
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(Raven), "CheckSpawn")]
    internal static class Raven_CheckSpawn_Patch
    {
        private static bool Prefix(Raven __instance)
        {
            // Runs before the game's spawn check, so texts queued here are already in TyrRaven's
            // queue when that check runs.
            Triggers.CheckLocationTriggers();
            return true;
        }
    }

    [HarmonyPatch(typeof(Raven), "GetBestText")]
    internal static class Raven_GetBestText_Patch
    {
        private static bool Prefix(Raven __instance, ref Raven.RavenText __result)
        {
            // Returning false skips the game's method. A null from GetText means Askia has nothing
            // to say.
            if (__instance == TyrRaven.r)
            {
                __result = TyrRaven.GetText();
                return false;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(Raven), "FindSpawnPoint")]
    internal static class Raven_FindSpawnPoint_Patch
    {
        private static bool Prefix(Raven __instance, ref bool __result, ref Vector3 point, ref GameObject landOn)
        {
            if (__instance == TyrRaven.r)
            {
                // Upper height limit. The point starts at y -999, so the first valid hit is taken
                // and only a higher one replaces it.
                float num = 5000f;
                Vector3 position = Player.m_localPlayer.transform.position;
                Vector3 vector = Utils.GetMainCamera().transform.forward;
                vector.y = 0f;
                vector.Normalize();
                point = new Vector3(0f, -999f, 0f);
                landOn = null;
                bool flag = false;
                // Twenty random tries within about 30 degrees of the camera's flat forward
                // direction, 5 units short of m_spawnDistance up to m_spawnDistance ahead (5 to 10
                // units for Askia).
                for (int i = 0; i < 20; i++)
                {
                    Vector3 vector2 = Quaternion.Euler(0f, (float)UnityEngine.Random.Range(-30, 30), 0f) * vector;
                    Vector3 vector3 = position + vector2 * UnityEngine.Random.Range(__instance.m_spawnDistance - 5f, __instance.m_spawnDistance);
                    // A hit must be above water, higher than the best so far, below 5000, on
                    // ground whose normal points mostly up (y > 0.5), and within 2 units of the
                    // player's height. The highest such hit wins, and __result is false if none
                    // qualifies.
                    if (ZoneSystem.instance.GetSolidHeight(vector3, out float num2, out Vector3 vector4, out GameObject gameObject) && num2 > ZoneSystem.instance.m_waterLevel && num2 > point.y && num2 < num && vector4.y > 0.5f && Mathf.Abs(num2 - position.y) < 2f)
                    {
                        vector3.y = num2;
                        point = vector3;
                        landOn = gameObject;
                        flag = true;
                    }
                }
                __result = flag;
                return false;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(Raven), "RegisterStaticText")]
    internal static class Raven_RegisterStaticText_Patch
    {
        private static System.Collections.Generic.List<string> blockHugin = new System.Collections.Generic.List<string>();

        private static bool Prefix(Raven.RavenText text)
        {
            // A text whose key is listed is never registered, because returning false skips the
            // game's method.
            if (blockHugin.Contains(text.m_key))
            { // Disable Hugin's tutorial messages
                return false;                
            }
            return true;
        }
    }


}
