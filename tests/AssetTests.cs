/*
 * Checks in the running game that the mod's bundled assets and prefab edits took effect: scene and
 * item database registration, hammer pieces, renamed pieces and a stone floor cost, creature
 * flags, wind belt inventory handling and the skin-changing portal trigger. Each test first reads
 * World.Terminal and discards it, so the shared world is set up before any prefab lookup. Prefab,
 * Hammer and Item read prefabs from ZNetScene, the hammer table found among loaded objects, and
 * fresh item data. Tests that touch the local player put its state back in finally blocks.
 */
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace ZalveTro.Tests
{
    public class AssetTests
    {
        private static GameObject Prefab(string name) => ZNetScene.instance.GetPrefab(name);

        /// <summary>
        /// Single throws unless exactly one loaded piece table has this name.
        /// </summary>
        private static PieceTable Hammer => Resources.FindObjectsOfTypeAll(typeof(PieceTable)).Cast<PieceTable>().Single(t => t.name == "_HammerPieceTable");

        [Fact]
        public void TheBundlesJoinTheSceneObjectDBAndTheHammerOnce()
        {
            Terminal unused = World.Terminal;
            Assert.NotNull(Prefab("PatreonPortal").GetComponent<ZNetView>());
            GameObject denarius = ObjectDB.instance.GetItemPrefab("Denarius");
            Assert.Contains(denarius, ObjectDB.instance.m_items);
            Player local = World.Player;
            // Spawning a second player runs player setup again. The single-match check below then
            // shows the denarius piece is not added twice. The finally block restores
            // Player.m_localPlayer and destroys the extra player, so later tests still see the
            // original.
            Player again = Game.instance.SpawnPlayer(local.transform.position);
            try
            {
                Assert.Single(Hammer.m_pieces, p => p.name == "piece_denarius");
            }
            finally
            {
                Player.m_localPlayer = local;
                ZNetScene.instance.Destroy(again.gameObject);
            }
        }

        [Fact]
        public void TheExtraPiecesAreRenamedOnTheHammerAndStoneFloorCostsStone()
        {
            Terminal unused = World.Terminal;
            string[] names = { "Turf Roof", "Turf Roof Top", "Turf Roof Wall", "ArmorStand Male", "ArmorStand Female" };
            string[] prefabs = { "turf_roof", "turf_roof_top", "turf_roof_wall", "ArmorStand_Male", "ArmorStand_Female", "stone_floor" };
            // Only the first five prefabs are renamed; stone_floor is checked just for its place
            // on the hammer and its cost.
            Assert.Equal(names, prefabs.Take(5).Select(p => Prefab(p).GetComponent<Piece>().m_name));
            Assert.All(prefabs, p => Assert.Contains(Prefab(p), Hammer.m_pieces));
            // Assert.Single fails unless the floor has exactly one requirement: 12 stone, returned
            // when the piece is removed.
            Piece.Requirement cost = Assert.Single(Prefab("stone_floor").GetComponent<Piece>().m_resources);
            Assert.Same(Prefab("Stone").GetComponent<ItemDrop>(), cost.m_resItem);
            Assert.Equal(12, cost.m_amount);
            Assert.True(cost.m_recover);
        }

        [Fact]
        public void SurtlingsTolerateWaterAndBlobTarIsAPlainsMonster()
        {
            Terminal unused = World.Terminal;
            // The water flags are read from a live instance, the faction straight from the BlobTar
            // prefab; the instance is destroyed at the end.
            Character surtling = Object.Instantiate(Prefab("Surtling"), Vector3.zero, Quaternion.identity).GetComponent<Character>();
            Assert.True(surtling.m_tolerateWater);
            Assert.False(surtling.GetComponent<BaseAI>().m_avoidWater);
            Assert.Equal(Character.Faction.PlainsMonsters, Prefab("BlobTar").GetComponent<Character>().m_faction);
            ZNetScene.instance.Destroy(surtling.gameObject);
        }

        /// <summary>
        /// A new ItemData sharing only the prefab's m_shared, so two calls give distinct items of
        /// the same kind that the inventory can compare by reference.
        /// </summary>
        private static ItemDrop.ItemData Item(string prefab) => new ItemDrop.ItemData { m_shared = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.m_shared };

        [Fact]
        public void EveryWindBeltStackLeavesAChangedInventory()
        {
            Terminal unused = World.Terminal;
            Inventory inventory = new Inventory(4, 4);
            ItemDrop.ItemData stone = Item("Stone"), more = Item("Stone");
            // The belts are put straight into the list, bypassing AddItem. One AddItem call then
            // leaves [stone, more]: both belts are gone, and the added stone is not merged into
            // the first.
            inventory.m_inventory.AddRange(new[] { Item("WindBelt"), stone, Item("WindBelt") });
            inventory.AddItem(more);
            Assert.Equal(new[] { stone, more }, inventory.m_inventory);
        }

        [Fact]
        public void ThePortalChangesTheLocalPlayersSkinOnceAndNobodyElses()
        {
            Terminal unused = World.Terminal;
            Player local = World.Player;
            Player other = Object.Instantiate(Game.instance.m_playerPrefab, Vector3.zero, Quaternion.identity).GetComponent<Player>();
            GameObject portal = Object.Instantiate(Prefab("PatreonPortal"), Vector3.zero, Quaternion.identity);
            PatreonPortal trigger = portal.transform.Find("trigger").GetComponent<PatreonPortal>();
            MethodInfo enter = typeof(PatreonPortal).GetMethod("OnTriggerEnter", BindingFlags.Instance | BindingFlags.NonPublic);
            int Shown() => MessageHud.instance.m_messages.Count(m => m == PatreonPortal.patreonMessage);
            // Counts god-explosion clones standing exactly at the local player's position.
            int Vfx() => Resources.FindObjectsOfTypeAll(typeof(GameObject)).Count(o => o.name == "vfx_GodExplosion(Clone)"
                && ((GameObject)o).transform.position == local.transform.position);
            Vector3 skin = local.m_skinColor, at = local.transform.position;
            // The player is moved to a fixed point before the baseline counts are taken, so only
            // effects spawned there are counted.
            local.transform.position = new Vector3(5f, 33f, 5f);
            int shown = Shown(), vfx = Vfx();
            try
            {
                // Two rounds, each entering with the local player and then the other. The +1
                // message and +1 effect below show the second entry by the local player does
                // nothing.
                for (int i = 0; i < 2; i++)
                {
                    enter.Invoke(trigger, new object[] { local.GetComponent<Collider>() });
                    enter.Invoke(trigger, new object[] { other.GetComponent<Collider>() });
                }
                Assert.Equal(new Vector3(0f, 6f, 6f), local.m_skinColor);
                Assert.Contains("symetix_patreon_skin", local.m_uniques);
                Assert.Equal((shown + 1, vfx + 1), (Shown(), Vfx()));
                Assert.Equal(Vector3.one, other.m_skinColor);
                Assert.Empty(other.m_uniques);
            }
            finally
            {
                // Restores skin, position and the unique key, so later runs of this test start
                // from the same player.
                local.m_skinColor = skin;
                local.transform.position = at;
                local.m_uniques.Remove("symetix_patreon_skin");
                ZNetScene.instance.Destroy(other.gameObject);
                ZNetScene.instance.Destroy(portal);
            }
        }
    }
}
