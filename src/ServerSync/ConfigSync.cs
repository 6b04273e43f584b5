/*
 * Pushes BepInEx config entries and custom values from the server to its clients over one routed
 * RPC per ConfigSync instance. Each side registers that RPC when ZNet wakes. A connecting client
 * sends its version, and the server either disconnects it or replies with every synced value as a
 * string. The client applies those values only when the package's locking entry is true, first
 * saving its own values so it can restore them on unlock or disconnect. IsSourceOfTruth and its
 * event tell custom values whether the local side currently owns them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Object = System.Object;

namespace ServerSync
{
    /// <summary>
    /// Base for synced values not backed by a config entry. The constructor registers the value
    /// with its ConfigSync and keeps localIsOwner in step with that instance's source-of-truth
    /// flag.
    /// </summary>
    internal abstract class CustomSyncedValueBase
    {
        /// <summary>
        /// Holds the local value while a server value is in effect; null means nothing from the
        /// server has been applied.
        /// </summary>
        public object? LocalBaseValue;
        public readonly string Identifier;
        public readonly Type Type;
        public readonly int Priority;

        private object? boxedValue;
        public object BoxedValue
        {
            get => boxedValue!;
            set
            {
                // Every assignment raises ValueChanged, including the restore done by ResetValues.
                boxedValue = value;
                ValueChanged?.Invoke();
            }
        }

        public event Action? ValueChanged;

        protected bool localIsOwner;

        protected CustomSyncedValueBase(ConfigSync configSync, string identifier, Type type, int priority)
        {
            Identifier = identifier;
            Type = type;
            Priority = priority;

            configSync.AddCustomValue(this);

            localIsOwner = configSync.IsSourceOfTruth;
            configSync.SourceOfTruthChanged += truth => localIsOwner = truth;
        }
    }

    /// <summary>
    /// Keeps a plug-in's synced settings the server's: the server sends them to each joining peer that is new
    /// enough, and to every peer when one changes; a client takes them while the locking entry is on and gets its own
    /// back when it is off or the client leaves.
    /// </summary>
    internal class ConfigSync
    {
        /// <summary>
        /// Every instance ever constructed. The ZNet patches walk this list, so an instance must
        /// exist before ZNet.Awake for its RPC to be registered.
        /// </summary>
        private static readonly List<ConfigSync> configSyncs = new List<ConfigSync>();

        public readonly string Name;
        public string? DisplayName;
        public string? CurrentVersion;
        public string? MinimumRequiredVersion;

        /// <summary>
        /// Stays true until a locked server package is applied; ResetValues sets it back to true.
        /// </summary>
        public bool IsSourceOfTruth { get; private set; } = true;
        public event Action<bool>? SourceOfTruthChanged;

        private readonly List<OwnConfigEntryBase> allConfigs = new List<OwnConfigEntryBase>();
        private readonly List<CustomSyncedValueBase> allCustomValues = new List<CustomSyncedValueBase>();
        /// <summary>
        /// When null, ApplyServerValues always resets to local values, so server values are never
        /// taken.
        /// </summary>
        private OwnConfigEntryBase? lockingConfig;

        /// <summary>
        /// One RPC name per instance; for example, an instance named ZalveTro uses "ZalveTro
        /// ConfigSync".
        /// </summary>
        private string RpcName => Name + " ConfigSync";

        public ConfigSync(string name)
        {
            Name = name;
            configSyncs.Add(this);
        }

        public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
        {
            SyncedConfigEntry<T> syncedEntry = new SyncedConfigEntry<T>(configEntry);
            allConfigs.Add(syncedEntry);
            // On the server, changing a synced entry pushes the full set to every connected peer.
            // On a client, SendToPeers returns at once.
            configEntry.SettingChanged += (sender, args) =>
            {
                if (syncedEntry.SynchronizedConfig && ZNet.instance != null)
                {
                    SendToPeers(ZNet.instance.m_peers);
                }
            };
            return syncedEntry;
        }

        public void AddLockingConfigEntry<T>(ConfigEntry<T> lockingEntry)
        {
            // Reuses an entry already added for the same ConfigEntry, so it is not registered
            // twice.
            lockingConfig = allConfigs.FirstOrDefault(c => c.BaseConfig == lockingEntry) ?? AddConfigEntry(lockingEntry);
        }

        internal void AddCustomValue(CustomSyncedValueBase customValue)
        {
            allCustomValues.Add(customValue);
        }

        /// <summary>
        /// Key used on both ends; for example, section General and key Lock give "General.Lock".
        /// </summary>
        private static string EntryId(OwnConfigEntryBase entry) => entry.BaseConfig.Definition.Section + "." + entry.BaseConfig.Definition.Key;

        private void SendToPeers(IEnumerable<ZNetPeer> peers)
        {
            if (!ZNet.instance.IsServer())
            {
                return;
            }
            // Package layout: a count, then that many pairs of id and serialized value, with
            // synced config entries first and then all custom values.
            List<OwnConfigEntryBase> synced = allConfigs.Where(c => c.SynchronizedConfig).ToList();
            ZPackage package = new ZPackage();
            package.Write(synced.Count + allCustomValues.Count);
            foreach (OwnConfigEntryBase entry in synced)
            {
                package.Write(EntryId(entry));
                package.Write(entry.BaseConfig.GetSerializedValue());
            }
            foreach (CustomSyncedValueBase custom in allCustomValues)
            {
                package.Write(custom.Identifier);
                package.Write(TomlTypeConverter.ConvertToString(custom.BoxedValue, custom.Type));
            }
            foreach (ZNetPeer peer in peers.ToList())
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, RpcName, package);
            }
        }

        private void RPC_ConfigSync(long sender, ZPackage package)
        {
            // The RPC works in both directions: on a client it carries the server's values, and on
            // the server it carries the client's version string.
            if (!ZNet.instance.IsServer())
            {
                ApplyServerValues(package);
                return;
            }

            ZNetPeer? peer = ZNet.instance.GetPeer(sender);
            if (peer == null)
            {
                return;
            }
            string clientVersion = package.ReadString();
            // A version that does not parse counts as too old. For example, with a minimum of
            // 0.6.0, version 0.5.9 is disconnected while 0.6.0 and 0.6.1 are accepted.
            if (!Version.TryParse(clientVersion, out Version? version) || version < new Version(MinimumRequiredVersion!))
            {
                string refusal = $"{DisplayName ?? Name} {clientVersion} is older than the minimum required version {MinimumRequiredVersion}; disconnecting {peer.m_playerName}";
                Debug.Log(refusal);
                ZNet.instance.RemotePrint(peer.m_rpc, refusal);
                ZNet.instance.Disconnect(peer);
                return;
            }
            // Only the joining peer receives the values in reply.
            SendToPeers(new[] { peer });
        }

        private void ApplyServerValues(ZPackage package)
        {
            Dictionary<string, string> values = new Dictionary<string, string>();
            for (int count = package.ReadInt(); count > 0; count--)
            {
                // The id is read before its value. If an id repeats, the later value overwrites
                // the earlier one.
                values[package.ReadString()] = package.ReadString();
            }

            // Locked only if the package holds the locking entry's id and that value converts to
            // true. Any other case restores local values and leaves this client the source of
            // truth.
            bool locked = lockingConfig != null && values.TryGetValue(EntryId(lockingConfig), out string lockValue)
                && Convert.ToBoolean(TomlTypeConverter.ConvertToValue(lockValue, lockingConfig.BaseConfig.SettingType));
            if (!locked)
            {
                ResetValues();
                return;
            }

            foreach (OwnConfigEntryBase entry in allConfigs.Where(c => values.ContainsKey(EntryId(c))))
            {
                // ??= keeps the first saved local value across repeated packages, so later server
                // updates cannot overwrite the player's own setting.
                entry.LocalBaseValue ??= entry.BaseConfig.BoxedValue;
                entry.BaseConfig.SetSerializedValue(values[EntryId(entry)]);
            }
            foreach (CustomSyncedValueBase custom in allCustomValues.Where(c => values.ContainsKey(c.Identifier)))
            {
                custom.LocalBaseValue ??= custom.BoxedValue;
                custom.BoxedValue = TomlTypeConverter.ConvertToValue(values[custom.Identifier], custom.Type);
            }
            SetSourceOfTruth(false);
        }

        private void ResetValues()
        {
            // Only replaced values are restored. LocalBaseValue is then cleared so that the next
            // lock saves the value afresh.
            foreach (OwnConfigEntryBase entry in allConfigs.Where(c => c.LocalBaseValue != null))
            {
                entry.BaseConfig.BoxedValue = entry.LocalBaseValue!;
                entry.LocalBaseValue = null;
            }
            foreach (CustomSyncedValueBase custom in allCustomValues.Where(c => c.LocalBaseValue != null))
            {
                custom.BoxedValue = custom.LocalBaseValue!;
                custom.LocalBaseValue = null;
            }
            SetSourceOfTruth(true);
        }

        private void SetSourceOfTruth(bool truth)
        {
            // The event fires only when the flag actually changes.
            if (IsSourceOfTruth != truth)
            {
                IsSourceOfTruth = truth;
                SourceOfTruthChanged?.Invoke(truth);
            }
        }

        [HarmonyPatch(typeof(ZNet), "Awake")]
        private static class RegisterRPCPatch
        {
            private static void Postfix()
            {
                foreach (ConfigSync configSync in configSyncs)
                {
                    // Each instance registers its handler on every ZNet wake, on server and client
                    // alike.
                    ZRoutedRpc.instance.Register<ZPackage>(configSync.RpcName, configSync.RPC_ConfigSync);
                }
            }
        }

        // A client tells the server it joins which version it runs; the server answers with its values.
        [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
        private static class SendVersionPatch
        {
            private static void Postfix(ZNetPeer peer)
            {
                // Only clients announce their version. The server's reply comes back through
                // RPC_ConfigSync.
                if (ZNet.instance.IsServer())
                {
                    return;
                }
                foreach (ConfigSync configSync in configSyncs)
                {
                    ZPackage package = new ZPackage();
                    package.Write(configSync.CurrentVersion ?? "");
                    ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, configSync.RpcName, package);
                }
            }
        }

        [HarmonyPatch(typeof(ZNet), "Disconnect")]
        private static class ResetOnLeavePatch
        {
            private static void Postfix()
            {
                // On a client, any disconnect restores local values for every instance.
                if (!ZNet.instance.IsServer())
                {
                    configSyncs.ForEach(configSync => configSync.ResetValues());
                }
            }
        }
    }
}
