// Stand-in for the game's built pieces and world objects: wards, dungeons, stations, beds, hives, ships, portals,
// rune stones, tombstones and containers, each with its plain behaviour. Not the game's own code.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }

    public ZNetView m_nview;
    public string m_name = "";
    public Requirement[] m_resources = new Requirement[0];
    public EffectList m_placeEffect = new EffectList();

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public long GetCreator() => m_nview.GetZDO().GetLong("creator");

    public bool IsCreator() => GetCreator() == Game.instance.GetPlayerProfile().GetPlayerID();

    public void DropResources()
    {
        foreach (Requirement req in m_resources.Where(r => r.m_recover && r.m_resItem != null))
        {
            ItemDrop drop = Instantiate(req.m_resItem, transform.position + Vector3.up, Quaternion.identity);
            drop.SetStack(req.m_amount);
        }
    }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class Location : MonoBehaviour
{
    public float m_exteriorRadius = 20f;
    public bool m_noBuild = true;
    public bool m_clearArea = true;
    public bool m_applyRandomDamage;
    public bool m_hasInterior;
}

public class LocationProxy : MonoBehaviour
{
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }
}

public class Room : MonoBehaviour
{
    [Flags]
    public enum Theme
    {
        Crypt = 1,
        SunkenCrypt = 2,
        Cave = 4,
        ForestCrypt = 8,
        GoblinCamp = 16,
        DvergrTown = 32
    }
}

public class DungeonGenerator : MonoBehaviour
{
    public Room.Theme m_themes = Room.Theme.Crypt;
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    // Removes the rooms that were placed.
    public void Clear()
    {
        foreach (Transform room in transform.m_children.ToList())
        {
            Destroy(room.gameObject);
        }
    }
}

public class OfferingBowl : MonoBehaviour
{
    public void Awake()
    {
    }
}

public class BossStone : MonoBehaviour
{
    public ItemStand m_itemStand;

    public void Start()
    {
        m_itemStand = GetComponentInChildren<ItemStand>();
    }
}

public class Destructible : MonoBehaviour
{
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public void Start()
    {
    }
}

public class ItemStand : MonoBehaviour
{
    public StatusEffect m_guardianPower;

    // A while after the player offers at the stand, the stand's power becomes the player's.
    public void DelayedPowerActivation()
    {
        if (Player.m_localPlayer != null)
        {
            Player.m_localPlayer.SetGuardianPower(m_guardianPower.m_name);
        }
    }
}

public class Aoe : MonoBehaviour
{
    public HitData.DamageTypes m_damage = new HitData.DamageTypes();
}

public class Incinerator : MonoBehaviour
{
    public GameObject m_lightingAOEs;
}

public class PrivateArea : MonoBehaviour
{
    public ZNetView m_nview;
    public Piece m_piece;
    public float m_radius = 32f;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
    }

    public void SetEnabled(bool enabled)
    {
        m_nview.GetZDO().Set("enabled", enabled);
    }

    public bool IsInside(Vector3 point, float radius) => Utils.DistanceXZ(transform.position, point) < m_radius + radius;
}

public class Smelter : MonoBehaviour
{
    public bool m_blockedSmoke;

    // The smoke rises freely here: nothing is built above.
    public void UpdateSmoke()
    {
        m_blockedSmoke = false;
    }
}

public class Fireplace : MonoBehaviour
{
    public ZNetView m_nview;
    public bool m_infiniteFuel;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public bool IsBurning() => m_infiniteFuel || m_nview.GetZDO().GetFloat("fuel") > 0f;
}

public class CookingStation : MonoBehaviour
{
    public ZNetView m_nview;
    public bool m_fireLit;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    // One tick of cooking: the fire shows and each item on the station cooks a second longer.
    public void UpdateCooking()
    {
        if (!m_nview.IsValid())
        {
            return;
        }
        UpdateVisual(true);
        m_nview.GetZDO().Set("cookTime", m_nview.GetZDO().GetFloat("cookTime") + 1f);
    }

    public void UpdateVisual(bool fireLit)
    {
        m_fireLit = fireLit;
    }
}

public class Bed : MonoBehaviour
{
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    // Open sky and a fire nearby are checked by the game here; this bed is sheltered and warm.
    public bool CheckExposure(Player human) => true;

    public bool IsCurrent() => m_nview.GetZDO().GetLong("owner") == Game.instance.GetPlayerProfile().GetPlayerID();
}

public class CraftingStation : MonoBehaviour
{
    public static readonly List<CraftingStation> m_allStations = new List<CraftingStation>();
    public string m_name = "";
    public float m_rangeBuild = 10f;

    public void Start()
    {
        m_allStations.Add(this);
    }

