/*
 * Drives the settings windows of a connected App through text commands and checks both the UI
 * fields and the values app.Device ends up holding. Fields fill and device writes land
 * asynchronously, so every check after a command polls with Until. F, On and Drop read an
 * InputField's text, a Toggle's state and a Dropdown's selected label at a scene path.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The device settings windows against the device stand-in.
public class SettingsWindowTests
{
	static App Connected(DeviceType type = DeviceType.YAW1)
	{
		var app = new App(type);
		app.Connect();
		return app;
	}

	static string F(App app, string path) => app.Find(path).GetComponent<InputField>().text;

	static bool On(App app, string path) => app.Find(path).GetComponent<Toggle>().isOn;

	static string Drop(App app, string path)
	{
		var d = app.Find(path).GetComponent<Dropdown>();
		return d.options[d.value].text;
	}

	[Fact]
	public void TractionControlShowsStoresAndFetchesOnline()
	{
		using var app = Connected();
		// Waiting for minPWM to read 40 ensures the reads below see values fetched from the
		// device.
		app.Until(() => app.Find("TractionControl").activeSelf && F(app, "minPWM") == "40");
		Assert.True(On(app, "TractionControl/toggle"));
		// Turning the toggle off zeroes offsetIncrease, and Send carries that 0 as the third byte,
		// so {40, 80, 5, 2} becomes {40, 80, 0, 2}.
		app.Run("set TractionControl/toggle false");
		Assert.Equal("0", F(app, "offsetIncrease"));
		app.Run("TractionControl Send");
		app.Until(() => app.Device.Traction[2] == 0);
		Assert.Equal(new byte[] { 40, 80, 0, 2 }, app.Device.Traction);
		// The toggle is expected to come back on once a nonzero offsetIncrease has been sent.
		app.Run("set offsetIncrease 9");
		app.Run("TractionControl Send");
		app.Until(() => On(app, "TractionControl/toggle"));
		Assert.Equal("9", F(app, "offsetIncrease"));

		// GetOnline fetches over HTTP from DeviceProgram.PARAMETERS_ADDRESS on port 80; the server
		// here answers from a temp file whose encoder line gives minPWM, percent, offsetIncrease
		// and offsetDecrease in that order.
		var file = Path.GetTempFileName();
		File.WriteAllText(file, "encoder=30,70,6,3\n");
		var web = new HttpStandIn(IPAddress.Parse(DeviceProgram.PARAMETERS_ADDRESS), 80, p => DeviceProgram.Parameters(file, p));
		web.Start();
		try
		{
			app.Run("TractionControl GetOnline");
			app.Until(() => F(app, "minPWM") == "30");
		}
		finally { web.Stop(); }
		Assert.Equal("70 6 3", F(app, "percent") + " " + F(app, "offsetIncrease") + " " + F(app, "offsetDecrease"));
		app.Run("TractionControl Send");
		app.Until(() => app.Device.Traction[0] == 30);
		Assert.Equal(new byte[] { 30, 70, 6, 3 }, app.Device.Traction);
	}

	[Fact]
	public void TractionControlRefusesBadInputAndHidesWithoutEncoder()
	{
		using var app = Connected();
		app.Until(() => F(app, "minPWM") == "40");
		// Non-numeric text is refused before anything is sent, while 0 is accepted, written as {0,
		// 80, 5, 2}, and then hides the window with the localized noencoder message.
		app.Run("set minPWM abc");
		app.Run("TractionControl Send");
		Assert.Equal("Invalid parameters!", app.Text("errorPanel/message"));
		app.Run("set minPWM 0");
		app.Run("TractionControl Send");
		app.Until(() => !app.Find("TractionControl").activeSelf);
		Assert.Equal(new byte[] { 0, 80, 5, 2 }, app.Device.Traction);
		Assert.Equal(LocaleDropdown.GetString("noencoder"), app.Text("errorPanel/message"));
	}

	[Fact]
	public void IntervalShowsTheDeviceValuesAndSendsOnlyTheUsersChange()
	{
		var console = Console.Out;
		var log = new StringWriter();
		// The synchronized writer lets log lines from other threads be captured; the original
		// writer is restored in finally.
		Console.SetOut(TextWriter.Synchronized(log));
		try
		{
			using var app = Connected(DeviceType.YAW2);
			// TractionControl is activated too, so the log can show that on a YAW2 it sends no
			// TCS_SETTING request.
			app.Run("TractionControl SetActive true");
			app.Run("IntervalControl SetActive true");
			app.Until(() => app.Text("udpText") == "50");
			Assert.Equal("20", app.Text("telemetryText"));
			// Slider position 3 goes out as the second interval byte and the label then shows 75.
			app.Run("set udpSlider 3");
			app.Until(() => app.Device.Interval[1] == 3);
			Assert.Equal(new byte[] { 5, 3 }, app.Device.Interval);
			Assert.Equal("75", app.Text("udpText"));
			// Exactly two INTERVAL_SETTING lines are expected, so one slider move must cause no
			// further interval traffic.
			Assert.Equal(2, Regex.Matches(log.ToString(), "<- INTERVAL_SETTING").Count);
			Assert.DoesNotContain("TCS_SETTING", log.ToString());
		}
		finally { Console.SetOut(console); }
	}

	[Fact]
	public void LagCompensationFetchesLateSendsChangesAndRefetchesOnBadInput()
	{
		using var app = Connected(DeviceType.YAW2);
		app.Run("LagCompensation SetActive true");
		// The field is still empty right after activation because its value arrives only when the
		// device answers.
		Assert.Equal("", F(app, "timeInput"));
		app.Until(() => F(app, "timeInput") == "50");
		Assert.Equal("1.5", F(app, "distInput"));
		app.Run("set distInput 2.5");
		app.Run("set enableBtn true");
		app.Until(() => app.Device.LagEnabled && On(app, "enableBtn"));
		Assert.Equal(2.5f, app.Device.LagDistance);
		// Unparsable time is not sent; the window refetches and shows 50 again.
		app.Run("set timeInput abc");
		app.Until(() => F(app, "timeInput") == "50");
		Assert.Equal(50, app.Device.LagTime);
	}

	[Fact]
	public void ParkingShowsAndSavesMillisecondsOrZeroWhenDisabled()
	{
		using var app = Connected();
		var culture = CultureInfo.CurrentCulture;
		// A culture that writes decimals with a comma checks that parking values still round-trip;
		// it is restored in finally.
		CultureInfo.CurrentCulture = new CultureInfo("de-DE");
		try
		{
		app.Run("ParkWindow Show");
		app.Until(() => Drop(app, "ParkWindow/time") == "2s");
		Assert.True(On(app, "enabledToggle"));
		app.Run("set ParkWindow/yaw 90");
		app.Run("set ParkWindow/pitch -10");
		// Dropdown index 4 is saved as 2500 milliseconds in the fourth device value, and disabling
		// later saves 0.
		app.Run("set ParkWindow/time 4");
		app.Run("ParkWindow Save");
		app.Until(() => app.Device.Parking[3] == 2500);
		Assert.Equal(new float[] { 90, -10, 0, 2500 }, app.Device.Parking);
		app.Run("set enabledToggle false");
		app.Run("ParkWindow Save");
		app.Until(() => app.Device.Parking[3] == 0);
		// Yaw is zeroed in the UI before Show, so reading 90 back proves the window reloads from
		// the device.
		app.Run("set ParkWindow/yaw 0");
		app.Run("ParkWindow Show");
		app.Until(() => app.Find("ParkWindow/yaw").GetComponent<Slider>().value == 90);
		Assert.False(On(app, "enabledToggle"));
		}
		finally
		{
			CultureInfo.CurrentCulture = culture;
		}
	}

	[Fact]
	public void DriftRockingAndArcadeButtonsAreStoredAndShown()
	{
		// Each block calls ConfigManager directly, then checks that the open window refreshes and
		// the device holds the same values.
		using var app = Connected();
		app.Run("DriftWindow SetActive true");
		app.Run("ConfigManager SendDriftCorrectionSettings true 20 6 4");
		app.Until(() => F(app, "historySize") == "20");
		Assert.True(On(app, "DriftWindow/enabledToggle"));
		Assert.Equal("6 4", F(app, "accuSize") + " " + F(app, "strictness"));
		Assert.True(app.Device.DriftEnabled);
		Assert.Equal(new byte[] { 20, 6, 4 }, app.Device.Drift);

		app.Run("RockingWindow SetActive true");
		app.Until(() => F(app, "amplitude") == "10");
		app.Run("ConfigManager SetRocking 25 7");
		app.Until(() => F(app, "RockingWindow/time") == "7");
		Assert.Equal("25", F(app, "amplitude"));
		Assert.Equal(new byte[] { 25, 7 }, new[] { app.Device.RockingAmp, app.Device.RockingTime });
		app.Run("RockingWindow StartRocking");
		app.Until(() => app.Config.State == ConfigState.Rocking);
		Assert.Equal(DeviceStandIn.ROCKING, app.Device.Status);

		app.Run("ArcadeButtons SetActive true");
		app.Until(() => Drop(app, "ArcadeButtons/green") == "PARK");
		app.Run("ConfigManager SetArcadeButtons true PARK EMERGENCY 55 2.5");
		app.Until(() => Drop(app, "ArcadeButtons/green") == "EMERGENCY");
		Assert.Equal("PARK", Drop(app, "ArcadeButtons/red"));
		Assert.True(On(app, "allowDisable"));
		Assert.Equal("55 2.5", F(app, "weightTreshold") + " " + F(app, "weightScaler"));
		Assert.Equal((55, 2.5f), (app.Device.WeightTreshold, app.Device.WeightScaler));
	}
}
