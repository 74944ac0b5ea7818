// Stand-in for the BepInEx loader (BepInEx, BepInEx.Configuration, BepInEx.Logging), not the loader itself: a plug-in's config file and log.
using System;
using System.Globalization;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    /// <summary>
    /// The GUID of the class's <see cref="BepInPlugin"/> names its config file, under the game's
    /// folder (the working directory), and its name is the log source.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Config = new ConfigFile(Path.GetFullPath(Path.Combine("BepInEx", "config", info.GUID + ".cfg")));
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly string _path;

        public ConfigFile(string path)
        {
            _path = path;
        }

        /// <summary>
        /// The value stored under [section] as "key = value", else the default.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // BepInEx's Bind adds a missing entry with its default and description to the file and
            // saves it. This stub only reads the file, never writes it, and ignores the
            // description.
            string stored = Read(section, key);
            if (stored == null)
            {
                return new ConfigEntry<T>(defaultValue);
            }
            object value = typeof(T) == typeof(KeyboardShortcut)
                ? new KeyboardShortcut((KeyCode)Enum.Parse(typeof(KeyCode), stored, true))
                : Convert.ChangeType(stored, typeof(T), CultureInfo.InvariantCulture);
            return new ConfigEntry<T>((T)value);
        }

        private string Read(string section, string key)
        {
            if (!File.Exists(_path))
            {
                return null;
            }
            string currentSection = null;
            foreach (string rawLine in File.ReadAllLines(_path))
            {
                string line = rawLine.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    currentSection = line.Substring(1, line.Length - 2).Trim();
                }
                else if (currentSection == section && equals > 0 && line.Substring(0, equals).Trim() == key)
                {
                    return line.Substring(equals + 1).Trim();
                }
            }
            return null;
        }
    }

    public sealed class ConfigEntry<T>
    {
        public ConfigEntry(T value)
        {
            Value = value;
        }

        public T Value { get; set; }
    }

    public struct KeyboardShortcut
    {
        public KeyboardShortcut(KeyCode mainKey)
        {
            MainKey = mainKey;
        }

        public KeyCode MainKey { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data)
        {
            Log("Info", data);
        }

        public void LogWarning(object data)
        {
            Log("Warning", data);
        }

        public void LogError(object data)
        {
            Log("Error", data);
        }

        private void Log(string level, object data)
        {
            // BepInEx hands log events to its listeners, such as its console and log file. This
            // stub just writes one line to standard output.
            Console.WriteLine("[" + level + ": " + SourceName + "] " + data);
        }
    }
}
