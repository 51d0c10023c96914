/*
 * Tests the OdinBeaver plug-in against a hosted game. The static constructor writes an edited
 * config file and starts the plug-in once. Each test then places objects through Host, runs
 * simulated time, and checks the settings, registered prefabs, target cache and beaver behaviour.
 * Dispose destroys whatever a test placed and resets the four settings tests change, so every test
 * starts from the same static state. The AI patch's private members are reached through
 * reflection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using OdinBeaver;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;
using Plugin = OdinBeaver.OdinBeaver;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class Tests : IDisposable
{
    /// <summary>
    /// Shared by every test and set once by the static constructor.
    /// </summary>
    private static readonly BaseUnityPlugin plugin;
    /// <summary>
    /// Each object a test creates is recorded here so Dispose can destroy it.
    /// </summary>
    private readonly List<GameObject> placed = new List<GameObject>();

    /// <summary>
    /// The plug-in loads once, as in the game, with a config file that a user has edited.
    /// </summary>
    static Tests()
    {
        Directory.CreateDirectory("BepInEx/config");
        // Bite Damage and SpawnChance are written with values the tests can recognise; later tests
        // expect 8 and 40 to come through.
        File.WriteAllText("BepInEx/config/org.bepinex.plugins.odinbeaver.cfg", "[Beaver Tree Damage]\nBite Damage = 8\n[OP_Beaver]\nSpawnChance = 40\n");
        plugin = Host.Start();
    }

    /// <summary>
    /// The four values are the defaults that the first test asserts, so each test begins with
    /// default settings.
    /// </summary>
    public void Dispose()
    {
        placed.ForEach(Object.Destroy);
        Plugin.CanChopStumps.Value = true;
        Plugin.CanConsumeWood.Value = false;
        Plugin.SearchRadius.Value = 20f;
        Plugin.FrustrationTime.Value = 120f;
    }

    /// <summary>
    /// Places the object at height 0 and records it for cleanup.
    /// </summary>
    private GameObject Place(string name, float x, float z, params Type[] components)
    {
        GameObject gameObject = Host.Place(name, new Vector3(x, 0f, z), components);
        placed.Add(gameObject);
        return gameObject;
    }

    /// <summary>
    /// An ordinary creature at the origin, used as the searcher when only the cache is being
    /// tested.
    /// </summary>
    private MonsterAI Boar() => Place("Boar", 0f, 0f, typeof(Humanoid), typeof(MonsterAI)).GetComponent<MonsterAI>();

    private MonsterAI Beaver(float x, float z)
    {
        MonsterAI beaver = Host.SpawnBeaver(new Vector3(x, 0f, z));
        placed.Add(beaver.gameObject);
        return beaver;
    }

    /// <summary>
    /// Expects exactly one SpawnSystem and exactly one OP_Beaver entry across its lists; Single
    /// throws otherwise and fails the test.
    /// </summary>
    private static SpawnSystem.SpawnData SpawnEntry() => Object.FindObjectsOfType<SpawnSystem>().Single().m_spawnLists
        .SelectMany(list => list.m_spawners).Single(spawn => spawn.m_name == "OP_Beaver");

    [Fact]
    public void AwakeBindsTheSevenSettingsWithTheirDefaults()
    {
        // Binding a key that is already bound returns the existing entry, so DefaultValue reports
        // the plug-in's default and not -1; Bite Damage still reports 5 although the file holds 8.
        foreach ((string section, string key, float value) in new[] { ("Beaver Tree Damage", "Chomp Damage", 5f), ("Beaver Tree Damage", "Bite Damage", 5f),
                     ("Beaver", "WaitBetweenTargets", 1f), ("Beaver", "FrustrationTime", 120f), ("Beaver", "SearchRadius", 20f) })
            Assert.Equal(value, plugin.Config.Bind(section, key, -1f, "").DefaultValue);
        Assert.False(plugin.Config.Bind("Beaver", "CanConsumeWood", true, "").DefaultValue);
        Assert.True(plugin.Config.Bind("Beaver", "CanChompStumps", false, "").DefaultValue);
        Assert.Same(Plugin.SearchRadius, plugin.Config.Bind("Beaver", "SearchRadius", -1f, ""));
    }

    [Fact]
    public void AttackItemsReachTheGameWithChopDamageFromTheSettings()
    {
        // Bite Damage is 8 in the config file.
        foreach ((string name, float chop) in new[] { ("beaver_attack", 5f), ("beaver_biteattack", 8f) })
        {
            // The prefab must be the same object in ObjectDB and ZNetScene; 5 for the attack
            // matches the default, and 8 for the bite comes from the file.
            GameObject item = ObjectDB.instance.GetItemPrefab(name);
            Assert.Same(item, ZNetScene.instance.GetPrefab(name));
            Assert.Equal(chop, item.GetComponent<ItemDrop>().m_itemData.m_shared.m_damages.m_chop);
        }
    }

    [Fact]
    public void EffectAndKitPrefabsReachThePrefabList()
    {
        string[] names = { "sfx_beaver_alerted", "sfx_beaver_idle", "sfx_beaver_attack", "sfx_beaver_death", "fx_beaver_death", "sfx_beaver_hit",
            "vfx_beaver_hit", "fx_beaver_pet", "fx_beaver_tamed", "vfx_beaver_birth", "vfx_beaver_soothed", "vfx_beaver_love", "OP_Beaver_Kit" };
        Assert.All(names, name => Assert.NotNull(ZNetScene.instance.GetPrefab(name)));
    }

    [Fact]
    public void TheEnglishWordsReachTheLocalization()
    {
        Assert.Equal("Beaver", Localization.instance.m_words["enemy_opbeaver"]);
        Assert.Equal("Beaver Kit", Localization.instance.m_words["item_opbeaver_kit"]);
    }

    [Fact]
    public void TheBeaverReachesTheGameWithItsFactionDropsAndSpawnEntry()
    {
        GameObject beaver = ZNetScene.instance.GetPrefab("OP_Beaver");
        Assert.Equal(Character.Faction.AnimalsVeg, beaver.GetComponent<Character>().m_faction);
        Assert.Null(beaver.GetComponent<Tameable>());
        CharacterDrop.Drop drop = Assert.Single(beaver.GetComponent<CharacterDrop>().m_drops);
        // The tuple checks the prefab, amount range and chance of the single drop in one
        // comparison.
        Assert.Equal((ZNetScene.instance.GetPrefab("LeatherScraps"), 1, 2, 1f), (drop.m_prefab, drop.m_amountMin, drop.m_amountMax, drop.m_chance));
        SpawnSystem.SpawnData spawn = SpawnEntry();
        Assert.Equal((beaver, Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest, Heightmap.BiomeArea.Edge, 1, 1, 2000f, 1),
            (spawn.m_prefab, spawn.m_biome, spawn.m_biomeArea, spawn.m_groupSizeMin, spawn.m_groupSizeMax, spawn.m_spawnInterval, spawn.m_maxSpawned));
        // The environment list must hold exactly one entry, Clear.
        Assert.Equal((-1f, 1f, true, true, "Clear", false, 3),
            (spawn.m_minAltitude, spawn.m_maxAltitude, spawn.m_inForest, spawn.m_outsideForest, spawn.m_requiredEnvironments.Single(), spawn.m_huntPlayer, spawn.m_maxLevel));
    }

    [Fact]
    public void TheSpawnEntryTakesTheValueSetInTheConfigFile()
    {
        Assert.Equal(40f, SpawnEntry().m_spawnChance);
    }

    [Fact]
    public void TheCacheRoutineCollectsOnlyAllowedActiveTargets()
    {
        MonsterAI boar = Boar();
        Place("Birch_log", 2f, 0f, typeof(TreeLog));
        Place("FirTree_log", 3f, 0f, typeof(TreeLog)).SetActive(false);
        GameObject pine = Place("Pine_log", 6f, 0f, typeof(TreeLog));
        // Nothing is found until the cache routine has run. After 3.1 s the pine at 6 m is
        // returned, although the birch log at 2 m and the inactive fir log at 3 m are nearer, so
        // both are filtered out.
        Assert.Null(BeaverTargetCache.GetNearestTarget(boar));
        Host.Run(3.1f);
        Assert.Same(pine.GetComponent<TreeLog>(), BeaverTargetCache.GetNearestTarget(boar));
    }

    [Fact]
    public void NearestTargetKeepsThePriorityTheRadiusAndTheSwitches()
    {
        MonsterAI boar = Boar();
        Destructible stump = Place("FirTree_Stub", 12f, 0f, typeof(Destructible)).GetComponent<Destructible>();
        GameObject log = Place("Pine_log", 8f, 0f, typeof(TreeLog));
        ItemDrop wood = Place("Wood", 4f, 0f, typeof(ItemDrop)).GetComponent<ItemDrop>();
        TreeBase tree = Place("Beech1", 2f, 0f, typeof(TreeBase)).GetComponent<TreeBase>();
        BeaverTargetCache.RebuildCache();
        // Priority beats distance here, because the stump at 12 m wins over every nearer target
        // while stumps are allowed.
        Assert.Same(stump, BeaverTargetCache.GetNearestTarget(boar));
        Plugin.CanChopStumps.Value = false;
        // The switches take effect without another RebuildCache. With stumps off, the log at 8 m
        // wins over the tree at 2 m.
        Assert.Same(log.GetComponent<TreeLog>(), BeaverTargetCache.GetNearestTarget(boar));
        Object.Destroy(log);
        // Once the log is gone the tree is returned; the wood at 4 m is skipped while
        // CanConsumeWood is false.
        Assert.Same(tree, BeaverTargetCache.GetNearestTarget(boar));
        Plugin.CanConsumeWood.Value = true;
        // When wood is allowed it wins over the nearer tree.
        Assert.Same(wood, BeaverTargetCache.GetNearestTarget(boar));
        Plugin.SearchRadius.Value = 3f;
        // A radius of 3 drops the wood at 4 m and leaves the tree at 2 m; a radius of 1 leaves
        // nothing.
        Assert.Same(tree, BeaverTargetCache.GetNearestTarget(boar));
        Plugin.SearchRadius.Value = 1f;
        Assert.Null(BeaverTargetCache.GetNearestTarget(boar));
    }

    [Fact]
    public void TheBeaverReachesItsTargetAndAttacksIt()
    {
        MonsterAI beaver = Beaver(0f, 0f);
        Collider log = Place("Pine_log", 6f, 0f, typeof(TreeLog), typeof(Collider)).GetComponent<Collider>();
        ItemDrop.ItemData weapon = beaver.GetComponent<Humanoid>().GetCurrentWeapon();
        float before = weapon.m_lastAttackTime;
        BeaverTargetCache.RebuildCache();
        // Runs up to 10 s; the lambda is the condition the run waits for, and it is met when the
        // weapon's last attack time moves.
        Host.Run(10f, () => weapon.m_lastAttackTime > before);
        Assert.True(weapon.m_lastAttackTime > before);
        // The beaver must end within 2 m of the log's collider surface.
        Assert.True((log.ClosestPoint(beaver.transform.position) - beaver.transform.position).magnitude <= 2f);
    }

    [Fact]
    public void TheBeaverEatsWood()
    {
        Plugin.CanConsumeWood.Value = true;
        Beaver(0f, 0f);
        GameObject wood = Place("Wood", 4f, 0f, typeof(ItemDrop));
        BeaverTargetCache.RebuildCache();
        Host.Run(5f);
        // Unity's overloaded == reports a destroyed object as null.
        Assert.True(wood == null);
    }

    [Fact]
    public void TheBeaverFleesANearPlayerAndGoesBackToWorkWhenItIsGone()
    {
        // A fixed seed makes the random flight destination the same on every run.
        UnityEngine.Random.InitState(1);
        // The flight takes the beaver 30 to 40 m off, so it searches further to find its log again.
        Plugin.SearchRadius.Value = 50f;
        MonsterAI beaver = Beaver(0f, 0f);
        Place("Pine_log", 0f, 4f, typeof(TreeLog));
        GameObject player = Place("Player", -6f, 0f, typeof(Player));
        BeaverTargetCache.RebuildCache();
        Host.Run(8f);
        // After 8 s the beaver must be more than 25 m from the player.
        Assert.True((beaver.transform.position - player.transform.position).magnitude > 25f);
        Object.Destroy(player);
        ItemDrop.ItemData weapon = beaver.GetComponent<Humanoid>().GetCurrentWeapon();
        float before = weapon.m_lastAttackTime;
        Host.Run(30f, () => weapon.m_lastAttackTime > before);
        Assert.True(weapon.m_lastAttackTime > before);
        // A flight to a point that the beaver can't reach ends too.
        Vector3 stuck = beaver.transform.position;
        // A new player 6 m along -x starts another flight, and 0.1 s is enough for it to begin.
        player = Place("Player", stuck.x - 6f, stuck.z, typeof(Player));
        Host.Run(0.1f);
        Object.Destroy(player);
        before = weapon.m_lastAttackTime;
        // Putting the beaver back at the same spot on each check keeps it from reaching its flight
        // point, so it can only attack again if the flight is abandoned.
        Host.Run(30f, () => { beaver.transform.position = stuck; return weapon.m_lastAttackTime > before; });
        Assert.True(weapon.m_lastAttackTime > before);
    }

    [Fact]
    public void TheBeaverGivesUpAfterFrustrationTimeAndWandersOff()
    {
        // A fixed seed keeps the wander direction reproducible.
        UnityEngine.Random.InitState(2);
        Plugin.FrustrationTime.Value = 1f;
        MonsterAI beaver = Beaver(0f, 0f);
        GameObject log = Place("Pine_log", 15f, 0f, typeof(TreeLog));
        BeaverTargetCache.RebuildCache();
        Host.Run(1.5f);
        float distance = (log.transform.position - beaver.transform.position).magnitude;
        // With FrustrationTime at 1 s, the beaver has closed from 15 m to under 14 m after 1.5 s.
        Assert.True(distance < 14f);
        Host.Run(3f);
        // Three seconds later it has given up and moved more than 2 m further away from the log.
        Assert.True((log.transform.position - beaver.transform.position).magnitude > distance + 2f);
    }

    [Fact]
    public void AnIdleBeaverPlaysTheIdleTrigger()
    {
        MonsterAI beaver = Beaver(0f, 0f);
        // After 11 s with no target, the animator's last trigger must be idle.
        Host.Run(11f);
        Assert.Equal("idle", beaver.GetComponent<Humanoid>().m_animator.lastTrigger);
    }

    [Fact]
    public void DestroyedBeaversAreForgotten()
    {
        MonsterAI gone = Beaver(0f, 0f);
        MonsterAI staying = Beaver(5f, 5f);
        Host.Run(0.1f);
        Object.Destroy(gone.gameObject);
        Host.Run(10.5f);
        // The patch keeps per-beaver state in a private static dictionary keyed by MonsterAI.
        // After 10.5 s the destroyed beaver's entry must be gone while the live one remains.
        IDictionary memory = (IDictionary)typeof(BeaverAI_UpdateAI_Patch).GetField("memory", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        Assert.False(memory.Contains(gone));
        Assert.True(memory.Contains(staying));
    }

    [Fact]
    public void OtherCreaturesAndPeersThatDontOwnTheBeaverKeepTheGamesAI()
    {
        // Under Harmony, a prefix that returns true lets the game's own UpdateAI run. The boar
        // gets true, an owned beaver on a non-server peer gets false, and a beaver whose ZNetView
        // isn't owned gets true.
        MethodInfo prefix = typeof(BeaverAI_UpdateAI_Patch).GetMethod("Prefix", BindingFlags.NonPublic | BindingFlags.Static);
        Assert.True((bool)prefix.Invoke(null, new object[] { Boar(), 0.1f, false }));
        MonsterAI beaver = Beaver(0f, 0f);
        ZNet.instance.m_isServer = false;
        bool onOwningClient = (bool)prefix.Invoke(null, new object[] { beaver, 0.1f, false });
        // The server flag is set back before the assert, so a failure can't leave it false for
        // later tests.
        ZNet.instance.m_isServer = true;
        Assert.False(onOwningClient);
        beaver.GetComponent<ZNetView>().m_owned = false;
        Assert.True((bool)prefix.Invoke(null, new object[] { beaver, 0.1f, false }));
    }
}
