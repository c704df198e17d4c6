/*
 * Checks maintenance actions against a device: licence entry, debugger registration, restart, and
 * a refused repair and game engine launch. Two components are also tested on their own: the TCP
 * client against a local listener, and ExtendedSlider. The TCP test drives the client directly and
 * reads and writes through its own peer socket, so each assertion checks one direction of the
 * connection, then a disconnect, then a server-side close.
 */
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

public class MaintenanceTests
{
	[Fact]
	public void LicenceKeyGoesToTheDeviceWhichRefusesIt()
	{
		using var app = new App();
		app.Connect();
		Assert.True(app.Find("enterLicenseBtn").activeSelf);
		app.Run("set licenseInput ABCD-1234");
		app.Run("ConfigManager SendLicense");
		// The loading panel stays up while the device checks the key; the refusal arrives later as
		// an error.
		Assert.Equal("Checking license..", app.Text("FullscreenLoad/panel/text"));
		app.Until(() => app.Find("errorPanel").activeSelf);
		Assert.Equal(LocaleDropdown.GetString("invalidkey"), app.Text("errorPanel/message"));
		// A refused key leaves the edition at DEFAULT.
		Assert.Equal(DeviceEdition.DEFAULT, LicenseManager.EDITION);
	}

	[Fact]
	public void MaintenanceCommandsReachTheDevice()
	{
		using var app = new App();
		app.Connect();
		app.Run("ConfigManager RegisterAsDebugger true");
		app.Until(() => app.Device.Debugger);
		app.Run("ConfigManager RestartButtonPressed");
		app.Run("DialogScript Yes");
		// Restarting sends the app back to discovery, and the device records that the app has
		// gone.
		app.Until(() => app.Find("discoveryScreen").activeSelf && !app.Device.AppConnected);
		Assert.Equal(LocaleDropdown.GetString("simrestarting"), app.Text("errorPanel/message"));
	}

	[Fact]
	public void RepairAndGameEngineRefuseWhatTheyCannotDo()
	{
		using var app = new App();
		// Set before Connect so the app receives this firmware number during the connect.
		app.Device.Firmware = 43;
		app.Connect();
		app.Run("ConfigManager RepairIMU");
		Assert.Equal("Not supported by this device", app.Text("errorPanel/message"));
		app.Run("ConfigManager OpenGameEngine");
		Assert.Equal(LocaleDropdown.GetString("cantfindge"), app.Text("errorPanel/message"));
	}

	[Fact]
	public void TcpClientComponentTalksToAPeer()
	{
		using var app = new App(device: false);
		// Port 0 lets the system pick a free port, which is read back from LocalEndpoint.
		var listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		int port = ((IPEndPoint)listener.LocalEndpoint).Port;
		PlayerLoop.Frame();
		ScreenManager.ChangeScreen(ScreenType.main);
		var client = app.Find("TCPClient").GetComponent<TCPClient>();
		PlayerLoop.Frame();
		client.Connect("127.0.0.1", port);
		app.Until(() => listener.Pending());
		using var peer = listener.AcceptTcpClient();
		// The two-second receive timeout keeps ReadExactly from hanging if the client never sends.
		peer.ReceiveTimeout = 2000;
		app.Until(client.IsConnected);
		client.SendMessageToServer(new byte[] { 1, 2, 3 });
		var got = new byte[3];
		peer.GetStream().ReadExactly(got);
		Assert.Equal(new byte[] { 1, 2, 3 }, got);
		peer.GetStream().Write(new byte[] { 9, 8 });
		byte[] answer = null;
		// GetMessageFromServer returns an empty array until data arrives, so the wait keeps asking
		// until the two bytes show up.
		app.Until(() => (answer = client.GetMessageFromServer()).Length > 0);
		Assert.Equal(new byte[] { 9, 8 }, answer);
		// a chunk read just before a disconnect is handed over once
		peer.GetStream().Write(new byte[] { 7 });
		Thread.Sleep(150);
		client.Disconnect();
		app.Until(() => !client.IsConnected());
		// The first read after Disconnect drains the pending chunk, and the pause before the
		// second read gives any duplicate time to appear.
		client.GetMessageFromServer();
		Thread.Sleep(250);
		Assert.Empty(client.GetMessageFromServer());

		// the server closes the connection: the client notices on sending, then reconnects
		client.Connect("127.0.0.1", port);
		app.Until(client.IsConnected);
		// The accepted socket is closed at once, so the client's next write fails.
		listener.AcceptTcpClient().Close();
		// Each poll sends a byte, so the wait ends once a write has failed and the client reports
		// itself disconnected.
		app.Until(() => { client.SendMessageToServer(new byte[] { 1 }); return !client.IsConnected(); });
		client.Connect("127.0.0.1", port);
		app.Until(client.IsConnected);
		listener.Stop();
	}

	[Fact]
	public void ExtendedSliderShowsItsValueAndResetsOnRelease()
	{
		using var app = new App(device: false);
		var pwm = app.Find("pwmSliders0").GetComponent<ExtendedSlider>();
		pwm.SetValue(255);
		// 255 on the PWM slider turns its background red.
		Assert.Equal(Color.red, pwm.transform.Find("background").GetComponent<Image>().color);
		var yaw = app.Find("DemoParser/yaw").GetComponent<ExtendedSlider>();
		bool released = false;
		((UnityEngine.Events.UnityEvent)typeof(ExtendedSlider).GetField("OnRelease", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(yaw)).AddListener(() => released = true);
		yaw.SetValue(0.5f);
		// Releasing the pointer snaps the yaw slider back to 0 and fires OnRelease.
		yaw.OnPointerUp(new PointerEventData(EventSystem.current));
		Assert.Equal(0, yaw.SliderComponent.value);
		Assert.True(released);
	}
}
