// The host: it does the plug-in loader's part and the game's part to start the plug-in, then runs the console
// commands read from standard input, one a line, until the input ends, each followed by one engine frame.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;

public static class Host
{
    public static void Main(string[] args)
    {
        LoadPlugins(args.Length > 0 ? args[0] : Directory.GetCurrentDirectory());
        Terminal terminal = StartWorld();
        for (string line = Console.ReadLine(); line != null; line = Console.ReadLine())
        {
            if (line.Trim().Length > 0)
            {
                terminal.TryRunCommand(line.Trim());
                RunFrame();
            }
        }
    }

    // One frame of the engine: each live behaviour's repeating methods (InvokeRepeating) run once.
    private static void RunFrame()
    {
        foreach (MonoBehaviour behaviour in Resources.FindObjectsOfTypeAll(typeof(MonoBehaviour)).Cast<MonoBehaviour>().ToList())
        {
            foreach (string method in behaviour.m_repeating.ToList())
            {
                behaviour.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(behaviour, null);
            }
        }
    }

    // The loader: its folders under the game folder, then each plug-in class of ZalveTro.dll made on an object.
    public static void LoadPlugins(string gameFolder)
    {
        Paths.SetGameRoot(gameFolder);
        Directory.CreateDirectory(Paths.ConfigPath);
        Assembly plugins = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "ZalveTro.dll"));
        foreach (Type type in plugins.GetTypes().Where(t => t.GetCustomAttribute<BepInPlugin>() != null))
        {
            BepInPlugin info = type.GetCustomAttribute<BepInPlugin>();
            Console.WriteLine($"Loading [{info.Name} {info.Version}]");
            new GameObject(info.Name).AddComponent(type);
        }
    }

    // The game: a world started as a host that also plays, with its local player spawned.
    public static Terminal StartWorld()
    {
        GameObject main = new GameObject("_GameMain");
        foreach (Type type in new[] { typeof(ZNet), typeof(ZoneSystem), typeof(Game), typeof(ObjectDB), typeof(ZNetScene), typeof(MessageHud), typeof(TextViewer), typeof(TextInput), typeof(Tutorial) })
        {
            main.AddComponent(type);
        }
        Terminal terminal = main.AddComponent<Terminal>();
        Game.instance.SpawnPlayer(new Vector3(0f, 32f, 0f));
        return terminal;
    }
}
