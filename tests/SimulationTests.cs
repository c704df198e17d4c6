/*
 * Walks the app's start, stop, park, emergency, calibration and test-mode flows, checking each
 * step against both app.Config.State and app.Device.Status. Connected waits until the device is
 * known before a test acts. Start goes through the start button and its label, and Settled waits
 * for a device status and a ConfigState to hold together, since they change at different moments.
 * Where something must not happen, PlayerLoop.Run lets half a second pass before asserting.
 */
using System.Linq;
using DalvoLio;
using UnityEngine;
using Xunit;

// Start, stop, park, emergency stop, calibration and test mode against the device's state machine.
public class SimulationTests
{
	// Connected, with the YAW1 stream's calibration states or the YAW2 device info in.
	static App Connected(DeviceType type = DeviceType.YAW1)
	{
		var app = new App(type);
		app.Connect();
		// All calibration states at 1 counts as calibrated, which keeps the uncalibrated-start
		// question out of other YAW1 tests.
		if (type == DeviceType.YAW1)
			app.Until(() => Scene.Get<UDPParser>().Calibstate.All(c => c == 1));
		app.Until(() => app.Config.DeviceCheckedIn);
		return app;
	}

	static void Start(App app)
	{
		// Waiting for START first keeps the click from landing while a previous stop or park is
		// still finishing.
		app.Until(() => app.Text("startStopButton/Text") == "START");
		app.Run("click startStopButton");
		app.Until(() => app.Config.State == ConfigState.Started && app.Text("startStopButton/Text") == "STOP");
	}

	static void Settled(App app, string status, ConfigState state) =>
		app.Until(() => app.Device.Status == status && app.Config.State == state);

	[Fact]
	public void StartParksAndStops()
	{
		using var app = Connected();
		Start(app);
		Assert.Equal(DeviceStandIn.SIMULATION, app.Device.Status);
		// Parking passes through PARKING and Parked before ending disabled and Connected.
		app.Run("click parkButton");
		Settled(app, DeviceStandIn.PARKING, ConfigState.Parked);
		Settled(app, DeviceStandIn.DISABLED, ConfigState.Connected);
		Start(app);
		app.Config.StartStopSim(false);
		Settled(app, DeviceStandIn.DISABLED, ConfigState.Connected);
		app.Until(() => app.Text("startStopButton/Text") == "START");
	}

	[Fact]
	public void Yaw1WithUncalibratedAxesAsksBeforeStarting()
	{
		using var app = Connected();
		// Flagging drops every calibration state to 0, so starting asks for confirmation and the
		// device stays disabled until Yes.
		app.Config.FlagForCalibration();
		app.Until(() => Scene.Get<UDPParser>().Calibstate.All(c => c == 0));
		app.Config.StartStopSim(false);
		Assert.Equal("Two or more axes are not calibrated. Start anyway?", app.Text("DialogScript/question"));
		PlayerLoop.Run(0.5f);
		Assert.Equal(DeviceStandIn.DISABLED, app.Device.Status);
		DialogScript.Instance.Yes();
		Settled(app, DeviceStandIn.SIMULATION, ConfigState.Started);
	}

	[Fact]
	public void Yaw2SwitchAndTrackerScreensInsteadOfStart()
	{
		using var app = Connected(DeviceType.YAW2);
		// On YAW2 an active switch or lost tracker makes StartStopSim open a screen instead of
		// starting, and clearing the switch closes EmergencyScreen.
		app.Device.EmergencySwitch = true;
		app.Until(() => app.Config.DeviceState == DeviceState.EMERGENCYSWITCH);
		app.Config.StartStopSim(false);
		Assert.True(app.Find("EmergencyScreen").activeSelf);
		app.Device.EmergencySwitch = false;
		app.Device.TrackerLost = true;
		app.Until(() => app.Config.DeviceState == DeviceState.NOTRACKER && !app.Find("EmergencyScreen").activeSelf);
		app.Config.StartStopSim(false);
		Assert.True(app.Find("SensorErrorScreen").activeSelf);
		Assert.Equal(ConfigState.Connected, app.Config.State);
		Assert.Equal(DeviceStandIn.DISABLED, app.Device.Status);
	}

	[Fact]
	public void UnansweredStartCallsTheErrorCallback()
	{
		using var app = Connected();
		app.Device.EmergencySwitch = true;
		app.Until(() => app.Config.DeviceState == DeviceState.EMERGENCYSWITCH);
		string error = null;
		// With the switch on, the start command gets no answer, so the error callback receives
		// Command timeout.
		app.Config.StartDevice(() => { }, e => error = e);
		app.Until(() => error != null, 7);
		Assert.Equal("Command timeout", error);
		Assert.Equal(DeviceStandIn.DISABLED, app.Device.Status);
	}

	[Fact]
	public void EmergencyStopDropsPendingCallbacks()
	{
		using var app = Connected();
		bool fired = false;
		Start(app);
		// EmergencyStop discards a pending stop's or start's callbacks: neither fires, even after
		// half a second more.
		app.Config.StopDevice(true, () => fired = true, e => fired = true);
		app.Config.EmergencyStop();
		Settled(app, DeviceStandIn.DISABLED, ConfigState.Connected);
		app.Config.StartDevice(() => fired = true, e => fired = true);
		app.Config.EmergencyStop();
		Settled(app, DeviceStandIn.DISABLED, ConfigState.Connected);
		PlayerLoop.Run(0.5f);
		Assert.False(fired);
		Assert.Equal(DeviceStandIn.DISABLED, app.Device.Status);
	}

	[Fact]
	public void CalibrationFlagBlocksStartUntilCalibrated()
	{
		using var app = Connected(DeviceType.YAW2);
		// While the flag is set, starting is refused and the state stays Connected until a
		// calibration clears it.
		app.Config.SendCalibrationState(true);
		app.Until(() => app.Config.Device.CalibrationNeeded);
		app.Config.StartStopSim(false);
		Assert.Equal("The simulator needs a calibration before it can start.", app.Text("errorPanel/message"));
		Assert.Equal(ConfigState.Connected, app.Config.State);
		app.Run("click calibrateButton");
		Settled(app, DeviceStandIn.CALIBRATION, ConfigState.Calibrating);
		Settled(app, DeviceStandIn.DISABLED, ConfigState.Connected);
		Assert.False(app.Device.CalibrationNeeded);
		Assert.Equal("Calibration done.", app.Text("errorPanel/message"));
		Start(app);
	}

	[Fact]
	public void TestModeStopsOnEntryAndParksOnExit()
	{
		using var app = Connected();
		Start(app);
		var test = Scene.Get<TestMode>();
		// Entering test mode while running stops the device, and leaving it while running parks.
		test.Show(false);
		Assert.True(app.Find("TestMode/wrapper").activeSelf);
		Assert.True(app.Find("TestMode/wrapper/buzzerDisabled").activeSelf);
		Assert.Equal("Setting up test environment", app.Text("FullscreenLoad/panel/text"));
		Settled(app, DeviceStandIn.DISABLED, ConfigState.Connected);
		Start(app);
		test.Hide();
		Settled(app, DeviceStandIn.PARKING, ConfigState.Parked);
		Assert.False(app.Find("TestMode/wrapper").activeSelf);
	}
}
