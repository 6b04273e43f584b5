using HarmonyLib;
using UnityEngine;

namespace ZalveTro
{
    public partial class FirstSpawnOverride
    {
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        public static class Player_OnSpawned_Patch
        {
            public static bool Prefix(Player __instance)
            {
                if(__instance.m_firstSpawn)
                    __instance.transform.position = new Vector3(147.1f, 2512.5f, 770.5f);

                // Must be set up here, as after a character logs in, they need to be able to see Askia.
                if(!Raven.IsInstantiated())
                    GameObject.Instantiate(Tutorial.instance.m_ravenPrefab, Vector3.zero, Quaternion.identity);

                return true;
            }
        }

        // Modify the Valkyrie's arrival to start above the spawn platform, and then fly away
        [HarmonyPatch(typeof(Valkyrie), "Awake")]
        public static class Valkyrie_Awake_Patch
        {
                public static void Postfix(Valkyrie __instance)
                {
                    Vector3 launchPoint = new Vector3(1231.0f, 3264.3f, 724.4f);
                    
                    Vector3 descentDirection = (__instance.m_targetPoint - launchPoint).normalized;
                    __instance.m_descentStart = __instance.m_targetPoint - descentDirection * __instance.m_startDescentDistance;
                    
                    // Update Valkyrie's starting point
                    __instance.gameObject.transform.position = launchPoint;
                    __instance.m_startAltitude = launchPoint.y;

                    Vector3 flyAwayDirection = __instance.m_targetPoint - __instance.m_descentStart;
                    flyAwayDirection.y = 0f;
                    flyAwayDirection.Normalize();
                    __instance.m_flyAwayPoint = __instance.m_targetPoint + flyAwayDirection * __instance.m_startDescentDistance;
                    __instance.m_flyAwayPoint.y = __instance.m_startAltitude;
                }
        }
    }
}
