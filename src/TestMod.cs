/*
 * Plug-in entry point: on load it applies every Harmony patch in the assembly and fills the raven
 * location triggers. It also registers the mod's RPCs each time ZNet wakes.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;
using ServerSync;

namespace ZalveTro
{
    [BepInPlugin(ModGuid, ModName, ModVer)]
    public class TestMod : BaseUnityPlugin
    {
        public const string ModGuid = "ValviLia." + ModName;
        private const string AuthorName = "ValviLia";
        private const string ModName = "ZalveTro";
        private const string ModVer = "0.6.0";
        /// <summary>
        /// The current and minimum versions are equal, so a server running this build refuses
        /// clients older than its own version.
        /// </summary>
        private readonly ServerSync.ConfigSync configSync = new ServerSync.ConfigSync(ModName)
        {
            DisplayName = ModName,
            CurrentVersion = ModVer,
            MinimumRequiredVersion = ModVer
        };
        private Harmony _harmony;

        private void Awake()
        {
            _harmony = new Harmony(ModGuid);
            _harmony.PatchAll();
            Messages.loadBuildPieceTutorials();
            Messages.loadLocationTutorials();
        }

        [HarmonyPatch(typeof(ZNet), "Awake")]
        public static class ZNetAwakePatch
        {
            public static void Postfix(ZNet __instance)
            {
                // Runs on every ZNet wake, on server and client alike, so both ends can receive
                // the broadcast and log RPCs.
                Ravencast.RegisterRPC();
                Graverobbing.RegisterRPC();
            }
        }
    }
}
