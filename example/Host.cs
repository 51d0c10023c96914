// The example: it does the host's part and no more. It loads the plug-in as the mod loader does, wakes a server
// world as the game does, prints what reached the game, then sets out a beaver among trees, logs, stumps and wood,
// runs frames and prints what the beaver does, and brings a player near.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;
using Object = UnityEngine.Object;

public static class Host
{
    public static BaseUnityPlugin Start()
    {
        BaseUnityPlugin plugin = Chainloader.LoadPlugins(Assembly.Load("OdinBeaver")).Single();
        new GameObject("ZNet").AddComponent<ZNet>().m_isServer = true;
        // The game's prefab list is filled before the scene wakes.
        GameObject scene = new GameObject("ZNetScene");
        scene.SetActive(false);
        scene.AddComponent<ZNetScene>().m_prefabs.Add(new GameObject("LeatherScraps"));
        scene.SetActive(true);
        new GameObject("ObjectDB").AddComponent<ObjectDB>();
        new GameObject("SpawnSystem").AddComponent<SpawnSystem>();
        return plugin;
    }

    public static GameObject Place(string name, Vector3 position, params Type[] components)
    {
        GameObject gameObject = new GameObject(name);
        gameObject.transform.position = position;
        foreach (Type component in components)
            gameObject.AddComponent(component);
        return gameObject;
    }

    public static MonsterAI SpawnBeaver(Vector3 position)
    {
        GameObject beaver = Object.Instantiate(ZNetScene.instance.GetPrefab("OP_Beaver"));
        beaver.transform.position = position;
        // The prefab's own item list is art that is missing, so the host equips its attack.
        beaver.GetComponent<Humanoid>().m_rightItem = ObjectDB.instance.GetItemPrefab("beaver_attack").GetComponent<ItemDrop>().m_itemData;
        return beaver.GetComponent<MonsterAI>();
    }

    /// <summary>
    /// Runs frames of a tenth of a second until the time is up or done() says so.
    /// </summary>
    public static void Run(float seconds, Func<bool> done = null)
    {
        for (float end = Time.time + seconds; Time.time < end;)
        {
            Time.RunFrame(0.1f);
            if (done != null && done())
                return;
        }
    }

    public static void Main()
    {
        BaseUnityPlugin plugin = Start();
        Console.WriteLine("Settings:");
        foreach (ConfigDefinition key in plugin.Config.Keys)
            Console.WriteLine($"  [{key.Section}] {key.Key} = {plugin.Config[key].BoxedValue}");
        Console.WriteLine("Items:");
        foreach (GameObject item in ObjectDB.instance.m_items)
            Console.WriteLine($"  {item.name}: chop damage {item.GetComponent<ItemDrop>().m_itemData.m_shared.m_damages.m_chop}");
        Console.WriteLine("Prefabs: " + string.Join(", ", ZNetScene.instance.m_prefabs.Select(prefab => prefab.name)));
        Console.WriteLine("Words: " + string.Join(", ", Localization.instance.m_words.Select(word => $"{word.Key} = {word.Value}")));
        GameObject prefab = ZNetScene.instance.GetPrefab("OP_Beaver");
        Console.WriteLine($"OP_Beaver: faction {prefab.GetComponent<Character>().m_faction}");
        foreach (CharacterDrop.Drop drop in prefab.GetComponent<CharacterDrop>().m_drops)
            Console.WriteLine($"  drops {drop.m_prefab.name} {drop.m_amountMin} to {drop.m_amountMax}, chance {drop.m_chance}");
        foreach (SpawnSystem.SpawnData spawn in Object.FindObjectsOfType<SpawnSystem>().SelectMany(system => system.m_spawnLists).SelectMany(list => list.m_spawners))
            Console.WriteLine($"  spawns in {spawn.m_biome} ({spawn.m_biomeArea}), chance {spawn.m_spawnChance}, group {spawn.m_groupSizeMin} to {spawn.m_groupSizeMax}, " +
                $"every {spawn.m_spawnInterval} s, weather {string.Join(",", spawn.m_requiredEnvironments)}, in forest {spawn.m_inForest}, outside {spawn.m_outsideForest}, " +
                $"altitude {spawn.m_minAltitude} to {spawn.m_maxAltitude}, at most {spawn.m_maxSpawned}, up to level {spawn.m_maxLevel}, hunts player {spawn.m_huntPlayer}");

        Console.WriteLine("A beaver in a clearing, with wood, a stump and a log; beech trees stand around it 30 m out.");
        OdinBeaver.OdinBeaver.CanConsumeWood.Value = true;
        MonsterAI beaver = SpawnBeaver(Vector3.zero);
        List<GameObject> targets = new List<GameObject>
        {
            Place("Wood", new Vector3(3f, 0f, 1f), typeof(ItemDrop)),
            Place("FirTree_Stub", new Vector3(-6f, 0f, 2f), typeof(Destructible), typeof(Collider)),
            Place("Pine_log", new Vector3(1f, 0f, 9f), typeof(TreeLog), typeof(Collider))
        };
        for (int i = 0; i < 8; i++)
            targets.Add(Place($"Beech{i}", Quaternion.Euler(0f, i * 45f, 0f) * new Vector3(0f, 0f, 30f), typeof(TreeBase), typeof(Collider)));
        ItemDrop.ItemData weapon = beaver.GetComponent<Humanoid>().GetCurrentWeapon();
        float lastAttack = weapon.m_lastAttackTime;
        Vector3 lastPrinted = beaver.transform.position;
        Dictionary<GameObject, int> bites = targets.ToDictionary(target => target, target => 0);
        void Say(string text) => Console.WriteLine($"  {Time.time,5:F1} s  {text}");
        void Watch()
        {
            Vector3 position = beaver.transform.position;
            if ((position - lastPrinted).magnitude > 3f)
            {
                Say($"beaver at {position}");
                lastPrinted = position;
            }
            if (weapon.m_lastAttackTime != lastAttack)
            {
                lastAttack = weapon.m_lastAttackTime;
                GameObject bitten = targets.OrderBy(target => (target.transform.position - position).sqrMagnitude).First();
                Say($"beaver at {position} attacks {bitten.name}");
                // The game's damage is not rebuilt: the host fells a target at the third bite.
                if (bitten && ++bites[bitten] == 3)
                {
                    Say($"{bitten.name} falls");
                    targets.Remove(bitten);
                    Object.Destroy(bitten);
                }
            }
            foreach (GameObject target in targets.Where(target => !target).ToList())
            {
                Say($"{target.name} is eaten");
                targets.Remove(target);
            }
        }
        Run(40f, () => { Watch(); return targets.Count == 8; });
        Vector3 near = beaver.transform.position + new Vector3(8f, 0f, 0f);
        Say($"a player comes up at {near}");
        GameObject player = Place("Player", near, typeof(Player));
        Run(10f, () => { Watch(); return false; });
        Say($"the player leaves; the beaver is {(beaver.transform.position - near).magnitude:F1} m from where the player stood");
        Object.Destroy(player);
        Run(25f, () => { Watch(); return false; });
    }
}
