using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The app as the example starts it, with the device stand-in beside it.
public sealed class App : IDisposable
{
	public readonly DeviceStandIn Device;
	public ConfigManager Config => Scene.Get<ConfigManager>();

	public App(DeviceType type = DeviceType.YAW1, bool device = true)
	{
		PlayerPrefs.FilePath = Path.GetTempFileName();
		PlayerLoop.Clear();
		if (device)
		{
			Device = new DeviceStandIn(type, "Seat");
			Device.Start();
		}
		Scene.Register();
		Scene.Build();
	}

	public string Run(string command) => Program.Run(command);

	public GameObject Find(string path) => Program.Find(path);

	public string Text(string path) => Find(path).GetComponent<Text>().text;

	public void Until(Func<bool> condition, float seconds = 5)
	{
		Assert.True(PlayerLoop.RunUntil(condition, seconds), "timed out");
	}

	public DeviceButton Discover()
	{
		DeviceButton button = null;
		// Polls until the devices list holds a DeviceButton and returns the first one.
		Until(() => (button = Find("devices").GetComponentsInChildren<DeviceButton>().FirstOrDefault()) != null);
		return button;
	}

	public void Connect()
	{
		Discover().Connect();
		// Connected, and the parameters of this app's device, which the connect asks for, are in
		Until(() => Config.State == ConfigState.Connected && Find("mainScreen").activeSelf && (Device == null || Find("maxPowerSlider").GetComponent<Slider>().value == Device.Power));
	}

	public void Dispose()
	{
		PlayerLoop.Quit();
		// Device is null when the App was built without a device.
		Device?.Stop();
	}
}
