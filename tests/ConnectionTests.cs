/*
 * Runs the whole app through an App harness and checks discovery, connecting, timeouts and lost
 * connections, leaving the main screen, heartbeat status display, renaming, the UDP port setting,
 * restart and the licence field's password toggle. Each test builds an App, usually calls
 * app.Connect, then drives controls with app.Run text commands. It advances time with
 * PlayerLoop.Run or polls with app.Until, and asserts on texts, active objects, app.Config.State
 * and what app.Device recorded. The timeout test uses raw TCP listeners from Mute on
 * YawDevice.TCP_PORT instead of the harness device.
 */
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class ConnectionTests
{
	[Fact]
	public void DiscoveryListsDeviceOnceAndRefusesReserved()
	{
		using var app = new App();
		var button = app.Discover();
		PlayerLoop.Run(1.2f);
		// After 1.2 seconds of frames exactly one DeviceButton may sit under devices, so the
		// device is not listed twice.
		Assert.Single(app.Find("devices").GetComponentsInChildren<DeviceButton>());
		Assert.Equal("Seat", app.Text("nameText"));
		// A second TCP client holds the device's port; the listing must then read RESERVED, and
		// connecting must fail with a message while discovery stays open.
		using var other = new TcpClient("127.0.0.1", YawDevice.TCP_PORT);
		app.Until(() => app.Text("stateText") == "RESERVED");
		button.Connect();
		Assert.Equal("Device is not available", app.Text("message"));
		Assert.True(app.Find("discoveryScreen").activeSelf);
	}

	[Theory]
	[InlineData(DeviceType.YAW1, DeviceEdition.PLATFORM, 35, 35, 35)]
	[InlineData(DeviceType.YAW2, DeviceEdition.DEFAULT, 20, 15, 55)]
	public void ConnectsAndShowsTheDevice(DeviceType type, DeviceEdition edition, int roll, int forward, int back)
	{
		using var app = new App(type);
		app.Device.Edition = edition;
		app.Connect();
		Assert.Equal("RPI ver. " + app.Device.Firmware, app.Text("versionNumberText"));
		Assert.Equal(app.Device.YawLimit, app.Find("yawLimitSlider").GetComponent<Slider>().value);
		// Only these maxima differ between rows: YAW1 PLATFORM gives 35 for roll, forward and
		// back, YAW2 DEFAULT gives 20, 15 and 55.
		Assert.Equal(new float[] { roll, forward, back }, new[] { "rollLimitSlider", "pitchForwardSlider", "pitchBackSlider" }.Select(s => app.Find(s).GetComponent<Slider>().maxValue));
		Assert.Equal(edition, LicenseManager.EDITION);
		// The MAC text is polled with Until rather than asserted at once, as it may be filled
		// after Connect returns.
		app.Until(() => app.Text("macAddr") == "MAC: " + app.Device.Mac);
		Assert.Contains("Firmware: " + app.Device.Firmware, app.Text("systemInfoText"));
	}

	// A device that answers `answers` check-ins, then is silent.
	static TcpListener Mute(int answers)
	{
		var listener = new TcpListener(IPAddress.Loopback, YawDevice.TCP_PORT);
		listener.Start();
		// CHECK_IN_ID '1', length 36 '$'
		var reply = Encoding.ASCII.GetBytes("1$AVAILABLE;46;0;disabled;;YAWDEVICE");
		new Thread(() =>
		{
			// Serves one client only: the first read stands for its check-in request, whose bytes
			// are not checked, then the reply is written answers times.
			var stream = listener.AcceptTcpClient().GetStream();
			stream.Read(new byte[64]);
			for (int i = 0; i < answers; i++)
				stream.Write(reply);
			// Keeps draining input so the connection stays open but silent until the client closes
			// it.
			while (stream.Read(new byte[64]) > 0) { }
		}) { IsBackground = true }.Start();
		return listener;
	}

	[Fact]
	public void SilentDeviceTimesOutOnConnectAndIsLost()
	{
		// device: false leaves YawDevice.TCP_PORT free for the listeners Mute binds.
		using var app = new App(device: false);
		string error = null;
		var seat = new YawDevice(IPAddress.Loopback, YawDevice.TCP_PORT, 0, "", YawDeviceStatus.AVAILABLE);
		var mute = Mute(0);
		app.Config.ConnectToDevice(seat, null, e => error = e);
		// With no reply the connect must fail with Command timeout within the 7 given to Until and
		// fall back to Initial.
		app.Until(() => error != null, 7);
		Assert.Equal("Command timeout", error);
		Assert.Equal(ConfigState.Initial, app.Config.State);
		// Stopping frees the port so the next Mute can bind it.
		mute.Stop();

		// A cancelled connect leaves no timeout behind to end the next connection.
		mute = Mute(0);
		app.Config.ConnectToDevice(seat, null, e => error = e);
		PlayerLoop.Run(0.5f);
		app.Run("click cancelButton");
		mute.Stop();
		error = null;
		mute = Mute(2);
		app.Run("set timeoutDropdown 0");
		app.Config.ConnectToDevice(seat, () => ScreenManager.ChangeScreen(ScreenType.main), null);
		app.Until(() => app.Text("statusText") == "Connected");
		// Five quiet seconds pass; had the cancelled connect left its timeout running, its
		// callback would set error and fail the Null check.
		PlayerLoop.Run(5);
		Assert.Null(error);
		Assert.Equal(ConfigState.Connected, app.Config.State);
		// Option 0 kept the silent device Connected for five seconds; option 1 must report it lost
		// within 0.1 s.
		app.Run("set timeoutDropdown 1");
		PlayerLoop.Run(0.1f);
		Assert.Equal("The connection to the simulator was lost.", app.Text("message"));
		Assert.Equal(ConfigState.Disconnecting, app.Config.State);
		mute.Stop();
	}

	static bool Left(App app) => app.Config.State == ConfigState.Initial && app.Find("discoveryScreen").activeSelf;

	[Fact]
	public void BackOrDeviceCloseDisconnects()
	{
		using var app = new App();
		app.Connect();
		var pages = new[] { "ParkWindow", "DriftWindow", "LimitsScreen" }.Select(app.Find).ToArray();
		foreach (var page in pages)
			page.SetActive(true);
		app.Run("MainScreenNavigation DoBack");
		// With three pages open, one DoBack closes only ParkWindow, and ClosePages then closes the
		// rest.
		Assert.Equal(new[] { false, true, true }, pages.Select(p => p.activeSelf));
		app.Run("MainScreenNavigation ClosePages");
		Assert.DoesNotContain(pages, p => p.activeSelf);
		app.Run("set yawLimitSlider 100");
		// With no page open, DoBack leaves the device, and the yaw limit changed just before must
		// reach it in exactly one save.
		app.Run("MainScreenNavigation DoBack");
		app.Until(() => Left(app));
		Assert.Equal(1, app.Device.Saves);

		app.Connect();
		app.Device.Stop();
		app.Until(() => Left(app));
	}

	[Fact]
	public void HeartbeatStatusShows()
	{
		using var app = new App();
		app.Connect();
		app.Run("wait 0.1");
		app.Run("click infoButton");
		Assert.Equal(LocaleDropdown.GetString("notif_info"), app.Text("errorPanel/message"));
		var heartbeat = app.Config.GetComponent<HeartbeatManager>();
		var button = app.Find("startStopButton");
		var label = button.GetComponentInChildren<Text>();
		// Each row is a heartbeat status with the state, label and colour it must give, the status
		// text reading the state's name; for example, emergency mode stays Connected with NO
		// SENSOR on (1, 0.5, 0).
		foreach (var (status, state, text, color) in new[] { ("simulation mode", ConfigState.Started, "STOP", Color.red), ("parking", ConfigState.Parked, "PARKING", Color.yellow),
			("Rockingchair", ConfigState.Rocking, "STOP", Color.cyan), ("calibration", ConfigState.Calibrating, "", Color.black),
			("emergency mode", ConfigState.Connected, "NO SENSOR", new Color(1f, 0.5f, 0f)), ("disabled", ConfigState.Connected, "START", Color.green) })
		{
			heartbeat.GotHeartbeat(false, status, "");
			// Colours go through Color.Equals, which the stub makes exact per channel, so the app
			// must set these exact values.
			Assert.Equal((state, state.ToString(), text, color), (app.Config.State, app.Text("statusText"), label.text, button.GetComponent<Image>().color));
		}
		heartbeat.GotHeartbeat(true, "disabled", "DalvoLio GameEngine");
		Assert.Equal("In game: DalvoLio GameEngine", app.Text("ingameText"));
		Assert.True(app.Find("gameEngineButton").activeSelf);
		app.Device.EmergencySwitch = true;
		// The switch is raised on the device side, so the label is polled; the game engine button
		// must then be hidden.
		app.Until(() => label.text == "EMERGENCY SWITCH");
		Assert.False(app.Find("gameEngineButton").activeSelf);
	}

	[Fact]
	public void RenameReachesDeviceAndDisconnects()
	{
		using var app = new App();
		app.Connect();
		app.Run("RenameDevice Show true Seat");
		app.Run("set RenameDevice/name Lounge");
		app.Run("RenameDevice Ok");
		app.Until(() => app.Text("nameText") == "Lounge");
		Assert.Equal("Lounge", app.Device.Name);
		app.Connect();
		app.Run("RenameDevice Show true Lounge");
		// Cancelling the dialog shown with true must also take the app back to discovery.
		app.Run("RenameDevice Cancel");
		app.Until(() => Left(app));
	}

	[Fact]
	public void UdpPortMovesListenerAndIsKept()
	{
		using var app = new App();
		app.Run("set udpPortInput 31000");
		app.Connect();
		Assert.Equal(31000, app.Device.AppUdpPort);
		app.Run("set udpPortInput 30000");
		app.Device.Battery = 50;
		app.Until(() => app.Text("batteryText") == "50%");
		// 1024, 65535 and abc must all be refused, so the stored UDP_LISTENING_PORT stays 30000.
		foreach (var wrong in new[] { "1024", "65535", "abc" })
			app.Run("set udpPortInput " + wrong);
		Assert.Equal(30000, PlayerPrefs.GetInt("UDP_LISTENING_PORT"));
		app.Run("ConfigManager RestartApplication");
		app.Connect();
		app.Until(() => app.Device.AppUdpPort == 30000);
	}

	[Fact]
	public void RestartRebuildsAndDiscovers()
	{
		using var app = new App();
		var before = app.Config;
		app.Run("ConfigManager RestartApplication");
		// Restart replaces the Config instance, and Connect must then work with the new one.
		app.Until(() => app.Config != before);
		app.Connect();
	}

	[Fact]
	public void SmallScreens()
	{
		using var app = new App(device: false);
		app.Run("wait 0.1");
		app.Run("set showPassword true");
		var input = app.Find("licenseInput").GetComponent<InputField>();
		Assert.Equal(InputField.ContentType.Standard, input.contentType);
		app.Run("set showPassword false");
		Assert.Equal(InputField.ContentType.Password, input.contentType);
	}
}
