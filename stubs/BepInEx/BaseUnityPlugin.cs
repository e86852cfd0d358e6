// Stand-in for BepInEx's plug-in base class and its attributes: the logger and the config file the loader gives a plug-in.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        private ManualLogSource logger;
        private ConfigFile config;

        /// <summary>Named after the plug-in's [BepInPlugin] name; made on first use.</summary>
        protected ManualLogSource Logger => logger ?? (logger = new ManualLogSource(Metadata.Name));

        /// <summary>BepInEx/config/&lt;GUID&gt;.cfg under the working directory; read on first use.</summary>
        public ConfigFile Config => config ?? (config = new ConfigFile(
            Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", Metadata.GUID + ".cfg"), true, Metadata));

        private BepInPlugin Metadata => GetType().GetCustomAttribute<BepInPlugin>()
            ?? throw new InvalidOperationException(GetType().FullName + " has no [BepInPlugin] attribute.");
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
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

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }
}
