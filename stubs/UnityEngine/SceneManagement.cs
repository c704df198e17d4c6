// Stands in for the Unity engine: UnityEngine.SceneManagement (the start registers the scene builder).
using System;

namespace UnityEngine.SceneManagement
{
	public struct Scene
	{
		public string name { get; internal set; }
	}

	public static class SceneManager
	{
		public static Action<string> SceneBuilder;
		internal static string active = "Main", pending;

		// At the end of the frame every object is destroyed, then SceneBuilder builds the scene.
		public static void LoadScene(string sceneName) => pending = sceneName;
		public static Scene GetActiveScene() => new Scene { name = active };
	}
}
