// Stand-in for the plug-in loader (BepInEx): the plug-in's base class, its config file, its
// folders, its log and the queue that runs the config watcher's events on the game loop's thread.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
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
		public string GUID { get; }
		/// <summary>
		/// Name and Version are dropped here, while the loader's BepInPlugin keeps them as
		/// properties.
		/// </summary>
		public BepInPlugin(string GUID, string Name, string Version) => this.GUID = GUID;
	}

	public class BaseUnityPlugin : MonoBehaviour
	{
		protected ConfigFile Config { get; }

		protected BaseUnityPlugin() =>
			Config = new ConfigFile(Path.Combine(Paths.ConfigPath, GetType().GetCustomAttribute<BepInPlugin>()!.GUID + ".cfg"));
	}

	public static class Paths
	{
		/// <summary>
		/// The loader puts its config folder under its own root in the game folder; this stub uses
		/// the working folder.
		/// </summary>
		public static readonly string ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
		public static readonly string PluginPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "plugins");
	}

	/// <summary>Runs what it is given when the game loop calls <see cref="Update"/>.</summary>
	public class ThreadingHelper : ISynchronizeInvoke
	{
		public static ThreadingHelper SynchronizingObject { get; } = new();
		private readonly ConcurrentQueue<(Delegate method, object?[]? args)> queue = new();

		public bool InvokeRequired => true;

		public IAsyncResult BeginInvoke(Delegate method, object?[]? args)
		{
			queue.Enqueue((method, args));
			return null!;
		}

		public object? EndInvoke(IAsyncResult result) => null;

		public object? Invoke(Delegate method, object?[]? args) => method.DynamicInvoke(args);

		public void Update()
		{
			while (queue.TryDequeue(out var call))
				call.method.DynamicInvoke(call.args);
		}
	}
}

namespace BepInEx.Logging
{
	public static class Logger
	{
		public static ManualLogSource CreateLogSource(string sourceName) => new(sourceName);
	}

	public class ManualLogSource
	{
		private readonly string sourceName;
		public ManualLogSource(string sourceName) => this.sourceName = sourceName;

		private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{sourceName}] {data}");
		public void LogInfo(object data) => Log("Info", data);
		public void LogWarning(object data) => Log("Warning", data);
		public void LogError(object data) => Log("Error", data);
		public void LogDebug(object data) => Log("Debug", data);
	}
}

namespace BepInEx.Configuration
{
	public class ConfigDefinition
	{
		public string Section { get; }
		public string Key { get; }
		public ConfigDefinition(string section, string key) { Section = section; Key = key; }
	}

	public abstract class AcceptableValueBase { }

	public class ConfigDescription
	{
		public string Description { get; }
		public AcceptableValueBase? AcceptableValues { get; }
		public object[] Tags { get; }

		public ConfigDescription(string description, AcceptableValueBase? acceptableValues = null, params object[] tags)
		{
			Description = description;
			AcceptableValues = acceptableValues;
			Tags = tags;
		}
	}

	public abstract class ConfigEntryBase
	{
		public ConfigDefinition Definition { get; }
		public ConfigDescription Description { get; }
		public Type SettingType { get; }
		public abstract object BoxedValue { get; set; }
		public event EventHandler? SettingChanged;

		protected ConfigEntryBase(ConfigDefinition definition, ConfigDescription description, Type settingType)
		{
			Definition = definition;
			Description = description;
			SettingType = settingType;
		}

