/*
 * Tests plug-in start-up: the settings written to its config file, that every class with a Prefix
 * or Postfix is patched under the plug-in's Harmony id, and the routed RPCs it registers. It also
 * tests that values edited on disk reach the settings. Server-to-client sync through ServerSync's
 * ConfigSync is covered too, including the refusal of a client on an older version.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using HarmonyLib;
using ServerSync;
using UnityEngine;
using Xunit;

namespace ZalveTro.Tests
{
    public class StartTests
    {
        /// <summary>
        /// The file name matches the Harmony owner id checked for every patch below.
        /// </summary>
        private static string ConfigFile => Path.Combine(Paths.ConfigPath, "symetix.symetixcustom.cfg");

        [Fact]
        public void LoadingThePluginWritesItsSettingsAppliesEveryPatchAndRegistersTheRPCs()
        {
            Terminal unused = World.Terminal;
            string cfg = File.ReadAllText(ConfigFile);
            // Each line is matched in BepInEx's "Key = value" form under its section header.
            foreach (string line in new[] { "[ShipDamage]", "Ship Damage Min Interval (secs) = 2", "Ship Damage = 10", "Ship Damage Min Force = 2.5",
                "[BuildExclusion]", "Boss Summon Exclusion Radius = 75", "Boss Hook Exclusion Radius = 75", "Dungeon Exclusion Radius = 20",
                "JC WorldBoss Exclusion Radius = 30", "[General]", "Force Server Config = true" })
            {
                Assert.Contains(line, cfg);
            }

            // Patch classes are found by having a Prefix or Postfix method. Their HarmonyPatch
            // attribute names the target, whose patch owners must include the plug-in's id.
            foreach (Type patch in typeof(Mod).Assembly.GetTypes().Where(t => t.GetMethod("Prefix", AccessTools.all) != null || t.GetMethod("Postfix", AccessTools.all) != null))
            {
                HarmonyPatch target = patch.GetCustomAttribute<HarmonyPatch>();
                MethodBase method = AccessTools.Method(target.info.declaringType, target.info.methodName);
                Assert.Contains("symetix.symetixcustom", Harmony.GetPatchInfo(method).Owners);
            }

            Assert.Equal(2, Messages.locationBasedMessages.Count);
            Assert.Equal(new[] { "temple1", "temple2", "temple4" }, Messages.huginBlockKeys.OrderBy(k => k));
            foreach (string rpc in new[] { "RequestRavencast", "ReceiveRavencast", "InventoryLog", "RequestSummon", "RequestDismiss", "BeSummoned", "BeDismissed", "MakeWorthy" })
            {
                Assert.True(ZRoutedRpc.instance.m_functions.ContainsKey(rpc), rpc);
            }
        }

        [Fact]
        public void AValueEditedInTheFileOnDiskReachesTheSetting()
        {
            Terminal unused = World.Terminal;
            string cfg = File.ReadAllText(ConfigFile);
            GC.Collect();
            GC.WaitForPendingFinalizers();
            try
            {
                File.WriteAllText(ConfigFile, cfg.Replace("Dungeon Exclusion Radius = 20", "Dungeon Exclusion Radius = 35"));
                // The edited file is picked up asynchronously, so the value is polled for up to
                // five seconds.
                Assert.True(SpinWait.SpinUntil(() => BuildExclusion._dungeonExclusionRadius.Value == 35f, 5000));
            }
            finally
            {
                File.WriteAllText(ConfigFile, cfg);
                // Waiting for the value to return to 20 keeps later tests from seeing the edited
                // radius.
                SpinWait.SpinUntil(() => BuildExclusion._dungeonExclusionRadius.Value == 20f, 5000);
            }
        }

        /// <summary>
        /// Builds a peer on a fake socket, connects it, then delivers a version handshake on the
        /// sync RPC as if the peer had sent it.
        /// </summary>
        private static ZNetPeer Join(string version, long uid)
        {
            ZNetPeer peer = new ZNetPeer(new ZSocket("10.1.1." + uid), uid, "Peer" + uid);
            ZNet.instance.OnNewConnection(peer);
            ZPackage hello = new ZPackage();
            hello.Write(version);
            ZRoutedRpc.instance.HandleRoutedRPC(uid, "ZalveTro ConfigSync", hello);
            return peer;
        }

        /// <summary>
        /// Copies the last package sent on the sync RPC into a fresh ZPackage, so reading starts at
        /// its beginning.
        /// </summary>
        private static ZPackage LastPackage(ZNetPeer peer) => new ZPackage(((ZPackage)peer.m_rpc.m_sent.Last(s => s.Key == "ZalveTro ConfigSync").Value[0]).GetArray());

        [Fact]
        public void TheServerForcesItsValuesOnClientsWhileLockedAndRefusesOldClients()
        {
            Terminal unused = World.Terminal;
            // The private configSync field is read from the single Mod instance.
            ConfigSync sync = (ConfigSync)typeof(Mod).GetField("configSync", AccessTools.all).GetValue(Resources.FindObjectsOfTypeAll(typeof(Mod)).Single());
            int truthChanges = 0;
            sync.SourceOfTruthChanged += truth => truthChanges++;
            try
            {
                ZNetPeer old = Join("0.14.6", 901);
                // Client version 0.14.6 is dropped from the peers and sent a RemotePrint naming
                // both its version and 0.14.7.
                Assert.DoesNotContain(old, ZNet.instance.m_peers);
                string refusal = (string)old.m_rpc.m_sent.Single(s => s.Key == "RemotePrint").Value[0];
                Assert.Contains("0.14.6", refusal);
                Assert.Contains("0.14.7", refusal);

                ZNetPeer client = Join("0.14.7", 902);
                // A client on the matching version gets exactly one message on joining.
                Assert.Single(client.m_rpc.m_sent);
                // While the config is locked, changing a value pushes a package, kept as forced.
                // Unlocking pushes another, kept as unlocked.
                ShipMod._shipDamage.Value = 42f;
                ZPackage forced = LastPackage(client);
                _configLocked.Value = false;
                ZPackage unlocked = LastPackage(client);
                ShipMod._shipDamage.Value = 10f;
                _configLocked.Value = true;

                // As a client connecting to a server, the first thing sent is the local version
                // string.
                ZNet.m_isServer = false;
                ZNet.instance.m_peers.Clear();
                ZNetPeer server = new ZNetPeer(new ZSocket("server"), 1, "Server");
                ZNet.instance.OnNewConnection(server);
                Assert.Equal("0.14.7", LastPackage(server).ReadString());

                ShipMod._shipDamage.Value = 7f;
                // The forced package overrides the local 7 with 42, and this side stops being the
                // source of truth. Disconnecting restores 7 and the source of truth, so there are
                // two changes in all.
                ZRoutedRpc.instance.HandleRoutedRPC(server.m_uid, "ZalveTro ConfigSync", forced);
                Assert.Equal(42f, ShipMod._shipDamage.Value);
                Assert.False(sync.IsSourceOfTruth);
                Assert.Equal(1, truthChanges);
                ZNet.instance.Disconnect(server);
                Assert.Equal(7f, ShipMod._shipDamage.Value);
                Assert.True(sync.IsSourceOfTruth);
                Assert.Equal(2, truthChanges);

                ZNet.instance.OnNewConnection(server);
                // A package sent while the config was unlocked does not override local values.
                ZRoutedRpc.instance.HandleRoutedRPC(server.m_uid, "ZalveTro ConfigSync", unlocked);
                Assert.Equal(7f, ShipMod._shipDamage.Value);
                Assert.True(sync.IsSourceOfTruth);
            }
            finally
            {
                ZNet.m_isServer = true;
                ZNet.instance.m_peers.Clear();
                ShipMod._shipDamage.Value = 10f;
                _configLocked.Value = true;
            }
        }

        /// <summary>
        /// Shortens the plug-in's lock setting for the assignments above.
        /// </summary>
        private static BepInEx.Configuration.ConfigEntry<bool> _configLocked => Mod._configLocked;
    }
}
