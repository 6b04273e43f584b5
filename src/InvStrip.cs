/*
 * Removes every item of the listed prefabs from any inventory that changes. Init turns prefab
 * names into the shared item names that inventory entries carry, so it needs ObjectDB to be
 * loaded. Until Init runs, the name list is empty and stripping does nothing.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace ZalveTro {
    public class InvStrip {
        private static List<string> s_stripItemPrefabs = new List<string>() { "WindBelt" };
        private static List<string> s_stripItemNames = new List<string>();

        [HarmonyPatch(typeof(Inventory), "Changed")]
        public class Inventory_Changed_Patch {
            /// <summary>
            /// A prefix, so the listed items are gone before the original Changed method runs.
            /// </summary>
            public static void Prefix(Inventory __instance) {
                InvStrip.RunStrip(__instance);
            }
        }

        public static void Init() {
            foreach (string s in s_stripItemPrefabs) {
                GameObject itemPrefab = ObjectDB.instance.GetItemPrefab(s);
                // A prefab name that ObjectDB does not know is skipped quietly, so it strips
                // nothing.
                if (itemPrefab != null) {
                    ItemDrop id = itemPrefab.GetComponent<ItemDrop>();
                    if (id != null) {
                        s_stripItemNames.Add(id.m_itemData.m_shared.m_name);
                    }
                }
            }
        }

        public static void RunStrip(Inventory inv) {
            foreach (string itemName in s_stripItemNames) {
                // Matching is by shared name, so every stack of a listed item is removed, whatever
                // slot it is in.
                inv.m_inventory.RemoveAll((x) => x.m_shared.m_name == itemName);
            }
        }
    }
}
