// The host's part: the app's scene as the Unity scene file would hold it, built in code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using DalvoLio;

/// <summary>
/// Build makes every root inactive, places the scripts and fixed links, and then fills the rest of
/// each script's serialized fields by reflection. It then sets ranges and listeners, and only after
/// that activates the roots, so every script wakes with its references already set.
/// </summary>
public static class Scene
{
	/// <summary>
	/// Holds one component per app script type, recorded by Add while placing. Get reads it, and
	/// Make hands it to any field of that type, so all such fields share one instance. A later Add
	/// of the same type while placing replaces the entry.
	/// </summary>
	static readonly Dictionary<Type, Component> scripts = new Dictionary<Type, Component>();
	/// <summary>
	/// Lengths for serialized array fields left null, looked up by field name on any script. Each
	/// element comes from a child named by the field and its index, so "motorTempTexts" gets
	/// motorTempTexts0 to motorTempTexts2.
	/// </summary>
	static readonly Dictionary<string, int> arraySizes = new Dictionary<string, int>
	{
		{ "effects", 8 }, { "y2_colors", 5 }, { "motorTempImages", 3 }, { "motorTempTexts", 3 },
		{ "pwmSliders", 3 }, { "toEnableWhenInGame", 1 }, { "toEnableWhenStarted", 1 }, { "cameras", 3 },
	};
	/// <summary>
	/// Never put in the roots list, so it stays inactive and its templates never wake, though they
	/// are still wired.
	/// </summary>
	static GameObject prefabs;
	// The scene's root objects, as the start finds its paths under them.
	public static List<GameObject> Roots { get; private set; }
	/// <summary>
	/// True only while the scene's own scripts are placed, so components made later by wiring never
	/// enter the scripts table.
	/// </summary>
	static bool placing;

	public static void Register()
	{
		// The hook ignores the scene name, so any scene load rebuilds this same scene.
		SceneManager.SceneBuilder = name => Build();
	}

