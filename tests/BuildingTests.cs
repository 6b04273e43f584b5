/*
 * Exercises the mod's patches on buildings and tames in the running world. Covered: ship damage
 * settings applied on taking the rudder, portal tag pairing, the connect panel's host names,
 * god-mode rune stone editing, orientation limits on workshops, hives, beds and crafting stations,
 * and tame breeding. The constructor reads World.Terminal so each test starts on the set-up world.
 * Most objects come from Tilt, which spawns a bare object with a ZNetView and the component under
 * test, pitched about X. Shared state that a test changes is put back in finally: config entries,
 * god mode, peers, station lists and the scene's named prefabs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace ZalveTro.Tests
{
    public class BuildingTests
    {
        private static Player P => World.Player;

        /// <summary>
        /// Reads ZNetScene's private prefab table by reflection, so the breeding test can register
        /// hand-built prefabs under their name hashes.
        /// </summary>
        private static Dictionary<int, GameObject> Named => (Dictionary<int, GameObject>)AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(ZNetScene.instance);

        public BuildingTests()
        {
            Terminal unused = World.Terminal;
        }

        private static T Tilt<T>(float degrees, Vector3 position = default) where T : Component
        {
            // Each object gets the name "BT" plus the component's type name, with only a ZNetView
            // and the component itself.
            T c = World.Spawn<T>("BT" + typeof(T).Name, position, typeof(ZNetView), typeof(T));
            // Pitch about the X axis; 0 leaves the object upright.
            c.transform.rotation = Quaternion.Euler(degrees, 0f, 0f);
            return c;
        }

        [Fact]
        public void TakingTheRudderAppliesShipDamageSettings()
        {
            ConfigEntry<float> i = ShipMod._shipDamageInterval, d = ShipMod._shipDamage, f = ShipMod._shipMinDamageForce;
            (float oi, float od, float of) = (i.Value, d.Value, f.Value);
            try
            {
                (i.Value, d.Value, f.Value) = (0.05f, 20f, -1f);
                ShipControlls controls = Tilt<ShipControlls>(0f), bare = Tilt<ShipControlls>(0f);
                // Only controls gets a Ship. The bare station still records user 7 in its ZDO, so
                // taking control works without a ship.
                Ship ship = controls.m_ship = controls.gameObject.AddComponent<Ship>();
                controls.RPC_RequestControl(1L, 7L);
                bare.RPC_RequestControl(1L, 7L);
                Assert.Equal((0.1f, 20f, 0f, 7L), (ship.m_minWaterImpactInterval, ship.m_waterImpactDamage, ship.m_minWaterImpactForce, bare.m_nview.GetZDO().GetLong("user")));
            }
            finally
            {
                (i.Value, d.Value, f.Value) = (oi, od, of);
            }
        }

        [Fact]
        public void OnlyTaggedPortalsPairAndANewTagClearsTheTarget()
        {
            TeleportWorld portal = Tilt<TeleportWorld>(0f);
            // A second portal ZDO of the same prefab, at the default position and with no tag yet.
            ZDO zdo = portal.m_nview.GetZDO(), other = ZDOMan.instance.CreateNewZDO(default, zdo.GetPrefab());
            // With an empty tag no partner is returned, even though an untagged portal exists.
            Assert.Null(Game.instance.FindRandomUnconnectedPortal(new(), zdo, ""));
            other.Set("tag", "x");
            Assert.Same(other, Game.instance.FindRandomUnconnectedPortal(new(), zdo, "x"));
            // Sets a target and an owner, runs the tag RPC, and returns the tag plus whether the
            // target was cleared.
            string SetTag(string tag, long owner)
            {
                zdo.Set("target", new ZDOID(3L, 4U));
                zdo.m_owner = owner;
                portal.RPC_SetTag(1L, tag);
                return zdo.GetString("tag") + zdo.GetZDOID("target").IsNone();
            }
            // Trace: "x" as owner replaces the empty tag and clears the target (xTrue). The same
            // tag again keeps it (xFalse). "y" while another peer (5) owns the ZDO still stores y
            // but keeps the target (yFalse).
            Assert.Equal(new[] { "xTrue", "xFalse", "yFalse" }, new[] { SetTag("x", ZNet.GetUID()), SetTag("x", ZNet.GetUID()), SetTag("y", 5L) });
        }

        [Fact]
        public void ConnectPanelHidesHostNamesFromAllButGods()
        {
            ConnectPanel panel = new GameObject("BTPanel").AddComponent<ConnectPanel>();
            ZNet.instance.OnNewConnection(new ZNetPeer(new ZSocket("10.9.9.9"), 77L, "Guest"));
            string Host()
            {
                panel.Update();
                return panel.m_playerListElements.Last().transform.Find("hostname").GetComponent<Text>().text;
            }
            try
            {
                // Without god mode the hostname cell stays empty; with it the address is shown.
                Assert.Equal("", Host());
                P.m_godMode = true;
                Assert.Equal("10.9.9.9", Host());
            }
            finally
            {
                P.m_godMode = false;
                // Removes the guest so other tests see only their own peers.
                ZNet.instance.m_peers.RemoveAll(p => p.m_uid == 77L);
            }
        }

        [Fact]
        public void GodsAltInteractionRewritesRuneStones()
        {
            RuneStone stone = Tilt<RuneStone>(0f);
            stone.m_label = stone.m_locationName = "L";
            stone.m_randomTexts.Add("r");
            TextInput input = TextInput.instance;
            input.m_queuedSign = null;
            try
            {
                // An alt interaction without god mode opens no text input, checked as the
                // still-null queued sign below.
                stone.Interact(P, false, true);
                P.m_godMode = true;
                // A god's plain interaction only shows the label and a random text in the viewer.
                stone.Interact(P, false, false);
                Assert.Equal(("L", "r", null), (TextViewer.instance.m_topic, TextViewer.instance.m_text, input.m_queuedSign));
                // A god's alt interaction opens text input with the portal tag topic and a
                // 10-character limit.
                stone.Interact(P, false, true);
                Assert.Equal(("$piece_portal_tag", 10), (input.m_topic, input.m_charLimit));
                // Submitting text replaces the stone's text and clears its label, location name
                // and random texts.
                input.m_queuedSign.SetText("new");
                Assert.Equal(("", "", "new", 0), (stone.m_label, stone.m_locationName, stone.m_text, stone.m_randomTexts.Count));
            }
            finally
            {
                P.m_godMode = false;
                input.m_queuedSign = null;
            }
        }

        [Fact]
        public void TiltedWorkshopsStopAndHoneyDropsAlongTheHivesUp()
        {
            // 40° passes and 60° fails the 45° limit that these components share.
            foreach (float deg in new[] { 40f, 60f })
            {
                bool ok = deg < 45f;
                Smelter smelter = Tilt<Smelter>(deg);
                smelter.UpdateSmoke();
                Fireplace fire = Tilt<Fireplace>(deg);
                fire.m_infiniteFuel = true;
                CookingStation cook = Tilt<CookingStation>(deg);
                cook.m_fireLit = true;
                cook.UpdateCooking();
                // Each hive is offset by its angle along X so the honey counts below do not mix.
                Beehive hive = Tilt<Beehive>(deg, new(deg, 50f, 0f));
                hive.UpdateBees();
                // Upright enough: the smelter's smoke is unblocked, the fire burns, cooking
                // advances to 1 and the hive makes honey. Past 45°, every one of these stays off.
                Assert.Equal((ok, ok, ok, ok ? 1f : 0f, ok ? 1 : 0), (!smelter.m_blockedSmoke, fire.IsBurning(), cook.m_fireLit, cook.m_nview.GetZDO().GetFloat("cookTime"), hive.GetHoneyLevel()));
                hive.m_nview.GetZDO().Set("level", 2);
                hive.m_honeyItem = new GameObject("BTHoney" + deg, true).AddComponent<ItemDrop>();
                Assert.Equal(ok, hive.Interact(P, false, false));
                // The point 2.4 units down along the hive's own up axis, near which dropped honey
                // is counted.
                Vector3 below = hive.transform.position - hive.transform.up * 2.4f;
                int near = Resources.FindObjectsOfTypeAll(typeof(ItemDrop)).Count(d => d.name == "BTHoney" + deg + "(Clone)" && Vector3.Distance(((ItemDrop)d).transform.position, below) < 0.8f);
                // At 40° both jars land within 0.8 of that point and the level drops to 0. At 60°
                // nothing drops and the level stays 2.
                Assert.Equal((ok ? 2 : 0, ok ? 0 : 2), (near, hive.GetHoneyLevel()));
            }
            // The last message comes from the 60° hive refusing the harvest.
            Assert.Equal("The bees are disoriented", MessageHud.instance.m_messages.Last());
        }

        [Fact]
        public void BedsAndStationsTiltedPast30DegreesAreRefused()
        {
            try
            {
                foreach (float deg in new[] { 20f, 40f })
                {
                    // The limit here is 30°, so 20° passes and 40° fails.
                    bool ok = deg < 30f;
                    Bed bed = Tilt<Bed>(deg);
                    bed.m_nview.GetZDO().Set("owner", P.GetPlayerID());
                    // Stations are spread along X by angle so each round finds only its own.
                    CraftingStation station = Tilt<CraftingStation>(deg, new(900f + deg, 0f, 0f));
                    station.m_name = "BTforge";
                    StationExtension ext = Tilt<StationExtension>(deg, station.transform.position);
                    ext.m_craftingStation = station;
                    List<StationExtension> found = new();
                    StationExtension.FindExtensions(station, station.transform.position, found);
                    // Six checks that all pass at 20° and all fail at 40°: bed exposure and
                    // current bed, station use as player and as build station, station lookup from
                    // 50 units above, and extension discovery.
                    Assert.Equal((ok, ok, ok, ok, ok, ok), (bed.CheckExposure(P), bed.IsCurrent(), station.CheckUsable(P, false), station.CheckUsable(P, true),
                        CraftingStation.HaveBuildStationInRange("BTforge", station.transform.position + Vector3.up * 50f) == station, found.Contains(ext)));
                }
                // After the 40° round the last two messages are the bed refusal and then the
                // station refusal.
                Assert.Equal(new[] { "Bed is not at a suitable orientation", "Crafting station is not at a suitable orientation" }, MessageHud.instance.m_messages.TakeLast(2));
            }
            finally
            {
                // The stations and extensions sit in static lists that outlive this test, so their
                // entries are removed by name.
                CraftingStation.m_allStations.RemoveAll(s => s.m_name == "BTforge");
                StationExtension.m_allExtensions.RemoveAll(e => e.m_craftingStation.m_name == "BTforge");
            }
        }

        [Fact]
        public void OwnedTamesWithAPartnerUnderTheCapBreed()
        {
            GameObject calf = new("BTCalf", true), lox = new("BTLox", true);
            foreach (Type t in new[] { typeof(ZNetView), typeof(Character), typeof(MonsterAI), typeof(Tameable) })
            {
                calf.AddComponent(t);
                lox.AddComponent(t);
            }
            // Registering the hand-built objects under their name hashes lets the game spawn the
            // offspring by name.
            Named[calf.name.GetStableHashCode()] = calf;
            Named[lox.name.GetStableHashCode()] = lox;
            Procreation proto = lox.AddComponent<Procreation>();
            (proto.m_offspring, proto.m_pregnancyChance, proto.m_requiredLovePoints, proto.m_maxCreatures, proto.m_minOffspringLevel) = (calf, -1f, 2, 3, 2);
            proto.m_birthEffects.m_effectPrefabs = new[] { new GameObject("BTBirth", true) };
            (lox.GetComponent<Character>().m_tamed, lox.GetComponent<Character>().m_level) = (true, 3);
            try
            {
                Procreation a = Object.Instantiate(proto, new(500f, 0f, 500f), Quaternion.identity);
                ZDO zdo = a.m_nview.GetZDO();
                int Love(Action change = null)
                {
                    change?.Invoke();
                    a.Procreate();
                    return zdo.GetInt("lovePoints");
                }
                // The component schedules Procreate as a repeating invoke when it starts.
                Assert.Contains("Procreate", a.m_repeating);
                // Alone, a gains no love.
                Assert.Equal(0, Love());
                Procreation b = Object.Instantiate(proto, new(501f, 0f, 500f), Quaternion.identity);
                // A partner one unit away raises love to 1.
                Assert.Equal(1, Love());
                // While b is pregnant, a's love does not rise.
                Assert.Equal(1, Love(b.MakePregnant));
                // With chance 1 love does not rise, while -1 lets it rise, so the roll gates each
                // step.
                Assert.Equal(1, Love(() => { b.ResetPregnancy(); a.m_pregnancyChance = 1f; }));
                // While another peer owns the ZDO, love stays put.
                Assert.Equal(1, Love(() => (a.m_pregnancyChance, zdo.m_owner) = (-1f, 5L)));
                // As owner, love reaches the required 2, resets to 0, and a becomes pregnant.
                Assert.Equal((0, true), (Love(() => zdo.m_owner = ZNet.GetUID()), a.IsPregnant()));
                // The pregnancy is due, but an untamed mother does not give birth.
                Assert.Equal((0, true), (Love(() => (a.m_pregnancyDuration, a.m_character.m_tamed) = (-1f, false)), a.IsPregnant()));
                Assert.Equal(0, Love(() => a.m_character.m_tamed = true));
                Character young = BaseAI.Instances.Single(ai => ai.name == "BTCalf(Clone)").GetComponent<Character>();
                // The calf is tamed with the parent's level 3, above the minimum of 2, and the
                // mother is no longer pregnant.
                Assert.Equal((true, 3, false), (young.IsTamed(), young.GetLevel(), a.IsPregnant()));
                Assert.Contains(Resources.FindObjectsOfTypeAll(typeof(GameObject)), o => o.name == "BTBirth(Clone)");
                Assert.Equal(0, Love());
            }
            finally
            {
                // Removes the test prefabs from the scene's table so they cannot be spawned by
                // later tests.
                Named.Remove(calf.name.GetStableHashCode());
                Named.Remove(lox.name.GetStableHashCode());
            }
        }
    }
}
