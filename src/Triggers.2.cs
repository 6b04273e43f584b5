/*
 * Queues raven messages when the local player comes within range of a listed location, and when
 * the local player interacts with a tombstone for which IsOwner is false. In that second case it
 * also hands the event to Graverobbing. CheckLocationTriggers is polled from Askia's CheckSpawn
 * patch.
 */
using HarmonyLib;
using UnityEngine;

namespace ZalveTro
{
    public static class Triggers
    {
        public static Incinerator incineratorPrefab;
        public static GameObject lightningPrefab;

        public class LocationBasedMessage
        {
            public Vector3 location;
            public float radius;
            public TyrRaven.TutorialText text;

            public LocationBasedMessage(Vector3 loc, float r, TyrRaven.TutorialText txt)
            {
                location = loc;
                radius = r;
                text = txt;
            }
        }

        /// <summary>
        /// Called every second from the Askia CheckSpawn prefix. It returns early when no local
        /// player exists.
        /// </summary>
        public static void CheckLocationTriggers()
        {
            Player player = Player.m_localPlayer;

            if (player == null)
            {
                return;
            }

            foreach (LocationBasedMessage lbm in Messages.locationBasedMessages)
            {
                // The test is strict, so a player exactly at the radius gets nothing. Every
                // matching entry queues its text, and a repeat is dropped only when that text
                // carries a tutorial key.
                if (Vector3.Distance(lbm.location, player.transform.position) < lbm.radius)
                {
                    TyrRaven.Message(lbm.text);
                }
            }
        }

        [HarmonyPatch(typeof(TombStone), "Interact")]
        static class TombStone_Interact_Patch
        {
            static void Postfix(TombStone __instance, Humanoid character)
            {
                if (!Player.m_localPlayer)
                {
                    return;
                }
                // The interaction is reported before the warning text is queued.
                if (!__instance.IsOwner())
                {
                    Graverobbing.TombstoneInteract(Player.m_localPlayer, __instance);

                    TyrRaven.Message(Messages.nonOwnedTombstone);
                }
            }
        }

    }
}
