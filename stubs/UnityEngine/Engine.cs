// Stands in for the Unity engine: time, application, logging, player prefs, input and plain engine components.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace UnityEngine
{
	public static class Time
	{
		public static float deltaTime { get; internal set; }
		public static float time { get; internal set; }
		public static float fixedDeltaTime { get; set; } = 0.02f;
		public static int frameCount { get; internal set; }
	}

	public static class Application
	{
		public static int targetFrameRate { get; set; } = -1;
		/// <summary>
		/// Only prints the address to standard output; unlike Unity, no browser or other handler is
		/// opened.
		/// </summary>
		public static void OpenURL(string url) => Console.WriteLine("OpenURL: " + url);
	}

	public static class Debug
	{
		public static void Log(object message) => Write("Log", message);
		public static void LogError(object message) => Write("Error", message);

		static void Write(string kind, object message)
		{
			var s = message?.ToString() ?? "Null";
			Console.Error.WriteLine(kind + ": " + s);
		}
	}

	// Kept as key=value lines in FilePath.
	public static class PlayerPrefs
	{
		static string path = "playerprefs.txt";
		static Dictionary<string, string> data;
		static readonly CultureInfo inv = CultureInfo.InvariantCulture;

		public static string FilePath { get => path; set { path = value; data = null; } }

		static Dictionary<string, string> D => data ??= File.Exists(path)
			? File.ReadAllLines(path).Select(l => l.Split('=', 2)).Where(p => p.Length == 2).ToDictionary(p => p[0], p => p[1])
			: new Dictionary<string, string>();

		public static int GetInt(string key, int defaultValue = 0) => D.TryGetValue(key, out var s) && int.TryParse(s, NumberStyles.Integer, inv, out var v) ? v : defaultValue;
		public static float GetFloat(string key, float defaultValue = 0) => D.TryGetValue(key, out var s) && float.TryParse(s, NumberStyles.Float, inv, out var v) ? v : defaultValue;
		public static void SetInt(string key, int value) => D[key] = value.ToString(inv);
		public static void SetFloat(string key, float value) => D[key] = value.ToString("R", inv);
		public static bool HasKey(string key) => D.ContainsKey(key);
		public static void DeleteKey(string key) => D.Remove(key);
		/// <summary>
		/// Nothing reaches the file until Save is called, while Unity also writes pending prefs
		/// when the application quits.
		/// </summary>
		public static void Save() => File.WriteAllLines(path, D.Select(p => p.Key + "=" + p.Value));
	}

	// No gyroscope, mouse or touch here.
	public static class Input
	{
		public static Gyroscope gyro { get; } = new Gyroscope();
	}

	public class Gyroscope
	{
		public bool enabled { get => false; set { } }
		public Vector3 gravity => Vector3.zero;
	}

	public static class SystemInfo
	{
		public static bool supportsGyroscope => false;
	}

	// No animation clips exist: Play only records the state.
	public class Animator : Behaviour
	{
		public string State { get; private set; }
		public void Play(string stateName) => State = stateName;
		public void StopPlayback() { }
	}

	public class Animation : Behaviour { }

	public class AnimationClip : Object { }
	public class Texture : Object { }
	public class Material : Object { public Color color { get; set; } = Color.white; }
	public class Camera : Behaviour { }

	public class Light : Behaviour
	{
		[field: SerializeField] public Color color { get; set; } = Color.white;
	}

	public static class RectTransformUtility
	{
		// Screen points are taken as world points; the rect is not rotated or scaled.
		public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
		{
			// cam is ignored and true is always returned, whereas Unity returns false when the
			// screen ray misses the rect's plane.
			localPoint = screenPoint - (Vector2)rect.position;
			return true;
		}
	}
}
