// Stand-in for the game's world, items, ravens, intro, console and screens, each with its plain behaviour, and for the
// game's own prefabs that the plug-in looks up by name (GamePrefabs). Not the game's own code; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static class GamePrefabs
{
    private static List<GameObject> s_prefabs;

    public static List<GameObject> Scene() => new List<GameObject>(All());

    public static List<GameObject> Items() => All().Where(p => p.GetComponent<ItemDrop>() != null).ToList();

    public static GameObject Get(string name) => All().Find(p => p.name == name);

    private static List<GameObject> All()
    {
        if (s_prefabs != null)
        {
            return s_prefabs;
        }
        s_prefabs = new List<GameObject>();
        Prefab("Surtling", typeof(ZNetView), typeof(Humanoid), typeof(MonsterAI)).GetComponent<Character>().m_faction = Character.Faction.Demon;
        Prefab("BlobTar", typeof(ZNetView), typeof(Character), typeof(MonsterAI)).GetComponent<Character>().m_faction = Character.Faction.SeaMonsters;
        foreach (string piece in new[] { "turf_roof", "turf_roof_top", "turf_roof_wall", "ArmorStand_Male", "ArmorStand_Female", "stone_floor" })
        {
            Prefab(piece, typeof(ZNetView), typeof(Piece));
        }
        Prefab("Stone", typeof(ZNetView), typeof(ItemDrop)).GetComponent<ItemDrop>().m_itemData.m_shared.m_name = "$item_stone";
        Prefab("WindBelt", typeof(ZNetView), typeof(ItemDrop)).GetComponent<ItemDrop>().m_itemData.m_shared.m_name = "$item_windbelt";
        GameObject lightning = Prefab("lightningAOE", typeof(Aoe));
        lightning.GetComponent<Aoe>().m_damage.m_lightning = 100f;
        Prefab("incinerator", typeof(ZNetView), typeof(Incinerator)).GetComponent<Incinerator>().m_lightingAOEs = lightning;
        Prefab("vfx_lever");
        Prefab("vfx_GodExplosion");
        Prefab("fx_shaman_protect");
        GameObject valkyrie = Prefab("Valkyrie", typeof(Valkyrie));
        Prefab("Player", typeof(ZNetView), typeof(Player), typeof(Collider)).GetComponent<Player>().m_valkyrie = valkyrie;
        Prefab("Ravens", typeof(Raven)).GetComponent<Raven>().m_name = "Hugin";
        // The hammer's build menu: an asset of the hammer item, not a scene prefab.
        new GameObject("_HammerPieceTable", true).AddComponent<PieceTable>();
        return s_prefabs;
    }

    private static GameObject Prefab(string name, params Type[] components)
    {
        GameObject prefab = new GameObject(name, true);
        foreach (Type component in components)
        {
            prefab.AddComponent(component);
        }
        s_prefabs.Add(prefab);
        return prefab;
    }
}

public class PlayerProfile
{
    public string m_playerName;
    public long m_playerID = new System.Random().NextInt64(1, long.MaxValue);

    public PlayerProfile(string playerName)
    {
        m_playerName = playerName;
    }

    public string GetName() => m_playerName;

    public long GetPlayerID() => m_playerID;
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public GameObject m_playerPrefab = GamePrefabs.Get("Player");
    public PlayerProfile m_playerProfile = new PlayerProfile("Viking");
    public bool m_firstSpawn = true;

    public void Awake()
    {
        instance = this;
    }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    public Player SpawnPlayer(Vector3 spawnPoint)
    {
        Player player = Instantiate(m_playerPrefab, spawnPoint, Quaternion.identity).GetComponent<Player>();
        player.m_nview.GetZDO().Set("playerID", m_playerProfile.GetPlayerID());
        Player.m_localPlayer = player;
        player.m_firstSpawn = m_firstSpawn;
        m_firstSpawn = false;
        player.OnSpawned();
        return player;
    }

    public ZDO FindRandomUnconnectedPortal(List<ZDOID> checkedPortals, ZDO unconnectedPortal, string tag)
    {
        return ZDOMan.instance.m_objectsByID.Values.FirstOrDefault(z => z != unconnectedPortal && z.GetPrefab() == unconnectedPortal.GetPrefab()
            && z.GetString("tag") == tag && z.GetZDOID("target").IsNone() && !checkedPortals.Contains(z.m_uid));
    }

    public int ScaleDrops(ItemDrop.ItemData item, int amount) => amount;
}

public class Localization
{
    public static Localization instance = new Localization();

    // No translations are loaded: tokens stay as they are.
    public string Localize(string text) => text;
}

public static class Utils
{
    private static Camera s_camera;

