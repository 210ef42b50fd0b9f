// Stand-in for BepInEx 5: plug-in base, console log, paths and a real .cfg file, saved on every set.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
  [AttributeUsage(AttributeTargets.Class)]
  public class BepInPlugin : Attribute
  {
    public readonly string GUID, Name, Version;
    public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
  }

  public abstract class BaseUnityPlugin : MonoBehaviour
  {
    protected readonly ManualLogSource Logger;
    public readonly ConfigFile Config;

    protected BaseUnityPlugin()
    {
      BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
      Logger = new ManualLogSource(info.Name);
      Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
    }
  }

  /// <summary>
  /// This is a path relative to the working directory, whereas BepInEx sets ConfigPath to the
  /// config folder under the game's BepInEx directory.
  /// </summary>
  public static class Paths { public static string ConfigPath = Path.Combine("BepInEx", "config"); }
}

namespace BepInEx.Logging
{
  public class ManualLogSource
  {
    private readonly string _name;
    public ManualLogSource(string name) => _name = name;
    /// <summary>
    /// This stub writes only to the console, whereas BepInEx passes log events to its registered
    /// listeners, such as the console and the log file.
    /// </summary>
    public void LogInfo(object data) => Console.WriteLine($"[Info   :{_name}] {data}");
    public void LogWarning(object data) => Console.WriteLine($"[Warning:{_name}] {data}");
    public void LogError(object data) => Console.WriteLine($"[Error  :{_name}] {data}");
  }
}

namespace BepInEx.Configuration
{
  public class ConfigEntry<T>
  {
    private readonly ConfigFile _file;
    private T _value;
    internal ConfigEntry(ConfigFile file, T value) { _file = file; _value = value; }

    public T Value { get => _value; set { _value = value; _file.Save(); } }
  }

  public class ConfigFile
  {
    private readonly string _path;
    private readonly Dictionary<(string Section, string Key), string> _values = new();
    private readonly List<Action> _bound = new();

    public ConfigFile(string configPath, bool saveOnInit)
    {
      _path = configPath;
      string section = string.Empty;
      foreach (string line in File.Exists(_path) ? File.ReadAllLines(_path) : new string[0])
      {
        string[] pair = line.Split(new[] { '=' }, 2);
        if (line.StartsWith("["))
          section = line.Trim('[', ']');
        else if (pair.Length == 2)
          _values[(section, pair[0].Trim())] = pair[1].Trim();
      }
    }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue)
    {
      T value = defaultValue;
      if (_values.TryGetValue((section, key), out string raw))
        value = typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), raw) : (T)Convert.ChangeType(raw, typeof(T), CultureInfo.InvariantCulture);
      var entry = new ConfigEntry<T>(this, value);
      _bound.Add(() => _values[(section, key)] = Convert.ToString(entry.Value, CultureInfo.InvariantCulture));
      Save();
      return entry;
    }

    public void Save()
    {
      _bound.ForEach(update => update());
      Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
      File.WriteAllLines(_path, _values.GroupBy(pair => pair.Key.Section)
        .SelectMany(section => new[] { $"[{section.Key}]" }.Concat(section.Select(pair => $"{pair.Key.Key} = {pair.Value}")).Append(string.Empty)));
    }
  }
}