	public static void Build()
	{
		// A rebuild starts with an empty table, so Get never returns a script from an earlier
		// build.
		scripts.Clear();
		placing = true;
		prefabs = Root("Prefabs");
		// Root makes each object inactive, so the scripts added here don't wake until the
		// activation at the end.
		var roots = new List<GameObject> { Root("ActionBus", typeof(ActionBus)),
			Root("ConfigManager", typeof(ConfigManager), typeof(UDPParser), typeof(HeartbeatManager), typeof(UpdateManager), typeof(TempManager), typeof(LicenseManager)),
			Root("ErrorScreen", typeof(Animator), typeof(ErrorScreen)), Root("DialogScript", typeof(Animator), typeof(DialogScript)),
			Root("FullscreenLoad", typeof(FullscreenLoad)), Root("NotifyIcons", typeof(NotifyIcons)),
			Root("ColorPicker", typeof(ColorPicker)), Root("EventSystem", typeof(EventSystem)) };
		// This root joins the list only after wiring starts, so it is the last root activated.
		var screens = Root("ScreenManager", typeof(ScreenManager));
		var discovery = Child(screens, "discoveryScreen");
		var main = Child(screens, "mainScreen");
		// The main screen starts hidden, so the discovery screen is shown first.
		main.SetActive(false);
		Add(discovery, typeof(NetworkDiscoveryScript));
		Add(Child(screens, "RenameDevice"), typeof(Animator), typeof(RenameDevice));
		Add(Child(discovery, "Setup"), typeof(Setup));
		Add(Child(main, "MainScreenNavigation"), typeof(MainScreenNavigation));
		var pages = Child(main.transform.Find("MainScreenNavigation").gameObject, "SeperatePages");
		foreach (var t in new[] { typeof(ParkWindow), typeof(TractionControl), typeof(IntervalControl), typeof(LagCompensation), typeof(ControlSettingsManager),
			typeof(LEDScript), typeof(LEDNumWindow), typeof(SmartplugDiscovery), typeof(TelemetryManager), typeof(SensorErrorScreen), typeof(DriftWindow),
			typeof(RockingWindow), typeof(ArcadeButtons), typeof(EmergencyScreen), typeof(SelfTest), typeof(DemoParser), typeof(LimitsScreen) })
		{
			// TractionControl sits directly under the main screen, and every other page sits under
			// SeperatePages. Each page starts hidden, and the LEDScript page also gets an
			// Animator.
			var page = Child(t == typeof(TractionControl) ? main : pages, t.Name);
			page.SetActive(false);
			Add(page, t == typeof(LEDScript) ? new[] { typeof(Animator), t } : new[] { t });
		}
		foreach (var t in new[] { typeof(StatusBar), typeof(DALVOLIO), typeof(PositionsCircles), typeof(TestMode), typeof(Limits), typeof(TCPClient), typeof(PosSender), typeof(FireBase) })
			Add(Child(main, t.Name), t);
		main.transform.Find("PosSender").gameObject.SetActive(false);

		// Objects the scene shares between scripts, as the scene file links them.
		var config = Get<ConfigManager>();
		var recommended = new[] { "maxPowerSlider", "rollLimitSlider", "pitchBackSlider", "pitchForwardSlider", "yawLimitSlider", "yawReturnSlider" };
		foreach (var n in recommended)
			Add(Child(config.gameObject, n), typeof(Slider), typeof(SliderValueRecommended));
		Add(Child(config.gameObject, "startStopButton"), typeof(Button), typeof(Animation));
		// Links set here fill fields before wiring, and Wire leaves filled fields alone, so these
		// choices win over the name-based ones.
		Link(Get<HeartbeatManager>(), "startStopButton", Find(config, "startStopButton").GetComponent<Button>());
		// Limits gets the six recommended sliders in the array's order; Settings reads the same
		// array back.
		Link(Get<Limits>(), "sliders", recommended.Select(n => Find(config, n).GetComponent<SliderValueRecommended>()).ToArray());
		Link(Get<SelfTest>(), "maxPower", Find(config, "maxPowerSlider").GetComponent<Slider>());
		Link(Get<TempManager>(), "powerSlider", Find(config, "maxPowerSlider").GetComponent<Slider>());
		var limitsScreen = Get<LimitsScreen>();
		Link(limitsScreen, "rollSlider", Find(config, "rollLimitSlider").GetComponent<Slider>());
		Link(limitsScreen, "pitchFSlider", Find(config, "pitchForwardSlider").GetComponent<Slider>());
		Link(limitsScreen, "pitchBSlider", Find(config, "pitchBackSlider").GetComponent<Slider>());
		Link(limitsScreen, "yawSlider", Find(config, "yawLimitSlider").GetComponent<Slider>());
		// The count field is a child of the LED page; Settings puts "60" in it.
		Link(Get<LEDNumWindow>(), "ledInput", Child(Get<LEDScript>().gameObject, "ledNum").AddComponent<InputField>());
		var content = Child(Child(Get<LEDScript>().gameObject, "LEDColorScroll"), "content");
		content.AddComponent<DragOrderContainer>();
		Link(Get<LEDScript>(), "content", content.transform);

		// Templates: prefabs the scripts instantiate, and in-list samples kept inactive.
		var deviceList = Child(discovery, "devices");
		// List samples stay inactive inside their lists and reach the scripts through fields of
		// the same name.
		var deviceSample = Child(deviceList, "networkButtonSample");
		Add(deviceSample, typeof(Button), typeof(DeviceButton));
		deviceSample.SetActive(false);
		Link(Get<NetworkDiscoveryScript>(), "networkButtonSample", deviceSample);
		var plugList = Child(Get<SmartplugDiscovery>().gameObject, "plugs");
		var plugSample = Child(plugList, "prefabButton");
		Add(plugSample, typeof(Button));
		plugSample.SetActive(false);
		Link(Get<SmartplugDiscovery>(), "prefabButton", plugSample);
		// Add records nothing under Prefabs, so templates never become the instance that Get and
		// Make hand out.
		var modeButton = Child(prefabs, "ListItemPrefab");
		Add(modeButton, typeof(Image), typeof(ModeButtonComponents));
		// The tag and the manager's buttonTag are both "ModeButton" and must stay equal.
		modeButton.tag = "ModeButton";
		Link(modeButton.GetComponent<ModeButtonComponents>(), "img", modeButton.GetComponent<Image>());
		Link(Get<ControlSettingsManager>(), "ListItemPrefab", modeButton);
		Add(Child(Get<ControlSettingsManager>().gameObject, "scrollViewContent"), typeof(RectTransform));
		Link(Get<ControlSettingsManager>(), "buttonTag", "ModeButton");
		var colorButton = Child(prefabs, "buttonPrefab");
		Add(colorButton, typeof(RectTransform), typeof(Image), typeof(DragOrderObject), typeof(LEDColorButton));
		Link(Get<LEDScript>(), "buttonPrefab", colorButton);

		// Settings reads the sliders linked to Limits above, so it must come after that link.
		Settings();
		// Placing ends before wiring, so the objects Make adds are not recorded.
		placing = false;
		roots.Add(screens);
		var wired = new HashSet<Component>();
		// Wiring can add children with new scripts, which need wiring too. The loop repeats until
		// a pass finds no unwired script. The list is copied first because wiring adds objects
		// while the hierarchy is walked.
		for (bool more = true; more;)
		{
			more = false;
			foreach (var c in roots.Append(prefabs).SelectMany(r => r.GetComponentsInChildren<MonoBehaviour>(true)).Where(c => !wired.Contains(c)).ToList())
			{
				wired.Add(c);
				Wire(c);
				more = true;
			}
		}
		// Ranges and Events find controls by child name, and wiring makes many of those children,
		// so both run after it. Events follows Ranges, so the values Ranges sets reach no
		// listener.
		Ranges();
		Events();
		// TempManager shows and hides the power-reduced text's parent panel.
		Find(config, "reducedPowerText").transform.SetParent(Child(config.gameObject, "reducedPowerPanel").transform);
		// Panels that the scene holds hidden, and what belongs inside them.
		foreach (var (owner, panel, parts) in new (Component, string, string[])[] { (Get<ErrorScreen>(), "errorPanel", new[] { "bg", "title", "message" }),
			(Get<FullscreenLoad>(), "panel", new[] { "text", "cancelButton" }), (Get<TestMode>(), "wrapper", new[] { "buzzerDisabled" }) })
			foreach (var part in parts)
				Find(owner, part).transform.SetParent(Find(owner, panel).transform);
		foreach (var (owner, panel) in new (Component, string)[] { (Get<ErrorScreen>(), "errorPanel"), (Get<FullscreenLoad>(), "panel"), (config, "saving"), (config, "licenseWindow"),
			(Get<Setup>(), "blePanel"), (Get<TestMode>(), "wrapper"), (Get<TestMode>(), "blocker"), (Get<HeartbeatManager>(), "gameEngineButton") })
			Find(owner, panel).SetActive(false);

		// Activating a root wakes its scripts. ColorPicker stays hidden until it is shown, and
		// Prefabs is not in the list.
		foreach (var r in roots.Where(r => r.name != "ColorPicker"))
			r.SetActive(true);
		// Set last, so Find and Show only ever see a finished scene.
		Roots = roots;
	}

