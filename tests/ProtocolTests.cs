using System.Linq;
using UnityEngine.UI;
using Xunit;

// The TCP framing of ConfigManager and the layouts Commands writes and the handlers read.
public class ProtocolTests
{
	static float Slider(App app, string path) => app.Find(path).GetComponent<Slider>().value;

	[Fact]
	public void OneReadCarriesSeveralCommandsAndLengthByteCommands()
	{
		using var app = new App(device: false);
		var warning = new byte[] { 0xA5, 6, 1, (byte)'l', (byte)'o', (byte)'w' };
		app.Config.DidRecieveTCPMessage(Commands.SET_YAW_LIMIT(120).Concat(warning).Concat(Commands.SET_MAX_POWER(55)).ToArray());
		Assert.Equal("120", app.Text("yawLimitText"));
		Assert.Equal("low", app.Text("errorPanel/message"));
		Assert.Equal("55", app.Text("maxPowerText"));
	}

	[Fact]
	public void UnknownIdDropsTheRestAndTruncatedCommandsAreSkipped()
	{
		using var app = new App(device: false);
		app.Config.DidRecieveTCPMessage(new byte[] { 0x01, 0x02 }.Concat(Commands.SET_MAX_POWER(40)).ToArray());
		app.Config.DidRecieveTCPMessage(Commands.SET_YAW_LIMIT(90).Take(3).ToArray());
		app.Config.DidRecieveTCPMessage(new byte[] { 0xA5, 9, 2, (byte)'x' });
		Assert.Equal("", app.Text("maxPowerText"));
		Assert.Equal("", app.Text("yawLimitText"));
		Assert.False(app.Find("ErrorScreen/errorPanel").activeSelf);
	}

	[Fact]
	public void ValuesSetThroughBuildersComeBackThroughTheHandlersUnchanged()
	{
		using var app = new App(device: false);
		app.Config.DidRecieveTCPMessage(Commands.SET_TILT_LIMITS(30, 12, 25).Concat(Commands.SET_YAW_RETURN_LIMIT(2.5f)).ToArray());
		Assert.Equal(30, Slider(app, "pitchBackSlider"));
		Assert.Equal(12, Slider(app, "pitchForwardSlider"));
		Assert.Equal(25, Slider(app, "rollLimitSlider"));
		Assert.Equal(2.5f, Slider(app, "yawReturnSlider"));
		app.Config.DidRecieveTCPMessage(Commands.PARKING_SETTING(10, -5.5f, 3, 2500, true));
		Assert.Equal(-5.5f, Slider(app, "ParkWindow/pitch"));
		var time = app.Find("ParkWindow/time").GetComponent<Dropdown>();
		Assert.Equal("2.5s", time.options[time.value].text);
		app.Config.DidRecieveTCPMessage(Commands.LAGCOMPENSATION_SETTING(true, true, 120, 0.25f));
		Assert.Equal("120", app.Find("LagCompensation/timeInput").GetComponent<InputField>().text);
		Assert.Equal("0.25", app.Find("LagCompensation/distInput").GetComponent<InputField>().text);
	}
}
