/*
 * Adds a beaver creature that fells trees and flees from players. Awake binds the settings, loads
 * two attack items with chop damage, registers sound, effect and kit prefabs, describes the beaver
 * to CreatureManager, starts the target cache coroutine and applies the Harmony patches.
 * BeaverTargetCache rebuilds lists of matching logs, trees, stumps and wood drops every 3 seconds
 * under a lock. GetNearestTarget picks from these lists by priority. A prefix on
 * MonsterAI.UpdateAI replaces the AI of each owned OP_Beaver with a per-beaver state machine:
 * flee, wander, wait, approach and attack, or idle. It keeps each beaver's state in a BeaverMemory
 * held in a dictionary that is pruned every 10 seconds.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using ItemManager;
using ServerSync;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace OdinBeaver
{
    [BepInPlugin(ModGUID, ModName, ModVersion)]
    public class OdinBeaver : BaseUnityPlugin
    {
        public void Awake()
        {
            // Set first, so the static Instance property is filled before any later step in Awake
            // runs.
            Instance = this;
            LocalizationManager.Localizer.Load();

            //config
            BeaverChompDamage = Config.Bind<float>("Beaver Tree Damage", "Chomp Damage", 5f, "Damage for the beaver's chomp attack.");
            BeaverBiteDamage = Config.Bind<float>("Beaver Tree Damage", "Bite Damage", 5f, "Damage for the beaver's bite attack.");
            // Unlike the damage entries, these are read through .Value at every use in the cache
            // and AI code, so the current entry value applies each time.
            WaitBetweenTargets = Config.Bind<float>("Beaver", "WaitBetweenTargets", 1f, "Seconds to wait after felling a tree/log before targeting the next one.");
            CanConsumeWood = Config.Bind<bool>("Beaver", "CanConsumeWood", false, "If true, beaver will consume dropped wood nearby.");
            CanChopStumps = Config.Bind<bool>("Beaver", "CanChompStumps", true, "If true, beaver will also chomp tree stumps.");
            FrustrationTime = Config.Bind<float>("Beaver", "FrustrationTime", 120f, "Seconds the beaver will try to reach a target before giving up.");
            SearchRadius = Config.Bind<float>("Beaver", "SearchRadius", 20f, "Radius (meters) a beaver searches for trees/logs/stumps/wood.");

            //beaver tree attacks
            Item chompAttack = new Item("opbeaver", "beaver_attack", "assets");
            chompAttack.Configurable = Configurability.Disabled;
            // The damage is copied into the item data once, here; the chop value stays untouched
            // when the prefab has no ItemDrop.
            ItemDrop chompDrop = chompAttack.Prefab.GetComponent<ItemDrop>();
            if (chompDrop != null)
                chompDrop.m_itemData.m_shared.m_damages.m_chop = BeaverChompDamage.Value;
            // register beaver bite
            Item biteAttack = new Item("opbeaver", "beaver_biteattack", "assets");
            biteAttack.Configurable = Configurability.Disabled;
            ItemDrop biteDrop = biteAttack.Prefab.GetComponent<ItemDrop>();
            if (biteDrop != null)
                biteDrop.m_itemData.m_shared.m_damages.m_chop = BeaverBiteDamage.Value;

            // Register beaver sound prefabs
            PrefabManager.RegisterPrefab("opbeaver", "sfx_beaver_alerted", "assets");
            PrefabManager.RegisterPrefab("opbeaver", "sfx_beaver_idle", "assets");
            PrefabManager.RegisterPrefab("opbeaver", "sfx_beaver_attack", "assets");
            PrefabManager.RegisterPrefab("opbeaver", "sfx_beaver_death", "assets");
            PrefabManager.RegisterPrefab("opbeaver", "fx_beaver_death", "assets");
            PrefabManager.RegisterPrefab("opbeaver", "sfx_beaver_hit", "assets");
            PrefabManager.RegisterPrefab("opbeaver", "vfx_beaver_hit", "assets");
            PrefabManager.RegisterPrefab("opbeaver", "fx_beaver_pet", "assets");
            PrefabManager.RegisterPrefab("opbeaver", "fx_beaver_tamed", "assets");
            PrefabManager.RegisterPrefab("opbeaver", "vfx_beaver_birth", "assets");
            PrefabManager.RegisterPrefab("opbeaver", "vfx_beaver_soothed", "assets");
            PrefabManager.RegisterPrefab("opbeaver", "vfx_beaver_love", "assets");

            // Register tame kit item (makes the creature tameable)
            PrefabManager.RegisterPrefab("opbeaver", "OP_Beaver_Kit", "assets");

            //creatures
            CreatureManager.Creature beaver = new CreatureManager.Creature("opbeaver", "OP_Beaver", "assets");
            // Each value set below becomes the default of a configuration entry in a section named
            // after the beaver prefab.
            beaver.ConfigurationEnabled = true;
            beaver.CreatureFaction = Character.Faction.AnimalsVeg;
            beaver.Biome = Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest;
            beaver.CanSpawn = true;
            // With this false, CreatureManager adds no Tameable component to the prefab.
            beaver.CanBeTamed = false;
            // Lets the beaver appear at levels up to 3.
            beaver.CanHaveStars = true;
            beaver.SpawnChance = 15f;
            beaver.GroupSize = new CreatureManager.Range(1f, 1f);
            beaver.CheckSpawnInterval = 2000;
            beaver.RequiredWeather = CreatureManager.Weather.ClearSkies;
            beaver.AttackImmediately = false;
            beaver.ForestSpawn = CreatureManager.Forest.Both;
            beaver.SpecificSpawnArea = CreatureManager.SpawnArea.Edge;
            // Spawning is limited to altitudes from -1 to 1.
            beaver.RequiredAltitude = new CreatureManager.Range(-1f, 1f);
            beaver.Maximum = 1;

            // The amount is truncated to ints, so this gives 1 or 2 scraps; a DropChance of 100 is
            // stored as a chance of 1.
            beaver.Drops["LeatherScraps"].Amount = new CreatureManager.Range(1f, 2f);
            beaver.Drops["LeatherScraps"].DropChance = 100f;

            // start the target cache coroutine when game starts
            if (ZNet.instance == null || ZNet.instance.IsServer())
            {
                // The coroutine runs on this plug-in's MonoBehaviour. Without it the cache stays
                // empty, so GetNearestTarget returns null and beavers only idle or flee.
                StartCoroutine(BeaverTargetCache.CacheRoutine());
            }

            Harmony harmony = new Harmony(ModGUID);
            // This applies BeaverAI_UpdateAI_Patch along with any other attributed patch in this
            // assembly.
            harmony.PatchAll(Assembly.GetExecutingAssembly());
        }
        
        private static readonly ConfigSync configSync = new ConfigSync(ModName)
        {
            DisplayName = ModName,
            CurrentVersion = ModVersion,
            MinimumRequiredVersion = ModVersion
        };

        public static OdinBeaver Instance { get; private set; } = null!;
        
        internal static ConfigEntry<float> BeaverChompDamage = null!;
        
        internal static ConfigEntry<float> BeaverBiteDamage = null!;

        public static ConfigEntry<float> WaitBetweenTargets = null!;
        public static ConfigEntry<bool> CanConsumeWood = null!;
        public static ConfigEntry<bool> CanChopStumps = null!;
        public static ConfigEntry<float> FrustrationTime = null!;
        public static ConfigEntry<float> SearchRadius = null!;

        private const string ModName = "OdinBeaver";

        private const string ModVersion = "0.0.7";

        private const string ModGUID = "org.bepinex.plugins.odinbeaver";
    }



    /// <summary>
    /// Per-beaver AI state, made on the first owned UpdateAI call for that MonsterAI. The time
    /// fields hold Time.time values that are compared with the current time.
    /// </summary>
    public class BeaverMemory
    {
        /// <summary>
        /// Holds a stump, log, wood drop or tree taken from BeaverTargetCache, or null when there
        /// is no target.
        /// </summary>
        public Component Target;
        public float NextTargetTime;
        public float LastSearchTime;      // cooldown so they don't spam search every frame
        public float TargetStartTime;     // when we started trying to reach the current target
        public bool HasDamagedTarget;     // did we ever successfully hit the target?
        public bool Wandering;            // are they wandering randomly?
        public float WanderEndTime;
        public Vector3 WanderTarget;
        /// <summary>
        /// Set when a beaver gives up on a target; the wander direction points away from it.
        /// </summary>
        public Vector3 LastFailedTargetPos;

        /// <summary>
        /// Flee state: whether the beaver is fleeing, where it runs to, when it stops running,
        /// whether it arrived and how long it waits there.
        /// </summary>
        public bool IsFleeing;
        public Vector3 FleeDestination;
        public float FleeGiveUpTime;
        public bool ReachedFleeDestination;
        public float FleeWaitEndTime;

        public bool HasPlayedAlertSound;
        /// <summary>
        /// Zero means unset; otherwise it holds the time of the last idle trigger or of the first
        /// idle frame.
        /// </summary>
        public float IdleAnimTimer;
    }

    public static class BeaverTargetCache
    {

        // coroutine that rebuilds the cache every 3s
        public static IEnumerator CacheRoutine()
        {
            // A random first delay of 0.5 to 1.5 seconds before the first rebuild.
            yield return new WaitForSeconds(UnityEngine.Random.Range(0.5f, 1.5f));
            while (true)
            {
                // Loops for as long as the coroutine's host object keeps running it.
                RebuildCache();
                yield return new WaitForSeconds(3f);
            }
        }

        public static void RebuildCache()
        {
            // The same lock as GetNearestTarget, so a search never sees lists that are half
            // rebuilt.
            lock (cacheLock)
            {
                try
                {
                    // Lists are emptied first. If an exception occurs, whatever was added before
                    // it stays until the next rebuild 3 seconds later.
                    CachedLogs.Clear();
                    CachedTrees.Clear();
                    CachedStumps.Clear();
                    CachedWood.Clear();

                    // TreeLogs – ONLY allowed names
                    var logs = UnityEngine.Object.FindObjectsOfType<TreeLog>();
                    foreach (var l in logs)
                    {
                        if (l == null) continue;
                        // Case-insensitive substring match on the object name, so a name such as
                        // "Beech_log" passes the "beech" test.
                        if (AllowedTrees.Any(n => (l.name ?? "").ToLower().Contains(n)))
                            CachedLogs.Add(l);
                    }

                    var trees = UnityEngine.Object.FindObjectsOfType<TreeBase>();
                    foreach (var t in trees)
                    {
                        if (t == null) continue;
                        if (AllowedTrees.Any(n => (t.name ?? "").ToLower().Contains(n)))
                            CachedTrees.Add(t);
                    }

                    // Destructibles (stumps) – ONLY allowed stumps
                    var destructibles = UnityEngine.Object.FindObjectsOfType<Destructible>();
                    foreach (var d in destructibles)
                    {
                        if (d == null) continue;
                        // Destructibles are kept only when the name contains one of the stub
                        // names.
                        if (AllowedStumps.Any(n => (d.name ?? "").ToLower().Contains(n)))
                            CachedStumps.Add(d);
                    }

                    // Wood drops
                    var drops = UnityEngine.Object.FindObjectsOfType<ItemDrop>();
                    foreach (var d in drops)
                    {
                        if (d == null) continue;
                        if (d.m_itemData == null) continue;

                        string itemName = (d.m_itemData.m_shared.m_name ?? "").ToLower();
                        string prefabName = (d.name ?? "").ToLower();

                        // Wood means the shared item name or the object name contains "wood", in
                        // any case.
                        if (itemName.Contains("wood") || prefabName.Contains("wood"))
                            CachedWood.Add(d);
                    }
                }
                catch (Exception e)
                {
                    Debug.LogError($"[OdinBeaver] RebuildCache exception: {e}");
                }
            }
        }



        /// <summary>
        /// Priority order: stumps if enabled, then logs, then wood drops if enabled, then standing
        /// trees. Only the nearest active one within SearchRadius in the first kind that has any is
        /// returned. With radius 20 (radiusSqr 400), a stump 18 m away wins over a log 2 m away.
        /// </summary>
        public static Component GetNearestTarget(MonsterAI ai)
        {
            if (ai == null) return null;

            Vector3 pos = ai.transform.position;
            float radiusSqr = OdinBeaver.SearchRadius.Value * OdinBeaver.SearchRadius.Value;

            lock (cacheLock)
            {
                // Stumps (only if enabled)
                if (OdinBeaver.CanChopStumps.Value)
                {
                    Destructible nearestStump = CachedStumps
                        .Where(s => s &&
                                    s.gameObject.activeInHierarchy &&
                                    (pos - s.transform.position).sqrMagnitude <= radiusSqr)
                        .OrderBy(s => (pos - s.transform.position).sqrMagnitude)
                        .FirstOrDefault();

                    if (nearestStump)
                        return nearestStump;
                }

                TreeLog nearest = CachedLogs
                    .Where(l => l &&
                                l.gameObject.activeInHierarchy &&
                                (pos - l.transform.position).sqrMagnitude <= radiusSqr)
                    .OrderBy(l => (pos - l.transform.position).sqrMagnitude)
                    .FirstOrDefault();

                if (nearest)
                    return nearest;

                if (OdinBeaver.CanConsumeWood.Value)
                {
                    ItemDrop nearestWood = CachedWood
                        .Where(w => w &&
                                    w.gameObject.activeInHierarchy &&
                                    (pos - w.transform.position).sqrMagnitude <= radiusSqr)
                        .OrderBy(w => (pos - w.transform.position).sqrMagnitude)
                        .FirstOrDefault();

                    if (nearestWood)
                        return nearestWood;
                }

                TreeBase nearestTree = CachedTrees
                        .Where(t => t &&
                                    t.gameObject.activeInHierarchy &&
                                    (pos - t.transform.position).sqrMagnitude <= radiusSqr)
                        .OrderBy(t => (pos - t.transform.position).sqrMagnitude)
                        .FirstOrDefault();

                    if (nearestTree)
                        return nearestTree;
            }

            // Null when no kind has a candidate in range.
            return null;
        }

        /// <summary>
        /// Used for both logs and standing trees; the stump list matches only Destructibles.
        /// </summary>
        private static readonly string[] AllowedTrees = { "beech", "fir", "pine" };
        private static readonly string[] AllowedStumps = { "beech_stub", "firtree_stub", "pinetree_stub", "fir_tree_stub", "pine_tree_stub" };

        private static readonly List<TreeLog> CachedLogs = new List<TreeLog>();
        private static readonly List<TreeBase> CachedTrees = new List<TreeBase>();
        private static readonly List<Destructible> CachedStumps = new List<Destructible>();
        private static readonly List<ItemDrop> CachedWood = new List<ItemDrop>();

        private static readonly object cacheLock = new object();
    }




    [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
    public static class BeaverAI_UpdateAI_Patch
    {
        private const float CleanupInterval = 10f;
        /// <summary>
        /// Shared by all beavers, so one cleanup every 10 seconds serves all of them.
        /// </summary>
        private static float _nextCleanupTime = 0f;

        /// <summary>
        /// Minimum gap between target searches while a beaver has no live target.
        /// </summary>
        const float ReacquireCooldown = 1.5f; // min seconds between retargeting

        /// <summary>
        /// Returning true runs the game's UpdateAI; returning false skips it, with __result set to
        /// true.
        /// </summary>
        private static bool Prefix(MonsterAI __instance, float dt, ref bool __result)
        {
            // only run for beaver instances we control
            if (__instance == null || !__instance.name.Contains("OP_Beaver"))
                return true;
            // Beaver AI runs on the peer that owns the beaver, the server or a near player's
            // client; other peers run the default AI, so their memory dictionary stays empty.
            if (ZNet.instance == null || !__instance.GetComponent<ZNetView>().IsOwner())
                return true;

            // Periodically clean dead entries from the memory dictionary
            if (Time.time >= _nextCleanupTime)
            {
                _nextCleanupTime = Time.time + CleanupInterval;
                // The next cleanup is scheduled before this one runs.
                CleanupDeadEntries();
            }

            if (!memory.TryGetValue(__instance, out var mem))
            {
                mem = new BeaverMemory();
                memory[__instance] = mem;
            }

            // character / prereqs
            Humanoid humanoid = __instance.m_character as Humanoid;
            // A Humanoid is needed for GetCurrentWeapon and StartAttack below.
            if (humanoid == null) return true; // let original run if we can't handle it

            // flee from players
            Player closestPlayer = Player.GetClosestPlayer(__instance.transform.position, 12f);
            // Checked only while not already fleeing, so each flee episode picks its destination
            // once.
            if (closestPlayer != null && !closestPlayer.InGhostMode() && !closestPlayer.IsDebugFlying() && !mem.IsFleeing)
            {
                mem.IsFleeing = true;
                mem.ReachedFleeDestination = false;
                mem.Target = null;
                mem.HasPlayedAlertSound = true;
                // Runs directly away from the player, turned by up to 30 degrees either way, for
                // 30 to 40 m. A player due west sends the beaver roughly east.
                Vector3 dir = (__instance.transform.position - closestPlayer.transform.position).normalized;
                float angle = UnityEngine.Random.Range(-30f, 30f);
                dir = Quaternion.Euler(0, angle, 0) * dir;
                float dist = UnityEngine.Random.Range(30f, 40f);
                mem.FleeDestination = __instance.transform.position + dir * dist;
                // Bounds a run whose destination can't be reached to 20 seconds.
                mem.FleeGiveUpTime = Time.time + 20f;
                // Exceptions from the effect are swallowed so they can't break the AI update.
                try { __instance.m_alertedEffects?.Create(__instance.transform.position, __instance.transform.rotation, null, 1f); } catch { }
            }
            if (mem.IsFleeing)
            {
                if (!mem.ReachedFleeDestination)
                {
                    float distToFlee = (__instance.transform.position - mem.FleeDestination).sqrMagnitude;
                    // Counts as arrived within 3 metres, or after 20 seconds when the destination
                    // can't be reached; the squared distance is compared against 9.
                    if (distToFlee < 3f * 3f || Time.time > mem.FleeGiveUpTime)
                    {
                        mem.ReachedFleeDestination = true;
                        // On arrival, the beaver waits 3 to 6 seconds before it checks again for
                        // players.
                        mem.FleeWaitEndTime = Time.time + UnityEngine.Random.Range(3f, 6f);
                        __instance.StopMoving();
                    }
                    else
                    {
                        __instance.MoveTo(dt, mem.FleeDestination, 0f, true);
                    }
                    __result = true;
                    return false;
                }

                if (Time.time < mem.FleeWaitEndTime)
                {
                    __instance.StopMoving();
                    __result = true;
                    return false;
                }

                // Uses 20 m, wider than the 12 m flee trigger. While a player stays that near, the
                // wait is extended by 2 to 4 seconds on each check.
                Player nearbyPlayer = Player.GetClosestPlayer(__instance.transform.position, 20f);
                if (nearbyPlayer != null && !nearbyPlayer.InGhostMode() && !nearbyPlayer.IsDebugFlying())
                {
                    mem.FleeWaitEndTime = Time.time + UnityEngine.Random.Range(2f, 4f);
                    __result = true;
                    return false;
                }

                // The flee ends. The 2-second delay set below makes the wait check later in this
                // same call stop the beaver.
                mem.IsFleeing = false;
                mem.HasPlayedAlertSound = false;
                mem.ReachedFleeDestination = false;

                mem.NextTargetTime = Time.time + 2f;
            }
            // wandering state
            if (mem.Wandering)
            {
                // Heads for the wander point until the time runs out, even if it arrives early.
                if (Time.time < mem.WanderEndTime)
                {
                    __instance.MoveTo(dt, mem.WanderTarget, 1f, false);
                    __result = true;
                    return false;
                }
                else
                {
                    mem.Wandering = false;
                    // After wandering, the beaver waits WaitBetweenTargets seconds before it
                    // searches again.
                    mem.NextTargetTime = Time.time + OdinBeaver.WaitBetweenTargets.Value;
                    __result = true;
                    return false;
                }
            }

            // waiting before next target
            if (Time.time < mem.NextTargetTime)
            {
                // Holds the beaver still during the wait between targets.
                __instance.StopMoving();
                __result = true;
                return false;
            }

            // re-acquire target if missing or dead (with cooldown)
            if ((mem.Target == null || !mem.Target.gameObject.activeInHierarchy) &&
            Time.time - mem.LastSearchTime > ReacquireCooldown)
            {
                // Runs at most once per 1.5 seconds and may yield null. Resetting TargetStartTime
                // and HasDamagedTarget starts the frustration clock for the new target.
                mem.Target = BeaverTargetCache.GetNearestTarget(__instance);
                mem.LastSearchTime = Time.time;
                mem.TargetStartTime = Time.time;
                mem.HasDamagedTarget = false;
            }

            // have target => approach & attack
            if (mem.Target != null)
            {
                Vector3 selfPos = __instance.transform.position;

                // The closest point on the collider measures to the surface, so thick trunks count
                // as reached; objects without a collider use their pivot.
                Collider targetCollider = mem.Target.GetComponent<Collider>();
                bool isWood = mem.Target.GetComponent<ItemDrop>() != null;

                // Compared squared below: 2.25 for wood, 4 for everything else.
                float desiredRange = isWood ? 1.5f : 2f;

                Vector3 targetPos = targetCollider != null
                    ? targetCollider.ClosestPoint(selfPos)
                    : mem.Target.transform.position;

                float distSqr = (selfPos - targetPos).sqrMagnitude;

                var weapon = humanoid.GetCurrentWeapon();
                // Falls back to a 2-second interval when the weapon data gives none.
                float attackInterval = weapon?.m_shared?.m_aiAttackInterval ?? 2f;
                // No weapon means no attack, so HasDamagedTarget stays false and frustration
                // eventually ends the attempt.
                bool canAttack = weapon != null && (Time.time - weapon.m_lastAttackTime) > attackInterval;

                // Gives up when no attack was started within FrustrationTime, 120 seconds by
                // default, of acquiring the target or of the last attack.
                if (!mem.HasDamagedTarget &&
                    Time.time - mem.TargetStartTime > OdinBeaver.FrustrationTime.Value)
                {
                    try
                    {
                        // Unity's overloaded != skips a destroyed target.
                        if (mem.Target != null && mem.Target.gameObject != null)
                            mem.LastFailedTargetPos = mem.Target.transform.position;
                    }
                    catch
                    {
                        // Falling back to the beaver's own position makes awayDir zero, which
                        // leads to a random direction below.
                        mem.LastFailedTargetPos = selfPos;
                    }

                    mem.Target = null;

                    // start wandering runuuuu away
                    Vector3 awayDir = __instance.transform.position - mem.LastFailedTargetPos;
                    // With y zeroed, a random vector could still be zero; normalized then gives
                    // zero and the wander point is the current position.
                    if (awayDir == Vector3.zero) awayDir = UnityEngine.Random.insideUnitSphere;
                    awayDir.y = 0;
                    // The wander point lies 5 to 10 m away on the ground plane, and wandering
                    // lasts 5 to 10 seconds.
                    mem.WanderTarget = __instance.transform.position + awayDir.normalized * UnityEngine.Random.Range(5f, 10f);
                    mem.WanderEndTime = Time.time + UnityEngine.Random.Range(5f, 10f);
                    mem.Wandering = true;

                    __instance.StopMoving();
                    __result = true;
                    return false;
                }


                // move / approach
                if (distSqr > desiredRange * desiredRange)
                {
                    // Moves toward the closest surface point rather than the target's centre.
                    __instance.MoveTo(dt, targetPos, 1.5f, false);
                }
                else
                {
                    // Face target and attack
                    __instance.LookAt(targetPos);

                    if (canAttack)
                    {
                        // Starting an attack counts as damage and restarts the frustration clock,
                        // whether or not the swing lands.
                        humanoid.StartAttack(null, false);

                        mem.TargetStartTime = Time.time;
                        mem.HasDamagedTarget = true;
                    }

                    // if it's a wood item, destroy and clear target so beaver can go pick next target
                    if (isWood)
                    {
                        // Wood is removed on reaching range whether or not an attack started, and
                        // the next search follows 0.5 seconds later.
                        ZNetScene.instance.Destroy(mem.Target.gameObject);
                        mem.Target = null;
                        mem.NextTargetTime = Time.time + 0.5f;
                    }

                    // if the target was destroyed by the attack => get next target next update
                    else if (mem.Target == null || !mem.Target.gameObject.activeInHierarchy)
                    {
                        // The target died from the attack; the beaver waits WaitBetweenTargets
                        // seconds before searching again.
                        mem.NextTargetTime = Time.time + OdinBeaver.WaitBetweenTargets.Value;
                        mem.Target = null;
                        __instance.StopMoving();
                    }
                }

                __result = true;
                return false;
            }
            else
            {

                // else/no target
                __instance.StopMoving();

                // play sleep anim if idle too long
                if (mem.IdleAnimTimer == 0f)
                    mem.IdleAnimTimer = Time.time;
                // Fires the idle trigger every 10 seconds of idling. The timer is never reset
                // while the beaver is busy, so the first idle frame after a long busy spell fires
                // it at once.
                if (Time.time - mem.IdleAnimTimer > 10f)
                {
                    mem.IdleAnimTimer = Time.time;
                    try
                    {
                        humanoid.m_animator?.SetTrigger("idle");
                    }
                    catch { }
                }

                __result = true;
                return false;
            }
        }
        /// <summary>
        /// Removes memory entries for beavers that are null (GC'd) or whose character is dead,
        /// preventing unbounded dictionary growth over time.
        /// </summary>
        private static void CleanupDeadEntries()
        {
            // Skips the walk when the dictionary is empty.
            if (memory.Count == 0) return;

            // Removal happens after the loop because changing a Dictionary while enumerating it
            // throws.
            List<MonsterAI> dead = null;
            foreach (var kvp in memory)
            {
                MonsterAI ai = kvp.Key;
                // Unity's overloaded == also treats a destroyed MonsterAI or character as null, so
                // these entries are dropped too.
                if (ai == null || ai.m_character == null || ai.m_character.IsDead())
                {
                    if (dead == null)
                        dead = new List<MonsterAI>();
                    dead.Add(ai);
                }
            }

            if (dead != null)
            {
                foreach (MonsterAI ai in dead)
                    memory.Remove(ai);
            }
        }

        // per-monster memory
        private static readonly Dictionary<MonsterAI, BeaverMemory> memory = new Dictionary<MonsterAI, BeaverMemory>();
    }
}
