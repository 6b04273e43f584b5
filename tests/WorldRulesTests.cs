using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace ZalveTro.Tests
{
    public class WorldRulesTests
    {
        private static T Make<T>(string name, Vector3 at, Action<T> setup = null, float? zone = null) where T : Component
        {
            _ = World.Terminal;
            GameObject prefab = new GameObject(name, true);
            prefab.AddComponent<ZNetView>();
            if (zone != null)
            {
                Location l = prefab.AddComponent<Location>();
                l.m_exteriorRadius = zone.Value;
                l.m_noBuild = false;
            }
            T c = prefab.AddComponent<T>();
            setup?.Invoke(c);
            return Object.Instantiate(prefab, at, Quaternion.identity).GetComponent<T>();
        }

        private static Player Other(Vector3 at, long id)
        {
            Player p = Make<Player>("Player", at);
            p.m_nview.GetZDO().Set("playerID", id);
            return p;
        }

        private static int Stones() => Resources.FindObjectsOfTypeAll(typeof(ItemDrop)).Count(i => i.name == "Stone(Clone)");

        [Fact]
        public void ABossDeathMakesThePlayersNearItWorthyOfItsPower()
        {
            Player me = World.Player;
            Vector3 home = me.transform.position;
            string power = me.m_guardianPowerName;
            ZNetPeer peer = new ZNetPeer(new ZSocket("peer"), 714, "Peer");
            ZNet.instance.OnNewConnection(peer);
            Vector3 at = new Vector3(7000, 0, 0);
            Action<string, Vector3> die = (e, p) => Make<Character>("Boss", p, c => { c.m_boss = true; c.m_bossEvent = e; }).OnDeath();
            Func<string, string> offer = gp => { Make<ItemStand>("BossStone", at, s => s.m_guardianPower = new StatusEffect { m_name = gp }).DelayedPowerActivation(); return me.m_guardianPowerName; };
            try
            {
                me.transform.position = at;
                World.RavenTexts.Clear();
                die("boss_bonemass", at + new Vector3(0, 0, 151));
                die("", at);
                Assert.Equal(power, offer("GP_Bonemass"));
                Assert.Equal("The spirit of GP_Bonemass does not find you worthy", MessageHud.instance.m_messages.Last());
                Assert.Equal(Messages.notWorthy.m_topic, World.RavenTexts.Single().m_topic);
                foreach (string boss in new[] { "eikthyr", "gdking", "bonemass", "dragon", "goblinking" })
                {
                    die("boss_" + boss, at + Vector3.up * 149);
                }
                foreach (string gp in new[] { "GP_Eikthyr", "GP_TheElder", "GP_Bonemass", "GP_Moder", "GP_Yagluth" })
                {
                    Assert.Equal(gp, offer(gp));
                }
                Assert.Equal(new[] { "bonemass", "eikthyr", "theelder", "bonemass", "moder", "yagluth" }, peer.m_rpc.m_sent.Where(s => s.Key == "MakeWorthy").Select(s => s.Value[0]));
            }
            finally
            {
                me.transform.position = home;
                me.SetGuardianPower(power);
                me.m_uniques.RemoveWhere(u => u.StartsWith("tyr_"));
                ZNet.instance.m_peers.Remove(peer);
            }
        }

        [Fact]
        public void TheDropListScalesWithLevelCountsNearbyPlayersAndSkipsMissingPrefabs()
        {
            Vector3 at = new Vector3(-7000, 0, 0);
            GameObject stone = ObjectDB.instance.GetItemPrefab("Stone");
            Player near = Other(at + new Vector3(100, 90, 100), 1), far = Other(at + new Vector3(0, 0, 151), 2);
            try
            {
                CharacterDrop drops = Make<CharacterDrop>("Boar", at, d => d.m_drops = new List<CharacterDrop.Drop>
                {
                    new CharacterDrop.Drop { m_prefab = null },
                    new CharacterDrop.Drop { m_prefab = stone, m_chance = 0.25f, m_amountMin = 2, m_amountMax = 3 },
                    new CharacterDrop.Drop { m_prefab = stone, m_amountMin = 2, m_amountMax = 3, m_levelMultiplier = false },
                    new CharacterDrop.Drop { m_prefab = stone, m_onePerPlayer = true, m_amountMin = 5, m_amountMax = 6 }
                });
                drops.m_character = drops.gameObject.AddComponent<Character>();
                drops.m_character.SetLevel(3);
                Assert.Equal(new[] { 8, 2, 1 }, drops.GenerateDropList().Select(d => d.Value));
            }
            finally
            {
                Object.Destroy(near.gameObject);
                Object.Destroy(far.gameObject);
            }
        }

        private static int Kill(Character attacker, bool burning = false, float damage = 20f)
        {
            CharacterDrop drop = Make<CharacterDrop>("Boar", Vector3.zero, d => d.m_drops.Add(new CharacterDrop.Drop { m_prefab = ObjectDB.instance.GetItemPrefab("Stone") }));
            Character boar = drop.m_character = drop.gameObject.AddComponent<Character>();
            if (burning)
            {
                boar.m_seman.m_statusEffects.Add(new StatusEffect { name = "SE_Burning" });
            }
            HitData hit = new HitData { m_attacker = attacker };
            hit.m_damage.m_fire = damage;
            int before = Stones();
            boar.RPC_Damage(0, hit);
            boar.OnDeath();
            return Stones() - before;
        }

        [Fact]
        public void ACreatureKilledByAWildAttackerOrByFireAloneDropsNothing()
        {
            Character wolf = Make<Character>("Wolf", Vector3.zero), tame = Make<Character>("Wolf", Vector3.zero, c => c.m_tamed = true);
            Assert.Equal(new[] { 0, 0, 1, 1, 1, 1 }, new[] { Kill(wolf), Kill(null, true), Kill(null), Kill(World.Player), Kill(tame), Kill(wolf, false, 5f) });
        }

        [Fact]
        public void NoBuildZonesTakeTheirConfiguredRadiusAndDungeonsAreTrackedUntilCleared()
        {
            float radius = BuildExclusion._bossSummonExclusionRadius.Value;
            Vector3 at = new Vector3(-9000, 0, 0);
            Func<Room.Theme, float?> dungeon = t => Make<DungeonGenerator>("Crypt", at, d => d.m_themes = t).GetComponent<Location>()?.m_exteriorRadius;
            Func<string, float?> proxy = n =>
            {
                ZNetView.m_initZDO = ZDOMan.instance.CreateNewZDO(at, 0);
                ZNetView.m_initZDO.Set(ZDOVars.s_location, n.GetStableHashCode());
                return Make<LocationProxy>("LocationProxy", at).GetComponent<Location>()?.m_exteriorRadius;
            };
            try
            {
                BuildExclusion._bossSummonExclusionRadius.Value = 60f;
                Location wide = Make<OfferingBowl>("Bowl", at, null, 100f).GetComponent<Location>();
                Assert.True(wide.m_noBuild);
                Assert.Equal(new float?[] { 60, 100, 60, 75, 30, 30, 30, null, 20, 20, 20, 20, null, 20, 20, 20, 20, 20, null },
                    new[] { Make<OfferingBowl>("Bowl", at).GetComponent<Location>().m_exteriorRadius, wide.m_exteriorRadius,
                        Make<OfferingBowl>("Bowl", at, null, 10f).GetComponent<Location>().m_exteriorRadius,
                        Make<BossStone>("BossStone", at).GetComponent<Location>()?.m_exteriorRadius,
                        Make<Destructible>("Crystal_Soul_Reaper_Cage", at).GetComponent<Location>()?.m_exteriorRadius,
                        Make<Destructible>("Crystal_Flame_Reaper_Cage", at).GetComponent<Location>()?.m_exteriorRadius,
                        Make<Destructible>("Crystal_Frost_Reaper_Cage", at).GetComponent<Location>()?.m_exteriorRadius,
                        Make<Destructible>("Rock", at).GetComponent<Location>()?.m_exteriorRadius,
                        dungeon(Room.Theme.Crypt), dungeon(Room.Theme.ForestCrypt), dungeon(Room.Theme.SunkenCrypt), dungeon(Room.Theme.Cave | Room.Theme.DvergrTown),
                        dungeon(Room.Theme.GoblinCamp), proxy("DrakeNest01"), proxy("Mistlands_DvergrBossEntrance1"), proxy("Mistlands_DvergrTownEntrance1"),
                        proxy("Mistlands_DvergrTownEntrance2"), proxy("MountainCave02"), proxy("Crypt2") });
                DungeonGenerator camp = Make<DungeonGenerator>("Camp", at, d => d.m_themes = Room.Theme.GoblinCamp);
                Assert.Contains(camp, ObjectTracking.dungeons);
                camp.Clear();
                Assert.DoesNotContain(camp, ObjectTracking.dungeons);
            }
            finally
            {
                BuildExclusion._bossSummonExclusionRadius.Value = radius;
            }
        }
    }
}
