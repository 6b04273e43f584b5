/*
 * Records what a player takes from or puts into a tombstone and reports it on the server. Opening
 * a tombstone snapshots its item counts into shared static state. When that same container's
 * in-use flag clears, the counts are diffed, packed into a ZPackage and sent as the "InventoryLog"
 * routed call. The server appends a text report to a log file and, if a webhook file exists and
 * anything changed, posts a JSON report in the background. Only one tombstone is tracked at a
 * time, and a new interaction replaces the snapshot.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Threading.Tasks;
using BepInEx;
using UnityEngine;

namespace ZalveTro
{
    public class Webhook
    {
        /// <summary>
        /// Sends synchronously: it blocks until the response arrives, and network or HTTP errors
        /// surface as exceptions to the caller.
        /// </summary>
        public static void SendJSON(string webhookURL, string json)
        {
            if (string.IsNullOrEmpty(webhookURL)) { Debug.Log("Webook request to empty URL");  return;  }

            Debug.Log("Sending POST to webhook");
            byte[] bytes = Encoding.UTF8.GetBytes(json);

            var request = System.Net.WebRequest.Create(webhookURL);
            request.Method = "POST";
            request.ContentType = "application/json";
            request.ContentLength = bytes.Length;

            using Stream reqStream = request.GetRequestStream();
            reqStream.Write(bytes, 0, bytes.Length);
            reqStream.Close();

            // Getting the response completes the request; its body is ignored.
            using var resp = request.GetResponse();
            resp.Close();
        }
    }

    public class Graverobbing
    {
        private const string webhookFilename = "graverobbing_webhook.txt";
        private const string logFilename = "graverobbing.log";

        /// <summary>
        /// Snapshot taken in TombstoneInteract, which ProduceReport compares against the counts
        /// when the container closes.
        /// </summary>
        private static Dictionary<string, int> priorInventory;
        /// <summary>
        /// Reference equality with this inventory decides which container's closing produces a
        /// report.
        /// </summary>
        private static Inventory trackedInventory;

        private static string logFilePath { get { return BepInEx.Paths.BepInExRootPath + Path.DirectorySeparatorChar + logFilename; } }
        private static string webhookFilePath { get { return BepInEx.Paths.ConfigPath + Path.DirectorySeparatorChar + webhookFilename; } }
        private static string readWebhookURL()
        {
            // Only the first line is used as the URL. An empty file gives an empty string, which
            // SendJSON logs and ignores.
            string[] lines = File.ReadAllLines(webhookFilePath);
            return lines.Length > 0 ? lines[0] : string.Empty;
        }

        public static Dictionary<string, int> ContentsOfInventory(Inventory i)
        {
            Dictionary<string, int> items = new Dictionary<string, int>();
            foreach (ItemDrop.ItemData item in i.m_inventory)
            {
                string name = item.m_shared.m_name;
                // Stacks are summed per shared item name, so 50 and 30 of the same item in two
                // slots count as 80.
                items[name] = items.ContainsKey(name) ? items[name] + item.m_stack : item.m_stack;
            }

            return items;
        }

        public static string StringifyContents(Dictionary<string, int> contents)
        {
            string str = string.Empty;

            foreach (var kvp in contents)
            {
                // Keys are localization tokens and are translated here for display; an empty
                // dictionary gives an empty string.
                str += string.Format("{0} x {1}\n", Localization.instance.Localize(kvp.Key), kvp.Value);
            }

            return str;
        }

        // Never treat tombstone contents as fitting easily into the inventory
        [HarmonyPatch(typeof(TombStone), "EasyFitInInventory")]
        public class TombStone_EasyFit_Patch
        {
            public static bool Prefix(TombStone __instance, ref bool __result)
            {
                // Returning false skips the original check, so the forced false result stands.
                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(Container), "SetInUse")]
        public static class Container_SetInUse_Patch
        {
            // Generate graverobber report when a container closes that was previously being used by a tombstone
            public static void Postfix(Container __instance, bool inUse)
            {
                // Only a close (inUse false) of the tracked inventory produces a report; opening
                // it, or closing any other container, does nothing.
                if (!inUse && __instance.GetInventory() == trackedInventory)
                {
                    ProduceReport(__instance);
                }
            }
        }

        public static void TombstoneInteract(Player p, TombStone t)
        {
            // Items in the tombstone before it was looted, to be compared to inventory contents after it is closed.
            trackedInventory = t.GetComponent<Container>().GetInventory();
            // Must run before the container closes, or the report compares against an earlier
            // snapshot.
            priorInventory = ContentsOfInventory(trackedInventory);
        }

        public static ZPackage SerializeData(string looter, string tombOwner, Vector3 location, Dictionary<string, int> added, Dictionary<string, int> removed)
        {
            // The write order here must match the read order in DeserializeData: looter, owner,
            // position, then each dictionary as a count followed by name and amount pairs.
            ZPackage data = new ZPackage();

            data.Write(looter);
            data.Write(tombOwner);
            data.Write(location);
            data.Write(added.Count);
            foreach (var kvp in added)
            {
                data.Write(kvp.Key);
                data.Write(kvp.Value);
            }
            data.Write(removed.Count);
            foreach (var kvp in removed)
            {
                data.Write(kvp.Key);
                data.Write(kvp.Value);
            }

            return data;
        }

        public static void DeserializeData(ZPackage data, out string looter, out string tombOwner, out Vector3 location, out Dictionary<string, int> added, out Dictionary<string, int> removed)
        {
            looter = data.ReadString();
            tombOwner = data.ReadString();
            location = data.ReadVector3();
            
            // Each dictionary is preceded by its entry count, which bounds the loop.
            int count = data.ReadInt();
            added = new Dictionary<string, int>();
            for (int i = 0; i < count; ++i)
            {
                string name = data.ReadString();
                int amt = data.ReadInt();
                added[name] = amt;
            }
            
            count = data.ReadInt();
            removed = new Dictionary<string, int>();
            for (int i = 0; i < count; ++i)
            {
                string name = data.ReadString();
                int amt = data.ReadInt();
                removed[name] = amt;
            }
        }

        public static void ProduceReport(Container cont)
        {
            Dictionary<string, int> contents = ContentsOfInventory(trackedInventory);
            Dictionary<string, int> removed = new Dictionary<string, int>();
            Dictionary<string, int> added = new Dictionary<string, int>();

            // For example, a snapshot of {Wood 10, Stone 5} and a later count of {Wood 4, Coins
            // 20} give removed {Wood 6, Stone 5} and added {Coins 20}. Unchanged counts appear in
            // neither.
            foreach (var kvp in priorInventory)
            {
                int curr = contents.TryGetValue(kvp.Key, out int val) ? val : 0;
                if (curr < kvp.Value)
                {
                    removed[kvp.Key] = kvp.Value - curr;
                }
            }

            foreach (var kvp in contents)
            {
                int curr = priorInventory.TryGetValue(kvp.Key, out int val) ? val : 0;
                if (curr < kvp.Value)
                {
                    added[kvp.Key] = kvp.Value - curr;
                }
            }

            // The owner name comes from the container ZDO's "ownerName" string and is empty if
            // unset; the looter is the local profile's name.
            ZPackage data = SerializeData(Game.instance.GetPlayerProfile().GetName(), cont.m_nview.GetZDO().GetString("ownerName", ""), cont.transform.position, added, removed);
            // The call is routed with no explicit target, and RPC_WriteLog ignores it on any peer
            // that is not the server.
            ZRoutedRpc.instance.InvokeRoutedRPC("InventoryLog", data);
        }

        public static string CreateJsonReport(string looter, string owner, Vector3 location, Dictionary<string, int> added, Dictionary<string, int> removed)
        {
            // Doubled braces are literal braces in string.Format; the names and the time are
            // inserted into the JSON text as they are.
            string str = string.Format("{{ \"content\": null, \"embeds\" : [ {{ \"title\" : \"Graverobber Report\", \"description\" : \"**{0}** opened tombstone owned by **{1}**\\n*{2}* UTC\\n*Tombstone location: {3}*\"", looter, owner, DateTime.UtcNow.ToString(), location);

            // The fields array is added only when something changed, and a comma separates the two
            // entries only when both are present.
            if (added.Count > 0 || removed.Count > 0)
            {
                str += ", \"fields\" : [";

                if (removed.Count > 0)
                {
                    str += "{ \"name\" : \"Items Removed\", \"value\" : \"";
                    foreach (var kvp in removed)
                    {
                        str += string.Format("- {0} x {1}\\n", Localization.instance.Localize(kvp.Key), kvp.Value);
                    }
                    str += "\"}";
                }

                if (added.Count > 0)
                {
                    if (removed.Count > 0)
                    {
                        str += ",";
                    }

                    str += "{ \"name\" : \"Items Added\", \"value\" : \"";
                    foreach (var kvp in added)
                    {
                        str += string.Format("- {0} x {1}\\n", Localization.instance.Localize(kvp.Key), kvp.Value);
                    }
                    str += "\"}";
                }

                str += "]";
            }

            // Closes the embed object, the embeds array and the top-level object.
            str += "} ] }";
            return str;
        }

        public static string CreateRawReport(string looter, string owner, Vector3 location, Dictionary<string, int> added, Dictionary<string, int> removed)
        {
            // A plain-text block in which an empty section prints only its heading.
            return
               "=== [" + looter + "] opened tombstone owned by [" + owner + "] ===" + '\n'
             + "Timestamp (UTC): " + DateTime.UtcNow.ToString() + '\n'
             + string.Format("Tombstone Location: {0}\n", location)
             + "--- Items removed ---" + '\n'
             + StringifyContents(removed)
             + "--- Items added --- " + '\n'
             + StringifyContents(added)
             + "===============================================" + '\n';
        }

        public static void RPC_WriteLog(long sender, ZPackage data)
        {
            if (!ZNet.instance.IsServer())
            {
                return;
            }

            DeserializeData(data, out string looter, out string owner, out Vector3 loc, out Dictionary<string, int> added, out Dictionary<string, int> removed);
            // The text report is appended on every call, even when nothing changed.
            File.AppendAllText(logFilePath, CreateRawReport(looter, owner, loc, added, removed));
            if (File.Exists(webhookFilePath))
            {
                if (added.Count > 0 || removed.Count > 0)
                {
                    // The URL is read again from the file for each report.
                    string url = readWebhookURL(), json = CreateJsonReport(looter, owner, loc, added, removed);
                    // Posted off the server loop, so a slow or unreachable webhook holds nothing up; a failure is logged.
                    Task.Run(() => Webhook.SendJSON(url, json)).ContinueWith(t => Debug.Log(t.Exception.InnerException), TaskContinuationOptions.OnlyOnFaulted);
                }                
            }
        }

        public static void RegisterRPC()
        {
            // Registered on every peer, but only the server acts on the data.
            ZRoutedRpc.instance.Register<ZPackage>("InventoryLog", RPC_WriteLog);
        }
    }

    public partial class FirstSpawnOverride
    {
    }
}
