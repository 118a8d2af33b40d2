// Stand-in for the BepInEx mod loader: the plug-in attributes, the config folder, and the base
// class that gives each plug-in its config file and its log source.
namespace BepInEx;

using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

[AttributeUsage(AttributeTargets.Class)]
public sealed class BepInPlugin : Attribute
{
    public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    public string GUID { get; }
    public string Name { get; }
    public string Version { get; }
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class BepInDependency : Attribute
{
    public BepInDependency(string guid) { DependencyGUID = guid; }
    public string DependencyGUID { get; }
}

public static class Paths
{
    /// <summary>The folder of .cfg files; the example and tests point it elsewhere.</summary>
    public static string ConfigPath { get; set; } =
        Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
}

public abstract class BaseUnityPlugin : MonoBehaviour
{
    protected BaseUnityPlugin()
    {
        BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>()
            ?? throw new InvalidOperationException(GetType() + " has no BepInPlugin attribute");
        Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        Logger = new ManualLogSource(info.Name);
    }

    protected ConfigFile Config { get; }
    protected ManualLogSource Logger { get; }
}

/// <summary>Prints one line a message to standard output, with its level and source name.</summary>
public sealed class ManualLogSource
{
    private readonly string _name;
    public ManualLogSource(string name) { _name = name; }
    public void LogInfo(object data) => Write("Info", data);
    public void LogWarning(object data) => Write("Warning", data);
    public void LogError(object data) => Write("Error", data);
    private void Write(string level, object data) => Console.WriteLine($"[{level}: {_name}] {data}");
}
