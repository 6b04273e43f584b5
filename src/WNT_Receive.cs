/*
 * Lets a player in god mode rewrite a rune stone's text. An alternate interaction queues the stone
 * and opens a text prompt, and the entered text is then written onto the queued stone through the
 * receiver.
 */
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;

using UnityEngine;

namespace ZalveTro
{
    public class RuneStone_Receiver : TextReceiver
    {
        public string GetText()
        {
            // No current text is offered to the prompt.
            return "";
        }

        public void SetText(string text)
        {
            RuneStonePatch.SetText(text);
        }
    }

    [HarmonyPatch(typeof(RuneStone), "Interact")]
    public class RuneStonePatch
    {
        public static RuneStone_Receiver s_receiver = new RuneStone_Receiver();

        public static RuneStone s_queuedStone = null;

        public static void SetText(string text)
        {
            if (s_queuedStone != null)
            {
                // The label, location name and random texts are cleared so only the entered text
                // remains on the stone; emptying the queue afterwards means a later input without
                // a new interaction changes nothing.
                s_queuedStone.m_label = "";
                s_queuedStone.m_locationName = "";
                s_queuedStone.m_randomTexts.Clear();
                s_queuedStone.m_text = text;

                s_queuedStone = null;
            }
        }
        
        public static bool Prefix(RuneStone __instance, Humanoid character, bool hold, bool alt)
        {
            // The normal interaction runs unless the player is in god mode and used the alternate
            // interaction.
            if (!Player.m_localPlayer.InGodMode() || !alt)
            {
                return true;
            }

            s_queuedStone = __instance;

            // Input is capped at 10 characters, and returning false skips the stone's normal
            // interaction.
            TextInput.instance.RequestText(s_receiver, "$piece_portal_tag", 10);
            
            return false;
        }
    }
}
