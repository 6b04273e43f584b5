/*
 * Holds this mod's fixed raven texts and the list of places that trigger them. Each TutorialText
 * pairs a key with a title and a rich-text body. TyrRaven uses the key to skip texts that are
 * already queued or that the player has seen. TestMod.Awake runs loadLocationTutorials at startup,
 * and Triggers.CheckLocationTriggers then scans locationBasedMessages on every raven spawn check.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using static ZalveTro.Triggers;

namespace ZalveTro
{
    public class Messages
    {
        private static Dictionary<string, TyrRaven.TutorialText> buildPieceTutorials = new Dictionary<string, TyrRaven.TutorialText>();
        /// <summary>
        /// Public and mutable: on each raven spawn check, every entry is tested against the local
        /// player's position.
        /// </summary>
        public static List<LocationBasedMessage> locationBasedMessages = new List<LocationBasedMessage>();

        /// <summary>
        /// The key lets TyrRaven drop this text once the player has seen it. The color tags are
        /// Unity rich text.
        /// </summary>
        public static TyrRaven.TutorialText welcomeText = new TyrRaven.TutorialText("Symetix_Welcome", "Welcome to Symetix",
                "Hail brave wanderer, and welcome to Symetix! We stand atop the great Ygddrasil - a common perch for me, "
              + "but likely a new wonder to your eyes.\nThe world far below is reborn, washed clean by the great waters and "
              + "winds - however, once again dark threats stir beyond the veil, and threaten this realm. Mighty Odin beseeches "
              + "you to venture forth into this realm to contain his great foes, and turn the land and its fruits to your needs "
              + "and desires.\n\nI am <color=purple>Askia</color>, confidante and herald of the Allfather Odin - tasked with watching and helping to guide your efforts "
              + "in your onward journey, along with my lesser companion Hugin.");
        public static TyrRaven.TutorialText welcome2LeylineText = new TyrRaven.TutorialText("Symetix_Welcome2_Leyline", "Ethereal Voyage",
                "Incredible - you've made your first journey through the aether by <color=yellow>leyline</color>! These powerful channels of energy stretch right across the world,"
              + " touching the surface at special conduits like this one, often forming the heart of communities. However, this one appears to have been ravaged by the "
              + "ages, and the townsfolk are long gone..\n\nPerhaps if you build a vibrant village or a grand hall, in this place or elsewhere, the gods may deign to "
              + "empower such a conduit for you, enabling access to far flung places.");

        public TyrRaven.TutorialText reachTheGods = new TyrRaven.TutorialText("Symetix_Reach_Gods", "Call through the Veil", "");

        /// <summary>
        /// Queued each time the local player interacts with a tombstone they do not own. Its key
        /// stops repeats once it has been seen.
        /// </summary>
        public static TyrRaven.TutorialText nonOwnedTombstone = new TyrRaven.TutorialText("Symetix_Unowned_Tombstone", "Grave Consequences",
                "Should a fellow Viking fall, you should leave their belongings in place as a tribute to their adventure - unless they have sought your aid.\n\nViolating the body of another "
              + "will not be tolerated. The Gods are watching.");

        public static TyrRaven.TutorialText wardCryptProximity = new TyrRaven.TutorialText("Symetix_Ward_Crypt", "Undead Interference",
                "Careful wanderer - a dark force in a nearby crypt is causing undead to rise.\n\nWhatever twisted energies emanate from within are causing nearby wardstones to shatter.");
        /// <summary>
        /// Points at the same object as the crypt text, so a cave warning carries the same key and
        /// TyrRaven treats the two as one message.
        /// </summary>
        public static TyrRaven.TutorialText wardCaveProximity = Messages.wardCryptProximity;
        /// <summary>
        /// Used for wards near both offering bowls and boss stones.
        /// </summary>
        public static TyrRaven.TutorialText wardBossProximity = new TyrRaven.TutorialText("Symetix_Ward_Boss", "Planar Disjunction",
                "I sense a powerful artifact nearby, capable of channelling one of the great, dark spirits.\n\nThe ethereal fury spilling through the veil is causing nearby wardstones to shatter!");

        public static void loadBuildPieceTutorials()
        {
        }

        /// <summary>
        /// Each call appends entries, so calling it twice would duplicate every trigger. Each
        /// radius of 10 is a world-space distance from its point. The first entry uses the same
        /// point as the first-spawn position in FirstSpawnOverride.
        /// </summary>
        public static void loadLocationTutorials()
        {
            // Define the /welcome message for spawn
            locationBasedMessages.Add(new LocationBasedMessage(
                new Vector3(147.1f, 2512.5f, 770.5f), 10f, welcomeText));

            // Define the Leyline intro messages for leyline points. There are five of them
            locationBasedMessages.Add(new LocationBasedMessage(
                new Vector3(-1178.5f, 36, 600.4f), 10f, welcome2LeylineText));
            // All five leyline points share one text and key, so once the player has seen it at
            // one conduit, TyrRaven drops it at the others.
            locationBasedMessages.Add(new LocationBasedMessage(
                new Vector3(428.1f, 65.7f, -1007.7f), 10f, welcome2LeylineText));
            locationBasedMessages.Add(new LocationBasedMessage(
                new Vector3(-758.1f, 66.6f, -1980f), 10f, welcome2LeylineText));
            locationBasedMessages.Add(new LocationBasedMessage(
                new Vector3(-2412.6f, 44.0f, 36.3f), 10f, welcome2LeylineText));
            locationBasedMessages.Add(new LocationBasedMessage(
                new Vector3(61.5f, 34.8f, -251.6f), 10f, welcome2LeylineText));
        }
    }
}
