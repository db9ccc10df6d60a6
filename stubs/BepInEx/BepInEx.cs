// Stand-in for BepInEx: the plug-in base class with its logger and config file, the plug-in attributes, config entries and log sources.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// The Version argument is dropped; BepInEx parses it and keeps it on the attribute as
        /// Version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }

        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        /// <summary>
        /// Only HardDependency exists here, and the constructor keeps neither the GUID nor the
        /// flags; BepInEx also has SoftDependency and stores both.
        /// </summary>
        public enum DependencyFlags
        {
            HardDependency = 1
        }

        // the stand-in loader has the plug-in's dependencies at hand
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
        }
    }

    // the logger is named after the plug-in; its config is BepInEx/config/<GUID>.cfg under the working folder
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }

        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data)
        {
            Console.WriteLine("[Info   :" + SourceName + "] " + data);
        }

        public void LogError(object data)
        {
            Console.WriteLine("[Error  :" + SourceName + "] " + data);
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<(string section, string key), string> stored = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        // reads the values that the file holds
        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    int split = line.IndexOf('=');
                    stored[(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
                }
            }
        }

        public string ConfigFilePath { get; }

        // the value from the file where it stands and reads, else the default; the file is written anew
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Each call adds a new entry, even for a section and key already bound; BepInEx
            // returns the entry bound before.
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (stored.TryGetValue((section, key), out string raw))
            {
                try
                {
                    entry.SetSerialized(raw);
                }
                catch (FormatException)
                {
                }
            }
            entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>
        /// Entries are written in bind order, with no file header and only the keys bound so far,
        /// so values in the file for keys not yet bound are lost; BepInEx groups entries by section
        /// and writes such orphaned values back.
        /// </summary>
        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            using var writer = new StreamWriter(ConfigFilePath);
            string section = null;
            foreach (ConfigEntryBase entry in entries)
            {
                if (entry.Section != section)
                {
                    section = entry.Section;
                    writer.WriteLine("[" + section + "]");
                    writer.WriteLine();
                }
                foreach (string line in entry.Description.Split('\n')) writer.WriteLine("## " + line.TrimEnd('\r'));
                writer.WriteLine("# Default value: " + entry.Serialize(entry.DefaultValue));
                writer.WriteLine(entry.Key + " = " + entry.Serialize(entry.BoxedValue));
                writer.WriteLine();
            }
        }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(string section, string key, object defaultValue, string description)
        {
            Section = section;
            Key = key;
            DefaultValue = defaultValue;
            Description = description;
        }

        public string Section { get; }

        public string Key { get; }

        public object DefaultValue { get; }

        public string Description { get; }

        public abstract object BoxedValue { get; }

        internal abstract void SetSerialized(string raw);

        internal string Serialize(object value)
        {
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile file;
        private T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
            : base(section, key, defaultValue, description)
        {
            this.file = file;
            value = defaultValue;
        }

        // setting it saves the file
        public T Value
        {
            get { return value; }
            set
            {
                this.value = value;
                file.Save();
            }
        }

        public override object BoxedValue
        {
            get { return value; }
        }

        internal override void SetSerialized(string raw)
        {
            value = (T)Convert.ChangeType(raw, typeof(T), CultureInfo.InvariantCulture);
        }
    }
}
