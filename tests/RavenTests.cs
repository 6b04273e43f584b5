/*
 * Tests the raven askia from TyrRaven: how it is built at world start, how it queues and picks
 * messages, where it lands near the player, and the first-spawn valkyrie intro. Most tests run
 * inside Keep. Keep clears the message queue, and afterwards it restores askia's position, text
 * and talked flag, the player's position and shown tutorials, the local player, camera rotation
 * and ground height. Every test class in the process shares these.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;
using static ZalveTro.TyrRaven;
using Object = UnityEngine.Object;

namespace ZalveTro.Tests
{
    public class RavenTests
    {
        /// <summary>
        /// FindObjectsOfTypeAll also returns prefab assets. The m_isAsset filter keeps only objects
        /// living in the scene.
        /// </summary>
        private static List<T> Live<T>() where T : Component => Resources.FindObjectsOfTypeAll(typeof(T)).Cast<T>().Where(c => !c.gameObject.m_isAsset).ToList();

        /// <summary>
        /// Joins the queued texts in queue order, so the texts "a", "b", "n", "n" read "abnn".
        /// </summary>
        private static string Said => string.Concat(World.RavenTexts.Select(t => t.m_text));

        private static void Keep(Action<Player> test)
        {
            Player p = World.Player;
            var queue = World.RavenTexts.ToList();
            // ToHashSet copies the shown tutorials, so tutorials a test adds are dropped when the
            // copy is assigned back.
            var was = (askia.transform.position, askia.m_currentText, askia.m_hasTalked, p.transform.position, p.m_shownTutorials.ToHashSet());
            try
            {
                World.RavenTexts.Clear();
                test(p);
            }
            finally
            {
                World.RavenTexts.Clear();
                World.RavenTexts.AddRange(queue);
                (askia.transform.position, askia.m_currentText, askia.m_hasTalked, p.transform.position, p.m_shownTutorials) = was;
                // Tests null the local player, rotate the camera and lower the ground to 29. The
                // other tests expect ground height 32.
                Player.m_localPlayer = p;
                Utils.GetMainCamera().transform.rotation = Quaternion.identity;
                ZoneSystem.instance.m_groundHeight = 32f;
            }
        }

        [Fact]
        public void AskiaIsMadeAtWorldStartWhileOtherRavensKeepTheirWays()
        {
            Terminal unused = World.Terminal;
            // Askia waits at height 100000 until CheckSpawn brings it to ground height, which is
            // 32 as the stone-circle test shows.
            Assert.Equal(("Raven(Clone)", "Askia", new Vector3(3f, 2.6f, 3.6f), 100000f), (askia.name, askia.m_name, askia.transform.localScale, askia.transform.position.y));
            Assert.Equal(new[] { "Wanderer, I would speak with you!", "Wanderer, a moment, please!" }, askia.m_randomTextsImportant);
            Assert.Equal(new[] { "IdleEffect", "CheckSpawn" }, askia.m_repeating);

            // Only texts registered after this count are checked and removed again, so existing
            // static texts are untouched.
            int before = Raven.m_staticTexts.Count;
            Raven hugin = Object.Instantiate(Tutorial.instance.m_ravenPrefab, Vector3.one, Quaternion.identity).GetComponent<Raven>();
            try
            {
                Assert.Equal(("Hugin", Vector3.one), (hugin.m_name, hugin.transform.position));
                // Only temple3 survives registration, matching the blocked keys temple1, temple2
                // and temple4 that StartTests checks.
                foreach (string key in new[] { "temple1", "temple2", "temple3", "temple4" })
                {
                    Raven.RegisterStaticText(new Raven.RavenText { m_key = key });
                }
                Assert.Equal("temple3", Raven.m_staticTexts.Skip(before).Single().m_key);
                // Even with a message queued for askia, an ordinary raven still picks from the
                // static texts.
                Message(new TutorialText("", "Q", "queued"));
                Assert.Contains(hugin.GetBestText(), Raven.m_staticTexts);
            }
            finally
            {
                Raven.m_staticTexts.RemoveRange(before, Raven.m_staticTexts.Count - before);
                World.RavenTexts.RemoveAll(t => t.m_text == "queued");
                Object.Destroy(hugin.gameObject);
            }
        }

        [Fact]
        public void NearTheStonesAskiaBringsTheWelcomeAndMovesOnOnceTold() => Keep(p =>
        {
            // At x 142, CheckSpawn queues nothing. At x 139, nothing is queued while there is no
            // local player.
            p.transform.position = new Vector3(142f, 33f, 1f);
            askia.CheckSpawn();
            Player.m_localPlayer = null;
            p.transform.position = new Vector3(139f, 33f, 1f);
            askia.CheckSpawn();
            Assert.Empty(World.RavenTexts);

            Player.m_localPlayer = p;
            askia.CheckSpawn();
            // With a local player at x 139, the welcome and the sacrificial-stones text are queued
            // in that order. The first becomes current and askia lands at ground height 32.
            Assert.Equal(Messages.welcomeText.m_text + Messages.sacrificialStones.m_text, Said);
            Assert.Equal((World.RavenTexts[0], 32f), (askia.m_currentText, askia.transform.position.y));
            // Once askia has talked, CheckSpawn drops the current text, and the remaining one
            // becomes current.
            askia.m_hasTalked = true;
            askia.CheckSpawn();
            Assert.Equal((Messages.sacrificialStones.m_text, World.RavenTexts[0]), (Said, askia.m_currentText));
        });

        [Fact]
        public void AskiaQueuesAKeyOnceAndSaysTheFirstUnseenText() => Keep(p =>
        {
            TutorialText a = new TutorialText("test_a", "A", "a"), n = new TutorialText("", "N", "n");
            // A keyed text is queued once however often it is sent, while a keyless text is queued
            // every time. That gives "abnn".
            foreach (TutorialText text in new[] { a, a, new TutorialText("test_b", "B", "b"), n, n })
            {
                Message(text);
            }
            Assert.Equal("abnn", Said);
            p.m_shownTutorials.Add("test_a");
            (askia.m_currentText, askia.m_hasTalked) = (World.RavenTexts[1], false);
            Assert.Equal("b", askia.GetBestText().m_text);
            askia.m_hasTalked = true;
            Assert.Equal("n", askia.GetBestText().m_text);
            Assert.Equal("nn", Said);
        });

        [Fact]
        public void AskiaLandsAheadOnDryGroundNearThePlayersHeight() => Keep(p =>
        {
            p.transform.position = new Vector3(0f, 33f, 0f);
            // A yaw of 90 degrees points the camera along +x. The point must lie 5 to 10 units
            // away in XZ, with |z| at most 0.58 times x, so it is ahead of the camera.
            Utils.GetMainCamera().transform.rotation = Quaternion.Euler(20f, 90f, 0f);
            Assert.True(askia.FindSpawnPoint(out Vector3 point, out GameObject landOn));
            Assert.Equal(32f, point.y);
            Assert.InRange(Utils.DistanceXZ(point, p.transform.position), 4.9f, 10.1f);
            Assert.InRange(Mathf.Abs(point.z), 0f, point.x * 0.58f);

            // A player 2.5 units above the ground finds no point. Neither does a player on ground
            // lowered to 29.
            p.transform.position = new Vector3(0f, 34.5f, 0f);
            Assert.False(askia.FindSpawnPoint(out point, out landOn));
            ZoneSystem.instance.m_groundHeight = p.transform.position.y = 29f;
            Assert.False(askia.FindSpawnPoint(out point, out landOn));
        });

        [Fact]
        public void AFirstSpawnIsMovedAndBroughtByTheValkyrieWithTheIntro()
        {
            Player local = World.Player;
            var was = (Game.instance.m_firstSpawn, Game.instance.m_playerProfile);
            var (tv, intro) = (TextViewer.instance, TextViewer.instance.m_introText);
            var view = (intro.maxVisibleLines, intro.rectTransform.anchoredPosition, tv.m_topic, tv.m_text);
            // Removing every other raven lets the check below see exactly one new raven made by
            // this spawn.
            Live<Raven>().Where(x => x != askia).ToList().ForEach(x => Object.Destroy(x.gameObject));
            var valkyries = Live<Valkyrie>();
            Game.instance.m_firstSpawn = true;
            // With m_firstSpawn set, only the first player spawned is moved to the fixed target.
            // One valkyrie appears, and the second player stays at Vector3.one.
            Player[] players = { Game.instance.SpawnPlayer(Vector3.one), Game.instance.SpawnPlayer(Vector3.one) };
            Valkyrie v = Live<Valkyrie>().Except(valkyries).Single();
            try
            {
                Vector3 target = new Vector3(147.1f, 2512.5f, 770.5f), launch = new Vector3(1231f, 3264.3f, 724.4f);
                Assert.Equal((target, Vector3.one), (players[0].transform.position, players[1].transform.position));
                Assert.Single(Live<Raven>(), x => x != askia);
                // The descent starts 200 units from the target toward the launch point. The
                // fly-away point lies 200 units past the target on the far horizontal side, raised
                // to launch height.
                Vector3 descent = target + (launch - target).normalized * 200f, away = target + ((target - descent) with { y = 0f }).normalized * 200f;
                Assert.Equal((launch, descent, away with { y = launch.y }), (v.transform.position, v.m_descentStart, v.m_flyAwayPoint));

                v.ShowText();
                Assert.Equal(("Darkness Stirs...", 27f, true), (tv.m_topic, v.m_textDuration, intro.richText));
                Assert.Contains("Harken <color=yellow>Viking</color>!", tv.m_text);
                // Without a player profile, the intro falls back to a generic form of address.
                Game.instance.m_playerProfile = null;
                v.ShowText();
                Assert.Contains("Harken warrior!", tv.m_text);
            }
            finally
            {
                (Game.instance.m_firstSpawn, Game.instance.m_playerProfile) = was;
                (intro.maxVisibleLines, intro.rectTransform.anchoredPosition, tv.m_topic, tv.m_text) = view;
                Player.m_localPlayer = local;
                players.ToList().ForEach(x => ZNetScene.instance.Destroy(x.gameObject));
                Object.Destroy(v.gameObject);
            }
        }
    }
}