	// Colours, texts and flags the scene file sets on the scripts.
	static void Settings()
	{
		var heartbeat = Get<HeartbeatManager>();
		Link(heartbeat, "START", Color.green);
		Link(heartbeat, "STOP", Color.red);
		Link(heartbeat, "EMERGENCY", new Color(1f, 0.5f, 0f));
		Link(heartbeat, "PARKING", Color.yellow);
		Link(heartbeat, "ROCKING", Color.cyan);
		Link(heartbeat, "EMERGENCYSWITCH", Color.magenta);
		Link(Get<ControlSettingsManager>(), "inactiveColor", Color.white);
		Link(Get<ControlSettingsManager>(), "activeColor", Color.green);
		Link(Get<UDPParser>(), "pwmSliderBase", Color.green);
		Link(Get<UDPParser>(), "pwmSliderHigh", Color.red);
		// Each recommended slider that Build linked to Limits gets its two colours.
		foreach (var s in Value(Get<Limits>(), "sliders") as SliderValueRecommended[])
		{
			Link(s, "below", Color.green);
			Link(s, "above", Color.red);
		}
	}

	// Slider ranges and dropdown options as the scene holds them.
	static void Ranges()
	{
		var config = Get<ConfigManager>();
		// Range sets the bounds before the value, so the values given here are not clamped to a
		// slider's old bounds; ParkWindow's yaw at -180..180 starts at 0.
		Range(config, "maxPowerSlider", 0, 100, 100);
		Range(config, "yawLimitSlider", 0, 180, 180);
		Range(config, "yawReturnSlider", 0, 10, 5);
		Range(config, "rollLimitSlider", 0, 35, 20);
		Range(config, "pitchForwardSlider", 0, 35, 20);
		Range(config, "pitchBackSlider", 0, 35, 20);
		Range(config, "vibrationLimitSlider", 0, 255, 0);
		Range(Get<TempManager>(), "pwmFactorSlider", 0, 100, 100);
		// Whole numbers are switched on after the values are set, and those values are already
		// whole.
		foreach (var n in new[] { "maxPowerSlider", "yawLimitSlider", "rollLimitSlider", "pitchForwardSlider", "pitchBackSlider" })
			Find(config, n).GetComponent<Slider>().wholeNumbers = true;
		Recommend(config, "maxPowerSlider", 80);
		Recommend(config, "yawLimitSlider", 180);
		Recommend(config, "yawReturnSlider", 5);
		Recommend(config, "rollLimitSlider", 20);
		Recommend(config, "pitchForwardSlider", 20);
		Recommend(config, "pitchBackSlider", 20);
		Range(Get<IntervalControl>(), "telemetrySlider", 0, 4, 0);
		Range(Get<IntervalControl>(), "udpSlider", 1, 4, 1);
		Range(Get<ParkWindow>(), "yaw", -180, 180, 0);
		Range(Get<ParkWindow>(), "pitch", -35, 35, 0);
		Range(Get<ParkWindow>(), "roll", -35, 35, 0);
		Options(Get<ParkWindow>(), "time", "0.5s", "1s", "1.5s", "2s", "2.5s", "3s", "4s", "5s");
		Range(Get<LEDNumWindow>(), "numSlider", 1, 200, 1);
		Link(Find(Get<LEDNumWindow>(), "numSlider").GetComponent<ExtendedSlider>(), "autoSetText", true);
		// No listener is attached yet, so setting this text sends nothing.
		Find(Get<LEDScript>(), "ledNum").GetComponent<InputField>().text = "60";
		Range(Get<LEDScript>(), "repetition", 0, 255, 1);
		Range(Get<LEDScript>(), "speed", 0, 255, 1);
		Options(Get<LEDScript>(), "errorIndication", "Off", "Blink", "Color");
		foreach (var n in new[] { "yaw", "pitch", "roll" })
			Range(Get<DemoParser>(), n, -1, 1, 0);
		Range(Get<DemoParser>(), "sAmp", 0, 100, 0);
		Range(Get<DemoParser>(), "sHz", 0, 100, 0);
		Range(Get<DemoParser>(), "sFan", 0, 100, 0);
		Options(Get<DemoParser>(), "interpolateDropdown", "1s", "2s", "3s", "5s");
		Options(Get<HeartbeatManager>(), "timeoutDropdown", "Off", "10s", "20s", "30s", "60s");
		// Options follow the enum's declaration order.
		Options(Get<SmartplugDiscovery>(), "state", Enum.GetNames(typeof(SmartplugType)));
		// Wiring made these three sliders from arraySizes, so this runs after it.
		foreach (var s in Value(Get<UDPParser>(), "pwmSliders") as ExtendedSlider[])
		{
			s.GetComponent<Slider>().maxValue = 255;
			Link(s, "lerpColor", true);
			Link(s, "baseColor", Color.green);
			Link(s, "highColor", Color.red);
		}
	}

