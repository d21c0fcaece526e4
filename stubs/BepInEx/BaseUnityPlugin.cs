// Stand-in for BepInEx's plug-in base (BaseUnityPlugin), its attributes, PluginInfo and Paths.
using System;
using System.IO;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var parsed) ? parsed : null;
        }

        public string GUID { get; }

        public string Name { get; }

        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        public BepInProcess(string ProcessName)
        {
            this.ProcessName = ProcessName;
        }

        public string ProcessName { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }

        public BaseUnityPlugin Instance { get; set; }

        public string Location { get; set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>
        /// This stub's plug-in gets no Config property; BepInEx's BaseUnityPlugin also opens a
        /// ConfigFile named after the GUID under Paths.ConfigPath.
        /// </summary>
        protected BaseUnityPlugin()
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            if (metadata == null)
            {
                throw new InvalidOperationException("Plugin " + GetType().FullName + " has no BepInPlugin attribute.");
            }
            Info = new PluginInfo { Metadata = metadata, Instance = this, Location = GetType().Assembly.Location };
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
        }

        public PluginInfo Info { get; }

        protected ManualLogSource Logger { get; }
    }

    public static class Paths
    {
        private static string _gameRootPath = Directory.GetCurrentDirectory();

        public static string GameRootPath
        {
            get => _gameRootPath;
            set
            {
                _gameRootPath = value;
                Application.StandInRoot = value;
            }
        }

        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");

        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }
}
