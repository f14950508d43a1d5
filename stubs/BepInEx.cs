// Stand-in for BepInEx, the plug-in loader, which is not here: the two
// attributes, BaseUnityPlugin with its Logger and Config, ConfigFile.Bind
// reading BepInEx/config/<GUID>.cfg below the working folder, and a log
// source that prints each line with the plug-in's name.
using System;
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
        /// Version is dropped here, while BepInEx keeps it on the attribute as a Version property.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInProcess : Attribute
    {
        public BepInProcess(string ProcessName)
        {
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _name;

        public ManualLogSource(string sourceName) => _name = sourceName;

        public void LogInfo(object data) => Console.WriteLine("[Info: " + _name + "] " + data);
        public void LogWarning(object data) => Console.WriteLine("[Warning: " + _name + "] " + data);
        public void LogDebug(object data) => Console.WriteLine("[Debug: " + _name + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string _path;

        public ConfigFile(string path) => _path = path;

        // The value of "key = value" under [section] when the file holds
        // it, else the default.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T> { Value = defaultValue };
            string current = null;
            foreach (string line in File.Exists(_path) ? File.ReadAllLines(_path) : new string[0])
            {
                string text = line.Trim();
                int equals = text.IndexOf('=');
                if (text.StartsWith("[") && text.EndsWith("]"))
                {
                    current = text.Substring(1, text.Length - 2);
                }
                else if (current == section && equals > 0 && text.Substring(0, equals).Trim() == key)
                {
                    entry.Value = (T)Convert.ChangeType(text.Substring(equals + 1).Trim(), typeof(T), CultureInfo.InvariantCulture);
                }
            }
            return entry;
        }
    }

    public class ConfigEntry<T>
    {
        public T Value { get; set; }
    }
}
