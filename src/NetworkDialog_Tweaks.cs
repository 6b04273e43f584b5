/*
 * After every Update of the connection panel, blanks the hostname text on each row of its player
 * list, unless the local player is in god mode. Because it is reapplied every update, rows that
 * the panel rebuilds are blanked again on the next call.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ZalveTro
{
    public static class NetworkDialog_Tweaks {
        
        private const string hostnameReplacement = "";

        [HarmonyPatch(typeof(ConnectPanel), "Update")]
        public class ConnectPanel_Patch {
            public static void Postfix(ConnectPanel __instance) {
                // With no local player, for example on the main menu, the hostnames are always
                // blanked.
                if ( Player.m_localPlayer != null && Player.m_localPlayer.InGodMode() )
                {
                    return;
                }
                
                foreach( GameObject obj in __instance.m_playerListElements )
                {
                    Text element = obj.transform.Find("hostname").GetComponent<Text>();
                    if (element != null) {
                        element.text = hostnameReplacement;
                    }
                }
            }
        }
    }
}
