/*
 * Covers the limits screen: values read from and sent to the device, the save made on disconnect,
 * the preview images and fill gauges, the colours for recommended power, the defaults, and the sim
 * offset. Params waits on the maximum power slider because its reply is the last of those fetched
 * after a connect. Field reads private instance fields by reflection so the tests can check
 * textures and UI parts the components keep to themselves. A change made while connected is sent
 * at once and marks the settings for saving, and the disconnect then writes them in a single save.
 */
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class LimitsTests
{
	static float Value(App app, string path) => app.Find(path).GetComponent<Slider>().value;
	static bool On(App app, string path) => app.Find(path).GetComponent<Toggle>().isOn;
	/// <summary>
	/// Reads a non-public instance field; a wrong name makes GetField return null, and the GetValue
	/// call then throws.
	/// </summary>
	static object Field(object o, string name) => o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);

	// The connect asks for the parameters; the power reply comes last.
	static void Params(App app, float power)
	{
		app.Until(() => Value(app, "maxPowerSlider") == power);
	}

	[Fact]
	public void LimitsComeFromTheDeviceAndChangesAreStoredSavedAndComeBack()
	{
		using var app = new App(DeviceType.YAW2);
		app.Connect();
		// 70 is the device's starting power.
		Params(app, 70);
		// What the device holds, unchanged by the connect's new slider ranges, and not echoed back.
		Assert.Equal(new[] { "30", "12", "15", "50%", "70", "∞" }, new[] { "pitchBackwardLimitText", "pitchForwardLimitText", "rollLimitText", "yawReturnText", "maxPowerText", "vibrationLimitText" }.Select(app.Text));
		Assert.Equal(12, Value(app, "pitchForwardSlider"));
		Assert.True(On(app, "yawToggle") && On(app, "buzzerToggle"));
		Assert.Equal((30, 12, 15), (app.Device.PitchBackLimit, app.Device.PitchForwardLimit, app.Device.RollLimit));
		// Nothing has changed yet, so saving neither shows the saving indicator nor writes to the
		// device.
		app.Config.SaveSettings();
		Assert.False(app.Find("saving").activeSelf);
		Assert.Equal(0, app.Device.Saves);

		foreach (var c in new[] { "yawLimitSlider 120", "pitchBackSlider 40", "rollLimitSlider 10", "maxPowerSlider 85", "yawReturnSlider 8", "vibrationLimitSlider 40", "yawToggle false", "buzzerToggle false" })
			app.Run("set " + c);
		var d = app.Device;
		// A yawReturnSlider value of 8 shows as 80%, so the label is ten times the slider value.
		app.Until(() => d.YawLimit == 120 && d.PitchBackLimit == 40 && d.RollLimit == 10 && d.Power == 85 && d.YawReturn == 8 && d.VibrationLimit == 40 && !d.HasYawLimit && !d.Buzzer
			&& app.Text("yawReturnText") == "80%");
		// Turning yawToggle off makes the yaw limit slider read-only.
		Assert.False(app.Find("yawLimitSlider").GetComponent<Slider>().interactable);

		// Disconnect saves first: the saving panel shows at once and hides only after the device
		// has counted one save and the state is back to Initial.
		app.Run("ConfigManager Disconnect");
		Assert.True(app.Find("saving").activeSelf);
		app.Until(() => d.Saves == 1 && app.Config.State == ConfigState.Initial && !app.Find("saving").activeSelf);

		// Not connected: a change is neither sent nor marked for saving.
		app.Run("set rollLimitSlider 30");
		app.Run("set maxPowerSlider 50");
		app.Connect();
		// After reconnecting, the sliders take the device's values again, so the 30 and 50 set
		// while offline are gone and power reads 85.
		Params(app, 85);
		Assert.Equal(new float[] { 120, 40, 10, 85, 8, 40 }, new[] { "yawLimitSlider", "pitchBackSlider", "rollLimitSlider", "maxPowerSlider", "yawReturnSlider", "vibrationLimitSlider" }.Select(p => Value(app, p)));
		Assert.False(On(app, "yawToggle") || On(app, "buzzerToggle"));
		Assert.Equal((10, 85), (d.RollLimit, d.Power));
		app.Config.SaveSettings();
		Assert.False(app.Find("saving").activeSelf);
	}

	[Fact]
	public void PreviewRecommendedColoursDefaultsPlatformAndGetLimits()
	{
		using var app = new App(device: false);
		// These are set before the screen opens, so the gauges are drawn from these limits.
		foreach (var c in new[] { "rollLimitSlider 30", "pitchForwardSlider 20", "pitchBackSlider 10", "yawLimitSlider 90" })
			app.Run("set " + c);
		var screen = app.Find("LimitsScreen").GetComponent<LimitsScreen>();
		app.Run("LimitsScreen SetActive true");
		var preview = app.Find("LimitsScreen/prevImage").GetComponent<RawImage>();
		var pos = app.Find("positiveLimitsImage").GetComponent<Image>();
		var neg = app.Find("negativeLimitsImage").GetComponent<Image>();
		void Check(string cam, float fill, float negFill, float rot)
		{
			app.Run("LimitsScreen Show" + cam + "Cam");
			Assert.Same(Field(screen, cam.ToLower() + "Cam"), preview.texture);
			Assert.Equal(fill, pos.fillAmount, 4);
			Assert.Equal(negFill, neg.fillAmount, 4);
			Assert.Equal(rot, pos.rectTransform.localEulerAngles.z, 2);
		}
		// With roll the two gauges are mirror images: the positive one at 60 degrees and the
		// negative one at 240, half a turn further.
		Check("Roll", 1 / 3f, 1 / 3f, 60);
		Assert.Equal(240, neg.rectTransform.localEulerAngles.z, 2);
		Check("Pitch", 150 / 360f, 150 / 360f, 80);
		// Yaw shows a single gauge, so the negative fill is 0.
		Check("Yaw", 0.5f, 0, 90);
		app.Run("LimitsScreen DisableRenderCameras");
		// DisableRenderCameras turns every camera group off, and EnableRenderCameras turns them
		// back on.
		Assert.False(app.Find("LimitsScreen/cameras1").activeSelf);
		app.Run("LimitsScreen EnableRenderCameras");
		Assert.True(app.Find("LimitsScreen/cameras0").activeSelf && app.Find("LimitsScreen/cameras2").activeSelf);

		// Above the recommended 80 warns; equal counts as below.
		var rec = app.Find("maxPowerSlider").GetComponent<SliderValueRecommended>();
		var text = (Text)Field(rec, "text");
		var bg = (Image)Field(rec, "bg");
		app.Run("set maxPowerSlider 95");
		// 95 is above the recommended 80, so both the text and the background turn red.
		Assert.Equal((Color.red, Color.red), (text.color, bg.color));
		app.Run("set maxPowerSlider 80");
		Assert.Equal((Color.white, Color.green), (text.color, bg.color));
		app.Run("set maxPowerSlider 30");
		// ResetDefaults sets power 80, roll and both pitch limits 20, yaw 180 and yaw return 5; 80
		// is not above the recommendation, so the background goes back to green.
		app.Run("Limits ResetDefaults");
		Assert.Equal(new float[] { 80, 20, 20, 20, 180, 5 }, new[] { "maxPowerSlider", "rollLimitSlider", "pitchBackSlider", "pitchForwardSlider", "yawLimitSlider", "yawReturnSlider" }.Select(p => Value(app, p)));
		Assert.Equal(Color.green, bg.color);

		app.Run("set platformToggle true");
		app.Run("set platformToggle false");
		// Turning the platform on and off leaves pitch forward at 12 rather than the default of
		// 20.
		Assert.Equal(12, Value(app, "pitchForwardSlider"));
		// GetLimits lists yaw first and pitch forward second; the last two are both 20.
		Assert.Equal(new float[] { 180, 12, 20, 20 }, app.Config.GetLimits());
		app.Run("set yawToggle true");
		app.Run("set yawLimitSlider 100");
		// With yawToggle on, the yaw slider value is what GetLimits reports first.
		Assert.Equal(100, app.Config.GetLimits()[0]);
	}

	[Fact]
	public void SimOffsetIsStoredSavedAndFetched()
	{
		using var app = new App(DeviceType.YAW2);
		app.Connect();
		// The true flag sends the offset 5, -2.5, 1; false only asks the device for it.
		app.Run("ConfigManager GetOrSetSimOffset true 5 -2.5 1");
		app.Until(() => app.Device.SimOffset[1] == -2.5f);
		Assert.Equal(new[] { 5, -2.5f, 1 }, app.Device.SimOffset);
		app.Config.SaveSettings();
		app.Until(() => app.Device.Saves == 1);
		// As a fresh session holds it: the get fills it from the device's reply.
		app.Config.Device.simoffset = Vector3.zero;
		app.Run("ConfigManager GetOrSetSimOffset false 0 0 0");
		app.Until(() => app.Config.Device.simoffset == new Vector3(5, -2.5f, 1));
	}
}
