/*
 * Tests the plug-in's world rules on objects built at runtime. These cover boss deaths granting
 * guardian powers, drop amounts that depend on level and nearby players, which kills yield loot,
 * and the no-build radius each kind of site gets. They also cover wards struck down near boss
 * sites and crypts. Make builds each object from a new prefab holding a ZNetView and the tested
 * component, runs the optional setup on it, and then instantiates the copy. Sites are spaced 100
 * units apart along z or placed at Far.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace ZalveTro.Tests
{
    public class WorldRulesTests
    {
        /// <summary>
        /// Far keeps objects away from the player's usual spot. Step spaces sites 100 units apart,
        /// and Right offsets a ward 30 units from its site.
        /// </summary>
        private static readonly Vector3 Far = new Vector3(-9000, 0, 0), Step = new Vector3(0, 0, 100), Right = new Vector3(30, 0, 0);

        private static T Make<T>(string name, Vector3 at, Action<T> setup = null) where T : Component
        {
            _ = World.Terminal;
            GameObject prefab = new GameObject(name, true);
            prefab.AddComponent<ZNetView>();
            (setup ?? (c => { }))(prefab.AddComponent<T>());
            return Object.Instantiate(prefab, at, Quaternion.identity).GetComponent<T>();
        }

        /// <summary>
        /// Returns the exterior radius of the Location the plug-in attached, or null when none was
        /// attached.
        /// </summary>
        private static float? Zone<T>(string name, Action<T> setup = null) where T : Component => Make(name, Far, setup).GetComponent<Location>()?.m_exteriorRadius;

        private static Player Other(Vector3 at, long id)
        {
            Player p = Make<Player>("Player", at);
            p.m_nview.GetZDO().Set("playerID", id);
            return p;
        }

        /// <summary>
        /// Finds every stone drop by its clone name. Callers count before and after an action and
        /// use the difference.
        /// </summary>
        private static ItemDrop[] Stones() => Resources.FindObjectsOfTypeAll(typeof(ItemDrop)).Cast<ItemDrop>().Where(i => i.name == "Stone(Clone)").ToArray();

        [Fact]
        public void ABossDeathMakesNearbyPlayersWorthyOfItsPower()
        {
            Player me = World.Player;
            // Negating Far places the player at x 9000.
            Vector3 home = me.transform.position, at = -Far;
            string power = me.m_guardianPowerName;
            ZNetPeer peer = new ZNetPeer(new ZSocket("p"), 714, "P");
            ZNet.instance.OnNewConnection(peer);
            Action<string, Vector3> die = (e, p) => Make<Character>("Boss", p, c => { c.m_boss = true; c.m_bossEvent = e; }).OnDeath();
            // Offers a guardian power from an item stand and returns the player's power
            // afterwards. The power is unchanged if the player was not found worthy.
            Func<string, string> offer = gp => { Make<ItemStand>("Stand", at, s => s.m_guardianPower = new StatusEffect { m_name = gp }).DelayedPowerActivation(); return me.m_guardianPowerName; };
            try
            {
                me.transform.position = at;
                World.RavenTexts.Clear();
                // This boss dies 151 units away, too far to make the local player worthy, yet the
                // first "bonemass" sent to the peer shows its MakeWorthy still goes out. The boss
                // with an empty event sends nothing.
                die("boss_bonemass", at + Step * 1.51f);
                die("", at);
                Assert.Equal(power, offer("GP_Bonemass"));
                Assert.Equal("The spirit of GP_Bonemass does not find you worthy", MessageHud.instance.m_messages.Last());
                Assert.Equal("A Worthy Vessel", World.RavenTexts.Single().m_topic);
                // Each boss dies 149 units above the player. The sent names show the mapping:
                // gdking to theelder, dragon to moder and goblinking to yagluth.
                Array.ForEach(new[] { "eikthyr", "gdking", "bonemass", "dragon", "goblinking" }, b => die("boss_" + b, at + Vector3.up * 149));
                Assert.All(new[] { "GP_Eikthyr", "GP_TheElder", "GP_Bonemass", "GP_Moder", "GP_Yagluth" }, gp => Assert.Equal(gp, offer(gp)));
                Assert.Equal(new[] { "bonemass", "eikthyr", "theelder", "bonemass", "moder", "yagluth" }, peer.m_rpc.m_sent.Where(s => s.Key == "MakeWorthy").Select(s => s.Value[0]));
            }
            finally
            {
                me.transform.position = home;
                me.SetGuardianPower(power);
                // Removes the tyr_ uniques these deaths added, so later tests start unworthy.
                me.m_uniques.RemoveWhere(u => u.StartsWith("tyr_"));
                ZNet.instance.m_peers.Remove(peer);
            }
        }

        [Fact]
        public void TheDropListScalesWithLevelAndCountsNearbyPlayers()
        {
            // The near player is offset by 100, 90, 100 from the boar. The far one is 151 units
            // along z.
            Player near = Other(Step * 70 + new Vector3(100, 90, 100), 1), far = Other(Step * 71.51f, 2);
            GameObject stone = ObjectDB.instance.GetItemPrefab("Stone");
            CharacterDrop drops = Make<CharacterDrop>("Boar", Step * 70, d => d.m_drops = new()
            {
                new() { m_prefab = null },
                new() { m_prefab = stone, m_chance = 0.25f },
                new() { m_prefab = stone, m_levelMultiplier = false },
                new() { m_prefab = stone, m_onePerPlayer = true }
            });
            (drops.m_character = drops.gameObject.AddComponent<Character>()).SetLevel(3);
            // From these four drops at level 3, the test expects three entries with amounts 4, 1
            // and 1.
            int[] amounts = drops.GenerateDropList().Select(d => d.Value).ToArray();
            Object.Destroy(near.gameObject);
            Object.Destroy(far.gameObject);
            Assert.Equal(new[] { 4, 1, 1 }, amounts);
        }

        /// <summary>
        /// Builds a boar with one stone drop and an optional status effect. It is hit with fire
        /// damage from the given attacker and then killed, and the return is the number of new
        /// stones.
        /// </summary>
        private static int Kill(Character attacker, string effect = "", float damage = 20f)
        {
            CharacterDrop drop = Make<CharacterDrop>("Boar", Far, d => d.m_drops.Add(new CharacterDrop.Drop { m_prefab = ObjectDB.instance.GetItemPrefab("Stone") }));
            Character boar = drop.m_character = drop.gameObject.AddComponent<Character>();
            boar.m_seman.m_statusEffects.Add(new StatusEffect { name = effect });
            int before = Stones().Length;
            boar.RPC_Damage(0, new HitData { m_attacker = attacker, m_damage = { m_fire = damage } });
            boar.OnDeath();
            return Stones().Length - before;
        }

        [Fact]
        public void AKillByAWildCreatureOrFireDropsNothing()
        {
            Character wolf = Make<Character>("Wolf", Far), tame = Make<Character>("Wolf", Far, c => c.m_tamed = true);
            // A wild wolf's kill and a burning death with no attacker drop nothing. No attacker,
            // the player, a tame wolf, or a wild wolf dealing only 5 damage each drop one stone.
            Assert.Equal(new[] { 0, 0, 1, 1, 1, 1 }, new[] { Kill(wolf), Kill(null, "SE_Burning"), Kill(null), Kill(World.Player), Kill(tame), Kill(wolf, "", 5f) });
        }

        [Fact]
        public void NoBuildZonesTakeTheirConfiguredRadius()
        {
            float radius = BuildExclusion._bossSummonExclusionRadius.Value;
            try
            {
                // Setting the radius to 60 leaves a bowl whose own radius is 100 at 100 and raises
                // one at 10 to 60. Both get m_noBuild set.
                BuildExclusion._bossSummonExclusionRadius.Value = 60f;
                Func<float, Location> bowl = r => Make<OfferingBowl>("Bowl", Far, b => { Location l = b.gameObject.AddComponent<Location>(); l.m_exteriorRadius = r; l.m_noBuild = false; }).GetComponent<Location>();
                Location wide = bowl(100);
                Assert.True(wide.m_noBuild);
                // In order: bowl 100, bare bowl 60, small bowl 60, boss stone 75, frost cage 30,
                // rock none. Then the three crypt themes and Cave with DvergrTown get 20 each, the
                // goblin camp none, MountainCave02 20 and Crypt2 none.
                Assert.Equal(new float?[] { 100, 60, 60, 75, 30, null, 20, 20, 20, 20, null, 20, null },
                    new[] { wide.m_exteriorRadius, Zone<OfferingBowl>("Bowl"), bowl(10).m_exteriorRadius, Zone<BossStone>("BossStone"),
                        Zone<Destructible>("Crystal_Frost_Reaper_Cage"), Zone<Destructible>("Rock") }
                    .Concat(new[] { Room.Theme.Crypt, Room.Theme.ForestCrypt, Room.Theme.SunkenCrypt, Room.Theme.Cave | Room.Theme.DvergrTown, Room.Theme.GoblinCamp }
                        .Select(t => Zone<DungeonGenerator>("Dungeon", d => d.m_themes = t)))
                    .Concat(new[] { "MountainCave02", "Crypt2" }.Select(n =>
                    {
                        // A LocationProxy reads its location hash from the init ZDO, so one is
                        // created before each proxy is made.
                        ZNetView.m_initZDO = ZDOMan.instance.CreateNewZDO(Far, 0);
                        ZNetView.m_initZDO.Set(ZDOVars.s_location, n.GetStableHashCode());
                        return Zone<LocationProxy>("Proxy");
                    })));
                DungeonGenerator camp = Make<DungeonGenerator>("Camp", Far, d => d.m_themes = Room.Theme.GoblinCamp);
                Assert.Contains(camp, ObjectTracking.dungeons);
                // Clearing a dungeon removes it from the tracked dungeons.
                camp.Clear();
                Assert.DoesNotContain(camp, ObjectTracking.dungeons);
            }
            finally
            {
                BuildExclusion._bossSummonExclusionRadius.Value = radius;
            }
        }

        /// <summary>
        /// Builds a ward costing 5 stone, sets its creator and enables it. The return is the topic
        /// of the first queued raven text, plus " struck" when Unity's null check shows the ward
        /// was destroyed.
        /// </summary>
        private static string Ward(Vector3 at, long creator, out PrivateArea ward)
        {
            World.RavenTexts.Clear();
            ward = Make<PrivateArea>("Ward", at, w => w.gameObject.AddComponent<Piece>().m_resources = new[]
                { new Piece.Requirement { m_resItem = ObjectDB.instance.GetItemPrefab("Stone").GetComponent<ItemDrop>(), m_amount = 5 } });
            ward.m_nview.GetZDO().Set("creator", creator);
            ward.SetEnabled(true);
            return World.RavenTexts.FirstOrDefault()?.m_topic + (ward ? "" : " struck");
        }

        [Fact]
        public void AWardEnabledNearABossSiteOrCryptIsStruckDown()
        {
            Player me = World.Player, other = Other(Far, 77);
            long id = me.GetPlayerID();
            Vector3 at = Step * 90;
            Make<OfferingBowl>("Bowl", at);
            Make<DungeonGenerator>("Crypt", at + Step, d => d.m_themes = Room.Theme.SunkenCrypt);
            Make<DungeonGenerator>("Cave", at + Step * 2, d => d.m_themes = Room.Theme.Cave);
            Make<BossStone>("BossStone", at + Step * 3);
            Make<DungeonGenerator>("Camp", at + Step * 4, d => d.m_themes = Room.Theme.GoblinCamp);
            try
            {
                // A ward 30 units from the offering bowl is struck down. Its 5 stone come back one
                // unit above it, with a zero-damage Aoe at its spot.
                Assert.Equal("Planar Disjunction struck", Ward(at + Right, id, out _));
                Assert.Equal(5, Stones().Single(s => s.transform.position == at + Right + Vector3.up).m_itemData.m_stack);
                Assert.Contains(Resources.FindObjectsOfTypeAll(typeof(Aoe)).Cast<Aoe>(), a => a.transform.position == at + Right && a.m_damage.GetTotalDamage() == 0);
                // Boss stone, sunken crypt and cave strike a ward down with their own topics. The
                // goblin camp, the empty spot at Step 5, and a ward made by another creator queue
                // nothing and survive.
                Assert.Equal(new[] { "Planar Disjunction struck", "Undead Interference struck", Messages.wardCaveProximity.m_topic + " struck", "", "", "" },
                    new[] { 3, 1, 2, 4, 5 }.Select(i => Ward(at + Step * i + Right, id, out _)).Append(Ward(at + Right, 77, out _)));
                me.m_godMode = true;
                // A ward built in god mode survives and is flagged GodBuilt, so re-enabling it
                // later without god mode keeps it too.
                Assert.Equal("", Ward(at + Right, id, out PrivateArea god));
                me.m_godMode = false;
                god.SetEnabled(true);
                Assert.True(god && god.m_nview.GetZDO().GetBool("GodBuilt"));
            }
            finally
            {
                me.m_godMode = false;
                Object.Destroy(other.gameObject);
            }
        }
    }
}
