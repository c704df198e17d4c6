/*
 * Drives the demo rides and the self test against a connected device and checks the targets and
 * settings the device receives. Ride connects, waits for the first stream update so the
 * calibration state is known, and then opens the demo parser. The PosSender test switches the
 * current culture to German, which writes decimal commas, to check that angles still reach the
 * device correctly, and it restores the culture in finally so later tests are not affected.
 */
using System;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using UnityEngine;
using Xunit;

public class RideTests
{
	static App Ride()
	{
		var app = new App();
		app.Connect();
		// the stream has brought the calibration state (else start asks first)
		app.Until(() => !string.IsNullOrEmpty(app.Text("simYawText")));
		app.Run("DemoParser SetActive true");
		return app;
	}

	/// <summary>
	/// Allows 0.05 either way for float rounding.
	/// </summary>
	static void Near(float expected, float actual) => Assert.InRange(actual, expected - 0.05f, expected + 0.05f);

	[Fact]
	public void TestRideStreamsTheLevelTrackerEveryStep()
	{
		using var app = Ride();
		app.Run("DemoParser TestRide");
		// A UDP frequency above 30 shows the test ride keeps sending.
		app.Until(() => app.Device.Status == DeviceStandIn.SIMULATION && app.Device.UdpFrequency > 30);
		// The level tracker sends zero for all three angles.
		Assert.Equal(new float[3], app.Device.Target);
		Assert.False(app.Find("DemoParser/testRide").activeSelf);
		Assert.True(app.Find("DemoParser/exit").activeSelf);
	}

	[Fact]
	public void ManualRideMapsSlidersIntoLimitsAndStopResets()
	{
		using var app = Ride();
		// With the forward pitch limit at 15, a full pitch slider lands exactly on that limit;
		// roll -0.5 comes back as a positive 12.50, so roll changes sign on the way.
		app.Run("set pitchForwardSlider 15");
		app.Run("DemoParser ManualRide");
		foreach (var s in new[] { "yaw 0.1", "pitch 1", "roll -0.5", "sAmp 20", "sHz 10", "sFan 50" })
			app.Run("set DemoParser/" + s);
		// the seat follows and its position comes back in the live display
		app.Until(() => app.Text("simYawText") == "9.00" && app.Text("simPitchText") == "15.00" && app.Text("simRollText") == "12.50");
		// sAmp fills the first three vibration bytes and sHz the fourth; sFan sets both fan bytes.
		Assert.Equal(new byte[] { 20, 20, 20, 10 }, app.Device.Vibration);
		Assert.Equal(new byte[] { 50, 50 }, app.Device.Fan);

		// Stopping disables the device, zeroes the targets and resets the sliders and buttons.
		app.Run("DemoParser StopSending");
		app.Until(() => app.Device.Status == DeviceStandIn.DISABLED && app.Device.Target[1] == 0);
		Assert.Equal(new float[3], app.Device.Target);
		Assert.Equal("TEST RIDE", app.Text("DemoParser/testRide/Text"));
		Assert.True(app.Find("DemoParser/manual").activeSelf);
		Assert.False(app.Find("DemoParser/exit").activeSelf);
		Assert.Equal(0, app.Find("DemoParser/pitch").GetComponent<UnityEngine.UI.Slider>().value);
		Assert.Equal(0, app.Find("DemoParser/sFan").GetComponent<UnityEngine.UI.Slider>().value);
		// the next ride runs without the fan
		app.Run("DemoParser TestRide");
		// The stop reset the fan slider, so the test ride runs with the fan at 0.
		app.Until(() => app.Device.Fan[0] == 0);
	}

