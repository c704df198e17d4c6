/*
 * Feeds raw byte arrays to DidRecieveTCPMessage to check how a single read is split into commands,
 * and what happens with unknown ids and commands cut short.
 */
using System.Linq;
using Xunit;

// The TCP framing of ConfigManager and the layouts Commands writes and the handlers read.
public class ProtocolTests
{
	[Fact]
	public void OneReadCarriesSeveralCommandsAndLengthByteCommands()
	{
		using var app = new App(device: false);
		// The second byte, 6, is the whole command's length, so after the type byte only the three
		// letters follow; the text appears as an error message.
		var warning = new byte[] { 0xA5, 6, 1, (byte)'l', (byte)'o', (byte)'w' };
		app.Config.DidRecieveTCPMessage(Commands.SET_YAW_LIMIT(120).Concat(warning).Concat(Commands.SET_MAX_POWER(55)).ToArray());
		Assert.Equal("120", app.Text("yawLimitText"));
		Assert.Equal("low", app.Text("errorPanel/message"));
		Assert.Equal("55", app.Text("maxPowerText"));
		// a whole-read reply after another command gets the rest of the read
		app.Config.DidRecieveTCPMessage(Commands.SET_MAX_POWER(60).Concat(Commands.Build(Commands.SYSTEM_INFO_ID, "MAC address: 02:00")).ToArray());
		Assert.Equal("60", app.Text("maxPowerText"));
		Assert.Equal("MAC: 02:00", app.Text("macAddr"));
	}

	[Fact]
	public void UnknownIdDropsTheRestAndTruncatedCommandsAreSkipped()
	{
		using var app = new App(device: false);
		// 0x01 is not a known id, so parsing stops and the power command after it is never
		// applied.
		app.Config.DidRecieveTCPMessage(new byte[] { 0x01, 0x02 }.Concat(Commands.SET_MAX_POWER(40)).ToArray());
		app.Config.DidRecieveTCPMessage(Commands.SET_YAW_LIMIT(90).Take(3).ToArray());
		// It declares 9 bytes but holds only 4, so it is skipped without opening the error panel.
		app.Config.DidRecieveTCPMessage(new byte[] { 0xA5, 9, 2, (byte)'x' });
		Assert.Equal("", app.Text("maxPowerText"));
		Assert.Equal("", app.Text("yawLimitText"));
		Assert.False(app.Find("ErrorScreen/errorPanel").activeSelf);
	}
}