	// The UI events the scene file wires to script methods that nothing else calls.
	static void Events()
	{
		var config = Get<ConfigManager>();
		((UnityEvent)Value(config, "onConnect")).AddListener(config.GetSimulatorParameters);
		// Click reuses a child of that name if wiring made one, and adds a Button only if none is
		// there.
		Click(config, "startStopButton", () => config.StartStopSim(false));
		Click(config, "parkButton", () => config.StartStopSim(true));
		Click(config, "calibrateButton", () => config.Calibrate(true));
		Click(Get<NetworkDiscoveryScript>(), "scanButton", Get<NetworkDiscoveryScript>().StartDiscovery);
		Click(Get<SmartplugDiscovery>(), "refreshBtn", Get<SmartplugDiscovery>().StartDiscovery);
		// The listener goes on the delete button of the template row under Prefabs.
		var row = prefabs.transform.Find("buttonPrefab").GetComponent<LEDColorButton>();
		Click(row, "del", row.Delete);
		foreach (var (field, type) in new[] { ("maxPowerSlider", SliderType.POWER), ("rollLimitSlider", SliderType.ROLL), ("pitchBackSlider", SliderType.PITCH_B),
			("pitchForwardSlider", SliderType.PITCH_F), ("yawLimitSlider", SliderType.LIMIT), ("yawReturnSlider", SliderType.RETURN) })
		{
			var slider = Find(config, field).GetComponent<Slider>();
			// Each limit slider reports a change twice: first to ConfigManager under its
			// SliderType name, then to its own recommended component.
			slider.onValueChanged.AddListener(v => config.LimitChanged(type.ToString()));
			slider.onValueChanged.AddListener(slider.GetComponent<SliderValueRecommended>().OnSliderChange);
		}
		Find(config, "yawToggle").GetComponent<Toggle>().onValueChanged.AddListener(v => config.ToggleYawLimit());
		Find(config, "buzzerToggle").GetComponent<Toggle>().onValueChanged.AddListener(v => config.ToggleBuzzer());
		// The vibration slider uses the buzzer toggle's handler.
		Find(config, "vibrationLimitSlider").GetComponent<Slider>().onValueChanged.AddListener(v => config.ToggleBuzzer());
		var platform = Child(config.gameObject, "platformToggle").AddComponent<Toggle>();
		platform.onValueChanged.AddListener(config.OnPlatformChecked);
		var port = Child(config.gameObject, "udpPortInput").AddComponent<InputField>();
		port.onEndEdit.AddListener(v => config.SetUdpListeningPort(port));
		var password = Find(config, "licenseInput").AddComponent<PasswordInput>();
		Child(password.gameObject, "showPassword").AddComponent<Toggle>().onValueChanged.AddListener(password.ShowPassword);
		var info = Child(Get<StatusBar>().gameObject, "infoButton");
		Add(info, typeof(Button));
		// Added after the wiring loop, so it is wired here by hand.
		var notif = info.AddComponent<ShowNotifInfo>();
		Link(notif, "text", "notif_info");
		Wire(notif);
		Find(Get<HeartbeatManager>(), "timeoutDropdown").GetComponent<Dropdown>().onValueChanged.AddListener(Get<HeartbeatManager>().TimeoutDropdownSelected);
		var interval = Get<IntervalControl>();
		foreach (var n in new[] { "telemetrySlider", "udpSlider" })
			Find(interval, n).GetComponent<Slider>().onValueChanged.AddListener(v => interval.OnSliderChange());
		var lag = Get<LagCompensation>();
		foreach (var n in new[] { "timeInput", "distInput" })
			Find(lag, n).GetComponent<InputField>().onEndEdit.AddListener(v => lag.SendSettings());
		Find(lag, "enableBtn").GetComponent<Toggle>().onValueChanged.AddListener(v => lag.SendSettings());
		var trc = Get<TractionControl>();
		Find(trc, "toggle").GetComponent<Toggle>().onValueChanged.AddListener(v => trc.EnableDisable());
		var led = Get<LEDScript>();
		// Passing true takes in toggles on hidden parts of the LED page.
		foreach (var t in led.GetComponentsInChildren<Toggle>(true))
			t.onValueChanged.AddListener(v => led.Send());
		foreach (var n in new[] { "repetition", "speed" })
			Find(led, n).GetComponent<Slider>().onValueChanged.AddListener(v => led.Send());
		Find(led, "errorIndication").GetComponent<TMP_Dropdown>().onValueChanged.AddListener(v => led.Send());
		// The picker's ok button closes it and sends the LED settings: the pick callbacks only change the page.
		Click(Get<ColorPicker>(), "ok", Get<ColorPicker>().Ok);
		// Listeners run in the order they were added, so the picked colour reaches the page before
		// the LED settings are sent.
		Click(Get<ColorPicker>(), "ok", led.Send);
		var demo = Get<DemoParser>();
		Find(demo, "interpolateDropdown").GetComponent<TMP_Dropdown>().onValueChanged.AddListener(v => demo.InterpolateTimeChanged());
		foreach (var n in new[] { "yaw", "pitch", "roll" })
			Link(Find(demo, n).GetComponent<ExtendedSlider>(), "resetSliderOnRelease", true);
	}

