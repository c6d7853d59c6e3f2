// Stand-in for the Unity engine (not rebuilt): player prefs in memory, the console, and the device and frame facts
// that the host (the start, a test) sets.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
	public enum RuntimePlatform
	{
		Android,
		IPhonePlayer,
		WindowsEditor,
		WindowsPlayer,
	}

	public static class Application
	{
		public static string installerName = string.Empty;
		public static string version = "1.0";
		public static RuntimePlatform platform = RuntimePlatform.Android;
	}

	public static class SystemInfo
	{
		public static string deviceUniqueIdentifier = File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : Environment.MachineName;
		public static string deviceName = Environment.MachineName;
	}

	public static class Time
	{
		/// <summary>
		/// Unity's is read-only and set by the engine each frame; here the host sets it and it
		/// stays.
		/// </summary>
		public static float deltaTime = 0.0f;
	}

	public static class Mathf
	{
		public static int RoundToInt(float f)
		{
			return (int)Math.Round(f);
		}
	}

	public static class Debug
	{
		public static void Log(object message)
		{
			Console.WriteLine(message);
		}

		public static void LogWarning(object message)
		{
			Console.WriteLine("Warning: " + message);
		}

		public static void LogError(object message)
		{
			Console.Error.WriteLine("Error: " + message);
		}
	}

	public static class PlayerPrefs
	{
		static Dictionary<string, object> s_Prefs = new Dictionary<string, object>();

		public static string GetString(string key, string defaultValue)
		{
			return s_Prefs.TryGetValue(key, out object value) && value is string text ? text : defaultValue;
		}

		public static void SetString(string key, string value)
		{
			s_Prefs[key] = value;
		}

		public static int GetInt(string key, int defaultValue)
		{
			return s_Prefs.TryGetValue(key, out object value) && value is int number ? number : defaultValue;
		}

		public static void SetInt(string key, int value)
		{
			s_Prefs[key] = value;
		}

		// the prefs live in memory only
		public static void Save()
		{
		}

		public static void DeleteAll()
		{
			s_Prefs.Clear();
		}
	}

	[AttributeUsage(AttributeTargets.Field)]
	public class TooltipAttribute : Attribute
	{
		/// <summary>
		/// The text is dropped; Unity's attribute keeps it in its tooltip field.
		/// </summary>
		public TooltipAttribute(string tooltip)
		{
		}
	}
}
