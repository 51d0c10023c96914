/*
 * Adds creature prefabs from asset bundles embedded in a plug-in to the game and to its natural
 * spawning. Each constructed Creature loads its prefab, finds its plug-in's configuration and
 * joins a shared static list. The static constructor patches ZNetScene.Awake and SpawnSystem.Awake
 * with postfixes that walk that list. The first postfix registers each prefab and applies faction,
 * taming and drops. The second builds one spawn list from the creatures allowed to spawn. Fields
 * must therefore be set before those Awake methods run, and every value passes through Setting.
 */
using HarmonyLib;
using UnityEngine;
using JetBrains.Annotations;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using Object = UnityEngine.Object;

namespace CreatureManager
{
    /// <summary>
    /// Holds the name the game uses for an enum member; SpawnData reads it by reflection from the
    /// chosen Weather field, so each Weather member it is used with needs this attribute.
    /// </summary>
    public class InternalName : Attribute
    {
        public readonly string internalName;

        public InternalName(string internalName) => this.internalName = internalName;
    }


    [PublicAPI]
    public struct Range
    {
        public float min;

        public float max;

        public Range(float min, float max)
        {
            this.min = min;
            this.max = max;
        }
    }

    public enum Weather
    {
        [InternalName("Clear")] ClearSkies
    }

    public enum Forest
    {
        Both
    }

    public enum SpawnArea
    {
        /// <summary>
        /// The value equals the game's BiomeArea value, so SpawnData can cast a SpawnArea straight
        /// to Heightmap.BiomeArea.
        /// </summary>
        Edge = (int)Heightmap.BiomeArea.Edge
    }

    [PublicAPI]
    public class Drop
    {
        /// <summary>
        /// AddToScene truncates both ends to int, so a Range of 1 to 2.9 yields drop amounts of 1
        /// to 2.
        /// </summary>
        public Range Amount = new Range(1f, 1f);

        /// <summary>
        /// A percentage.
        /// </summary>
        public float DropChance = 100f;
    }

    [PublicAPI]
    public class DropList
    {
        /// <summary>
        /// Keyed by item prefab name; AddToScene walks it and resolves each key with
        /// ZNetScene.GetPrefab when the scene wakes.
        /// </summary>
        internal readonly Dictionary<string, Drop> drops = new Dictionary<string, Drop>();

        /// <summary>
        /// The drop of the item prefab with this name, made on first use.
        /// </summary>
        public Drop this[string prefabName] => drops.TryGetValue(prefabName, out Drop drop) ? drop : drops[prefabName] = new Drop();
    }

    [PublicAPI]
    public class Creature
    {
        /// <summary>
        /// Every constructed Creature lands here and nothing removes it; both postfixes read the
        /// whole list on each Awake.
        /// </summary>
        private static readonly List<Creature> registeredCreatures = new List<Creature>();

        public readonly GameObject Prefab;
        public readonly DropList Drops = new DropList();
        private readonly ConfigFile config;

        /// <summary>
        /// With this set, each setting below is an entry of the plug-in's configuration, in a section named after
        /// the prefab, defaulting to the value set here; what the entries hold when the game wakes is applied.
        /// </summary>
        public bool ConfigurationEnabled;
        public Character.Faction CreatureFaction;
        public Heightmap.Biome Biome;
        public bool CanSpawn;
        public bool CanBeTamed;
        public bool CanHaveStars;
        public float SpawnChance;
        public Range GroupSize = new Range(1f, 1f);
        public int CheckSpawnInterval;
        public Weather RequiredWeather;
        public bool AttackImmediately;
        public Forest ForestSpawn;
        public SpawnArea SpecificSpawnArea;
        public Range RequiredAltitude;
        public int Maximum;

        /// <summary>
        /// Runs once, before the first Creature is built, so the patches exist from the first
        /// registration onward; creatures created after an Awake only take effect on the next one.
        /// </summary>
        static Creature()
        {
            Harmony harmony = new Harmony("org.bepinex.helpers.CreatureManager");
            harmony.Patch(AccessTools.DeclaredMethod(typeof(ZNetScene), "Awake"), postfix: new HarmonyMethod(typeof(Creature), nameof(AddToScene)));
            harmony.Patch(AccessTools.DeclaredMethod(typeof(SpawnSystem), "Awake"), postfix: new HarmonyMethod(typeof(Creature), nameof(AddToSpawnSystem)));
        }

