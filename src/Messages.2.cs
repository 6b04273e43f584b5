/*
 * Holds the guide messages as static TutorialText values and fills the collections that other code
 * reads: a list of messages tied to locations, and a set of block keys. The load methods only
 * append, so each one should run a single time. Running loadLocationTutorials twice would list
 * every message twice, while running loadHuginBlocks again changes nothing because the keys go
 * into a HashSet.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

using static ZalveTro.TyrRaven;

namespace ZalveTro {
    public class Messages {
        private static Dictionary<string, TutorialText> buildPieceTutorials = new Dictionary<string, TutorialText>();
        /// <summary>
        /// Public and mutable, and empty until loadLocationTutorials runs.
        /// </summary>
        public static List<Triggers.LocationBasedMessage> locationBasedMessages = new List<Triggers.LocationBasedMessage>();
        /// <summary>
        /// Lookups use the default string comparer, so a key must match exactly, including case.
        /// Adding a key that is already present does nothing.
        /// </summary>
        public static HashSet<string> huginBlockKeys = new HashSet<string>();

        public static TutorialText welcomeText
            = new TutorialText("Symetix_Welcome",
                  "Welcome to Symetix",
                  "Hail brave wanderer, and welcome to Symetix!\n" +
                  "This realm is reborn, washed clean by the great waters and winds - however, once again dark threats stir beyond the veil, and threaten this realm. Mighty Tyr beseeches you to venture forth into this realm to contain his great foes, and turn the land and its fruits to your needs and desires.\n\n" +
                  "I am <color=white>Askia</color>, confidante and herald of the Allfather Odin - tasked with watching and helping to guide your efforts in your onward journey, along with my lesser companion Hugin.");

        public static TutorialText sacrificialStones
            = new TutorialText("Symetix_Sacrificial_Stones",
                  "Forsaken Powers",
                  "The dark magic of the foes you seek can be harnessed by attuning to their sacrificial monoliths. However, Odin has cast these great stones out amidst the world, hidden from all but the bravest of souls.\n" +
                  "Be wary, as one needs to bear witness to the death of one of their incarnations to attain their power.");

        public static TutorialText nonOwnedTombstone
            = new TutorialText("Symetix_Unowned_Tombstone",
                  "Grave Consequences",
                  "Should a fellow Viking fall, you should leave their belongings in place as a tribute to their adventure - unless they have sought your aid.\n\n" +
                  "Violating the body of another will not be tolerated. The Gods are watching.");

        public static TutorialText notWorthy
            = new TutorialText("Symetix_Not_Worthy",
                  "A Worthy Vessel",
                  "The powers of these dark spirits can only be claimed by those who have defeated their incarnation. Seek them out, and rend them from this land.");

        public static TutorialText wardCryptProximity
            = new TutorialText("Symetix_Ward_Crypt",
                  "Undead Interference",
                  "Careful wanderer - a dark force in a nearby crypt is causing undead to rise.\n\n" +
                  "Whatever twisted energies emanate from within are causing nearby wardstones to shatter.");

        /// <summary>
        /// This reads wardCryptProximity at class initialization, so caves get the crypt message.
        /// It works only because static initializers run in text order and that field is declared
        /// above; a field declared below would still be unset here.
        /// </summary>
        public static TutorialText wardCaveProximity
            = wardCryptProximity;

        public static TutorialText wardBossProximity
            = new TutorialText("Symetix_Ward_Boss",
                  "Planar Disjunction",
                  "I sense a powerful artifact nearby, capable of channelling one of the great, dark spirits.\n\n" +
                  "The ethereal fury spilling through the veil is causing nearby wardstones to shatter!");

        /// <summary>
        /// Unlike the other messages, this is an instance field, so it can only be reached through
        /// a Messages object and not through the class. Its body text is empty.
        /// </summary>
        public TutorialText reachTheGods = new TutorialText("Symetix_Reach_Gods",
                  "Call through the Veil",
                  "");

        public static void loadBuildPieceTutorials() {
        }

        /// <summary>
        /// Each call appends two new entries, so the list grows by two every time.
        /// </summary>
        public static void loadLocationTutorials() {
            // Both entries use the same position and the same 15.0f value, and differ only in the
            // message they carry.
            locationBasedMessages.Add(new Triggers.LocationBasedMessage(new Vector3(126, 33, 1), 15.0f, welcomeText));
            locationBasedMessages.Add(new Triggers.LocationBasedMessage(new Vector3(126, 33, 1), 15.0f, sacrificialStones));
        }

        public static void loadHuginBlocks() {
            huginBlockKeys.Add("temple1");
            huginBlockKeys.Add("temple2");
            huginBlockKeys.Add("temple4");
        }

    }
}