	/// <summary>
	/// Instance fields of any access.
	/// </summary>
	const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

	static GameObject Root(string name, params Type[] types)
	{
		// New roots start inactive, so the scripts added to them don't wake yet.
		var go = new GameObject(name);
		go.SetActive(false);
		Add(go, types);
		return go;
	}

	static GameObject Child(GameObject parent, string name)
	{
		// A plain name looks only at direct children. An existing child is reused, so calling
		// Child twice gives the same object.
		var t = parent.transform.Find(name);
		if (t != null)
			return t.gameObject;
		var go = new GameObject(name);
		go.transform.SetParent(parent.transform);
		return go;
	}

	static void Add(GameObject go, params Type[] types)
	{
		foreach (var t in types)
		{
			var c = go.GetComponent(t);
			// A new Button gets a "Text" child with a Text, and an Image if the object has none.
			// An existing Button is reused with nothing added.
			if (c == null && t == typeof(Button))
				Child(go, "Text").AddComponent<Text>();
			if (t == typeof(Button) && go.GetComponent<Image>() == null)
				go.AddComponent<Image>();
			c = c ?? go.AddComponent(t);
			// Only app scripts placed outside Prefabs go into the table, and only while placing.
			if (placing && t.Assembly == typeof(ConfigManager).Assembly && go.transform.parent?.name != "Prefabs")
				scripts[t] = c;
		}
	}

