// Stand-in for the game's creatures and players: health, taming, levels, drops, breeding and the player's own state,
// each with its plain behaviour. Not the game's own code.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class StatusEffect : Object
{
    public string m_name = "";
}

public class SEMan
{
    public readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public bool HaveStatusEffect(string name) => m_statusEffects.Exists(se => se.name == name);
}

public class HitData
{
    public class DamageTypes
    {
        public float m_fire;
        public float m_lightning;

        public void Modify(float multiplier)
        {
            m_fire *= multiplier;
            m_lightning *= multiplier;
        }

        public float GetTotalDamage() => m_fire + m_lightning;
    }

    public DamageTypes m_damage = new DamageTypes();
    public Character m_attacker;

    public Character GetAttacker() => m_attacker;
}

public class Character : MonoBehaviour
{
    public enum Faction
    {
        Players,
        AnimalsVeg,
        ForestMonsters,
        Undead,
        Demon,
        MountainMonsters,
        SeaMonsters,
        PlainsMonsters,
        Boss
    }

    public ZNetView m_nview;
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_boss;
    public string m_bossEvent = "";
    public bool m_tolerateWater;
    public float m_health = 10f;
    public float m_lastGroundTouch;
    public int m_level = 1;
    public bool m_tamed;
    public bool m_dead;
    public readonly SEMan m_seman = new SEMan();

    public virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public virtual bool IsPlayer() => false;

    public bool IsBoss() => m_boss;

    public float GetHealth() => m_health;

    public bool IsDead() => m_dead;

    public SEMan GetSEMan() => m_seman;

    public bool IsTamed() => m_tamed;

    public void SetTamed(bool tamed) => m_tamed = tamed;

    public int GetLevel() => m_level;

    public void SetLevel(int level) => m_level = level;

    public Vector3 GetCenterPoint() => transform.position + Vector3.up;

    // Only the local player's own messages reach the screen.
    public void Message(MessageHud.MessageType type, string msg)
    {
        if (this == Player.m_localPlayer)
        {
            MessageHud.instance.ShowMessage(type, msg);
        }
    }

    // The hit lowers health; the death that follows comes with the next update, through OnDeath.
    public void RPC_Damage(long sender, HitData hit)
    {
        if (!IsDead())
        {
            m_health -= hit.m_damage.GetTotalDamage();
        }
    }

    public void OnDeath()
    {
        m_dead = true;
        foreach (CharacterDrop drop in GetComponentsInChildren<CharacterDrop>())
        {
            drop.OnDeath();
        }
        ZNetScene.instance.Destroy(gameObject);
    }
}

public class Humanoid : Character
{
    public Inventory m_inventory = new Inventory(8, 4);

    public Inventory GetInventory() => m_inventory;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public static readonly List<Player> s_players = new List<Player>();

    public GameObject m_valkyrie;
    public bool m_firstSpawn = true;
    public bool m_godMode;
    public Vector3 m_skinColor = Vector3.one;
    public string m_guardianPowerName = "";
    public HashSet<string> m_uniques = new HashSet<string>();
    public HashSet<string> m_shownTutorials = new HashSet<string>();

    public override void Awake()
    {
        base.Awake();
        s_players.Add(this);
    }

    public override bool IsPlayer() => true;

    public long GetPlayerID() => m_nview.GetZDO().GetLong("playerID");

    public static Player GetPlayer(long playerID) => s_players.Find(p => p && p.GetPlayerID() == playerID);

    public static int GetPlayersInRangeXZ(Vector3 point, float range)
    {
        return s_players.Count(p => p && Utils.DistanceXZ(p.transform.position, point) < range);
    }

    // The first spawn of a character arrives with the Valkyrie.
    public void OnSpawned()
    {
        if (m_firstSpawn && m_valkyrie != null)
        {
            Instantiate(m_valkyrie, transform.position, Quaternion.identity);
        }
        m_firstSpawn = false;
    }

    public bool InGodMode() => m_godMode;

    public bool HaveUniqueKey(string name) => m_uniques.Contains(name);

    public bool HaveSeenTutorial(string name) => m_shownTutorials.Contains(name);

    public void SetSkinColor(Vector3 color) => m_skinColor = color;

    public void SetGuardianPower(string name) => m_guardianPowerName = name;

    /// <summary>
    /// This does nothing in this stub. In the game it ends the player's attachment, such as sitting
    /// in a chair or lying in a bed.
    /// </summary>
    public void AttachStop()
    {
    }

    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        // In this stub the player moves at once and the call always returns true. The game's
        // TeleportTo only starts a teleport that finishes over later frames, and it returns false
        // while a teleport is already under way.
        transform.position = pos;
        transform.rotation = rot;
        return true;
    }
}