		public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);
		public void SetSerializedValue(string value) => BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType);
		protected void OnSettingChanged() => SettingChanged?.Invoke(this, EventArgs.Empty);
	}

	public sealed class ConfigEntry<T> : ConfigEntryBase
	{
		private T value;

		internal ConfigEntry(ConfigDefinition definition, T value, ConfigDescription description)
			: base(definition, description, typeof(T)) => this.value = value;

		public T Value
		{
			get => value;
			set
			{
				if (Equals(this.value, value))
					return;
				this.value = value;
				// Setting a value does not save the file here, while the loader's ConfigFile saves
				// on each change by default.
				OnSettingChanged();
			}
		}

		/// <summary>
		/// AcceptableValues is never applied here, while the loader's ConfigEntry clamps each new
		/// value to it.
		/// </summary>
		public override object BoxedValue { get => value!; set => Value = (T)value; }
	}

	/// <summary>
	/// A file of [Section] headers, ## description lines and Key = value lines.
	/// </summary>
	public class ConfigFile
	{
		private readonly string path;
		private readonly List<ConfigEntryBase> entries = new();

		public ConfigFile(string path) => this.path = path;

		public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
		{
			// A second Bind of the same section and key adds another entry here, while the loader
			// returns the entry already bound.
			ConfigEntry<T> entry = new(new ConfigDefinition(section, key), defaultValue, description);
			entries.Add(entry);
			if (ReadFile().TryGetValue((section, key), out string? text))
				entry.SetSerializedValue(text);
			else
				Save();
			return entry;
		}

		public void Reload()
		{
			Dictionary<(string, string), string> values = ReadFile();
			foreach (ConfigEntryBase entry in entries)
			{
				if (values.TryGetValue((entry.Definition.Section, entry.Definition.Key), out string? text) && text != entry.GetSerializedValue())
					entry.SetSerializedValue(text);
			}
		}

		/// <summary>Writes the bound entries, and keeps the file's entries that are not bound yet.</summary>
		public void Save()
		{
			Dictionary<(string, string), string> unbound = ReadFile();
			foreach (ConfigEntryBase entry in entries)
				unbound.Remove((entry.Definition.Section, entry.Definition.Key));
			Directory.CreateDirectory(Path.GetDirectoryName(path)!);
			using StreamWriter writer = new(path);
			foreach (string section in entries.Select(e => e.Definition.Section).Concat(unbound.Keys.Select(k => k.Item1)).Distinct())
			{
				writer.WriteLine($"[{section}]");
				foreach (ConfigEntryBase entry in entries.Where(e => e.Definition.Section == section))
				{
					writer.WriteLine();
					foreach (string line in entry.Description.Description.TrimEnd('\n').Split('\n'))
						writer.WriteLine($"## {line}");
					writer.WriteLine($"{entry.Definition.Key} = {entry.GetSerializedValue()}");
				}
				foreach (((string _, string key), string text) in unbound.Where(u => u.Key.Item1 == section))
					writer.WriteLine($"{key} = {text}");
				writer.WriteLine();
			}
		}

		private Dictionary<(string, string), string> ReadFile()
		{
			Dictionary<(string, string), string> values = new();
			if (!File.Exists(path))
				return values;
			string section = "";
			foreach (string raw in File.ReadAllLines(path))
			{
				string line = raw.Trim();
				if (line.StartsWith('[') && line.EndsWith(']'))
					section = line[1..^1];
				else if (!line.StartsWith('#') && line.IndexOf('=') is > 0 and int split)
					values[(section, line[..split].Trim())] = line[(split + 1)..].Trim();
			}
			return values;
		}
	}

	public static class TomlTypeConverter
	{
		public static string ConvertToString(object value, Type valueType) =>
			valueType == typeof(bool) ? value.ToString()!.ToLowerInvariant() : Convert.ToString(value, CultureInfo.InvariantCulture)!;

		/// <summary>
		/// Convert.ChangeType cannot read enums or the other types the loader's converter
		/// registers.
		/// </summary>
		public static object ConvertToValue(string value, Type valueType) =>
			Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture);
	}
}

namespace HarmonyLib
{
	/// <summary>
	/// The loader ships its own Harmony, which can unpatch one instance's patches by itself; the
	/// Harmony package used here does it by the instance's ID.
	/// </summary>
	public static class HarmonyUnpatchExtensions
	{
		public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
	}
}
