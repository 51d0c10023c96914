// Stand-in for the game that loads the plug-in (its own types, global namespace), which can't be had here: only
// the members that the plug-in, its helpers, the example and the tests call, each doing the plain thing. The
// game's own creature AI, network, spawning, sound and art are not rebuilt.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

public class Character : MonoBehaviour
{
    public enum Faction
    {
        Players,
        AnimalsVeg
    }

    public Faction m_faction;
    public float m_health = 10f;

    public bool IsDead() => m_health <= 0f;
}

public class Humanoid : Character
{
    public Animator m_animator;
    public ItemDrop.ItemData m_rightItem;

    /// <summary>
    /// The model that carries the animator is art, so the creature gets a bare one.
    /// </summary>
    private void Awake() => m_animator = gameObject.AddComponent<Animator>();

    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;

    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (m_rightItem == null)
            return false;
        m_rightItem.m_lastAttackTime = Time.time;
        return true;
    }
}

public class Player : Humanoid
{
    public bool m_ghostMode;
    public bool m_debugFly;

    public static Player GetClosestPlayer(Vector3 point, float maxRange) => Object.FindObjectsOfType<Player>()
        .Where(player => (player.transform.position - point).magnitude < maxRange)
        .OrderBy(player => (player.transform.position - point).sqrMagnitude)
        .FirstOrDefault();

    public bool InGhostMode() => m_ghostMode;

    public bool IsDebugFlying() => m_debugFly;
}

public abstract class BaseAI : MonoBehaviour
{
    private const float WalkSpeed = 2f;
    private const float RunSpeed = 6f;

    public Character m_character;

    private void Awake() => m_character = GetComponent<Character>();

    private void FixedUpdate() => UpdateAI(Time.deltaTime);

    protected abstract bool UpdateAI(float dt);

    /// <summary>
    /// Steps toward the point at walk or run speed; true once within dist of it.
    /// </summary>
    public bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        Vector3 offset = point - transform.position;
        if (offset.magnitude <= dist)
            return true;
        transform.position += offset.normalized * MathF.Min((run ? RunSpeed : WalkSpeed) * dt, offset.magnitude);
        return false;
    }

    /// <summary>
    /// Moving is the step that MoveTo takes, so there is nothing left to stop.
    /// </summary>
    public void StopMoving() { }

    public void LookAt(Vector3 point)
    {
        Vector3 offset = point - transform.position;
        transform.rotation = Quaternion.Euler(0f, MathF.Atan2(offset.x, offset.z) * 180f / MathF.PI, 0f);
    }
}

public class MonsterAI : BaseAI
{
    public EffectList m_alertedEffects = new EffectList();

    /// <summary>
    /// The game's own monster AI is not rebuilt: the creature stays where it is.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override bool UpdateAI(float dt) => true;
}

/// <summary>
/// Effects are sound and art, so nothing is played.
/// </summary>
public class EffectList
{
    public void Create(Vector3 basePos, Quaternion baseRot, Transform baseParent, float scale) { }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public bool m_isServer;

    private void Awake() => instance = this;

    public bool IsServer() => m_isServer;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake() => instance = this;

    public GameObject GetPrefab(string name) => m_prefabs.Find(prefab => prefab.name == name);

    /// <summary>
    /// The network's record of the object is not rebuilt, so the object alone goes.
    /// </summary>
    public void Destroy(GameObject go) => Object.Destroy(go);
}

/// <summary>
/// The network is not rebuilt: this peer owns each object unless the host hands it to another.
/// </summary>
public class ZNetView : MonoBehaviour
{
    public bool m_owned = true;

    public bool IsOwner() => m_owned;
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    private void Awake() => instance = this;

    public GameObject GetItemPrefab(string name) => m_items.Find(item => item.name == name);
}

public class SpawnSystem : MonoBehaviour
{
    public class SpawnData
    {
        public string m_name = "";
        public GameObject m_prefab;
        public Heightmap.Biome m_biome;
        public Heightmap.BiomeArea m_biomeArea;
        public float m_spawnChance;
        public int m_groupSizeMin;
        public int m_groupSizeMax;
        public float m_spawnInterval;
        public int m_maxSpawned;
        public float m_minAltitude;
        public float m_maxAltitude;
        public bool m_inForest;
        public bool m_outsideForest;
        public List<string> m_requiredEnvironments = new List<string>();
        public bool m_huntPlayer;
        public int m_maxLevel;
    }

    public List<SpawnSystemList> m_spawnLists = new List<SpawnSystemList>();

    /// <summary>
    /// Spawning itself is the game's and is not rebuilt; mods add their entries when this wakes.
    /// </summary>
    private void Awake() { }
}

public class SpawnSystemList
{
    public List<SpawnSystem.SpawnData> m_spawners = new List<SpawnSystem.SpawnData>();
}

public class Heightmap
{
    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        BlackForest = 8
    }

    public enum BiomeArea
    {
        Edge = 1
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
    }

    public List<Drop> m_drops = new List<Drop>();
}

public class Tameable : MonoBehaviour { }

public class TreeLog : MonoBehaviour { }

public class TreeBase : MonoBehaviour { }

public class Destructible : MonoBehaviour { }

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public float m_lastAttackTime;
    }

    public class SharedData
    {
        public string m_name = "";
        public float m_aiAttackInterval = 2f;
        public DamageTypes m_damages;
    }

    public struct DamageTypes
    {
        public float m_chop;
    }

    public ItemData m_itemData = new ItemData();
}

public class Localization
{
    public static Localization instance { get; } = new Localization();

    public readonly Dictionary<string, string> m_words = new Dictionary<string, string>();

    public void AddWord(string key, string value) => m_words[key] = value;
}