	[Fact]
	public void RandomRideMovesWithinLimitsAtTheChosenPace()
	{
		using var app = Ride();
		// Index 3 of the dropdown picks the five-second pace.
		app.Run("set interpolateDropdown 3");
		app.Run("DemoParser RandomRide");
		// A random ride asks for confirmation first, and nothing starts before Yes.
		Assert.Equal(DeviceStandIn.DISABLED, app.Device.Status);
		app.Run("DialogScript Yes");
		app.Until(() => app.Device.Status == DeviceStandIn.SIMULATION);
		PlayerLoop.Run(0.5f);
		// 5 s to targets within 35 degrees: after about half a second a tenth of the way
		var t = app.Device.Target;
		Assert.True(t[1] != 0 || t[2] != 0);
		// At least one axis has moved, but the two together stay within 20.
		Assert.InRange(Math.Abs(t[1]) + Math.Abs(t[2]), 0, 20);
		// The slider labels follow the target to within 0.3.
		Func<string, float, bool> shown = (s, v) => Math.Abs(float.Parse(app.Text("DemoParser/" + s + "/text")) - v) < 0.3f;
		app.Until(() => shown("pitch", t[1]) && shown("roll", t[2]));

		// stopped within a move, then a test ride: the random moves end with the stop
		app.Run("DemoParser StopSending");
		app.Until(() => app.Text("startStopButton/Text") == "START");
		app.Run("DemoParser TestRide");
		app.Until(() => app.Device.Status == DeviceStandIn.SIMULATION);
		PlayerLoop.Run(0.3f);
		// Clone takes a copy, since Target is the same array that keeps changing.
		var held = (float[])app.Device.Target.Clone();
		PlayerLoop.Run(0.5f);
		// Targets unchanged over half a second mean no random move carried on under the test ride.
		Assert.Equal(held, app.Device.Target);
	}

	[Fact]
	public void PosSenderSendsItsAnglesInInvariantFormat()
	{
		using var app = new App();
		app.Connect();
		var culture = CultureInfo.CurrentCulture;
		CultureInfo.CurrentCulture = new CultureInfo("de-DE");
		try
		{
			var sender = app.Find("PosSender");
			// 349.5 on x is -10.5 once wrapped, and both x and z arrive with their sign flipped:
			// pitch 10.5 and roll -10.5.
			sender.transform.eulerAngles = new Vector3(349.5f, 30, 10.5f);
			sender.SetActive(true);
			app.Until(() => app.Device.Target[0] != 0);
			Near(30, app.Device.Target[0]);
			Near(10.5f, app.Device.Target[1]);
			Near(-10.5f, app.Device.Target[2]);
		}
		finally
		{
			CultureInfo.CurrentCulture = culture;
		}
	}

	[Theory]
	[InlineData(DeviceType.YAW1)]
	[InlineData(DeviceType.YAW2)]
	public void SelfTestPassesAndRestoresSettings(DeviceType type)
	{
		using var app = new App(type);
		app.Connect();
		app.Until(() => app.Text("startStopButton/Text") == "START");
		app.Run("SelfTest Init");
		Assert.StartsWith("Please remove the shell", app.Text("SelfTest/text"));
		app.Run("SelfTest Acknowledge");
		app.Run("DialogScript Yes");
		// traction control is YAW1's
		app.Until(() => app.Device.Power == 50 && (app.Device.Traction[2] == 0 || type == DeviceType.YAW2));
		// The self test takes a while, so this wait gets the larger limit of 40.
		app.Until(() => app.Text("SelfTest/cancelBtn/Text") == "OK", 40);
		// YAW2 has no encoder and two motor temperatures; the stand-in's YAW2 meets its 12 degree
		// pitch limit before the direction check, so only YAW1 passes it
		Assert.DoesNotContain("NO_", app.Text("SelfTest/text"));
		if (type == DeviceType.YAW1)
			Assert.Contains("No errors detected", app.Text("SelfTest/text"));
		// Afterwards power goes back to 70 and traction to 5.
		Assert.Equal(70, app.Device.Power);
		Assert.Equal(5, app.Device.Traction[2]);
		Assert.False(app.Device.CalibrationNeeded);
		app.Run("SelfTest Close");
		Assert.False(app.Find("SelfTest").activeSelf);
	}

	[Fact]
	public void SelfTestRefusesWithoutTrackerAndInGame()
	{
		using var app = new App();
		app.Device.TrackerLost = true;
		app.Connect();
		// NO SENSOR on the start button shows the lost tracker has reached the app.
		app.Until(() => app.Text("startStopButton/Text") == "NO SENSOR");
		app.Run("SelfTest Init");
		Assert.Equal("No tracker", app.Text("errorPanel/title"));
		Assert.False(app.Find("SelfTest").activeSelf);

		app.Device.TrackerLost = false;
		using var game = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 0));
		var packet = Encoding.ASCII.GetBytes("Y[0]P[0]R[0]");
		app.Until(() => game.Send(packet, packet.Length, "127.0.0.1", 50010) > 0 && app.Text("ingameText").StartsWith("In game"));
		app.Run("SelfTest Init");
		Assert.Equal("In game", app.Text("errorPanel/title"));
		Assert.False(app.Find("SelfTest").activeSelf);
	}
}
