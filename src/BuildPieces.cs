/*
 * Adds several existing game prefabs to the hammer's piece table with readable names, and replaces
 * the stone floor's building cost. Init runs from the ZNetScene Awake postfix, after the scene's
 * prefabs exist, and looks each piece up by its prefab name.
 */
using System;

using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;

using UnityEngine;

namespace ZalveTro
{
    public class BuildPieces
    {
        public static void Init()
        {
            // A null table turns every AddToPieceTable call below into a no-op, but the renames
            // and the cost change still apply.
            PieceTable table = GetHammerPieceTable();
            
            ZNetScene.instance.GetPrefab("turf_roof").GetComponent<Piece>().m_name = "Turf Roof";
            AddToPieceTable(ZNetScene.instance.GetPrefab("turf_roof"), table);

            ZNetScene.instance.GetPrefab("turf_roof_top").GetComponent<Piece>().m_name = "Turf Roof Top";
            AddToPieceTable(ZNetScene.instance.GetPrefab("turf_roof_top"), table);

            ZNetScene.instance.GetPrefab("turf_roof_wall").GetComponent<Piece>().m_name = "Turf Roof Wall";
            AddToPieceTable(ZNetScene.instance.GetPrefab("turf_roof_wall"), table);

            ZNetScene.instance.GetPrefab("ArmorStand_Male").GetComponent<Piece>().m_name = "ArmorStand Male";
            AddToPieceTable(ZNetScene.instance.GetPrefab("ArmorStand_Male"), table);

            ZNetScene.instance.GetPrefab("ArmorStand_Female").GetComponent<Piece>().m_name = "ArmorStand Female";
            AddToPieceTable(ZNetScene.instance.GetPrefab("ArmorStand_Female"), table);

            GameObject stoneFloor = ZNetScene.instance.GetPrefab("stone_floor");
            // Replaces the whole requirement list with one entry of 12 Stone, flagged as
            // recoverable.
            stoneFloor.GetComponent<Piece>().m_resources = new Piece.Requirement[]
                {
                    new Piece.Requirement()
                    {
                        m_resItem = GetItemDrop("Stone"),
                        m_amount = 12,
                        m_recover = true
                    }
                };
            AddToPieceTable(stoneFloor, table);
        }

        private static ItemDrop GetItemDrop(string prefabName)
        {
            // A missing prefab, or one without an ItemDrop, yields null and logs an error, which
            // leaves the requirement with no item.
            ItemDrop result = ZNetScene.instance.GetPrefab(prefabName)?.GetComponent<ItemDrop>();
            if (result == null)
            {
                Debug.Log("ERROR: Failed to find ItemDrop for " + prefabName);
            }
            return result;
        }

        private static PieceTable GetHammerPieceTable()
        {
            var tables = Resources.FindObjectsOfTypeAll(typeof(PieceTable));
            foreach (PieceTable table in tables)
            {
                if (table.gameObject.name.Contains("_HammerPieceTable"))
                {
                    return table;
                }
            }
            return null;
        }

        private static void AddToPieceTable(GameObject prefab, PieceTable table)
        {
            // Null inputs and pieces already in the table are skipped, so calling Init again adds
            // nothing twice.
            if (table == null || prefab == null || table.m_pieces.Contains(prefab))
            {
                return;
            }

            table.m_pieces.Add(prefab);            
        }
    }
}
