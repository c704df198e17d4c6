using UnityEngine;
using Xunit;

public class ConnectionTests
{
	[Fact]
	public void DiscoveredDeviceConnectsAndShowsItsFirmware()
	{
		using var app = new App();
		app.Connect();
		Assert.Equal("RPI ver. " + app.Device.Firmware, app.Text("versionNumberText"));
		Assert.Equal(ConfigState.Connected, app.Config.State);
	}
}
