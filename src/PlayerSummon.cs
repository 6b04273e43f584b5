/*
 * Adds summon and dismiss console commands. The client sends a routed request to the server, which
 * checks admin rights, finds the target by name, and tells the target's client to teleport. A
 * summon stores the target's current spot in returnLocations, and a dismiss later sends the target
 * back there and deletes the entry. RegisterRPC must run on every peer before the commands are
 * used, or the routed calls have no handler.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace ZalveTro {
    public class PlayerSummon {
        /// <summary>
        /// Lives only in server memory and is keyed by the target's m_playerName. A second summon
        /// before a dismiss overwrites the stored spot with the position the player had at that
        /// moment.
        /// </summary>
        public static Dictionary<string, Vector3> returnLocations = new Dictionary<string, Vector3>();

        [HarmonyPatch(typeof(Terminal), "InitTerminal")]
        public static class Terminal_Patch {
            public static void Postfix() {
                // Both commands pass the raw argument array on, and the handlers join everything
                // after the command word into the target name.
                new Terminal.ConsoleCommand("summon", "", delegate (Terminal.ConsoleEventArgs args) {
                    PlayerSummon.SummonCommand(args.Args);
                }, isCheat: true, isNetwork: false, onlyServer: false, isSecret: false, allowInDevBuild: false, (Terminal.ConsoleOptionsFetcher)null, alwaysRefreshTokenOptions: false, remoteCommand: false, remoteCommandImportant: false);
                new Terminal.ConsoleCommand("dismiss", "", delegate (Terminal.ConsoleEventArgs args) {
                    PlayerSummon.DismissCommand(args.Args);
                }, isCheat: true, isNetwork: false, onlyServer: false, isSecret: false, allowInDevBuild: false, (Terminal.ConsoleOptionsFetcher)null, alwaysRefreshTokenOptions: false, remoteCommand: false, remoteCommandImportant: false);
            }
        }

        private static bool IsAdminSender(long sender, ZNetPeer senderPeer) {
            if (senderPeer == null) {
                // No peer means the request came from the server itself
                return sender == ZNet.GetUID();
            }
            // A remote sender passes only when its socket host name is in the admin list. If any
            // link in that chain is null, the sender is denied.
            return ZNet.instance.m_adminList != null && senderPeer.m_rpc != null &&
                senderPeer.m_rpc.GetSocket() != null &&
                ZNet.instance.m_adminList.Contains(senderPeer.m_rpc.GetSocket().GetHostName());
        }

        public static void RPC_RequestDismiss(long sender, string target) {
            if (!ZNet.instance.IsServer()) {
                return;
            }
            // Get the sender's peer
            ZNetPeer senderPeer = ZNet.instance.GetPeer( sender );

            // Check if this client is allowed to invoke the RPC, aka. has the rights
            if (!IsAdminSender(sender, senderPeer)) {
                ZNet.instance.RemotePrint(senderPeer != null ? senderPeer.m_rpc : null, "You are not admin");
                return;
            }

            // Find the target peer by it's player name
            ZNetPeer targetPeer = null;
            // The first ready peer whose name matches ignoring case wins. Any later peer with a
            // name that differs only in case is never reached.
            foreach (ZNetPeer peer in ZNet.instance.m_peers) {
                if (peer.IsReady() &&
                    peer.m_playerName.ToLower() == target.ToLower()) {
                    targetPeer = peer;
                    break;
                }
            }

            // If we did not find the peer, return
            if (targetPeer == null) {
                ZNet.instance.RemotePrint(senderPeer != null ? senderPeer.m_rpc : null, "Could not find player: " + target);
                return;
            }

            // When the request comes from the server itself, senderPeer is null and this cannot
            // match, because targetPeer is not null here.
            if (targetPeer == senderPeer) {
                ZNet.instance.RemotePrint(senderPeer.m_rpc, "Don't be silly, now");
                return;
            }

            // A dead or respawning player has no character until it spawns again.
            if (ZDOMan.instance.GetZDO( targetPeer.m_characterID ) == null) {
                ZNet.instance.RemotePrint(senderPeer != null ? senderPeer.m_rpc : null, "Could not find player: " + target);
                return;
            }

            // A player who was never summoned, or was already dismissed, has no entry and stays
            // where they are.
            if (!returnLocations.ContainsKey(targetPeer.m_playerName)) {
                ZNet.instance.RemotePrint(senderPeer != null ? senderPeer.m_rpc : null, "No return location found for " + targetPeer.m_playerName);
                return;
            }

            // Tell target peer to respawn
            ZRoutedRpc.instance.InvokeRoutedRPC(targetPeer.m_uid, "BeDismissed", returnLocations[targetPeer.m_playerName]);

            // Removed after sending, so a second dismiss reports that there is no return location
            // instead of teleporting the player again.
            returnLocations.Remove(targetPeer.m_playerName);
        }

        public static void RPC_RequestSummon(long sender, string target, Vector3 destination) {
            if (!ZNet.instance.IsServer()) {
                return;
            }
            // Get the sender's peer
            ZNetPeer senderPeer = ZNet.instance.GetPeer( sender );

            // Check if this client is allowed to invoke the RPC, aka. has the rights
            if (!IsAdminSender(sender, senderPeer)) {
                ZNet.instance.RemotePrint(senderPeer != null ? senderPeer.m_rpc : null, "You are not admin");
                return;
            }

            // Find the target peer by it's player name
            ZNetPeer targetPeer = null;
            foreach (ZNetPeer peer in ZNet.instance.m_peers) {
                if (peer.IsReady() &&
                    peer.m_playerName.ToLower() == target.ToLower()) {
                    targetPeer = peer;
                    break;
                }
            }

            // If we did not find the peer, return
            if (targetPeer == null) {
                ZNet.instance.RemotePrint(senderPeer != null ? senderPeer.m_rpc : null, "Could not find player: " + target);
                return;
            }

            if (targetPeer == senderPeer) {
                ZNet.instance.RemotePrint(senderPeer.m_rpc, "Ah, you lonely soul");
                return;
            }

            // A dead or respawning player has no character until it spawns again.
            if (ZDOMan.instance.GetZDO( targetPeer.m_characterID ) == null) {
                ZNet.instance.RemotePrint(senderPeer != null ? senderPeer.m_rpc : null, "Could not find player: " + target);
                return;
            }

            // Records where the target is now, taken from its character ZDO, so that a later
            // dismiss can send it back.
            returnLocations[targetPeer.m_playerName] = ZDOMan.instance.GetZDO( targetPeer.m_characterID ).m_position;

            ZNet.instance.RemotePrint(senderPeer != null ? senderPeer.m_rpc : null, "Summoning Player: " + targetPeer.m_playerName);

            // Tell target peer to respawn
            ZRoutedRpc.instance.InvokeRoutedRPC(targetPeer.m_uid, "BeSummoned", destination);
        }

        /// <summary>
        /// The message and the effect appear at the old position right away. The teleport waits for
        /// the delay, and WaitForSeconds(0) still waits one frame. AttachStop runs before the
        /// teleport, so the player is not teleported while still attached.
        /// </summary>
        private static IEnumerator DelayedTeleport(Player p, Vector3 pos, float delay, string message) {
            MessageHud.instance.ShowBiomeFoundMsg(message, true);
            UnityEngine.Object.Instantiate( ZNetScene.instance.GetPrefab( "fx_shaman_protect" ), p.transform.position, p.transform.rotation );
            yield return new WaitForSeconds(delay);

            p.AttachStop();
            p.TeleportTo(pos, Quaternion.identity, distantTeleport: true);
            p.m_lastGroundTouch = 0;
        }

        public static void RPC_BeSummoned(long sender, Vector3 destination) {
            // Only the server sends this, once it has checked the summoner's rights; there may be no local player.
            if (sender != ZRoutedRpc.instance.GetServerPeerID() || Player.m_localPlayer == null) {
                return;
            }
            UnityEngine.Debug.Log($"Player summoned to {destination}");
            // The coroutine runs on the player object, so it stops if that object is destroyed
            // before it finishes.
            Player.m_localPlayer.StartCoroutine(DelayedTeleport(Player.m_localPlayer, destination, 0.0f, "You are being summoned by the Gods"));
        }

        public static void RPC_BeDismissed(long sender, Vector3 destination) {
            // Only the server sends this, once it has checked the summoner's rights; there may be no local player.
            if (sender != ZRoutedRpc.instance.GetServerPeerID() || Player.m_localPlayer == null) {
                return;
            }
            UnityEngine.Debug.Log($"Player dismissed to {destination}");
            // Dismissal waits 3 seconds after its message; summoning waits 0.
            Player.m_localPlayer.StartCoroutine(DelayedTeleport(Player.m_localPlayer, destination, 3.0f, "The Gods dismiss you"));
        }

        public static void DismissCommand(string[] args) {
            // Joins the words after the command with spaces, so "summon a b" targets "a b". With
            // only the command word, the target is an empty string and no peer will match it.
            string target = string.Join(" ", new ArraySegment<string>(args, 1, args.Length - 1).ToArray());
            ZRoutedRpc.instance.InvokeRoutedRPC("RequestDismiss", target);
        }

        public static void SummonCommand(string[] args) {
            string target = string.Join(" ", new ArraySegment<string>(args, 1, args.Length - 1).ToArray());
            // The destination is the summoner's own position at the moment the command runs.
            ZRoutedRpc.instance.InvokeRoutedRPC("RequestSummon", target, Player.m_localPlayer.transform.position);
        }

        /// <summary>
        /// These names must match the strings given to InvokeRoutedRPC above, and the type
        /// parameters must match those argument lists.
        /// </summary>
        public static void RegisterRPC() {
            ZRoutedRpc.instance.Register<string, Vector3>("RequestSummon", RPC_RequestSummon);
            ZRoutedRpc.instance.Register<string>("RequestDismiss", RPC_RequestDismiss);
            ZRoutedRpc.instance.Register<Vector3>("BeSummoned", RPC_BeSummoned);
            ZRoutedRpc.instance.Register<Vector3>("BeDismissed", RPC_BeDismissed);
        }
    }
}
