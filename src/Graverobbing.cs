/*
 * Records what the local player takes from or leaves in a tombstone they do not own, and has the
 * server append that to a log file. TombstoneInteract snapshots the container's item counts into
 * shared static state. When that same inventory is later marked not in use, a Harmony postfix
 * compares the snapshot with the current counts and sends the report through the InventoryLog
 * routed RPC. RegisterRPC must have run for the server to receive it. The server writes each entry
 * to disk and to the Unity log.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ZalveTro
{
    // Tracks inventory changes at tombstones, and sends a log entry to the server when a tombstone is closed
    public class Graverobbing
    {
        /// <summary>
        /// Only one tombstone is tracked at a time, and each interaction overwrites both fields.
        /// </summary>
        private static Dictionary<string, int> priorInventory;
        private static Inventory trackedInventory;

        public static Dictionary<string, int> ContentsOfInventory(Inventory i)
        {
            Dictionary<string, int> contents = new Dictionary<string, int>();
            foreach(ItemDrop.ItemData item in i.m_inventory)
            {
                var itemName = item.m_shared.m_name;
                // Stacks that share an item name are summed; for example, stacks of 20 and 5 of
                // one item give 25.
                contents[itemName] = contents.ContainsKey(itemName) ? contents[itemName] : 0;
                contents[itemName] += item.m_stack;
            }
            
            return contents;
        }

        public static string StringifyContents(Dictionary<string, int> contents)
        {
            string result = String.Empty;
            foreach(var item in contents)
            {
                result += $"{item.Key} x {item.Value}\n";
            }
            return result;
        }

        public static void TombstoneInteract(Player p, TombStone t)
        {
            trackedInventory = t.GetComponent<Container>().GetInventory();
            priorInventory = Graverobbing.ContentsOfInventory(trackedInventory);
        }

        public static void RegisterRPC()
        {
            ZRoutedRpc.instance.Register<string>("InventoryLog", new System.Action<long, string>(RPC_WriteLog));
        }

        /// <summary>
        /// Clients drop the entry, so only the server appends it. The path is relative to the
        /// process's working directory.
        /// </summary>
        public static void RPC_WriteLog(long sender, string logEntry)
        {
            if (!ZNet.instance.IsServer())
                return;

            System.IO.File.AppendAllText("BepInEx/graverobbing.log", logEntry);
            UnityEngine.Debug.Log(logEntry);
        }

        // Monitor when a tombstone is closed, and send an RPC to the server to log relevant changes
        [HarmonyPatch(typeof(Container), "SetInUse")]
        public static class Container_SetInUse_Patch
        {
            public static void Postfix(Container __instance, bool inUse)
            {
                // Reacts only when the inventory captured at the last tombstone interaction is
                // closed (inUse false); openings and other containers are ignored.
                if (inUse || __instance.GetInventory() != trackedInventory)
                    return;

                // Player opened a tracked container and then closed it - determine which items were changed
                // and then save the data durably
                var current = Graverobbing.ContentsOfInventory(trackedInventory);

                var removed = new Dictionary<string, int>();
                var added = new Dictionary<string, int>();
                foreach(var item in priorInventory)
                {
                    // An item missing from the current counts counts as zero. For example, 25 wood
                    // before and 10 after is logged as 15 removed, and a fully emptied stack is
                    // logged whole.
                    int current_value = current.TryGetValue(item.Key, out int val) ? val : 0;
                    if (current_value < item.Value)
                        removed[item.Key] = item.Value - current_value;
                }

                foreach(var item in current)
                {
                    // A mirror of the pass above: names that are new or have grown in count are
                    // reported as added.
                    int prior_value = priorInventory.TryGetValue(item.Key, out int val) ? val : 0;
                    if (prior_value < item.Value)
                        added[item.Key] = item.Value - prior_value;
                }

                // The header names the local player's profile and the owner name stored on the
                // container's ZDO, or an empty name if none is stored. An entry is sent on every
                // close, even when both lists are empty.
                var logstr = $"=== [{Game.instance.GetPlayerProfile().GetName()}] opened tombstone owned by [{__instance.m_nview.GetZDO().GetString("ownerName", "")}] ===\n";
                logstr += $"Timestamp (UTC): {DateTime.UtcNow.ToString()}\n";
                logstr += "--- Items removed ---\n" + StringifyContents(removed);
                logstr += "--- Items added --- \n" + StringifyContents(added);
                logstr += "===============================================\n";
                
                // Invoked without a target peer; RPC_WriteLog ignores it on any machine other than
                // the server.
                ZRoutedRpc.instance.InvokeRoutedRPC("InventoryLog", logstr);
            }
        }
    }
}
