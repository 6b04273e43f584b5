/*
 * Runs before the game's Valkyrie.ShowText. It swaps in the mod's intro topic, text and duration,
 * fills in the player's name, and enlarges the shared intro text box so the longer text fits. It
 * returns true, so the original then shows the replaced values.
 */
using HarmonyLib;
using UnityEngine;

namespace ZalveTro {
    [HarmonyPatch(typeof(Valkyrie), "ShowText")]
    public class Valkyrie_ShowText_Patch {
        private static float s_textDuration = 27;
        private static string s_introTopic = "Darkness Stirs...";

        private static string s_introText = @"A shudder ripples through the limbs of Yggdrasil itself, against which the tenth realm currently nestles, stirring the oceans, and once again clearing away the mists of time.

The cause - the reawakening foes of the Allfather, their strength rebuilding as once again their avatars eagerly seek to breach their exile.

While history turns over anew, something is not as it was. That which was once <color=#00eeee>cold</color>, barren and still, now moves. That which was mere <color=#500505>ash</color> now burns with greater fury. It seems Odin's enemies have found new brethren.

<color=#eee600>Tyr</color>, the valorous patron of heroes has scoured the spirit world for allies of his own. A great wind wakes you from your deathly slumber, as great wings begin to carry you on your journey.

Amidst the whispers of new dangers, and darkened skies - you hear the song of your ancestors, and a sense of offerings to be found in the ground beneath.

Harken PLAYER_NAME! Life, death, destiny and fame await you...

... in <color=#ff0000>Symetix</color>!";

        public static bool Prefix(Valkyrie __instance) {
            string playerName;
            try {
                // Rich-text color tags wrap the name, which needs richText to be enabled below.
                playerName = "<color=yellow>" + Game.instance.GetPlayerProfile().GetName() + "</color>";
            }
            catch {
                // Any exception while reading the profile, for example with no Game instance,
                // falls back to this plain, uncolored word.
                playerName = "warrior";
            }
            __instance.m_introTopic = s_introTopic;
            // Every PLAYER_NAME in the text is replaced, and the text contains it once.
            __instance.m_introText = s_introText.Replace("PLAYER_NAME", playerName);
            __instance.m_textDuration = s_textDuration;

            TextViewer.instance.m_introText.fontSizeMin = 6f;
            TextViewer.instance.m_introText.richText = true;
            // These edits act on the shared TextViewer and build on its current values. Each
            // ShowText call doubles maxVisibleLines again and moves the box another 100 units
            // down, while the height is set to the fixed 1150.
            TextViewer.instance.m_introText.maxVisibleLines *= 2;

            TextViewer.instance.m_introText.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, 1150f);
            TextViewer.instance.m_introText.rectTransform.anchoredPosition += new Vector2(0f, -100f);

            // Logs whether the text still gets cut off, along with the limits that decide it, for
            // checking the fit.
            UnityEngine.Debug.Log($"{TextViewer.instance.m_introText.isTextTruncated} : {TextViewer.instance.m_introText.maxHeight} : {TextViewer.instance.m_introText.maxVisibleLines}");

            return true;
        }
    }
}
