using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using Xunit;

// Harmony patches are process-wide: the plug-in is loaded once, as the host loads it, and the tests run one by one.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalveTro.Tests
{
    public static class World
    {
        public static readonly string GameFolder = Path.Combine(Path.GetTempPath(), "zalvetro-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly Terminal Terminal;

        static World()
        {
            Host.LoadPlugins(GameFolder);
            Terminal = Host.StartWorld();
        }

        public static Player Player => Player.m_localPlayer;

        // What Askia still has to say, in order.
        public static List<Raven.RavenText> RavenTexts => (List<Raven.RavenText>)typeof(TyrRaven).GetField("messageQueue", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        // A copy of a prefab, woken as the game wakes what it places.
        public static T Spawn<T>(string name, Vector3 position, params Type[] components) where T : Component
        {
            GameObject prefab = new GameObject(name, true);
            foreach (Type component in components)
            {
                prefab.AddComponent(component);
            }
            return UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity).GetComponent<T>();
        }
    }
}
