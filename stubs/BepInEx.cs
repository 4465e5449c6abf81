// Stand-in for BepInEx, the plug-in loader inside the game process: the attributes, the IL2CPP plug-in
// base class, its log and its config, with only what src/ calls. The log is printed with its level.
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version) => Name = name;

        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1 }

        public BepInDependency(string guid, DependencyFlags flags) { }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInProcess : Attribute
    {
        public BepInProcess(string processName) { }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string _source;

        public ManualLogSource(string source) => _source = source;

        public void LogInfo(object data) => Write("Info", data);

        public void LogWarning(object data) => Write("Warning", data);

        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data) => Console.WriteLine($"[{level}: {_source}] {data}");
    }
}

namespace BepInEx.Configuration
{
    /// <summary>The plug-in's config file; nothing here binds an entry in it.</summary>
    public sealed class ConfigFile { }
}

namespace BepInEx.Unity.IL2CPP
{
    /// <summary>The loader creates the plug-in class and calls Load.</summary>
    public abstract class BasePlugin
    {
        protected BasePlugin() =>
            Log = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>()?.Name ?? GetType().Name);

        public ManualLogSource Log { get; }

        public ConfigFile Config { get; } = new ConfigFile();

        public abstract void Load();
    }
}
