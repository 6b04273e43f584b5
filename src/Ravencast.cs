/*
 * Lets an admin broadcast a message that every player sees as an Askia raven text. Console
 * commands build up a static buffer on the sending client, and ravencast_send routes it to the
 * server. The server checks the sender against the admin list and re-routes the message to
 * everybody. Each client accepts it only from the server peer and queues it in TyrRaven.
 * RegisterRPC must have run for either RPC to be received.
 */
using HarmonyLib;
using System.Linq;
using UnityEngine;

namespace ZalveTro
{
    // Broadcasts admin messages globally through the raven
    public static class Ravencast
    {
        // Message built up through console commands
        private static string messageBuffer = "";

        // RPC to set the text from the server
        public static void RPC_RequestRavencast(long sender, string msg)
        {
            if (!ZNet.instance.IsServer())
                return;

            Debug.Log($"RPC_RequestRavencast : {ZNet.instance.IsServer()}");
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            // A peer whose socket host name is not in the admin list is told so, and its message
            // is dropped.
            if (ZNet.instance.m_adminList != null && peer != null && peer.m_rpc != null &&
                peer.m_rpc.GetSocket() != null && !ZNet.instance.m_adminList.Contains(peer.m_rpc.GetSocket().GetHostName()))
            {
                ZNet.instance.RemotePrint(peer.m_rpc, "You are not admin");
                return;
            }
            // Distribute to all
            ZRoutedRpc.instance.InvokeRoutedRPC(ZNetView.Everybody, "ReceiveRavencast", msg);
        }

        // RPC to display the text - Client OR Server only.
        public static void RPC_ReceiveRavencast(long sender, string msg)
        {
            // A dedicated server has no one to show the text to. A message from any sender other
            // than the server peer is ignored, so only the server's re-broadcast is displayed.
            if ((ZNet.instance.IsServer() && ZNet.instance.IsDedicated()) || sender != ZRoutedRpc.instance.GetServerPeerID())
            {
                return;
            }

            Debug.Log($"RPC_ReceiveRavencast : {ZNet.instance.IsServer()} : {ZNet.instance.IsDedicated()}");
            // Sent with an empty key, so TyrRaven skips its duplicate check and each broadcast
            // queues separately.
            TyrRaven.Message(new TyrRaven.TutorialText("", "Odin's Herald",
                $"Adventurer! I bring information from the Powers That Be:\n\n <color=blue>{msg}</color>"));
        }

        // Adds a message into the messageBuffer
        private static void RavencastAppend(Terminal terminal, string[] args)
        {
            // args[0] is the command word; every remaining word is rejoined with single spaces.
            string newQueueMessage = string.Join(" ", args.Skip(1).Take(args.Length - 1));

            // Each part gets a leading space, and a typed backslash-n becomes a line break. For
            // example, "ravencast Hello\nall" followed by "ravencast more" builds " Hello", a line
            // break, then "all more".
            messageBuffer += string.Format(" {0}", newQueueMessage.Replace("\\n", "\n"));
            terminal.AddString($">> Ravencast message length is now {messageBuffer.Length} chars.");
        }

        // Clears the message buffer
        private static void RavencastClear()
        {
            messageBuffer = "";
        }

        // Sends the built up message buffer, and clears it.
        private static void RavencastSend(Terminal terminal, string[] args)
        {
            Debug.Log("SendRavencast cmd : " + messageBuffer);
            // Sent even when the buffer is empty. The buffer is cleared straight away, whether or
            // not the server accepts the message.
            ZRoutedRpc.instance.InvokeRoutedRPC("RequestRavencast", messageBuffer);
            RavencastClear();
        }

        public static void RegisterRPC()
        {
            ZRoutedRpc.instance.Register<string>("RequestRavencast", new System.Action<long, string>(RPC_RequestRavencast));
            ZRoutedRpc.instance.Register<string>("ReceiveRavencast", new System.Action<long, string>(RPC_ReceiveRavencast));
        }

        [HarmonyPatch(typeof(Terminal), "InitTerminal")]
        public static class Terminal_Patch
        {
            public static void Postfix()
            {
                // All three commands are created on every terminal initialisation.
                new Terminal.ConsoleCommand("ravencast", $"", (Terminal
                    .ConsoleEventArgs args) => { RavencastAppend(args.Context, args.Args); });

                new Terminal.ConsoleCommand("ravencast_send", $"", (Terminal
                    .ConsoleEventArgs args) => { RavencastSend(args.Context, args.Args); });

                new Terminal.ConsoleCommand("ravencast_clear", $"", (Terminal
                    .ConsoleEventArgs args) => { RavencastClear(); });
            }
        }
    }
}
