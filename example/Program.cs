// The start: does the Unity player's part. Builds the scene, runs the player loop, and takes typed
// commands in place of the user's clicks and eyes.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

public static class Program
{
	/// <summary>
	/// Each turn runs one 1/30 s frame and then at most one command. A command therefore sees the
	/// scene as the frames before it left it, and only "wait" runs more time in one step.
	/// </summary>
	public static void Main()
	{
		var lines = new BlockingCollection<string>();
		// Console.ReadLine blocks, so a background thread feeds lines into the collection while
		// the main loop keeps running frames. At end of input it completes adding, and as a
		// background thread it never holds the process open.
		new Thread(() =>
		{
			string line;
			while ((line = Console.ReadLine()) != null)
				lines.Add(line);
			lines.CompleteAdding();
		}) { IsBackground = true }.Start();

		Scene.Register();
		Scene.Build();
		Console.WriteLine("Commands: show [path] | set <path> <value> | <path> <Method> [args] | drag <row> <target row> | click <button> | wait <s> | quit");
		while (!PlayerLoop.QuitRequested)
		{
			PlayerLoop.Run(1f / 30);
			if (!lines.TryTake(out var command))
			{
				// IsCompleted turns true only after CompleteAdding and once every queued line is
				// taken, so piped input still runs to its last command.
				if (lines.IsCompleted)
					break;
				continue;
			}
			if (command.Trim() == "quit")
				break;
			try
			{
				var answer = Run(command);
				if (answer != "")
					Console.WriteLine(answer);
			}
			catch (Exception e)
			{
				// Reflection wraps whatever an invoked method throws in an outer exception, so the
				// inner message is shown. A failing command is reported and the loop goes on.
				Console.WriteLine("error: " + (e.InnerException ?? e).Message);
			}
		}
		PlayerLoop.Quit();
	}

	// Runs one typed command and gives what the screen shows in answer.
	public static string Run(string command)
	{
		var words = command.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
		if (words.Length == 0)
			return "";
		// Verbs are checked before paths, so an object whose path is a verb can't be reached by
		// the method form.
		switch (words[0])
		{
			case "wait":
				// Hands the whole time to PlayerLoop.Run in one call; "wait 2" passes 2 seconds.
				PlayerLoop.Run(float.Parse(words[1], CultureInfo.InvariantCulture));
				return "";
			case "show":
				return Show(words.Length > 1 ? Find(words[1]) : null);
			case "set":
				// The words after the path are joined back with single spaces, so a value may hold
				// spaces, though runs of spaces shrink to one.
				Set(Find(words[1]), string.Join(" ", words.Skip(2)));
				return "";
			case "drag":
				Drag(Find(words[1]), Find(words[2]));
				return "";
			case "click":
				// Invoking onClick runs the listeners directly, so a button shown as off still
				// acts.
				Find(words[1]).GetComponent<Button>().onClick.Invoke();
				return "";
		}
		var go = Find(words[0]);
		var args = words.Skip(2).ToArray();
		// Tries each component in order and the GameObject last, calling the first public method
		// of that name whose required parameters fit the given words. For example, "ConfigManager
		// StartStopSim true" finds StartStopSim and passes it true.
		foreach (var target in go.GetComponents<Component>().Cast<object>().Append(go))
		{
			var method = target.GetType().GetMethods().FirstOrDefault(m => m.Name == words[1] && m.GetParameters().Count(p => !p.IsOptional) <= args.Length && m.GetParameters().Length >= args.Length);
			if (method == null)
				continue;
			var ps = method.GetParameters();
			// Missing trailing arguments take their declared defaults.
			var values = ps.Select((p, i) => i < args.Length ? Convert(args[i], p.ParameterType) : p.DefaultValue).ToArray();
			var result = method.Invoke(target, values);
			// A void method gives null, so nothing is printed.
			return result == null ? "" : result.ToString();
		}
		throw new Exception("no method " + words[1] + " on " + words[0]);
	}

	/// <summary>
	/// Reads enums by name, ignoring case, and GameObjects and components by path. Everything else
	/// goes through ChangeType with the invariant culture, so "0.5" is read with a dot in any
	/// locale.
	/// </summary>
	static object Convert(string arg, Type type)
	{
		if (type == typeof(string))
			return arg;
		if (type.IsEnum)
			return Enum.Parse(type, arg, true);
		if (type == typeof(GameObject))
			return Find(arg);
		if (typeof(Component).IsAssignableFrom(type))
			return Find(arg).GetComponent(type);
		return System.Convert.ChangeType(arg, type, CultureInfo.InvariantCulture);
	}

