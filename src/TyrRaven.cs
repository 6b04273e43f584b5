/*
 * Runs Askia, a Munin raven taken over to deliver this mod's texts from a local queue. Raven
 * patches hand the first Munin to SnatchMunin and ask GetText what to say. Message adds texts to
 * the queue, skipping keys already waiting. GetText drops the text just spoken and any the player
 * has seen, then returns the oldest remaining text, or null when none is left.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ZalveTro
{
    public static class TyrRaven
    {
        /// <summary>
        /// The first Munin seen; the Raven patches compare instances against it to decide whether
        /// to override the game's behaviour.
        /// </summary>
        public static Raven r = null;

        public static GameObject landOn = null;

        /// <summary>
        /// Shared by every caller; entries leave it only through GetText.
        /// </summary>
        private static List<Raven.RavenText> messageQueue = new List<Raven.RavenText>();

        public class TutorialText
        {
            public string m_tutorialKey;

            public string m_topic;

            public string m_text;

            public TutorialText(string key, string topic, string text)
            {
                this.m_tutorialKey = key;
                this.m_topic = topic;
                this.m_text = text;
            }
        }

        public static void SnatchMunin(Raven munin)
        {
            // Any Munin after the first is left unchanged.
            if (TyrRaven.r == null)
            {
                TyrRaven.r = munin;
                SetupRaven(TyrRaven.r);
            }
            Debug.Log($"Raven prefab name: {Tutorial.instance.m_ravenPrefab.name}");
        }

        private static void SetupRaven(Raven raven)
        {
            raven.m_name = "Askia";
            raven.m_spawnDistance = 10;
            raven.m_textCullDistance = 15;
            raven.gameObject.transform.localScale = new Vector3(3, 2.6f, 2.8f);
            // Replaces the raven's important random lines with two of its own.
            TyrRaven.r.m_randomTextsImportant.Clear();
            TyrRaven.r.m_randomTextsImportant.Add("Wanderer, I would speak with you!");
            TyrRaven.r.m_randomTextsImportant.Add("Wanderer, a moment, please!");
        }

        public static Raven.RavenText GetText()
        {
            if (TyrRaven.r.m_hasTalked)
            {
                // Once the raven has spoken, its current text is removed by reference, so the same
                // RavenText object is not repeated.
                TyrRaven.messageQueue.RemoveAll((Raven.RavenText txt) => txt == TyrRaven.r.m_currentText);
            }
            // Requires a local player. Texts whose key the player has already seen are dropped,
            // including keys shared by several triggers.
            TyrRaven.messageQueue.RemoveAll((Raven.RavenText txt) => Player.m_localPlayer.HaveSeenTutorial(txt.m_key));
            if (TyrRaven.messageQueue.Count == 0)
            {
                return null;
            }
            return TyrRaven.messageQueue[0];
        }

        public static void Message(TutorialText text)
        {
            // Texts with a null or empty key skip the duplicate check, so two Ravencast broadcasts
            // both wait in line.
            if (!String.IsNullOrEmpty(text.m_tutorialKey) && 
                TyrRaven.messageQueue.Exists(t => t.m_key == text.m_tutorialKey))
            {
                return;
            }
            Raven.RavenText ravenText = new Raven.RavenText();
            ravenText.m_static = false;
            ravenText.m_munin = true;
            ravenText.m_key = text.m_tutorialKey;
            ravenText.m_topic = text.m_topic;
            ravenText.m_text = text.m_text;
            TyrRaven.messageQueue.Add(ravenText);
        }
    }
}
