using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using static ZalveTro.TyrRaven;

namespace ZalveTro
{
    public static class TyrRaven
    {
        //RAVEN DEFS
        public static Raven r = null;
        public static GameObject landOn = null;

        public class TutorialText
        {
            public string m_tutorialKey;
            public string m_topic;
            public string m_text;

            public TutorialText(string key, string topic, string text)
            {
                m_tutorialKey = key;
                m_topic = topic;
                m_text = text;
            }
        }

        private static List<Raven.RavenText> messageQueue = new List<Raven.RavenText>();

        //ASKIA DEFS
        public static GameObject s_askiaPrefab;

        public static void SetupAssets()
        {
            foreach (GameObject prefab in Assets.allPrefabs)
            {
                if (prefab.GetComponent<Raven>() != null)
                {
                    s_askiaPrefab = prefab;
                    CreateAskia();
                }
            }
        }

        public static void CreateAskia()
        {
            r = UnityEngine.Object.Instantiate(s_askiaPrefab, new Vector3(0, 0, 0), Quaternion.identity).GetComponent<Raven>();
            if (r != null)
            {
                SetupRaven(r);
            }
        }

        private static void SetupRaven(Raven raven)
        {
            raven.m_name = "Askia";
            raven.m_spawnDistance = 10.0f;
            raven.m_textCullDistance = 15.0f;
            raven.gameObject.transform.localScale = new Vector3(3.0f, 2.6f, 3.6f);

            r.m_randomTextsImportant.Clear();
            r.m_randomTextsImportant.Add("Wanderer, I would speak with you!");
            r.m_randomTextsImportant.Add("Wanderer, a moment, please!");
        }

        public static Raven.RavenText GetText()
        {
            if (r.m_hasTalked)
            {
                messageQueue.RemoveAll(txt => txt == r.m_currentText);
            }
            messageQueue.RemoveAll(txt => Player.m_localPlayer.HaveSeenTutorial(txt.m_key));

            if (messageQueue.Count == 0)
            {
                return null;
            }

            return messageQueue[0];
        }

        public static void Message(TutorialText text)
        {
            if (!String.IsNullOrEmpty(text.m_tutorialKey))
            {
                if (messageQueue.Exists(t => t.m_key == text.m_tutorialKey))
                {
                    return;
                }
            }

            Raven.RavenText rtext = new Raven.RavenText();
            rtext.m_static = false;
            rtext.m_munin = true;
            rtext.m_key = text.m_tutorialKey;
            rtext.m_topic = text.m_topic;
            rtext.m_text = text.m_text;

            messageQueue.Add(rtext);
        }

    }

    [HarmonyPatch(typeof(Raven), "Awake")]
    static class Raven_Awake_Patch
    {
        static bool Prefix(Raven __instance)
        {
            if(__instance.m_name == TyrRaven.s_askiaPrefab.GetComponent<Raven>().m_name)
            {
                __instance.transform.position = new Vector3(0, 100000, 0);
                __instance.m_animator = __instance.m_visual.GetComponentInChildren<Animator>();
                __instance.m_collider = __instance.gameObject.GetComponent<Collider>();
                __instance.InvokeRepeating("IdleEffect", UnityEngine.Random.Range(__instance.m_idleEffectIntervalMin, __instance.m_idleEffectIntervalMax), UnityEngine.Random.Range(__instance.m_idleEffectIntervalMin, __instance.m_idleEffectIntervalMax));
                __instance.InvokeRepeating("CheckSpawn", 1.0f, 1.0f);

                return false;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(Raven), "CheckSpawn")]
    static class Raven_CheckSpawn_Patch
    {
        static bool Prefix(Raven __instance)
        {
            if (__instance == TyrRaven.r)
            {
                Triggers.CheckLocationTriggers();
            }

            return true;
        }
    }

    [HarmonyPatch(typeof(Raven), "GetBestText")]
    static class Raven_GetBestText_Patch
    {
        static bool Prefix(Raven __instance, ref Raven.RavenText __result)
        {
            if (__instance == TyrRaven.r)
            {
                __result = TyrRaven.GetText();
                return false;
            }

            return true;
        }
    }

    [HarmonyPatch(typeof(Raven), "FindSpawnPoint")]
    static class Raven_FindSpawnPoint_Patch
    {
        static bool Prefix(Raven __instance, ref bool __result, ref Vector3 point, ref GameObject landOn)
        {
            if (__instance == TyrRaven.r)
            {
                float num = 5000f;
                Vector3 position = Player.m_localPlayer.transform.position;
                Vector3 forward = Utils.GetMainCamera().transform.forward;
                forward.y = 0f;
                forward.Normalize();
                point = new Vector3(0f, -999f, 0f);
                landOn = null;
                bool flag = false;
                for (int i = 0; i < 20; i++)
                {
                    Vector3 vector = Quaternion.Euler(0f, (float)UnityEngine.Random.Range(-30, 30), 0f) * forward;
                    Vector3 vector2 = position + vector * UnityEngine.Random.Range(__instance.m_spawnDistance - 5f, __instance.m_spawnDistance);
                    float num2;
                    Vector3 rhs;
                    GameObject gameObject;
                    if (ZoneSystem.instance.GetSolidHeight(vector2, out num2, out rhs, out gameObject) && num2 > ZoneSystem.instance.m_waterLevel && num2 > point.y && num2 < num && rhs.y > 0.5f && Mathf.Abs(num2 - position.y) < 2f)
                    {
                        vector2.y = num2;
                        point = vector2;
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
    static class Raven_RegisterStaticText_Patch
    {
        static bool Prefix(Raven.RavenText text)
        {
            if (Messages.huginBlockKeys.Contains(text.m_key))
            {
                return false;
            }

            return true;
        }
    }
}