        /// <summary>
        /// Loads the prefab from the asset bundle embedded in the calling plug-in's assembly.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Creature(string assetBundleFileName, string prefabName, string folderName = "assets")
        {
            // NoInlining keeps the plug-in's frame on the stack, so the calling assembly is the
            // plug-in. Single throws unless exactly one resource name ends with, for example,
            // "assets.opbeaver".
            Assembly plugin = Assembly.GetCallingAssembly();
            string resource = plugin.GetManifestResourceNames().Single(name => name.EndsWith($"{folderName}.{assetBundleFileName}"));
            Prefab = AssetBundle.LoadFromStream(plugin.GetManifestResourceStream(resource)).LoadAsset<GameObject>(prefabName);
            // Takes the configuration of the first loaded plug-in declared in that same assembly;
            // First throws if none is loaded.
            config = Object.FindObjectsOfType<BaseUnityPlugin>().First(p => p.GetType().Assembly == plugin).Config;
            registeredCreatures.Add(this);
        }

        /// <summary>
        /// Binds the key in a section named after the prefab, with the field value as default, and
        /// returns the stored value; when configuration is off, the field value comes back
        /// unchanged and no entry is made.
        /// </summary>
        private T Setting<T>(string key, T value) => ConfigurationEnabled ? config.Bind(Prefab.name, key, value, $"{key} of {Prefab.name}.").Value : value;

        /// <summary>
        /// A Range becomes two entries, for example "GroupSize min" and "GroupSize max".
        /// </summary>
        private Range Setting(string key, Range value) => new Range(Setting(key + " min", value.min), Setting(key + " max", value.max));

        private static void AddToScene(ZNetScene __instance)
        {
            foreach (Creature creature in registeredCreatures)
            {
                GameObject prefab = creature.Prefab;
                __instance.m_prefabs.Add(prefab);
                prefab.GetComponent<Character>().m_faction = creature.Setting(nameof(CreatureFaction), creature.CreatureFaction);
                if (creature.Setting(nameof(CanBeTamed), creature.CanBeTamed))
                    prefab.AddComponent<Tameable>();
                foreach (KeyValuePair<string, Drop> drop in creature.Drops.drops)
                {
                    // Each drop gets its own keys, for example "LeatherScraps Amount min",
                    // "LeatherScraps Amount max" and "LeatherScraps DropChance".
                    Range amount = creature.Setting($"{drop.Key} {nameof(Drop.Amount)}", drop.Value.Amount);
                    prefab.GetComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop
                    {
                        m_prefab = __instance.GetPrefab(drop.Key),
                        m_amountMin = (int)amount.min,
                        m_amountMax = (int)amount.max,
                        m_chance = creature.Setting($"{drop.Key} {nameof(Drop.DropChance)}", drop.Value.DropChance) / 100f
                    });
                }
            }
        }

        private static void AddToSpawnSystem(SpawnSystem __instance)
        {
            // Each SpawnSystem that wakes gets its own new list holding the creatures whose
            // CanSpawn setting is true.
            SpawnSystemList list = new SpawnSystemList();
            foreach (Creature creature in registeredCreatures.Where(creature => creature.Setting(nameof(CanSpawn), creature.CanSpawn)))
                list.m_spawners.Add(creature.SpawnData());
            __instance.m_spawnLists.Add(list);
        }

        private SpawnSystem.SpawnData SpawnData()
        {
            Range groupSize = Setting(nameof(GroupSize), GroupSize);
            Range altitude = Setting(nameof(RequiredAltitude), RequiredAltitude);
            // Only Forest.Both sets m_inForest and m_outsideForest; any other value leaves both
            // false.
            bool bothForests = Setting(nameof(ForestSpawn), ForestSpawn) == Forest.Both;
            Weather weather = Setting(nameof(RequiredWeather), RequiredWeather);
            return new SpawnSystem.SpawnData
            {
                m_name = Prefab.name,
                m_prefab = Prefab,
                m_biome = Setting(nameof(Biome), Biome),
                m_biomeArea = (Heightmap.BiomeArea)Setting(nameof(SpecificSpawnArea), SpecificSpawnArea),
                m_spawnChance = Setting(nameof(SpawnChance), SpawnChance),
                m_groupSizeMin = (int)groupSize.min,
                m_groupSizeMax = (int)groupSize.max,
                m_spawnInterval = Setting(nameof(CheckSpawnInterval), CheckSpawnInterval),
                m_maxSpawned = Setting(nameof(Maximum), Maximum),
                m_minAltitude = altitude.min,
                m_maxAltitude = altitude.max,
                m_inForest = bothForests,
                m_outsideForest = bothForests,
                m_requiredEnvironments = { typeof(Weather).GetField(weather.ToString()).GetCustomAttribute<InternalName>().internalName },
                m_huntPlayer = Setting(nameof(AttackImmediately), AttackImmediately),
                m_maxLevel = Setting(nameof(CanHaveStars), CanHaveStars) ? 3 : 1
            };
        }
    }

}