    public static Camera GetMainCamera() => s_camera ? s_camera : s_camera = new GameObject("Main Camera").AddComponent<Camera>();

    public static float DistanceXZ(Vector3 v0, Vector3 v1) => new Vector3(v1.x - v0.x, 0f, v1.z - v0.z).magnitude;

    public static string GetPrefabName(GameObject gameObject) => gameObject.name.Replace("(Clone)", "");
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_waterLevel = 30f;
    // The world here is flat ground at this height.
    public float m_groundHeight = 32f;

    public void Awake()
    {
        instance = this;
    }

    public bool GetSolidHeight(Vector3 p, out float height, out Vector3 normal, out GameObject go)
    {
        height = m_groundHeight;
        normal = Vector3.up;
        go = null;
        return true;
    }
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public class SharedData
        {
            public string m_name = "";
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
    }

    public ItemData m_itemData = new ItemData();

    public void SetStack(int stack) => m_itemData.m_stack = stack;
}

public class Inventory
{
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public int m_width;
    public int m_height;
    public Action m_onChanged;

    public Inventory(int w, int h)
    {
        m_width = w;
        m_height = h;
    }

    public bool AddItem(ItemDrop.ItemData item)
    {
        // In this stub every item is appended as a new entry and the call always succeeds, even
        // past width × height slots. The game's inventory stacks items onto matching stacks where
        // it can and returns false when there is no room.
        m_inventory.Add(item);
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        bool removed = m_inventory.Remove(item);
        Changed();
        return removed;
    }

    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;

    public void Changed() => m_onChanged?.Invoke();
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = GamePrefabs.Items();
    public Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    public void Awake()
    {
        instance = this;
        foreach (GameObject item in m_items)
        {
            m_itemByHash[item.name.GetStableHashCode()] = item;
        }
    }

    public GameObject GetItemPrefab(string name) => m_itemByHash.TryGetValue(name.GetStableHashCode(), out GameObject item) ? item : null;
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    public static MessageHud instance;
    // What the screen shows, oldest first.
    public readonly List<string> m_messages = new List<string>();

    public void Awake()
    {
        instance = this;
    }

    public void ShowMessage(MessageType type, string text) => m_messages.Add(text);

    public void ShowBiomeFoundMsg(string text, bool playStinger) => m_messages.Add(text);
}

public class TextViewer : MonoBehaviour
{
    public static TextViewer instance;
    public TMP_Text m_introText;
    public string m_topic = "";
    public string m_text = "";

    public void Awake()
    {
        instance = this;
        m_introText = gameObject.AddComponent<TMP_Text>();
    }

    public void ShowText(string topic, string text)
    {
        m_topic = topic;
        m_text = text;
    }
}

public class Tutorial : MonoBehaviour
{
    public static Tutorial instance;
    public GameObject m_ravenPrefab = GamePrefabs.Get("Ravens");

    public void Awake()
    {
        instance = this;
    }
}

public class Raven : MonoBehaviour
{
    public class RavenText
    {
        public bool m_static;
        public bool m_munin;
        public string m_key = "";
        public string m_topic = "";
        public string m_text = "";
    }

    public static readonly List<RavenText> m_staticTexts = new List<RavenText>();
    private static readonly List<Raven> s_instances = new List<Raven>();
    public string m_name = "";
    public float m_spawnDistance = 15f;
    public float m_textCullDistance = 20f;
    public float m_idleEffectIntervalMin = 10f;
    public float m_idleEffectIntervalMax = 20f;
    public List<string> m_randomTextsImportant = new List<string>();
    public GameObject m_visual;
    public Animator m_animator;
    public Collider m_collider;
    public bool m_hasTalked;
    public RavenText m_currentText;

    public void Awake()
    {
        s_instances.Add(this);
        m_collider = GetComponent<Collider>();
        InvokeRepeating("IdleEffect", m_idleEffectIntervalMin, m_idleEffectIntervalMax);
        InvokeRepeating("CheckSpawn", 1f, 1f);
    }

    public static bool IsInstantiated() => s_instances.Exists(r => r);

    public static void RegisterStaticText(RavenText text) => m_staticTexts.Add(text);

    public void IdleEffect()
    {
    }

    // With something to say, the raven lands near the local player with it.
    public void CheckSpawn()
    {
        if (Player.m_localPlayer == null)
        {
            return;
        }
        RavenText text = GetBestText();
        if (text == null || text == m_currentText)
        {
            return;
        }
        Debug.Log($"{m_name} would say: {text.m_topic}: {text.m_text}");
        if (FindSpawnPoint(out Vector3 point, out GameObject landOn))
        {
            transform.position = point;
            m_currentText = text;
            m_hasTalked = false;
        }
    }