public class BaseAI : MonoBehaviour
{
    public static readonly List<BaseAI> Instances = new List<BaseAI>();
    public bool m_avoidWater = true;
    public bool m_alerted;

    public void Awake()
    {
        Instances.Add(this);
    }

    public void OnDestroy()
    {
        Instances.Remove(this);
    }

    public bool IsAlerted() => m_alerted;
}

public class MonsterAI : BaseAI
{
    public bool m_eventCreature;

    public bool IsEventCreature() => m_eventCreature;
}

public class Tameable : MonoBehaviour
{
    public bool m_hungry;

    public bool IsHungry() => m_hungry;
}

public class EffectList
{
    public GameObject[] m_effectPrefabs = new GameObject[0];

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        return m_effectPrefabs.Select(p => Object.Instantiate(p, basePos, baseRot)).ToArray();
    }
}

public class CharacterDrop : MonoBehaviour
{
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_onePerPlayer;
        public bool m_levelMultiplier = true;
    }

    public List<Drop> m_drops = new List<Drop>();
    public Character m_character;
    public bool m_dropsEnabled = true;

    public void Start()
    {
        m_character = GetComponent<Character>();
    }

    public void SetDropsEnabled(bool enabled) => m_dropsEnabled = enabled;

    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        return m_drops.Where(d => Random.value <= d.m_chance)
            .Select(d => new KeyValuePair<GameObject, int>(d.m_prefab, Random.Range(d.m_amountMin, d.m_amountMax))).ToList();
    }

    public void OnDeath()
    {
        if (!m_dropsEnabled)
        {
            return;
        }
        foreach (KeyValuePair<GameObject, int> drop in GenerateDropList())
        {
            for (int i = 0; i < drop.Value; i++)
            {
                Instantiate(drop.Key, transform.position, Quaternion.identity);
            }
        }
    }
}

public class Ragdoll : MonoBehaviour
{
    public List<KeyValuePair<GameObject, int>> m_dropItems;

    // The ragdoll carries the creature's loot and drops it when it vanishes.
    public void Setup(Vector3 velocity, CharacterDrop characterDrop)
    {
        // In this stub only the drop list is kept: the velocity is ignored, and nothing ever
        // removes the ragdoll or spawns these items. The game's ragdoll removes itself after its
        // lifetime and spawns the stored loot at that point.
        m_dropItems = characterDrop?.GenerateDropList();
    }
}

public class Procreation : MonoBehaviour
{
    public ZNetView m_nview;
    public Character m_character;
    public BaseAI m_baseAI;
    public Tameable m_tameable;
    public GameObject m_offspring;
    public GameObject m_offspringPrefab;
    public GameObject m_myPrefab;
    public float m_pregnancyChance = 0.5f;
    public float m_pregnancyDuration = 10f;
    public float m_totalCheckRange = 10f;
    public int m_maxCreatures = 4;
    public float m_partnerCheckRange = 3f;
    public int m_requiredLovePoints = 4;
    public int m_minOffspringLevel;
    public float m_spawnOffset = 2f;
    public EffectList m_birthEffects = new EffectList();
    public EffectList m_loveEffects = new EffectList();

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        m_baseAI = GetComponent<BaseAI>();
        m_tameable = GetComponent<Tameable>();
        InvokeRepeating("Procreate", Random.Range(10f, 15f), 10f);
    }

    // The game's breeding tick; the plug-in replaces it whole.
    public void Procreate()
    {
    }

    public bool ReadyForProcreation() => m_character.IsTamed() && !IsPregnant() && !m_tameable.IsHungry();

    public bool IsPregnant() => m_nview.GetZDO().GetLong("pregnant") != 0L;

    public bool IsDue()
    {
        return (System.DateTime.Now - new System.DateTime(m_nview.GetZDO().GetLong("pregnant"))).TotalSeconds > m_pregnancyDuration;
    }

    public void MakePregnant() => m_nview.GetZDO().Set("pregnant", System.DateTime.Now.Ticks);

    public void ResetPregnancy() => m_nview.GetZDO().Set("pregnant", 0L);
}

public static class SpawnSystem
{
    public static int GetNrOfInstances(GameObject prefab, Vector3 center, float maxRange, bool eventCreaturesOnly = false, bool procreationOnly = false)
    {
        return BaseAI.Instances.Count(ai => ai && ai.gameObject.name == prefab.name + "(Clone)"
            && (maxRange <= 0f || Utils.DistanceXZ(center, ai.transform.position) <= maxRange)
            && (!eventCreaturesOnly || !(ai is MonsterAI m) || m.IsEventCreature())
            && (!procreationOnly || ai.GetComponent<Procreation>() == null || ai.GetComponent<Procreation>().ReadyForProcreation()));
    }
}
