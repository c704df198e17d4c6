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
		public static float unscaledDeltaTime { get; internal set; }
		public static float time { get; internal set; }
		public static float fixedDeltaTime { get; set; } = 0.02f;
		public static int frameCount { get; internal set; }
	}

	public enum LogType { Error, Assert, Warning, Log, Exception }

	public static class Application
	{
		public delegate void LogCallback(string condition, string stackTrace, LogType type);
		public static event LogCallback logMessageReceived;
		internal static void Raise(string s, LogType t) => logMessageReceived?.Invoke(s, "", t);
		public static int targetFrameRate { get; set; } = -1;
		public static string persistentDataPath => Directory.GetCurrentDirectory();
		public static void OpenURL(string url) => Console.WriteLine("OpenURL: " + url);
		public static void Quit() => PlayerLoop.QuitRequested = true;
	}

	public static class Debug
	{
		public static void Log(object message) => Write("Log", message, LogType.Log);
		public static void LogWarning(object message) => Write("Warning", message, LogType.Warning);
		public static void LogError(object message) => Write("Error", message, LogType.Error);
		public static void LogException(Exception exception) => Write("Exception", exception, LogType.Exception);

		static void Write(string kind, object message, LogType type)
		{
			var s = message?.ToString() ?? "Null";
			Console.Error.WriteLine(kind + ": " + s);
			Application.Raise(s, type);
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
		public static string GetString(string key, string defaultValue = "") => D.TryGetValue(key, out var s) ? s : defaultValue;
		public static void SetInt(string key, int value) => D[key] = value.ToString(inv);
		public static void SetFloat(string key, float value) => D[key] = value.ToString("R", inv);
		public static void SetString(string key, string value) => D[key] = value;
		public static bool HasKey(string key) => D.ContainsKey(key);
		public static void DeleteKey(string key) => D.Remove(key);
		public static void DeleteAll() => D.Clear();
		public static void Save() => File.WriteAllLines(path, D.Select(p => p.Key + "=" + p.Value));
	}

	// No gyroscope, mouse or touch here.
	public static class Input
	{
		public static Gyroscope gyro { get; } = new Gyroscope();
		public static int touchCount => 0;
		public static bool GetMouseButton(int button) => false;
		public static bool GetMouseButtonDown(int button) => false;
		public static bool GetMouseButtonUp(int button) => false;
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
		public float speed { get; set; } = 1;
		public string State { get; private set; }
		public readonly Dictionary<string, object> parameters = new Dictionary<string, object>();
		public void Play(string stateName) => State = stateName;
		public void StopPlayback() { }
		public void SetBool(string name, bool value) => parameters[name] = value;
		public void SetFloat(string name, float value) => parameters[name] = value;
		public void SetTrigger(string name) => parameters[name] = true;
	}

	public class Animation : Behaviour
	{
		public AnimationClip clip { get; set; }
		public bool isPlaying => false;
		public bool Play() => false;
	}

	public class AnimationClip : Object { }
	public class Texture : Object { }
	public class Material : Object { public Color color { get; set; } = Color.white; }
	public class Camera : Behaviour { }

	public class Light : Behaviour
	{
		[field: SerializeField] public Color color { get; set; } = Color.white;
		[field: SerializeField] public float intensity { get; set; } = 1;
	}

	public static class RectTransformUtility
	{
		// Screen points are taken as world points; the rect is not rotated or scaled.
		public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
		{
			localPoint = screenPoint - (Vector2)rect.position;
			return true;
		}
	}
}
