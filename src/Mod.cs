/*
 * Entry point of the plug-in. Awake first binds the ship and build-exclusion settings and the
 * locking entry, then starts the config-folder watcher. After that it applies every Harmony patch
 * in the assembly and loads the message tables. SyncedConfig is the shared helper that other
 * modules call so that each setting is bound locally and also registered with ConfigSync. When
 * ZNet wakes, the nested patch registers the RPC handlers of four modules.
 */
using BepInEx;
using HarmonyLib;
using BepInEx.Configuration;
using System.IO;
using ServerSync;
using JetBrains.Annotations;

namespace ZalveTro
{
    [BepInPlugin(ModGuid, ModName, ModVer)]
    public class Mod : BaseUnityPlugin
    {
        private const string AuthorName = "ExampleAuthor";
        private const string ModName = "ZalveTro";
        private const string ModVer = "0.14.7";
        private const string ModGuid = "symetix.symetixcustom";

        public static ConfigEntry<bool> _configLocked;

        private Harmony _harmony;
        // Held so that the watcher lives as long as the plug-in; one that nothing holds is collected and stops.
        private FileSystemWatcher _watcher;

        /// <summary>
        /// CurrentVersion and MinimumRequiredVersion are both ModVer, so ServerSync accepts only
        /// peers on the same mod version.
        /// </summary>
        private readonly ConfigSync configSync = new ConfigSync(ModName)
        { DisplayName = ModName, CurrentVersion = ModVer, MinimumRequiredVersion = ModVer };

        private void Awake()
        {
            // Config binding runs before PatchAll, so the entries exist before any patched game
            // method can read them.
            ShipMod.SetupConfig(this);
            BuildExclusion.SetupConfig(this);

            // This entry is created through SyncedConfig like the others, and is then also made
            // the locking entry, the switch ConfigSync uses to decide whether server values
            // override local edits.
            _configLocked = SyncedConfig("General", "Force Server Config", true, "Force Server Config");
            configSync.AddLockingConfigEntry(_configLocked);

            SetupWatcher();
            _harmony = new Harmony(ModGuid);
            _harmony.PatchAll();
            Messages.loadBuildPieceTutorials();
            Messages.loadLocationTutorials();
            Messages.loadHuginBlocks();
        }

        private void SetupWatcher()
        {
            // The watcher covers the whole BepInEx config directory and its subfolders, not only
            // this plug-in's file.
            FileSystemWatcher fileSystemWatcher = _watcher = new FileSystemWatcher(BepInEx.Paths.ConfigPath);
            fileSystemWatcher.Changed += ReadConfigValues;
            fileSystemWatcher.Created += ReadConfigValues;
            fileSystemWatcher.Renamed += ReadConfigValues;
            fileSystemWatcher.IncludeSubdirectories = true;
            // Routing events through BepInEx's synchronizing object makes the handlers run on
            // Unity's main thread rather than on the watcher's thread pool.
            fileSystemWatcher.SynchronizingObject = ThreadingHelper.SynchronizingObject;
            fileSystemWatcher.EnableRaisingEvents = true;
        }

        private void ReadConfigValues(object sender, FileSystemEventArgs e)
        {
            // Any change in the folder triggers a full reload of this plug-in's file. Deletions
            // are not subscribed, and the reload is skipped while the file is missing.
            if (!File.Exists(Config.ConfigFilePath)) return;
            Config.Reload();
        }


        #region ConfigOptions

        /// <summary>
        /// Returns the plain BepInEx entry, so callers read .Value directly, while the ServerSync
        /// wrapper is kept only inside configSync.
        /// </summary>
        public ConfigEntry<T> SyncedConfig<T>(string group, string name, T defaultVal, string desc)
        {
            ConfigEntry<T> configEntry = Config.Bind(group, name, defaultVal, new ConfigDescription(desc));

            var syncedConfigEntry = configSync.AddConfigEntry(configEntry);
            syncedConfigEntry.SynchronizedConfig = true;

            return configEntry;
        }
        #endregion

        [HarmonyPatch(typeof(ZNet), "Awake")]
        public static class ZNetAwakePatch
        {
            /// <summary>
            /// Runs after every ZNet.Awake, so the four modules register their routed RPCs with
            /// each new network instance.
            /// </summary>
            public static void Postfix(ZNet __instance)
            {
                Ravencast.RegisterRPC();
                Graverobbing.RegisterRPC();
                PlayerSummon.RegisterRPC();
                BossWorthiness.RegisterRPC();
            }
        }
    }
}
