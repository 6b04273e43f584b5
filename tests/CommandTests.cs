/*
 * Drives the mod's console commands and routed RPCs for ravencast broadcasts and for summoning and
 * dismissing players, on the started world with fake peers. Join adds a peer and can put its host
 * name on the admin list. Last reads the first argument of the newest RPC of a given name sent to
 * a peer. Run captures console output and afterwards restores server flags, player position,
 * peers, admins and queued raven texts. Client-side steps clear ZNet.m_isServer and feed RPCs
 * straight into ZRoutedRpc.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace ZalveTro.Tests
{
    public class CommandTests
    {
        private static ZNetPeer Join(long uid, string name, bool admin = false)
        {
            // The host is built from the uid, so 7101 gives "10.2.0.7101".
            ZNetPeer peer = new ZNetPeer(new ZSocket("10.2.0." + uid), uid, name);
            ZNet.instance.OnNewConnection(peer);
            if (admin)
            {
                ZNet.instance.m_adminList.Add(peer.m_socket.GetHostName());
            }
            return peer;
        }

        /// <summary>
        /// Throws when the peer was never sent that RPC.
        /// </summary>
        private static object Last(ZNetPeer peer, string method) => peer.m_rpc.m_sent.Last(s => s.Key == method).Value[0];

        // Runs a test on the started world with what the server prints, and puts back what it changes.
        private static void Run(Action<Terminal, StringWriter> test)
        {
            Terminal terminal = World.Terminal;
            var peers = ZNet.instance.m_peers.ToList();
            var admins = ZNet.instance.m_adminList.ToList();
            var queue = World.RavenTexts.ToList();
            (bool server, bool dedicated, Vector3 position) = (ZNet.m_isServer, ZNet.m_isDedicated, World.Player.transform.position);
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            // Server prints are read from this writer as the test's output.
            Console.SetOut(output);
            try
            {
                test(terminal, output);
            }
            finally
            {
                Console.SetOut(console);
                (ZNet.m_isServer, ZNet.m_isDedicated, World.Player.transform.position) = (server, dedicated, position);
                ZNet.instance.m_peers.Clear();
                ZNet.instance.m_peers.AddRange(peers);
                ZNet.instance.m_adminList.Clear();
                ZNet.instance.m_adminList.AddRange(admins);
                World.RavenTexts.Clear();
                World.RavenTexts.AddRange(queue);
            }
        }

        [Fact]
        public void RavencastTypedInTheConsoleIsBroadcastByTheServerAndQueuedAsTheHeraldsText() => Run((t, output) =>
        {
            ZNetPeer peer = Join(7101, "Erik");
            t.TryRunCommand("ravencast_clear");
            // The source holds a backslash-n pair, which arrives as a real newline in the sent
            // text.
            t.TryRunCommand("ravencast Hail\\nvikings of");
            t.TryRunCommand("ravencast old");
            // Each part is appended with a leading space. " Hail" (5) plus newline (6), "vikings"
            // (13), " of" (16) and " old" (20) give 20 chars.
            Assert.Equal(">> Ravencast message length is now 20 chars.", t.m_chatBuffer.Last());
            // The queue is emptied so Single below sees only the text added by sending.
            World.RavenTexts.Clear();
            t.TryRunCommand("ravencast_send");
            Assert.Equal(" Hail\nvikings of old", Last(peer, "ReceiveRavencast"));
            Raven.RavenText text = Assert.Single(World.RavenTexts);
            Assert.Equal("Odin's Herald", text.m_topic);
            Assert.EndsWith("<color=yellow> Hail\nvikings of old</color>", text.m_text);
            t.TryRunCommand("ravencast_send");
            // A second send carries an empty message, so sending clears the pending text.
            Assert.Equal("", Last(peer, "ReceiveRavencast"));
            t.TryRunCommand("ravencast lost");
            t.TryRunCommand("ravencast_clear");
            t.TryRunCommand("ravencast_send");
            // Clearing discards "lost" before it is sent.
            Assert.Equal("", Last(peer, "ReceiveRavencast"));
        });

        [Fact]
        public void OnlyAnAdminPeersRavencastIsBroadcastAndADedicatedServerQueuesNone() => Run((t, output) =>
        {
            ZNetPeer jarl = Join(7201, "Jarl", true), thrall = Join(7202, "Thrall");
            World.RavenTexts.Clear();
            // Thrall is not on the admin list, so the request is refused with a remote print.
            ZRoutedRpc.instance.HandleRoutedRPC(thrall.m_uid, "RequestRavencast", "mutiny");
            Assert.Equal("You are not admin", Last(thrall, "RemotePrint"));
            // A broadcast sent straight from a non-admin peer is neither relayed to Jarl nor
            // queued.
            ZRoutedRpc.instance.HandleRoutedRPC(thrall.m_uid, "ReceiveRavencast", "mutiny");
            Assert.DoesNotContain(jarl.m_rpc.m_sent, s => s.Key == "ReceiveRavencast");
            Assert.Empty(World.RavenTexts);
            ZRoutedRpc.instance.HandleRoutedRPC(jarl.m_uid, "RequestRavencast", "feast");
            Assert.Equal("feast", Last(thrall, "ReceiveRavencast"));
            Assert.Single(World.RavenTexts);
            // On a dedicated server the broadcast still reaches peers, but no text is added to the
            // queue.
            ZNet.m_isDedicated = true;
            ZRoutedRpc.instance.HandleRoutedRPC(jarl.m_uid, "RequestRavencast", "again");
            Assert.Equal("again", Last(thrall, "ReceiveRavencast"));
            Assert.Single(World.RavenTexts);
        });

        [Fact]
        public void SummonAndDismissTypedInTheConsoleSendTheTargetThereAndBack() => Run((t, output) =>
        {
            Vector3 home = new Vector3(500f, 40f, -300f), here = new Vector3(10f, 33f, 20f);
            ZNetPeer erik = Join(7301, "Big Erik");
            // The summoned player's character ZDO sits at home, the point a dismissal returns to.
            ZDO character = ZDOMan.instance.CreateNewZDO(home, 0);
            erik.m_characterID = character.m_uid;
            World.Player.transform.position = here;
            // The name is matched regardless of case, including its space.
            t.TryRunCommand("summon big ERIK");
            Assert.Equal(here, Last(erik, "BeSummoned"));
            t.TryRunCommand("dismiss Big Erik");
            Assert.Equal(home, Last(erik, "BeDismissed"));
            // The return point is used up by the first dismissal, so the second only prints that
            // none is found.
            t.TryRunCommand("dismiss Big Erik");
            Assert.Equal(new[] { "Summoning Player: Big Erik", "No return location found for Big Erik" }, output.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries));
            ZDOMan.instance.DestroyZDO(character);

            // Erik's client, played by this instance, gets what the server sent him, and nothing that another player sends.
            World.Player.transform.position = Vector3.zero;
            ZNet.m_isServer = false;
            // A server peer with uid 7300 is placed first, standing in for the server as seen from
            // Erik's client.
            ZNet.instance.m_peers.Insert(0, new ZNetPeer(new ZSocket("10.2.0.1"), 7300, ""));
            // The RPC comes from 7301 rather than the server, so the player does not move.
            ZRoutedRpc.instance.HandleRoutedRPC(7301, "BeSummoned", here);
            Assert.Equal(Vector3.zero, World.Player.transform.position);
            foreach ((string rpc, string message) in new[] { ("BeSummoned", "You are being summoned by the Gods"), ("BeDismissed", "The Gods dismiss you") })
            {
                Vector3 from = World.Player.transform.position;
                ZRoutedRpc.instance.HandleRoutedRPC(7300, rpc, Last(erik, rpc));
                Assert.Equal(message, MessageHud.instance.m_messages.Last());
                GameObject fx = Assert.Single(Resources.FindObjectsOfTypeAll(typeof(GameObject)).Cast<GameObject>(), o => o.name == "fx_shaman_protect(Clone)");
                // Unity destroys at the end of the frame, so the effect's position can still be
                // read below.
                UnityEngine.Object.Destroy(fx);
                // The effect appears where the player stood before moving.
                Assert.Equal(from, fx.transform.position);
                Assert.Equal(Last(erik, rpc), World.Player.transform.position);
            }
        });

        [Fact]
        public void SummonAndDismissRefuseNonAdminsUnknownOrDeadPlayersAndThemselves() => Run((t, output) =>
        {
            ZNetPeer jarl = Join(7401, "Jarl", true), thrall = Join(7402, "Thrall");
            void Refused(ZNetPeer from, string rpc, string target, string refusal)
            {
                // Summon requests carry a position; dismiss requests carry only the name.
                ZRoutedRpc.instance.HandleRoutedRPC(from.m_uid, rpc, rpc == "RequestSummon" ? new object[] { target, Vector3.zero } : new object[] { target });
                Assert.Equal(refusal, Last(from, "RemotePrint"));
            }
            foreach (string rpc in new[] { "RequestSummon", "RequestDismiss" })
            {
                Refused(thrall, rpc, "Jarl", "You are not admin");
                Refused(jarl, rpc, "Ghost", "Could not find player: Ghost");
                // Thrall is connected but has no character set, and is reported like an unknown
                // name.
                Refused(jarl, rpc, "thrall", "Could not find player: thrall");
            }
            // Targeting oneself is refused for both RPCs, whatever the case of the name.
            Refused(jarl, "RequestSummon", "jarl", "Ah, you lonely soul");
            Refused(jarl, "RequestDismiss", "JARL", "Don't be silly, now");
            Assert.All(new[] { jarl, thrall }, p => Assert.DoesNotContain(p.m_rpc.m_sent, s => s.Key.StartsWith("Be")));
            // No peer has uid 7499, so the refusal appears in the server's console output rather
            // than as a remote print.
            ZRoutedRpc.instance.HandleRoutedRPC(7499, "RequestSummon", "Jarl", Vector3.zero);
            // Dismiss with no name prints a not-found line with an empty name.
            t.TryRunCommand("dismiss");
            Assert.Equal(new[] { "You are not admin", "Could not find player: " }, output.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries));
        });
    }
}
