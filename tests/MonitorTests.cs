/*
 * Checks the monitoring screens fed by the device: telemetry file handling, the live position
 * stream, health and temperatures, and device messages shown in the error panel. Info, Warning and
 * Error are the panel background colours expected for each message level. Shown waits for a
 * message to appear and then checks its title and colour. The stream test also passes datagrams
 * straight to DidRecieveUDPMessage to check which ones leave the display untouched.
 */
using System.Linq;
using System.Net;
using DalvoLio;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class MonitorTests
{
	static readonly Color Info = new Color(106f / 255f, 186f / 255f, 92f / 255f), Warning = new Color(216f / 255f, 159f / 255f, 76f / 255f), Error = new Color(187f / 255f, 2f / 255f, 6f / 255f);

	static string[] Files(App app) => app.Find("TelemetryManager/files").GetComponent<Dropdown>().options.Select(o => o.text).ToArray();

	static TMP_Text Tmp(App app, string path) => app.Find(path).GetComponent<TMP_Text>();

	static void Shown(App app, Color colour, string title, string message)
	{
		app.Until(() => app.Text("errorPanel/message") == message);
		Assert.Equal(title, app.Text("errorPanel/title"));
		Assert.Equal(colour, app.Find("errorPanel/bg").GetComponent<Image>().color);
	}

	[Fact]
	public void TelemetryListUploadDeleteClearAndNoUploadWhileStarted()
	{
		using var app = new App();
		app.Connect();
		app.Run("TelemetryManager SetActive true");
		// The device starts with a single telemetry file.
		app.Until(() => Files(app).SequenceEqual(new[] { "telemetry_1.csv" }));
		// A manual save creates a second file and asks whether to open the manager.
		app.Config.TelemetryManualsave();
		Assert.Equal("Telemetry saved. Open the telemetry manager?", app.Text("DialogScript/question"));
		app.Config.SendTelemetryUpload();
		// The name entered as my run/1 is stored as myrun1, without the space and the slash.
		app.Run("set DialogScript/inputf my run/1");
		app.Run("DialogScript Yes");
		// The loading panel covers the screen until the upload finishes and the list is refreshed.
		Assert.True(app.Find("FullscreenLoad/panel").activeSelf);
		app.Until(() => Files(app).Length == 3 && !app.Find("FullscreenLoad/panel").activeSelf);
		Assert.Equal(new[] { "telemetry_1.csv", "telemetry_2.csv", "myrun1" }, Files(app));
		// Index 2 selects myrun1, the third entry.
		app.Run("set TelemetryManager/files 2");
		app.Run("TelemetryManager Delete");
		app.Run("DialogScript Yes");
		app.Until(() => Files(app).Length == 2 && !app.Device.TelemetryFiles.Contains("myrun1"));
		// Turning autosave on reaches the device, as the TelemetryAutosave check after the delete
		// shows.
		app.Run("set autosaveToggle true");
		app.Run("TelemetryManager DeleteAll");
		app.Run("DialogScript Yes");
		app.Until(() => Files(app).Length == 0 && app.Device.TelemetryFiles.Count == 0);
		Assert.True(app.Device.TelemetryAutosave);

		app.Run("ConfigManager StartStopSim false");
		app.Until(() => app.Config.State == ConfigState.Started);
		// Uploading is refused while the simulator is started.
		app.Config.SendTelemetryUpload();
		Shown(app, Warning, "The simulator is running", "Please stop the simulator first.");
	}

	[Fact]
	public void StreamShowsSeatAndGameAndSkipsForeignOrBrokenDatagrams()
	{
		using var app = new App();
		app.Connect();
		app.Device.Battery = 55;
		// Position holds the seat's yaw, pitch and roll, and Target holds the game's.
		new float[] { 30, 5, -4 }.CopyTo(app.Device.Position, 0);
		new float[] { 10, 2, 3 }.CopyTo(app.Device.Target, 0);
		app.Until(() => app.Text("simYawText") == "30.00" && app.Text("batteryText") == "55%");
		Assert.Equal("5.00 -4.00 10.00 2.00 3.00", string.Join(" ", new[] { "simPitchText", "simRollText", "gameYawText", "gamePitchText", "gameRollText" }.Select(app.Text)));
		Assert.Equal("Y 30.0  P 5.0  R -4.0", app.Text("simAnglesText"));
		Assert.Equal("Y 10.0  P 2.0  R 3.0", app.Text("gameAnglesText"));
		// The seat circle is placed at (roll, pitch) scaled by 100 over tiltMaxLimit, so roll -4
		// and pitch 5 give (-4, 5) times that factor.
		Assert.True(app.Find("simCircle").GetComponent<RectTransform>().anchoredPosition == new Vector2(-4, 5) * (100 / PositionsCircles.instance.tiltMaxLimit));
		// The DALVOLIO model turns to the seat yaw of 30.
		Assert.Equal(30, Mathf.Round(DALVOLIO.instance.transform.localRotation.eulerAngles.y));
		Assert.Equal("0_m1  0_m2  0_m3|Calibstate 1111|0", app.Text("speedText") + "|" + app.Text("X3Text") + "|" + app.Text("pwmSliders0/text"));

		app.Config.DidRecieveUDPMessage("SY[99]SP[0]SR[0]GY[0]GP[0]GR[0]MS[1_a  2_b  3_c]PW[1 2 3]DB[Calibstate 1111]BA[9]", new IPEndPoint(IPAddress.Parse("127.0.0.9"), 50010));
		Assert.Equal(30, app.Config.Device.ActualPosition.y);
		// This one comes from the device's own address, yet after a frame the display still shows
		// the earlier values, so it is skipped as well.
		app.Config.DidRecieveUDPMessage("SY[30]SP[5]SR[-4]GY[10]GP[2]GR[3]MS[7_a]PW[9 9 9]DB[Calibstate 0000]BA[9]", new IPEndPoint(app.Config.Device.IPAddress, 50010));
		PlayerLoop.Frame();
		Assert.Equal("Calibstate 1111|0|55%", app.Text("X3Text") + "|" + app.Text("pwmSliders0/text") + "|" + app.Text("batteryText"));
	}

	[Fact]
	public void HealthShowsTemperaturesPowerWifiSensorsAndDeviceInfo()
	{
		using var app = new App(DeviceType.YAW2);
		app.Device.Occupied = true;
		app.Connect();
		// The Wi-Fi line joins signal strength, network name, address and a final number, all as
		// the device reports them.
		app.Until(() => app.Text("wifiText") == "80% SimNet 127.0.0.1 6" && app.Config.Device.Occupied);
		Assert.Equal("DOF_3", app.Text("dofText"));
		Assert.False(app.Config.Device.CalibrationNeeded);
		var cpu = Tmp(app, "cpuTempText");
		// Each round clears the CPU text and waits for a fresh reply, so seven separate answers
		// arrive.
		for (int i = 0; i < 7; i++)
		{
			cpu.text = "";
			app.Config.SendCPUTempRequest();
			app.Until(() => cpu.text != "");
		}
		// Only two motor temperatures are reported, so the third shows a question mark.
		Assert.Equal("30 30 ?", string.Join(" ", Enumerable.Range(0, 3).Select(i => Tmp(app, "motorTempTexts" + i).text)));
		Assert.False(app.Find("fanIcon").activeSelf);
		Assert.False(app.Find("reducedPowerPanel").activeSelf);

		// A motor at 90 degrees brings reduced power: the panel shows, the factor drops to 50, the
		// fan icon appears and the heat meter fills.
		app.Device.MotorTemps[0] = 90;
		app.Config.SendCPUTempRequest();
		app.Until(() => app.Find("reducedPowerPanel").activeSelf);
		Assert.Equal("Power reduced to 50%", app.Text("reducedPowerText"));
		Assert.Equal(50, app.Find("pwmFactorSlider").GetComponent<Slider>().value);
		Assert.True(app.Find("fanIcon").activeSelf);
		Assert.Equal(1, app.Find("hotMeterImage").GetComponent<Image>().fillAmount);

		app.Run("SensorErrorScreen SetActive true");
		app.Until(() => app.Text("statsText") != "");
	}

	[Fact]
	public void DeviceMessagesShowInTheirColoursAndTexts()
	{
		using var app = new App();
		app.Connect();
		// A successful upload comes back as an INFO message.
		app.Config.TelemetryUpload("telemetry_1.csv", "hi");
		Shown(app, Info, "INFO", "Telemetry telemetry_1.csv uploaded");
		app.Config.TelemetryCommand("none.csv", Commands.TelemetryCommandEnum.Delete);
		Shown(app, Warning, "WARNING", "No telemetry file none.csv");
		app.Config.DeleteControlMode(1);
		Shown(app, Error, "ERROR", "The current control mode cannot be deleted");
		app.Device.Battery = 10;
		// A low battery warning has an empty title.
		Shown(app, Warning, "", "The battery is low.");
		app.Config.RepairIMU();
		app.Run("DialogScript Yes");
		Shown(app, Warning, "Not supported", "Not supported by this device. Please use the hardware switch near the backside swivel wheel");
	}
}
