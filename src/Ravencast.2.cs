/*
 * Lets an admin compose a message in the console and broadcast it to every client as a raven
 * message. The "ravencast" command adds text to a static buffer, "ravencast_send" sends the buffer
 * as a RequestRavencast RPC and then empties it, and "ravencast_clear" empties it without sending.
 * The server checks that the sender is an admin and then routes ReceiveRavencast to everybody.
 * Each client accepts that RPC only when it comes from the server peer, and queues the text
 * through TyrRaven.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using ServerSync;
using System;
using System.Linq;
using UnityEngine;

namespace ZalveTro
{
    public static class Ravencast
    {
        private static string messageBuffer;

        public static void RPC_RequestRavencast(long sender, string msg)
        {
            // Only the server processes requests. The host's own requests, whose sender equals
            // ZNet.GetUID(), skip the admin check below.
            if (!ZNet.instance.IsServer())
                return;
            Debug.Log("Sending Ravencast: " + msg);

            if (sender != ZNet.GetUID())
            {
                var sendingPeer = ZNet.instance.GetPeer(sender);
                // The request is dropped silently if the peer or its socket can't be resolved,
                // because the admin check needs the socket's host name.
                if (sendingPeer == null || sendingPeer.m_rpc == null || sendingPeer.m_rpc.GetSocket() == null)
                    return;
                if (ZNet.instance.m_adminList == null || !ZNet.instance.m_adminList.Contains(sendingPeer.m_rpc.GetSocket().GetHostName()))
                {
                    ZNet.instance.RemotePrint(sendingPeer.m_rpc, "You are not admin");
                    return;
                }
            }

            // ZNetView.Everybody broadcasts to all peers, which includes the server itself. The
            // receive handler filters that case.
            ZRoutedRpc.instance.InvokeRoutedRPC(ZNetView.Everybody, "ReceiveRavencast", msg);
        }
        public static void RPC_ReceiveRavencast(long sender, string msg)
        {
            // A dedicated server has no player to show text to, and messages that don't come from
            // the server's peer ID are ignored.
            if ((ZNet.instance.IsServer() && ZNet.instance.IsDedicated()) || sender != ZRoutedRpc.instance.GetServerPeerID())
                return;

            TyrRaven.Message(new TyrRaven.TutorialText("", "Odin's Herald", "Adventurer! I bring information from the Powers That Be:\n\n <color=yellow>" + msg + "</color>"));
        }

        private static void RavencastAppend(Terminal terminal, string[] args)
        {
            // Every argument after args[0] is joined with single spaces, so "ravencast hello
            // world" appends " hello world".
            var text = string.Join(" ", new ArraySegment<string>(args, 1, args.Length - 1).ToArray());

            // Typed "\n" sequences become real line breaks. Every append adds a leading space, and
            // a null buffer concatenates as empty.
            messageBuffer += " " + text.Replace("\\n", "\n");

            terminal.AddString(String.Format(">> Ravencast message length is now {0} chars.", messageBuffer.Length));
        }

        private static void RavencastClear()
        {
            // The buffer is reset to an empty string, so the next append still begins with a
            // space.
            messageBuffer = "";
        }

        private static void RavencastSend(Terminal terminal, string[] args)
        {
            // The whole buffer is sent with no length or emptiness check, and it is cleared right
            // afterwards whatever the server decides.
            ZRoutedRpc.instance.InvokeRoutedRPC("RequestRavencast", messageBuffer);
            RavencastClear();
        }

        public static void RegisterRPC()
        {
            ZRoutedRpc.instance.Register<string>("RequestRavencast", RPC_RequestRavencast);
            ZRoutedRpc.instance.Register<string>("ReceiveRavencast", RPC_ReceiveRavencast);
        }

        [HarmonyPatch(typeof(Terminal), "InitTerminal")]
        public static class Terminal_Patch
        {
            public static void Postfix()
            {
                // This is how you add a console command in Valheim. The Terminal.ConsoleCommand function can also take more arguments
                new Terminal.ConsoleCommand("ravencast", "", (Terminal.ConsoleEventArgs args) =>
                {
                    RavencastAppend(args.Context, args.Args);
                });

                new Terminal.ConsoleCommand("ravencast_send", "", (Terminal.ConsoleEventArgs args) =>
                {
                    RavencastSend(args.Context, args.Args);
                });

                new Terminal.ConsoleCommand("ravencast_clear", "", (Terminal.ConsoleEventArgs args) =>
                {
                    RavencastClear();
                });
            }
        }
    }
}
