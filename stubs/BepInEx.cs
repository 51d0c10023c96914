// Stand-in for the BepInEx mod loader, which the game's players install and no registry serves: the plug-in
// attribute and base class, the configuration, and the loader's one call that creates the plug-ins of an
// assembly. The configuration reads BepInEx/config/<GUID>.cfg under the working folder and writes nothing.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public readonly string GUID;
        public readonly string Name;
        public readonly string Version;

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }

        protected BaseUnityPlugin() => Config = new ConfigFile(Path.Combine("BepInEx", "config", GetType().GetCustomAttribute<BepInPlugin>().GUID + ".cfg"));
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>
        /// Creates each [BepInPlugin] class of the assembly on a game object of its own; Unity then calls its Awake.
        /// </summary>
        public static List<BaseUnityPlugin> LoadPlugins(Assembly assembly) => assembly.GetTypes()
            .Where(type => type.GetCustomAttribute<BepInPlugin>() != null)
            .Select(type => (BaseUnityPlugin)new GameObject(type.Name).AddComponent(type))
            .ToList();
    }
}

namespace BepInEx.Configuration
{
    public record ConfigDefinition(string Section, string Key);

    public abstract class ConfigEntryBase
    {
        public abstract object BoxedValue { get; }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        public ConfigEntry(T defaultValue, T value)
        {
            DefaultValue = defaultValue;
            Value = value;
        }

        public T DefaultValue { get; }

        public T Value { get; set; }

        public override object BoxedValue => Value;
    }

    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, string> fileValues = new Dictionary<ConfigDefinition, string>();
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();

        /// <summary>
        /// Reads "[Section]" lines and then "Key = Value" lines, where the file exists.
        /// </summary>
        public ConfigFile(string configPath)
        {
            if (!File.Exists(configPath))
                return;
            string section = "";
            foreach (string line in File.ReadAllLines(configPath).Select(line => line.Trim()))
            {
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2);
                else if (equals > 0 && !line.StartsWith("#"))
                    fileValues[new ConfigDefinition(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
            }
        }

        public ICollection<ConfigDefinition> Keys => entries.Keys;

        public ConfigEntryBase this[ConfigDefinition key] => entries[key];

        /// <summary>
        /// The same section and key give the same entry; a value from the file wins over the default.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigDefinition definition = new ConfigDefinition(section, key);
            if (entries.TryGetValue(definition, out ConfigEntryBase bound))
                return (ConfigEntry<T>)bound;
            T value = defaultValue;
            if (fileValues.TryGetValue(definition, out string text))
                value = (T)(typeof(T).IsEnum ? Enum.Parse(typeof(T), text) : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture));
            ConfigEntry<T> entry = new ConfigEntry<T>(defaultValue, value);
            entries[definition] = entry;
            return entry;
        }
    }
}