	/// <summary>
	/// Throws if the type was never recorded.
	/// </summary>
	public static T Get<T>() where T : Component => (T)scripts[typeof(T)];

	static GameObject Find(Component c, string child) => c.transform.Find(child).gameObject;

	/// <summary>
	/// Private fields declared on a base class are not found this way; Wire reaches those by
	/// walking the types.
	/// </summary>
	static void Link(object target, string field, object value) => target.GetType().GetField(field, Flags).SetValue(target, value);

	static object Value(object target, string field) => target.GetType().GetField(field, Flags).GetValue(target);

	static void Range(Component c, string field, float min, float max, float value)
	{
		var s = Find(c, field).GetComponent<Slider>();
		// A slider clamps its value to the current bounds, so the bounds go first. With the
		// default 0..1, setting 100 first would leave 1.
		s.minValue = min;
		s.maxValue = max;
		s.value = value;
	}

	static void Click(Component owner, string button, UnityAction call)
	{
		var go = Child(owner.gameObject, button);
		Add(go, typeof(Button));
		go.GetComponent<Button>().onClick.AddListener(call);
	}

	static void Recommend(Component c, string field, float value) => Link(Find(c, field).GetComponent<SliderValueRecommended>(), "recommended", value);

	static void Options(Component c, string field, params string[] texts)
	{
		Find(c, field).GetComponent<Dropdown>().options = texts.Select(t => new Dropdown.OptionData(t)).ToList();
	}

	// Serialized fields left empty get what the scene would hold: the scene's script of that type, or
	// a child object named as the field with that component.
	static void Wire(Component c)
	{
		// Walks from the script's own type up to MonoBehaviour and takes each level's declared
		// fields, so private fields of base scripts are reached too.
		for (var type = c.GetType(); type != typeof(MonoBehaviour); type = type.BaseType)
		{
			foreach (var f in type.GetFields(Flags | BindingFlags.DeclaredOnly))
			{
				// Takes only fields that Unity serializes: public or [SerializeField], not
				// readonly, and not [NonSerialized].
				if (!(f.IsPublic || f.GetCustomAttribute<SerializeField>() != null) || f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute)))
					continue;
				var value = f.GetValue(c);
				// Only a null array whose name is listed is built; a filled or unlisted array is
				// left as it is.
				if (f.FieldType.IsArray && value == null && arraySizes.TryGetValue(f.Name, out int size))
				{
					var array = Array.CreateInstance(f.FieldType.GetElementType(), size);
					for (int i = 0; i < size; i++)
						array.SetValue(Make(c, f.Name + i, f.FieldType.GetElementType()), i);
					f.SetValue(c, array);
				}
				else if (value == null || (value is UnityEngine.Object o && o == null))
				{
					// A destroyed Unity object compares equal to null, so it is refilled too. When
					// Make has nothing for the type, the field keeps its value.
					var made = Make(c, f.Name, f.FieldType);
					if (made != null)
						f.SetValue(c, made);
				}
			}
		}
	}

	static object Make(Component owner, string name, Type type)
	{
		// Events, textures and materials are plain new instances, not scene objects.
		if (type.IsSubclassOf(typeof(UnityEventBase)) || type == typeof(Texture) || type == typeof(Material))
			return Activator.CreateInstance(type);
		// A recorded app script is shared, so every ConfigManager field gets the one
		// ConfigManager. An unrecorded type falls through and gets a new child.
		if (typeof(Component).IsAssignableFrom(type) && type.Assembly == typeof(ConfigManager).Assembly && scripts.TryGetValue(type, out var script))
			return script;
		if (type == typeof(GameObject))
			return Child(owner.gameObject, name);
		if (type == typeof(Transform))
			return Child(owner.gameObject, name).transform;
		if (typeof(Component).IsAssignableFrom(type))
		{
			var go = Child(owner.gameObject, name);
			// TMP_Text is abstract, so a TextMeshProUGUI is added in its place.
			var t = type == typeof(TMP_Text) ? typeof(TextMeshProUGUI) : type;
			Add(go, t);
			return go.GetComponent(t);
		}
		// Any other type, such as a number, string or struct, gets null and is left unset.
		return null;
	}
}
