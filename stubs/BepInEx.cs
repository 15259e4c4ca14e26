// Stand-in for BepInEx 6 (IL2CPP): the plug-in attribute, the config folder, logging, config files and the
// plug-in base class, as far as the plug-in calls them.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// GUID and Version are ignored and only Name is kept, unlike BepInEx, whose attribute also
        /// exposes GUID and Version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.Name = Name;
        }

        public string Name { get; }
    }

    public static class Paths
    {
        // The loader sets it, BepInEx/config under the game's folder
        public static string ConfigPath { get; set; }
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

        /// <summary>
        /// Writes straight to the console, unlike BepInEx, which hands log messages to its
        /// registered listeners.
        /// </summary>
        public void LogInfo(object data)
        {
            Console.WriteLine("[Info   :" + SourceName + "] " + data);
        }

        public void LogWarning(object data)
        {
            Console.WriteLine("[Warning:" + SourceName + "] " + data);
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        internal ConfigEntry(T value)
        {
            Value = value;
        }

        /// <summary>
        /// Read-only in this stub, unlike BepInEx, where Value can also be set.
        /// </summary>
        public T Value { get; }
    }

    public class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<(string, string), string> written = new Dictionary<(string, string), string>();
        private readonly List<(string Section, string Lines)> bound = new List<(string, string)>();

        public ConfigFile(string path, bool saveOnInit)
        {
            this.path = path;
            if (File.Exists(path))
            {
                Read();
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var converter = TypeDescriptor.GetConverter(typeof(T));
            var value = defaultValue;
            if (written.TryGetValue((section, key), out var text))
            {
                try
                {
                    value = (T)converter.ConvertFromInvariantString(text);
                }
                catch (Exception)
                {
                    value = defaultValue;
                }
            }

            bound.Add((section, "## " + description + Environment.NewLine
                + "# Default value: " + converter.ConvertToInvariantString(defaultValue) + Environment.NewLine
                + key + " = " + converter.ConvertToInvariantString(value) + Environment.NewLine));
            Save();
            return new ConfigEntry<T>(value);
        }

        private void Read()
        {
            string section = "";
            foreach (var line in File.ReadAllLines(path).Select(line => line.Trim()))
            {
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                    continue;
                }

                int equals = line.IndexOf('=');
                if (line.StartsWith("#") || equals < 0)
                {
                    continue;
                }

                written[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
            }
        }

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var text = string.Join(Environment.NewLine, bound.GroupBy(entry => entry.Section)
                .Select(group => "[" + group.Key + "]" + Environment.NewLine + Environment.NewLine
                    + string.Join(Environment.NewLine, group.Select(entry => entry.Lines))));
            File.WriteAllText(path, text);
        }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        protected BasePlugin()
        {
            Log = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>()?.Name ?? GetType().Name);
        }

        public ManualLogSource Log { get; }

        public abstract void Load();
    }
}