	// A path names an object by the names show prints; a trailing part of a path is enough; "<path>/N" is its Nth child (N counts from 0).
	public static GameObject Find(string path)
	{
		var parts = path.Split('/');
		// Only the first all-digit part counts as an index, and only after the first part. For
		// "devices/2/Text", k is 1: the third child of "devices" is taken, and "Text" is looked up
		// under it. A path that starts with digits is matched as a name.
		int k = Array.FindIndex(parts, p => p.Length > 0 && p.All(char.IsDigit));
		if (k > 0)
		{
			var row = Find(string.Join("/", parts.Take(k))).transform.GetChild(int.Parse(parts[k]));
			return k + 1 < parts.Length ? row.Find(string.Join("/", parts.Skip(k + 1))).gameObject : row.gameObject;
		}
		var all = Scene.Roots.SelectMany(r => r.GetComponentsInChildren<Transform>(true));
		// Active matches are tried before every object, so an active object wins over a hidden one
		// with the same tail. A tail must match whole names, so "Setup" finds
		// ".../discoveryScreen/Setup" but not "BleSetup".
		var found = all.Where(t => t.gameObject.activeInHierarchy).Concat(all).FirstOrDefault(t => Path(t) == path || Path(t).EndsWith("/" + path));
		if (found == null)
			throw new Exception("no object " + path);
		return found.gameObject;
	}

	static string Path(Transform t) => t.parent == null ? t.name : Path(t.parent) + "/" + t.name;

	static void Set(GameObject go, string value)
	{
		// The first of these controls found decides how the value is read: a slider takes an
		// invariant-culture number, and a dropdown takes an option index.
		if (go.GetComponent<Slider>() is Slider s)
			s.value = float.Parse(value, CultureInfo.InvariantCulture);
		else if (go.GetComponent<Toggle>() is Toggle t)
			t.isOn = bool.Parse(value);
		else if (go.GetComponent<InputField>() is InputField f)
		{
			f.text = value;
			// Setting the text alone does not end an edit, so onEndEdit is raised here as leaving
			// the field would raise it.
			f.onEndEdit.Invoke(value);
		}
		else if (go.GetComponent<Dropdown>() is Dropdown d)
			d.value = int.Parse(value);
		else
			throw new Exception(go.name + " takes no value");
	}

	// A drag that starts on a row's handle (its left edge) and passes over another row.
	static void Drag(GameObject row, GameObject over)
	{
		// The same event data goes to the three handlers in drag order: begin on the dragged row,
		// enter on the row passed over, end on the dragged row. An x of -300 puts the pointer on
		// the left edge.
		var data = new PointerEventData(EventSystem.current) { position = new Vector2(-300, 0) };
		foreach (var h in row.GetComponents<IBeginDragHandler>())
			h.OnBeginDrag(data);
		foreach (var h in over.GetComponents<IPointerEnterHandler>())
			h.OnPointerEnter(data);
		foreach (var h in row.GetComponents<IEndDragHandler>())
			h.OnEndDrag(data);
	}

	// The active objects under a path, one a line, with what each shows.
	public static string Show(GameObject from)
	{
		var text = new StringBuilder();
		// With no object given, every root is listed.
		foreach (var go in from == null ? Scene.Roots : new[] { from }.ToList())
			Show(go.transform, 0, text);
		return text.ToString().TrimEnd();
	}

	static void Show(Transform t, int depth, StringBuilder text)
	{
		// A hidden object, or one whose name starts with "m_", is left out along with all its
		// children.
		if (!t.gameObject.activeInHierarchy || t.name.StartsWith("m_"))
			return;
		text.Append(new string(' ', depth * 2)).Append(t.name);
		foreach (var c in t.GetComponents<Component>())
		{
			switch (c)
			{
				case Text x: text.Append(" \"").Append(x.text).Append('"'); break;
				case TMP_Text x: text.Append(" \"").Append(x.text).Append('"'); break;
				case Slider x: text.Append(" = ").Append(x.value.ToString(CultureInfo.InvariantCulture)).Append($" [{x.minValue}..{x.maxValue}]"); break;
				case Toggle x: text.Append(x.isOn ? " [x]" : " [ ]"); break;
				case InputField x: text.Append(" [").Append(x.text).Append(']'); break;
				// A value beyond the option list prints as empty angle brackets.
				case Dropdown x: text.Append(" <").Append(x.options.Count > x.value ? x.options[x.value].text : "").Append('>'); break;
				case Button x: text.Append(x.interactable ? " (button)" : " (button, off)"); break;
				// Images are listed only on buttons or when partly filled.
				case Image x when t.GetComponent<Button>() != null || x.fillAmount < 1: text.Append(" colour ").Append(x.color).Append(x.fillAmount < 1 ? " fill " + x.fillAmount : ""); break;
				case Animator x when x.State != null: text.Append(" anim:").Append(x.State); break;
			}
		}
		text.AppendLine();
		foreach (Transform child in t)
			Show(child, depth + 1, text);
	}
}
