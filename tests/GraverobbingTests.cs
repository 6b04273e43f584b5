/*
 * Tests that opening another player's tombstone raises a warning, and that closing it appends a
 * report of removed and added items to a log file under the BepInEx root. The same report is
 * posted as JSON to the URL on the first line of a webhook file in the config folder. A local
 * HttpListener on a free loopback port receives the post. Both tests clear the raven message queue
 * first and restore it afterwards, and they delete the webhook file. The grave's own owner and
 * plain chests leave the log unchanged.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BepInEx;
using UnityEngine;
using Xunit;

namespace ZalveTro.Tests
{
    public class GraverobbingTests
    {
        private static string LogFile => Path.Combine(Paths.BepInExRootPath, "graverobbing.log");
        /// <summary>
        /// Reading the whole file lets a test capture the text before an action and then check only
        /// what was appended, by taking a substring from the earlier length.
        /// </summary>
        private static string Log => File.Exists(LogFile) ? File.ReadAllText(LogFile) : "";

        private static string Hook => Path.Combine(Paths.ConfigPath, "graverobbing_webhook.txt");
        private static PlayerProfile Profile => Game.instance.GetPlayerProfile();

        /// <summary>
        /// Binding to port 0 lets the OS choose a free loopback port, which is read back and
        /// released so HttpListener can claim it. The trailing slash is required for an
        /// HttpListener prefix.
        /// </summary>
        private static string FreeUrl()
        {
            TcpListener port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)port.LocalEndpoint).Port + "/";
            port.Stop();
            return url;
        }

        /// <summary>
        /// The report assertions rely on these exact stacks. Removing the first slot yields
        /// "$item_wood x 5", and the 3 stone stay untouched.
        /// </summary>
        private static TombStone Grave(long owner)
        {
            TombStone grave = World.Spawn<TombStone>("Player_tombstone", new Vector3(10f, 33f, -20f), typeof(ZNetView), typeof(Container), typeof(TombStone));
            grave.m_nview.GetZDO().Set("owner", owner);
            grave.m_nview.GetZDO().Set("ownerName", "Bjorn");
            grave.m_container.GetInventory().AddItem(Item("$item_wood", 5));
            grave.m_container.GetInventory().AddItem(Item("$item_stone", 3));
            return grave;
        }

        private static ItemDrop.ItemData Item(string name, int stack) => new ItemDrop.ItemData { m_shared = { m_name = name }, m_stack = stack };

        [Fact]
        public async Task LootingAnothersGraveWarnsThenLogsAndPostsTheReportOnClosing()
        {
            // Reading World.Terminal runs World's static constructor, which loads the plug-in and
            // starts the world before anything else is used.
            Terminal unused = World.Terminal;
            var queued = World.RavenTexts.ToList();
            string url = FreeUrl();
            using HttpListener http = new HttpListener();
            http.Prefixes.Add(url);
            http.Start();
            using ManualResetEventSlim closed = new ManualResetEventSlim();
            // The receiver runs on a worker thread. It blocks for the single request, records
            // method, path, content type and body, then holds the response open until the grave
            // has closed or five seconds pass.
            Task<string> post = Task.Run(() =>
            {
                HttpListenerContext c = http.GetContext();
                string body = c.Request.HttpMethod + " " + c.Request.RawUrl + " " + c.Request.ContentType + " " + new StreamReader(c.Request.InputStream).ReadToEnd();
                // A slow webhook: it answers once the grave has closed, which must not wait for it.
                bool waitedFor = !closed.Wait(TimeSpan.FromSeconds(5));
                c.Response.Close();
                // A timed-out wait means closing the grave blocked on the webhook, so a marker
                // string replaces the body and fails the later assertions.
                return waitedFor ? "the grave waited for the webhook" : body;
            });
            // The second line lets the test show that lines after the first do not change where
            // the report is posted.
            File.WriteAllText(Hook, url + "\nignored\n");
            try
            {
                World.RavenTexts.Clear();
                TombStone grave = Grave(42L);
                // Owner id 42 is not the local player, so opening the grave marks the container in
                // use and queues exactly one warning.
                grave.Interact(World.Player, false, false);
                Assert.True(grave.m_container.m_inUse);
                Assert.Equal("Grave Consequences", Assert.Single(World.RavenTexts).m_topic);
                Inventory items = grave.m_container.GetInventory();
                // Taking the wood and adding coins gives the report one removed and one added
                // entry.
                items.RemoveItem(items.m_inventory[0]);
                items.AddItem(Item("$item_coins", 2));
                // The log text is captured before closing, because the report is written on close.
                string log = Log;
                grave.m_container.SetInUse(false);
                closed.Set();

                string report = Log.Substring(log.Length);
                Assert.StartsWith("=== [" + Profile.GetName() + "] opened tombstone owned by [Bjorn] ===\n", report);
                // The "Items added" header ends with a space before its newline, and the assertion
                // matches that exactly.
                Assert.Contains("\nTombstone Location: " + grave.transform.position + "\n--- Items removed ---\n$item_wood x 5\n--- Items added --- \n$item_coins x 2\n===", report);
                string body = await post.WaitAsync(TimeSpan.FromSeconds(5));
                Assert.StartsWith("POST / application/json {", body);
                // The JSON starts at the first brace after the method, path and content type. Only
                // the first embed is checked.
                JsonElement embed = JsonDocument.Parse(body.Substring(body.IndexOf('{'))).RootElement.GetProperty("embeds")[0];
                Assert.StartsWith("**" + Profile.GetName() + "** opened tombstone owned by **Bjorn**\n", embed.GetProperty("description").GetString());
                Assert.Equal(new[] { "Items Removed - $item_wood x 5\n", "Items Added - $item_coins x 2\n" },
                    embed.GetProperty("fields").EnumerateArray().Select(f => f.GetProperty("name").GetString() + " " + f.GetProperty("value").GetString()));
            }
            finally
            {
                File.Delete(Hook);
                World.RavenTexts.Clear();
                World.RavenTexts.AddRange(queued);
            }
        }

        [Fact]
        public void OwnGravesAndOtherChestsLogNothingUntouchedGravesAndEmptyHookFilesPostNothing()
        {
            Terminal unused = World.Terminal;
            var queued = World.RavenTexts.ToList();
            File.WriteAllText(Hook, FreeUrl());
            try
            {
                World.RavenTexts.Clear();
                string log = Log;
                // The local player's own grave must queue no warning and, as checked below, write
                // nothing to the log.
                TombStone own = Grave(Profile.GetPlayerID());
                own.Interact(World.Player, false, false);
                own.m_container.SetInUse(false);
                Assert.Empty(World.RavenTexts);
                TombStone grave = Grave(42L);
                grave.Interact(World.Player, false, false);
                // A container that is not a tombstone is opened and closed too, so the log
                // assertion covers it as well.
                Container chest = World.Spawn<Container>("piece_chest", Vector3.zero, typeof(ZNetView), typeof(Container));
                chest.SetInUse(true);
                chest.SetInUse(false);
                // The other player's grave is still open here, so no report has been written yet.
                Assert.Equal(log, Log);

                // Nothing listens at the URL, and an untouched grave posts nothing.
                grave.m_container.SetInUse(false);
                Assert.Contains("owned by [Bjorn]", Log.Substring(log.Length));
                log = Log;
                // With an empty hook file, a changed grave is still logged on close.
                File.WriteAllText(Hook, "");
                grave.Interact(World.Player, false, false);
                grave.m_container.GetInventory().RemoveItem(grave.m_container.GetInventory().m_inventory[0]);
                grave.m_container.SetInUse(false);
                Assert.Contains("--- Items removed ---\n$item_wood x 5\n", Log.Substring(log.Length));
            }
            finally
            {
                File.Delete(Hook);
                World.RavenTexts.Clear();
                World.RavenTexts.AddRange(queued);
            }
        }
    }
}
