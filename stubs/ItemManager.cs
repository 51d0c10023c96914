// Stand-in for the ItemManager helper library, which no registry serves: it loads prefabs from the asset bundle
// embedded in the calling plug-in's assembly (a bundle once), and, through Harmony, adds the items to
// ObjectDB.m_items and every prefab to ZNetScene.m_prefabs when the game wakes those. It makes no settings.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace ItemManager
{
    public enum Configurability
    {
        Disabled = 0
    }

    public class Item
    {
        public readonly GameObject Prefab;
        public Configurability Configurable;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Item(string assetBundleFileName, string prefabName, string folderName = "assets")
        {
            Prefab = PrefabManager.Load(Assembly.GetCallingAssembly(), assetBundleFileName, prefabName, folderName);
            PrefabManager.items.Add(Prefab);
        }
    }

    public static class PrefabManager
    {
        private static readonly Dictionary<string, AssetBundle> bundles = new Dictionary<string, AssetBundle>();
        private static readonly List<GameObject> prefabs = new List<GameObject>();
        internal static readonly List<GameObject> items = new List<GameObject>();

        static PrefabManager()
        {
            Harmony harmony = new Harmony("org.bepinex.helpers.ItemManager");
            harmony.Patch(AccessTools.DeclaredMethod(typeof(ZNetScene), "Awake"), postfix: new HarmonyMethod(typeof(PrefabManager), nameof(AddPrefabs)));
            harmony.Patch(AccessTools.DeclaredMethod(typeof(ObjectDB), "Awake"), postfix: new HarmonyMethod(typeof(PrefabManager), nameof(AddItems)));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static GameObject RegisterPrefab(string assetBundleFileName, string prefabName, string folderName = "assets") =>
            Load(Assembly.GetCallingAssembly(), assetBundleFileName, prefabName, folderName);

        internal static GameObject Load(Assembly plugin, string assetBundleFileName, string prefabName, string folderName)
        {
            string resource = plugin.GetManifestResourceNames().Single(name => name.EndsWith($"{folderName}.{assetBundleFileName}"));
            if (!bundles.TryGetValue(resource, out AssetBundle bundle))
                bundles[resource] = bundle = AssetBundle.LoadFromStream(plugin.GetManifestResourceStream(resource));
            GameObject prefab = bundle.LoadAsset<GameObject>(prefabName);
            prefabs.Add(prefab);
            return prefab;
        }

        private static void AddPrefabs(ZNetScene __instance) => __instance.m_prefabs.AddRange(prefabs);

        private static void AddItems(ObjectDB __instance) => __instance.m_items.AddRange(items);
    }
}
