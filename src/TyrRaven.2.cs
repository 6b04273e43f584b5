/*
 * Drives a custom raven, Askia, that speaks queued mod messages in place of the game's own raven
 * texts. SetupAssets finds a Raven prefab among the loaded assets and spawns Askia from it.
 * Message adds texts to a static queue, and GetText prunes that queue and serves its head. Harmony
 * prefixes replace Awake, GetBestText and FindSpawnPoint for Askia, while CheckSpawn is extended
 * to poll location triggers. A last prefix blocks any static raven text whose key is listed in
 * Messages.huginBlockKeys.
 */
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
        public static Raven askia = null;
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
            // Every prefab carrying a Raven spawns its own instance. If there are several,
            // s_askiaPrefab and askia end up pointing at the last one.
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
            // Awake runs inside Instantiate, before SetupRaven renames the instance, so the Awake
            // prefix still sees the prefab's name.
            askia = UnityEngine.Object.Instantiate(s_askiaPrefab, Vector3.zero, Quaternion.identity).GetComponent<Raven>();
            if (askia != null)
            {
                SetupRaven(askia);
            }
        }

        private static void SetupRaven(Raven raven)
        {
            raven.m_name = "Askia";
            // A spawn distance of 10 makes FindSpawnPoint search 5 to 10 m ahead, the range it
            // reads as m_spawnDistance - 5 to m_spawnDistance.
            raven.m_spawnDistance = 10.0f;
            raven.m_textCullDistance = 15.0f;
            raven.gameObject.transform.localScale = new Vector3(3.0f, 2.6f, 3.6f);

            askia.m_randomTextsImportant.Clear();
            askia.m_randomTextsImportant.Add("Wanderer, I would speak with you!");
            askia.m_randomTextsImportant.Add("Wanderer, a moment, please!");
        }

        public static Raven.RavenText GetText()
        {
            // After Askia has spoken, the text it showed is removed so the next one can come up.
            // Texts whose key the player has already seen as a tutorial are also dropped on every
            // call.
            if (askia.m_hasTalked)
            {
                messageQueue.RemoveAll(txt => txt == askia.m_currentText);
            }
            messageQueue.RemoveAll(txt => Player.m_localPlayer.HaveSeenTutorial(txt.m_key));

            // An empty queue yields null in place of a text.
            if (messageQueue.Count == 0)
            {
                return null;
            }

            return messageQueue[0];
        }

        public static void Message(TutorialText text)
        {
            // Only keyed texts are deduplicated, by key against the queue. Keyless ones, such as
            // Ravencast broadcasts with an empty key, can be queued any number of times.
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
            // The match is by name, so this path applies to any Raven whose name equals the
            // prefab's.
            if(__instance.m_name == TyrRaven.s_askiaPrefab.GetComponent<Raven>().m_name)
            {
                // Returning false below skips the original Awake, so these lines recreate the
                // setup Askia needs. The bird starts 100000 units up, gets its animator and
                // collider, plays its idle effect at a random interval and checks spawning once a
                // second.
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
            // Location triggers ride on Askia's one-second CheckSpawn tick, and the original
            // CheckSpawn still runs afterwards.
            if (__instance == TyrRaven.askia)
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
            if (__instance == TyrRaven.askia)
            {
                // Askia takes its text only from the mod queue and never from the game's text
                // lists.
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
            if (__instance == TyrRaven.askia)
            {
                // The method makes 20 tries at random points 5 to 10 m ahead, within -30 to 29
                // degrees of the flattened camera heading. A candidate must be solid ground above
                // water level, below 5000, with normal.y above 0.5 and within 2 m of the player's
                // height. The highest passing candidate wins, and the -999 start lets the first
                // valid one through.
                float maxHeight = 5000f;
                Vector3 position = Player.m_localPlayer.transform.position;
                Vector3 forward = Utils.GetMainCamera().transform.forward;
                forward.y = 0f;
                forward.Normalize();
                point = new Vector3(0f, -999f, 0f);
                landOn = null;
                bool found = false;
                for (int i = 0; i < 20; i++)
                {
                    Vector3 direction = Quaternion.Euler(0f, UnityEngine.Random.Range(-30, 30), 0f) * forward;
                    Vector3 candidate = position + direction * UnityEngine.Random.Range(__instance.m_spawnDistance - 5f, __instance.m_spawnDistance);
                    float height;
                    Vector3 normal;
                    GameObject ground;
                    // For example, with the player at y 20, ground at 21.5 qualifies and ground at
                    // 22.5 is rejected.
                    if (ZoneSystem.instance.GetSolidHeight(candidate, out height, out normal, out ground) && height > ZoneSystem.instance.m_waterLevel && height > point.y && height < maxHeight && normal.y > 0.5f && Mathf.Abs(height - position.y) < 2f)
                    {
                        candidate.y = height;
                        point = candidate;
                        landOn = ground;
                        found = true;
                    }
                }
                __result = found;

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
            // Returning false skips registration, so texts with a blocked key never become static
            // raven texts.
            if (Messages.huginBlockKeys.Contains(text.m_key))
            {
                return false;
            }

            return true;
        }
    }
}
