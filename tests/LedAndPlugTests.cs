/*
 * Checks the LED colour screen for both device types, and smart plug discovery and pairing.
 * OpenLed connects and waits until the effects toggles have been loaded from the device. Stored
 * reads the device's LED byte array, where byte 0 counts the colours, the main colour first, and
 * each colour takes three bytes in G, R, B order starting at byte 1. The reconnect test ends the
 * first session and builds a second App with device: false, so everything it shows must come from
 * the settings the device kept.
 */
using System.Net;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class LedAndPlugTests
{
	static void OpenLed(App app)
	{
		app.Connect();
		app.Run("LEDScript SetActive true");
		// effects0 turning on marks that the stored LED settings have arrived.
		app.Until(() => app.Find("effects0").GetComponent<Toggle>().isOn);
	}

	static Color Colour(App app, string path) => app.Find(path).GetComponent<Image>().color;

	// Colour n of the stored LED settings, as the device reads it (G, R, B from index 1)
	static bool Stored(App app, int n, byte g, byte r, byte b) => app.Device.Led[n * 3 + 1] == g && app.Device.Led[n * 3 + 2] == r && app.Device.Led[n * 3 + 3] == b;

	[Fact]
	public void Yaw1ColoursAndEffectsGoToTheDeviceAndComeBackOnReconnect()
	{
		using var app = new App();
		OpenLed(app);
		Assert.Equal(Color.green, Colour(app, "mainColorImg"));
		Assert.Equal(50, app.Find("speed").GetComponent<Slider>().value);

		app.Run("LEDScript ChangeMainColor");
		// Green 0 and red 1 turn the default green main colour red, stored as G 0, R 255, B 0.
		app.Run("set ColorPicker/green 0");
		app.Run("set ColorPicker/red 1");
		app.Run("click ok");
		// The picker keeps its last colour, so the first extra colour is red as well.
		app.Run("LEDScript AddColor");
		app.Run("click ok");
		app.Run("LEDScript AddColor");
		app.Run("set ColorPicker/red 0");
		app.Run("set ColorPicker/blue 1");
		app.Run("click ok");
		// Led[0] is 3: the main colour plus two extras, with the main colour in slot 0.
		app.Until(() => app.Device.Led[0] == 3 && Stored(app, 0, 0, 255, 0) && Stored(app, 1, 0, 255, 0) && Stored(app, 2, 0, 0, 255));
		app.Run("wait 0.2");
		// Dragging the second extra above the first swaps them, so blue moves to slot 1 and red to
		// slot 2.
		app.Run("drag content/1 content/0");
		app.Until(() => Stored(app, 1, 0, 0, 255) && Stored(app, 2, 0, 255, 0));
		app.Run("wait 0.2");
		// content/1 is now the red extra, so deleting it leaves only blue.
		app.Run("click content/1/del");
		app.Run("set effects2 true");
		// Byte 31 carries the effect selection made through the toggles.
		app.Until(() => app.Device.Led[0] == 2 && app.Device.Led[31] == 0xA0 && Stored(app, 1, 0, 0, 255));

		// Ending the player loop closes the first session before the second one opens.
		PlayerLoop.Quit();
		using var again = new App(device: false);
		OpenLed(again);
		Assert.Equal(Color.red, Colour(again, "mainColorImg"));
		Assert.Equal(1, again.Find("content").transform.childCount);
		Assert.Equal(Color.blue, Colour(again, "content/0/image"));
		Assert.True(again.Find("effects2").GetComponent<Toggle>().isOn);
	}

	[Fact]
	public void TenthExtraColourIsRefused()
	{
		using var app = new App();
		OpenLed(app);
		// Nine additions reach the limit of nine extras; Led[0] also counts the main colour, hence
		// 10.
		for (int i = 0; i < 9; i++)
		{
			app.Run("LEDScript AddColor");
			app.Run("click ok");
		}
		app.Until(() => app.Device.Led[0] == 10);
		app.Run("wait 0.2");
		app.Run("LEDScript AddColor");
		Assert.Equal("There can only be 9 extra colors!", app.Text("message"));
		// The refused tenth colour adds no list entry.
		Assert.Equal(9, app.Find("content").transform.childCount);
	}

	[Fact]
	public void Yaw2ColoursErrorIndicationAndLedCountPreview()
	{
		using var app = new App(DeviceType.YAW2);
		OpenLed(app);
		Assert.Equal(Color.green, Colour(app, "y2_colors4/image"));
		Assert.Equal("60", app.Find("ledNum").GetComponent<InputField>().text);

		app.Run("y2_colors2 SelectButton");
		app.Run("set ColorPicker/blue 1");
		app.Run("click ok");
		// The error indication setting lands in byte 36, beyond the colour bytes.
		app.Run("set errorIndication 2");
		app.Until(() => Stored(app, 2, 255, 0, 255) && app.Device.Led[36] == 2);

		app.Run("LEDNumWindow SetActive true");
		// Moving the slider previews the new LED count on the device before anything is applied.
		app.Run("set numSlider 90");
		// First, middle and last LED of 90 lit (white, cyan, white; G R B from byte 3), the old last one dark
		app.Until(() => app.Device.LedFrame is byte[] f && f.Length == 603 && f[3] == 255 && f[3 + 89 * 3 + 1] == 255
			&& f[3 + 45 * 3] == 255 && f[3 + 45 * 3 + 1] == 0 && f[3 + 45 * 3 + 2] == 255 && f[3 + 59 * 3] == 0);
		// The 603-byte preview frame is 3 header bytes plus 200 LEDs of three bytes, more than the
		// 90 lit. Apply then stores the count, which the device keeps in byte 35.
		app.Run("LEDNumWindow Apply");
		app.Until(() => app.Device.Led[35] == 90);
		Assert.Equal("90", app.Find("ledNum").GetComponent<InputField>().text);
	}

	[Fact]
	public void SmartPlugFoundOnTheSubnetIsPairedAndShown()
	{
		// Every path on the plug address returns the same page, so discovery finds a plug there.
		var page = new HttpStandIn(IPAddress.Parse(DeviceProgram.PLUG_ADDRESS), 80, p => DeviceProgram.SmartplugPage());
		page.Start();
		try
		{
			using var app = new App(DeviceType.YAW2);
			app.Connect();
			app.Run("SmartplugDiscovery SetActive true");
			// Discovery scans the subnet, so this wait gets the larger limit of 20.
			app.Until(() => app.Find("refreshBtn").activeSelf && app.Text("pairedIP") == "None", 20);
			Assert.Equal(2, app.Find("plugs").transform.childCount);
			// Choosing the found plug copies its address into ipField.
			app.Run("click plugs/1");
			Assert.Equal(DeviceProgram.PLUG_ADDRESS, app.Find("ipField").GetComponent<InputField>().text);
			// Dropdown index 1 is TASMOTA, the same enum value checked after reopening.
			app.Run("set state 1");
			app.Run("SmartplugDiscovery Ok");
			app.Until(() => app.Device.SmartplugIp == DeviceProgram.PLUG_ADDRESS && app.Device.SmartplugType == SmartplugType.TASMOTA);

			// Reopening reads the pairing back from the device.
			app.Run("SmartplugDiscovery SetActive true");
			app.Until(() => app.Text("pairedIP") == DeviceProgram.PLUG_ADDRESS && app.Find("refreshBtn").activeSelf, 20);
			Assert.Equal((int)SmartplugType.TASMOTA, app.Find("state").GetComponent<Dropdown>().value);
		}
		finally
		{
			page.Stop();
		}
	}
}
