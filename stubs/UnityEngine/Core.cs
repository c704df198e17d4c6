// Stands in for the Unity engine: objects, components, hierarchy, lifecycle, coroutines and the player loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
	public class SerializeField : Attribute { }
	public class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public class RequireComponent : Attribute { public Type m_Type0; public RequireComponent(Type type) { m_Type0 = type; } }

	public class Object
	{
		internal bool dead;
		public virtual string name { get; set; }

		public static bool operator ==(Object a, Object b) => a is null || a.dead ? b is null || b.dead : (object)a == b;
		public static bool operator !=(Object a, Object b) => !(a == b);
		public static implicit operator bool(Object o) => o != null;
		public override bool Equals(object o) => (o is null || o is Object) && this == (Object)o;
		public override int GetHashCode() => base.GetHashCode();

		public static void Destroy(Object o) => PlayerLoop.doomed.Add(o);

		public static void DestroyImmediate(Object o)
		{
			if (o is null || o.dead) return;
			// Passing a Transform here does nothing and reports nothing, while Unity also refuses
			// to destroy a Transform but logs an error.
			if (o is GameObject g) g.Kill();
			else if (o is Component c) { if (c is Transform) return; c.gameObject.components.Remove(c); c.Kill(); }
			else o.dead = true;
		}

		// Copies the whole tree of the original's GameObject; references inside it point at the copies.
		public static T Instantiate<T>(T original, Transform parent = null) where T : Object
		{
			var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
			var root = original as GameObject ?? ((Component)(Object)original).gameObject;
			var copy = Clone(root, map);
			copy.name = root.name + "(Clone)";
			foreach (var p in map.ToArray())
				if (p.Key is Component) CopyFields(p.Key, p.Value, map);
			copy.transform.SetParent(parent);
			return (T)map[original];
		}

		static GameObject Clone(GameObject g, Dictionary<object, object> map)
		{
			var c = new GameObject(g.name) { tag = g.tag, active = g.active };
			map[g] = c;
			foreach (var x in g.components)
				map[x] = x is Transform ? c.AddComponent(x.GetType()) : c.Attach(x.GetType());
			foreach (var t in g.transform.children)
			{
				var k = Clone(t.gameObject, map).transform;
				k.up = c.transform;
				c.transform.children.Add(k);
			}
			return c;
		}

		internal static void CopyFields(object from, object to, Dictionary<object, object> map)
		{
			for (var t = from.GetType(); t != typeof(Object) && t != null; t = t.BaseType)
				foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
					if ((f.IsPublic || f.IsDefined(typeof(SerializeField))) && !f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute)) && Saved(f.FieldType))
						f.SetValue(to, Copy(f.GetValue(from), map));
		}

		static bool Saved(Type t) => typeof(Object).IsAssignableFrom(t) || typeof(UnityEventBase).IsAssignableFrom(t)
			|| (t.IsArray ? Saved(t.GetElementType()) : t.IsGenericType ? t.GetGenericTypeDefinition() == typeof(List<>) && Saved(t.GetGenericArguments()[0])
			: t.IsPrimitive || t.IsEnum || t == typeof(string) || t.IsDefined(typeof(SerializableAttribute), false) && t.Assembly != typeof(object).Assembly && !typeof(Delegate).IsAssignableFrom(t));

		static object Copy(object v, Dictionary<object, object> map)
		{
			switch (v)
			{
				// A null field stays null in the copy, while Unity's serializer turns a null
				// string or a null field of a serializable class into an empty value or a new
				// instance.
				case null: return null;
				case Object o: return map.TryGetValue(o, out var m) ? m : o;
				case UnityEventBase e: return e.Copy(map);
				case string: return v;
				case Array a:
					var r = (Array)a.Clone();
					for (int i = 0; i < a.Length; i++) r.SetValue(Copy(a.GetValue(i), map), i);
					return r;
				case IList l:
					var n = (IList)Activator.CreateInstance(v.GetType());
					foreach (var x in l) n.Add(Copy(x, map));
					return n;
			}
			var t = v.GetType();
			if (t.IsPrimitive || t.IsEnum || t.IsValueType && t.Assembly == typeof(Object).Assembly) return v;
			var c = Activator.CreateInstance(t, true);
			CopyFields(v, c, map);
			return c;
		}
	}

	public sealed class GameObject : Object
	{
		internal static readonly List<GameObject> all = new List<GameObject>();
		internal readonly List<Component> components = new List<Component>();
		internal bool active = true;
		public string tag { get; set; } = "Untagged";

		public GameObject(string name, params Type[] components)
		{
			this.name = name;
			Attach(typeof(Transform));
			all.Add(this);
			foreach (var t in components) AddComponent(t);
		}

		public Transform transform => (Transform)components[0];
		public GameObject gameObject => this;
		public bool activeSelf => active;
		public bool activeInHierarchy => active && (transform.up is null || transform.up.gameObject.activeInHierarchy);

		public void SetActive(bool value)
		{
			if (active == value) return;
			active = value;
			SyncTree();
		}

		internal void SyncTree()
		{
			foreach (var c in components.ToArray()) (c as MonoBehaviour)?.Sync();
			foreach (var t in transform.children.ToArray()) t.gameObject.SyncTree();
		}

		internal Component Attach(Type t)
		{
			var c = (Component)Activator.CreateInstance(t, true);
			c.gameObject = this;
			components.Add(c);
			if (c is MonoBehaviour b) MonoBehaviour.all.Add(b);
			return c;
		}

		public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

		public Component AddComponent(Type t)
		{
			foreach (RequireComponent r in t.GetCustomAttributes(typeof(RequireComponent), true))
				if (GetComponent(r.m_Type0) is null) AddComponent(r.m_Type0);
			if (typeof(Transform).IsAssignableFrom(t))
			{
				// A RectTransform replaces the plain Transform, as in Unity.
				var old = transform;
				if (t.IsInstanceOfType(old)) return old;
				var n = (Transform)Activator.CreateInstance(t, true);
				n.gameObject = this;
				n.localPosition = old.localPosition; n.localRotation = old.localRotation; n.localScale = old.localScale;
				n.up = old.up;
				if (n.up is object) n.up.children[n.up.children.IndexOf(old)] = n;
				n.children.AddRange(old.children);
				foreach (var k in n.children) k.up = n;
				components[0] = n;
				old.dead = true;
				return n;
			}
			var c = Attach(t);
			(c as MonoBehaviour)?.Sync();
			return c;
		}

		public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
		public Component GetComponent(Type t) => components.FirstOrDefault(t.IsInstanceOfType);
		public T[] GetComponents<T>() => components.OfType<T>().ToArray();
		public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
		public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Tree(includeInactive).SelectMany(g => g.components.OfType<T>()).ToArray();

		public T GetComponentInParent<T>()
		{
			// Components on inactive GameObjects are found here too, while Unity's
			// GetComponentInParent skips them unless it is told to include inactive ones.
			for (var t = transform; t is object; t = t.up)
				foreach (var c in t.gameObject.components.OfType<T>()) return c;
			return default;
		}

		IEnumerable<GameObject> Tree(bool inactive)
		{
			if (!inactive && !activeInHierarchy) yield break;
			yield return this;
			foreach (var t in transform.children)
				foreach (var g in t.gameObject.Tree(inactive)) yield return g;
		}

		public static GameObject Find(string name)
		{
			var p = name.Split('/');
			return all.FirstOrDefault(g => g.activeInHierarchy && Match(g.transform, p, p.Length - 1));
		}

		static bool Match(Transform t, string[] p, int i)
		{
			if (t is null || t.name != p[i]) return false;
			if (i == 0) return true;
			if (i == 1 && p[0] == "") return t.up is null;
			return Match(t.up, p, i - 1);
		}

		/// <summary>
		/// A tag that no object carries just gives an empty array here, while Unity throws for a
		/// tag that is not defined.
		/// </summary>
		public static GameObject[] FindGameObjectsWithTag(string tag) => all.Where(g => g.activeInHierarchy && g.tag == tag).ToArray();

		// Calls the named method (private too) on every script of this object.
		public void SendMessage(string methodName, object value = null)
		{
			bool hit = false;
			foreach (var b in GetComponents<MonoBehaviour>())
				for (var t = b.GetType(); t != typeof(MonoBehaviour); t = t.BaseType)
				{
					var m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
						.FirstOrDefault(x => x.Name == methodName && x.GetParameters().Length <= 1);
					if (m is null) continue;
					hit = true;
					b.Run(m, m.GetParameters().Length == 0 ? null : new[] { value });
					break;
				}
			if (!hit) Debug.LogError("SendMessage " + methodName + " has no receiver!");
		}

		internal void Kill()
		{
			if (dead) return;
			foreach (var t in transform.children.ToArray()) t.gameObject.Kill();
			foreach (var c in components.ToArray()) c.Kill();
			transform.up?.children.Remove(transform);
			all.Remove(this);
			dead = true;
		}
	}

	public class Component : Object
	{
		public GameObject gameObject { get; internal set; }
		public Transform transform => gameObject.transform;
		public override string name { get => gameObject.name; set => gameObject.name = value; }
		public T GetComponent<T>() => gameObject.GetComponent<T>();
		public T[] GetComponents<T>() => gameObject.GetComponents<T>();
		public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
		public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
		public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
		internal virtual void Kill() => dead = true;
	}

	public class Transform : Component, IEnumerable
	{
		internal Transform up;
		internal readonly List<Transform> children = new List<Transform>();
		[field: SerializeField] public Vector3 localPosition { get; set; }
		[field: SerializeField] public Quaternion localRotation { get; set; } = Quaternion.identity;
		[field: SerializeField] public Vector3 localScale { get; set; } = Vector3.one;

		// World values equal local ones: parents are not composed.
		public Vector3 position { get => localPosition; set => localPosition = value; }
		public Quaternion rotation { get => localRotation; set => localRotation = value; }
		public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
		public Vector3 eulerAngles { get => localEulerAngles; set => localEulerAngles = value; }

		public Transform parent { get => up; set => SetParent(value); }

		/// <summary>
		/// worldPositionStays is ignored and local values never change on reparenting, while Unity
		/// with true changes the local values so that the world ones stay the same.
		/// </summary>
		public void SetParent(Transform p, bool worldPositionStays = true)
		{
			up?.children.Remove(this);
			up = p;
			p?.children.Add(this);
			gameObject.SyncTree();
		}

		public int childCount => children.Count;
		public Transform GetChild(int index) => children[index];
		public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
		/// <summary>
		/// A root object always reports index 0 here, and SetSiblingIndex leaves roots as they are,
		/// while Unity orders the root objects of a scene too.
		/// </summary>
		public int GetSiblingIndex() => up is null ? 0 : up.children.IndexOf(this);

		public void SetSiblingIndex(int index)
		{
			if (up is null) return;
			up.children.Remove(this);
			up.children.Insert(Math.Clamp(index, 0, up.children.Count), this);
		}

		public Transform Find(string n)
		{
			var t = this;
			foreach (var s in n.Split('/'))
				if ((t = t.children.FirstOrDefault(c => c.name == s)) is null) break;
			return t;
		}
	}

	public class RectTransform : Transform
	{
		[field: SerializeField] public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
		[field: SerializeField] public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
		[field: SerializeField] public Vector2 anchoredPosition { get; set; }
	}

	public class Behaviour : Component
	{
		[SerializeField] bool m_Enabled = true;
		public bool enabled { get => m_Enabled; set { m_Enabled = value; (this as MonoBehaviour)?.Sync(); } }
	}

	public class MonoBehaviour : Behaviour
	{
		internal static readonly List<MonoBehaviour> all = new List<MonoBehaviour>();
		static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
		internal bool awoken, started, on;

		// Awake once when first active; OnEnable/OnDisable when active-and-enabled changes.
		internal void Sync()
		{
			if (dead) return;
			bool live = gameObject.activeInHierarchy;
			if (live && !awoken) { awoken = true; Call("Awake"); }
			if (dead) return;
			bool want = live && enabled;
			if (want != on) { on = want; Call(want ? "OnEnable" : "OnDisable"); }
			if (!live) StopAllCoroutines();
		}

		internal void Call(string message)
		{
			var k = (GetType(), message);
			if (!messages.TryGetValue(k, out var m))
			{
				for (var t = GetType(); m is null && t != typeof(MonoBehaviour); t = t.BaseType)
					m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
				messages[k] = m;
			}
			if (m is object) Run(m, null);
		}

		internal void Run(MethodInfo m, object[] args)
		{
			try { m.Invoke(this, BindingFlags.DoNotWrapExceptions, null, args, null); }
			catch (Exception e) { Debug.LogError(e.Message + "\n" + e); }
		}

		internal override void Kill()
		{
			if (on) { on = false; Call("OnDisable"); }
			if (awoken) Call("OnDestroy");
			StopAllCoroutines();
			PlayerLoop.invokes.RemoveAll(i => i.b == this);
			all.Remove(this);
			dead = true;
		}

		public Coroutine StartCoroutine(IEnumerator routine)
		{
			if (!gameObject.activeInHierarchy)
			{
				Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
				return null;
			}
			var c = new Coroutine { owner = this, routine = routine };
			PlayerLoop.running.Add(c);
			PlayerLoop.Step(c);
			return c;
		}

		public void StopCoroutine(Coroutine routine) => Stop(c => c == routine);
		public void StopAllCoroutines() => Stop(c => c.owner == this);

		void Stop(Func<Coroutine, bool> which)
		{
			foreach (var c in PlayerLoop.running.Where(which).ToArray()) { c.done = true; PlayerLoop.running.Remove(c); }
		}

		/// <summary>
		/// When no parameterless method matches the name, the call is dropped without a message
		/// when it falls due, while Unity logs an error that the method couldn't be called.
		/// </summary>
		public void Invoke(string methodName, float time) => PlayerLoop.invokes.Add((this, methodName, Time.time + time));
	}

	public class YieldInstruction { }

	public sealed class Coroutine : YieldInstruction
	{
		internal MonoBehaviour owner;
		internal IEnumerator routine;
		internal object wait;
		internal float due;
		internal int frame = -1;
		internal bool done;
	}

	public sealed class WaitForSeconds : YieldInstruction
	{
		internal float seconds;
		public WaitForSeconds(float seconds) { this.seconds = seconds; }
	}

	public class AsyncOperation : YieldInstruction
	{
		volatile bool finished;
		public bool isDone { get => finished; internal set => finished = value; }
	}

	public static class PlayerLoop
	{
		internal static readonly List<Coroutine> running = new List<Coroutine>();
		internal static readonly List<(MonoBehaviour b, string n, float due)> invokes = new List<(MonoBehaviour, string, float)>();
		internal static readonly List<Object> doomed = new List<Object>();
		static readonly Stopwatch clock = Stopwatch.StartNew();
		static double last;
		static float fixedTime;

		public static bool QuitRequested { get; internal set; }

		public static void Frame()
		{
			double now = clock.Elapsed.TotalSeconds;
			float dt = (float)Math.Min(now - last, 0.333);
			last = now;
			Time.frameCount++;
			Time.time += dt;
			foreach (var b in Live())
				if (!b.started) { b.started = true; b.Call("Start"); }
			Time.deltaTime = Time.fixedDeltaTime;
			for (fixedTime += dt; fixedTime >= Time.fixedDeltaTime; fixedTime -= Time.fixedDeltaTime)
				Each("FixedUpdate");
			Time.deltaTime = dt;
			Each("Update");
			foreach (var i in invokes.Where(i => i.due <= Time.time).ToArray())
			{
				invokes.Remove(i);
				i.b.Call(i.n);
			}
			foreach (var c in running.ToArray())
				if (!c.done && c.frame != Time.frameCount && Ready(c)) Step(c);
			Each("LateUpdate");
			foreach (var o in doomed.ToArray()) Object.DestroyImmediate(o);
			doomed.Clear();
			if (SceneManager.pending != null)
			{
				var n = SceneManager.pending;
				SceneManager.pending = null;
				DestroyAll();
				SceneManager.active = n;
				SceneManager.SceneBuilder?.Invoke(n);
			}
		}

		static IEnumerable<MonoBehaviour> Live() => MonoBehaviour.all.ToArray().Where(b => b.on && !b.dead);

		static void Each(string message)
		{
			foreach (var b in Live())
				if (b.started) b.Call(message);
		}

		static bool Ready(Coroutine c) => c.wait switch
		{
			WaitForSeconds _ => Time.time >= c.due,
			Coroutine o => o.done,
			AsyncOperation a => a.isDone,
			_ => true,
		};

		internal static void Step(Coroutine c)
		{
			c.frame = Time.frameCount;
			bool more;
			try { more = c.routine.MoveNext(); }
			catch (Exception e) { Debug.LogError(e.Message + "\n" + e); more = false; }
			if (c.done) return;
			if (!more)
			{
				c.done = true;
				running.Remove(c);
				// A coroutine waiting on this one goes on at once, as in Unity.
				foreach (var w in running.Where(w => w.wait == c).ToArray()) Step(w);
				return;
			}
			var y = c.routine.Current;
			if (y is IEnumerator e2) y = c.owner.StartCoroutine(e2);
			if (y is WaitForSeconds s) c.due = Time.time + s.seconds;
			c.wait = y;
		}

		public static void Run(float seconds) => RunUntil(() => false, seconds);

		public static bool RunUntil(Func<bool> condition, float timeoutSeconds)
		{
			double end = clock.Elapsed.TotalSeconds + timeoutSeconds;
			while (!QuitRequested)
			{
				double start = clock.Elapsed.TotalSeconds;
				Frame();
				if (condition()) return true;
				double now = clock.Elapsed.TotalSeconds;
				if (now >= end) return false;
				double wait = Math.Min(start + 1.0 / (Application.targetFrameRate > 0 ? Application.targetFrameRate : 30), end) - now;
				if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
			}
			return false;
		}

		public static void Quit()
		{
			foreach (var b in MonoBehaviour.all.ToArray())
				if (b.awoken) b.Call("OnApplicationQuit");
			Clear();
		}

		public static void Clear()
		{
			DestroyAll();
			running.Clear();
			invokes.Clear();
			doomed.Clear();
			SceneManager.pending = null;
			QuitRequested = false;
		}

		static void DestroyAll()
		{
			foreach (var g in GameObject.all.Where(g => g.transform.up is null).ToArray()) Object.DestroyImmediate(g);
		}
	}
}