    // Roof and fire requirements are met here.
    public bool CheckUsable(Player player, bool showMessage) => true;

    public float GetStationBuildRange() => m_rangeBuild;

    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point)
    {
        return m_allStations.FirstOrDefault(s => s && s.m_name == name && Vector3.Distance(s.transform.position, point) < s.GetStationBuildRange());
    }
}

public class StationExtension : MonoBehaviour
{
    public static readonly List<StationExtension> m_allExtensions = new List<StationExtension>();
    public CraftingStation m_craftingStation;
    public float m_maxStationDistance = 5f;

    public void Awake()
    {
        m_allExtensions.Add(this);
    }

    public static void FindExtensions(CraftingStation station, Vector3 pos, List<StationExtension> extensions)
    {
        extensions.AddRange(m_allExtensions.Where(e => e && e.m_craftingStation.m_name == station.m_name
            && Vector3.Distance(e.transform.position, pos) < e.m_maxStationDistance));
    }
}

public class Beehive : MonoBehaviour
{
    public ZNetView m_nview;
    public int m_maxHoney = 4;
    public Transform m_spawnPoint;
    public ItemDrop m_honeyItem;
    public EffectList m_spawnEffect = new EffectList();

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_spawnPoint = m_spawnPoint ?? transform;
    }

    // The bees make one more level of honey, up to the hive's maximum.
    public void UpdateBees()
    {
        m_nview.GetZDO().Set("level", Math.Min(m_maxHoney, GetHoneyLevel() + 1));
    }

    public int GetHoneyLevel() => m_nview.GetZDO().GetInt("level");

    public void ResetLevel() => m_nview.GetZDO().Set("level", 0);

    // Taking honey asks the hive's owner to extract it.
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (GetHoneyLevel() == 0)
        {
            return false;
        }
        RPC_Extract(ZNet.GetUID());
        return true;
    }

    public void RPC_Extract(long caller)
    {
        for (int i = 0; i < GetHoneyLevel(); i++)
        {
            Instantiate(m_honeyItem, m_spawnPoint.position, Quaternion.identity);
        }
        ResetLevel();
    }
}

public class Ship : MonoBehaviour
{
    public float m_minWaterImpactForce = 2.5f;
    public float m_minWaterImpactInterval = 2f;
    public float m_waterImpactDamage = 10f;
}

public class ShipControlls : MonoBehaviour
{
    public Ship m_ship;
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    // The ship's owner hands the rudder to a player when nobody else holds it.
    public void RPC_RequestControl(long sender, long playerID)
    {
        if (m_nview.IsOwner() && m_nview.GetZDO().GetLong("user") == 0L)
        {
            m_nview.GetZDO().Set("user", playerID);
        }
    }
}

public class TeleportWorld : MonoBehaviour
{
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public string GetText() => m_nview.GetZDO().GetString("tag");

    public void RPC_SetTag(long sender, string tag)
    {
        m_nview.GetZDO().Set("tag", tag);
    }
}

public class RuneStone : MonoBehaviour
{
    public string m_label = "";
    public string m_locationName = "";
    public string m_text = "";
    public List<string> m_randomTexts = new List<string>();

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold)
        {
            return false;
        }
        string text = m_randomTexts.Count > 0 ? m_randomTexts[UnityEngine.Random.Range(0, m_randomTexts.Count)] : m_text;
        TextViewer.instance.ShowText(m_label, text);
        return true;
    }
}

public class Container : MonoBehaviour
{
    public ZNetView m_nview;
    public Inventory m_inventory = new Inventory(8, 4);
    public bool m_inUse;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public Inventory GetInventory() => m_inventory;

    public void SetInUse(bool inUse)
    {
        m_inUse = inUse;
    }
}

public class TombStone : MonoBehaviour
{
    public ZNetView m_nview;
    public Container m_container;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_container = GetComponent<Container>();
    }

    public bool IsOwner() => m_nview.GetZDO().GetLong("owner") == Game.instance.GetPlayerProfile().GetPlayerID();

    // What fits easily is taken at once; otherwise the tombstone opens like a chest.
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold)
        {
            return false;
        }
        Inventory items = m_container.GetInventory();
        if (character is Player player && EasyFitInInventory(player))
        {
            foreach (ItemDrop.ItemData item in items.m_inventory.ToList())
            {
                items.RemoveItem(item);
                player.GetInventory().AddItem(item);
            }
            return true;
        }
        m_container.SetInUse(true);
        return true;
    }

    public bool EasyFitInInventory(Player player)
    {
        return player.GetInventory().GetEmptySlots() >= m_container.GetInventory().m_inventory.Count;
    }
}
