/*
 * Loads prefabs embedded as asset bundles in the mod's assembly and hands them to the game at
 * startup. Whichever of the ZNetScene or ObjectDB Awake patches runs first triggers the one-time
 * load into the shared static lists. The scene patch then registers the networked prefabs and runs
 * other setup, and the database patch registers the item prefabs. Each player spawn adds the piece
 * prefabs to the hammer's piece table.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Linq;

using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;

using UnityEngine;

namespace ZalveTro
{
    public class Assets
    {
        /// <summary>
        /// Set only after all three bundles have loaded; a bundle that fails to load leaves it
        /// false, so the next call starts the load again.
        /// </summary>
        private static bool assetsLoaded = false;

        public static string portalBundle = "patreonportal";
        public static string askiaBundle = "askia";
        public static string capesBundle = "patreoncapes";
        public static string denariusBundle = "denarius";

        /// <summary>
        /// Every GameObject from the loaded bundles; hammerPrefabs holds the subset from the
        /// denarius bundle that carry a Piece component.
        /// </summary>
        public static List<GameObject> allPrefabs = new List<GameObject>();
        public static List<Material> capeMaterials = new List<Material>();
        public static List<GameObject> hammerPrefabs = new List<GameObject>();

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        public class ZNetScene_Awake_Patch
        {
            /// <summary>
            /// Runs before the original Awake and appends each loaded prefab that has a ZNetView to
            /// the scene's prefab list; returning true lets the original method continue.
            /// </summary>
            public static bool Prefix(ZNetScene __instance)
            {
                Assets.LoadAssets();

                foreach (GameObject p in allPrefabs)
                {
                    ZNetView nv = p.GetComponent<ZNetView>();
                    if (nv != null)
                    {
                        __instance.m_prefabs.Add(p);
                    }
                }

                return true;
            }

            /// <summary>
            /// Runs after the original Awake has finished, and the setup calls follow in this fixed
            /// order.
            /// </summary>
            public static void Postfix(ZNetScene __instance)
            {
                TyrRaven.SetupAssets();
                PatreonPortal.SetupAssets();
                MobTweaks.ZNS_Init(__instance);

                BuildPieces.Init();
            }
        }

        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        public class ObjectDB_Awake_Patch
        {
            // Add ItemDrop prefabs to ObjectDB
            public static void Postfix(ObjectDB __instance)
            {
                // Because of the load guard, this call loads nothing if the ZNetScene patch has
                // already done so.
                Assets.LoadAssets();

                foreach (GameObject p in allPrefabs)
                {
                    if (p.GetComponent<ItemDrop>() != null)
                    {
                        __instance.m_items.Add(p);
                        // Dictionary.Add throws if the hash is already present, so a prefab whose
                        // name hashes to an existing item's key stops this loop.
                        __instance.m_itemByHash.Add(p.name.GetStableHashCode(), p);
                    }
                }
               
                InvStrip.Init();
            }
        }

        [HarmonyPatch(typeof(Player), "OnSpawned")]
        public static class Player_OnSpawned_Patch
        {
            public static void Postfix(Player __instance)
            {
                // Runs on every spawn; AddToHammer skips prefabs already in the table, so repeated
                // spawns add no duplicates.
                foreach (GameObject pfab in hammerPrefabs)
                {
                    if (pfab != null)
                    {
                        AddToHammer(pfab);
                    }
                }
            }
        }

        public static void LoadAssets()
        {
            if (assetsLoaded) { return; }

            // Bundles load in a fixed order: portal, then askia, then denarius. A failure returns
            // at once and skips the bundles after it.
            AssetBundle bundle = GetAssetBundleFromResources(portalBundle);
            if (bundle == null)
            {
                Debug.Log("Failed to load AssetBundle " + portalBundle);
                return;
            }

            GameObject[] loadedPrefabs = bundle.LoadAllAssets<GameObject>();
            Debug.Log(string.Format("Loaded {0} prefabs from AssetBundle {1}", loadedPrefabs.Length, portalBundle));
            foreach (GameObject p in loadedPrefabs) { allPrefabs.Add(p); }
            // Unload(false) releases the bundle but keeps the prefabs already loaded from it.
            bundle.Unload(false);

            bundle = GetAssetBundleFromResources(askiaBundle);
            if (bundle == null)
            {
                Debug.Log("Failed to load AssetBundle " + askiaBundle);
                return;
            }

            loadedPrefabs = bundle.LoadAllAssets<GameObject>();
            Debug.Log(string.Format("Loaded {0} prefabs from AssetBundle {1}", loadedPrefabs.Length, askiaBundle));
            foreach (GameObject p in loadedPrefabs) { allPrefabs.Add(p); }
            bundle.Unload(false);

            bundle = GetAssetBundleFromResources(denariusBundle);
            if (bundle == null)
            {
                Debug.Log("Failed to load AssetBundle " + denariusBundle);
                return;
            }

            loadedPrefabs = bundle.LoadAllAssets<GameObject>();
            Debug.Log(string.Format("Loaded {0} prefabs from AssetBundle {1}", loadedPrefabs.Length, denariusBundle));
            foreach (GameObject p in loadedPrefabs)
            { 
                allPrefabs.Add(p);
                // Only prefabs from this bundle that carry a Piece component are queued for the
                // hammer.
                if (p.GetComponent<Piece>() != null)
                {
                    hammerPrefabs.Add(p);
                }
            }
            bundle.Unload(false);

            assetsLoaded = true;
        }

        private static AssetBundle GetAssetBundleFromResources(string filename)
        {
            var execAssembly = Assembly.GetExecutingAssembly();
            // Single throws unless exactly one embedded resource name ends with the given
            // filename.
            var resourceName = execAssembly.GetManifestResourceNames().Single(str => str.EndsWith(filename));

            return AssetBundle.LoadFromStream(execAssembly.GetManifestResourceStream(resourceName));
        }

        public static void AddToHammer(GameObject prefab)
        {
            PieceTable pieceTable = null;
            // FindObjectsOfTypeAll also returns inactive and asset objects; the first table whose
            // object name contains "_HammerPieceTable" is used.
            var tables = Resources.FindObjectsOfTypeAll(typeof(PieceTable));
            foreach (PieceTable table in tables)
            {
                if (table.gameObject.name.Contains("_HammerPieceTable"))
                {
                    pieceTable = table;
                    break;
                }
            }
            
            // If no hammer table is found, or the prefab is already listed, nothing changes.
            if (pieceTable == null || pieceTable.m_pieces.Contains(prefab))
            {
                return;
            }

            pieceTable.m_pieces.Add(prefab);
        }
    }
}