    public RavenText GetBestText() => m_staticTexts.Find(t => !Player.m_localPlayer.HaveSeenTutorial(t.m_key));

    public bool FindSpawnPoint(out Vector3 point, out GameObject landOn)
    {
        Vector3 forward = Utils.GetMainCamera().transform.forward;
        forward.y = 0f;
        point = Player.m_localPlayer.transform.position + forward.normalized * m_spawnDistance;
        if (!ZoneSystem.instance.GetSolidHeight(point, out float height, out Vector3 normal, out landOn) || height < ZoneSystem.instance.m_waterLevel)
        {
            return false;
        }
        point.y = height;
        return true;
    }
}

public class Valkyrie : MonoBehaviour
{
    public float m_startAltitude = 500f;
    public float m_startDescentDistance = 200f;
    public float m_textDuration = 15f;
    public string m_introTopic = "";
    public string m_introText = "";
    public Vector3 m_targetPoint;
    public Vector3 m_descentStart;
    public Vector3 m_flyAwayPoint;

    // Comes from a random side, high up, to drop the newly spawned player at its feet, then flies on.
    public void Awake()
    {
        m_targetPoint = Player.m_localPlayer.transform.position;
        Vector3 side = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward;
        m_descentStart = m_targetPoint - side * m_startDescentDistance;
        m_descentStart.y = m_startAltitude;
        m_flyAwayPoint = m_targetPoint + side * m_startDescentDistance;
        m_flyAwayPoint.y = m_startAltitude;
        transform.position = m_descentStart;
    }

    public void ShowText()
    {
        TextViewer.instance.ShowText(m_introTopic, m_introText);
    }
}

public interface TextReceiver
{
    string GetText();

    void SetText(string text);
}

public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    // The receiver of the text that the player types next.
    public TextReceiver m_queuedSign;
    public string m_topic = "";
    public int m_charLimit;

    public void Awake()
    {
        instance = this;
    }

    public void RequestText(TextReceiver sign, string topic, int charLimit)
    {
        m_queuedSign = sign;
        m_topic = topic;
        m_charLimit = charLimit;
    }
}

public class ConnectPanel : MonoBehaviour
{
    public List<GameObject> m_playerListElements = new List<GameObject>();

    // Lists every connected player with its host name, anew each frame.
    public void Update()
    {
        m_playerListElements.ForEach(Destroy);
        m_playerListElements.Clear();
        foreach (ZNetPeer peer in ZNet.instance.m_peers)
        {
            GameObject element = new GameObject("PlayerElement");
            GameObject hostname = new GameObject("hostname");
            hostname.transform.SetParent(element.transform);
            hostname.AddComponent<Text>().text = peer.m_socket.GetHostName();
            m_playerListElements.Add(element);
        }
    }
}

public class Terminal : MonoBehaviour
{
    public class ConsoleEventArgs
    {
        public string[] Args;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            Args = line.Split(' ');
            Context = context;
        }
    }

    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public delegate List<string> ConsoleOptionsFetcher();

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        private readonly ConsoleEvent m_action;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false, bool onlyServer = false,
            bool isSecret = false, bool allowInDevBuild = false, ConsoleOptionsFetcher optionsFetcher = null, bool alwaysRefreshTokenOptions = false,
            bool remoteCommand = false, bool remoteCommandImportant = false)
        {
            // The cheat, network, server-only, secret and remote flags and the options fetcher are
            // all ignored here, so every registered command runs for anyone. The game's console
            // refuses cheat commands unless cheats are enabled.
            Command = command.ToLower();
            Description = description;
            m_action = action;
            commands[Command] = this;
        }

        public void RunAction(ConsoleEventArgs args) => m_action(args);
    }

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    private static bool m_terminalInitialized;
    public readonly List<string> m_chatBuffer = new List<string>();

    public void Awake()
    {
        InitTerminal();
    }

    // Makes the game's own commands, once.
    public static void InitTerminal()
    {
        if (m_terminalInitialized)
        {
            return;
        }
        m_terminalInitialized = true;
        new ConsoleCommand("help", "Shows the console commands", args =>
        {
            foreach (ConsoleCommand command in commands.Values)
            {
                args.Context.AddString(command.Command + " " + command.Description);
            }
        });
    }

    public void AddString(string text)
    {
        m_chatBuffer.Add(text);
        Console.WriteLine(text);
    }

    public void TryRunCommand(string text)
    {
        string name = text.Split(' ')[0].ToLower();
        if (commands.TryGetValue(name, out ConsoleCommand command))
        {
            command.RunAction(new ConsoleEventArgs(text, this));
        }
        else
        {
            AddString("Unknown command " + name);
        }
    }
}
