/*
 * When the tag is empty, FindRandomUnconnectedPortal returns null without running the original;
 * any other tag runs it normally. A change to a portal's tag first clears its stored target on the
 * owner, and then the original RPC_SetTag still runs.
 */
using HarmonyLib;
using UnityEngine;

namespace ZalveTro {
    [HarmonyPatch(typeof(Game), "FindRandomUnconnectedPortal")]
    public class UnconnectedPortalsPatch {
        public static bool Prefix(Game __instance, string tag, ref ZDO __result) {
            __result = null;
            if (tag != "") {
                return true;
            }
            return false;
        }
    }

    [HarmonyPatch(typeof(TeleportWorld), "RPC_SetTag")]
    public class TeleportWorldPatch {
        public static bool Prefix(TeleportWorld __instance, string tag) {
            // An unchanged tag keeps the existing link.
            if (__instance.m_nview.IsValid() && __instance.m_nview.IsOwner() && __instance.GetText() != tag) {
                __instance.m_nview.GetZDO().Set("target", ZDOID.None);
            }
            return true;
        }
    }
}
