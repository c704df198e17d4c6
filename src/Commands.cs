/*
 * Builds the byte commands sent to the device and reads values out of its replies. Each builder
 * hands its values to Build, which writes them one after another behind the id in fixed forms.
 * Variable puts a length byte in front of the values for commands whose size varies, and Request
 * makes the GET form, sized by COMMAND_LENGTH_FOR_ID. That table gives, for each id, how many
 * bytes the command takes, and the ByteArrayTo methods read values back at a given offset.
 */
using System;
using System.Collections.Generic;
using System.Text;

/// <summary>
/// TCP commands between the app and the device. Ints and floats are 4 bytes big-endian, text is
/// ASCII. A setting's get and set share an id and a layout; the device answers with the same
/// layout. A GET form carries REQUEST at index 1 unless noted.
/// </summary>
public static class Commands
{
	/// <summary>
	/// REQUEST builds the GET form; SET builds the full settings layout.
	/// </summary>
	public enum ButtonFeatureMode { REQUEST, SET }
	/// <summary>
	/// Sent as its byte value, so Delete is 0 and Clear is 1.
	/// </summary>
	public enum TelemetryCommandEnum { Delete, Clear }

	/// <summary>
	/// The marker byte of a GET form. MODE_DETAILS_ID has the same value.
	/// </summary>
	public const byte REQUEST = 0xFF;

	// Replies, and settings shared by both directions
	public const byte CHECK_IN_ID = 0x31;
	public const byte START_ID = 0xA1;
	public const byte STOP_ID = 0xA2;
	public const byte EXIT_ID = 0xA3;
	public const byte ERROR_ID = 0xA5;
	public const byte ERROR_MSG_ID = 0xA6;
	public const byte YAW_LIMIT_GET_SET_ID = 0xB0;
	public const byte TILT_LIMIT_GET_SET_ID = 0xB1;
	public const byte YAW_LIMIT_HAS_ENABLED_ID = 0xB2;
	public const byte BUZZER_ENABLED_ID = 0xB3;
	public const byte YAW_RETURN_GET_SET_ID = 0xB4;
	public const byte POWER_LIMIT_GET_SET_ID = 0xB5;
	public const byte GET_ALL_MODES_ID = 0xC1;
	public const byte GET_MODE_ID = 0xC2;
	public const byte MODE_DETAILS_ID = 0xFF;
	public const byte TRACTION_CTRL_ID = 0xD0;
	public const byte INTERVAL_SET_ID = 0xD1;
	public const byte ROCKING_ID = 0xD3;
	public const byte LAG_CMPENSATION_ID = 0xD4;
	public const byte PARKING_SETTING_ID = 0xD5;
	public const byte CORRECTION_STETTING_ID = 0xD6;
	public const byte SIM_OFFSET_ID = 0xD7;
	public const byte GET_CALIBSTATUS_ID = 0xD8;
	public const byte SMARTPLUG_COMMAND_ID = 0xD9;
	public const byte LED_COMMAND = 0xDA;
	public const byte NAME_CHANGED_ID = 0xDB;
	public const byte WIFI_STRENGTH_ID = 0xE3;
	public const byte CPUINFO_COMMAND_ID = 0xE5;
	public const byte ICP_DO_BRAKE_ID = 0xF3;
	public const byte LICENSE_ACTIVATE_ID = 0xF7;
	public const byte BUTTON_FEATURES_ID = 0xFA;
	// Text replies handed over whole: no length byte, sent alone
	public const byte SYSTEM_INFO_ID = 0x50;
	public const byte SENSORSTAT_COMMAND_ID = 0xEA;
	public const byte GET_ZOH_DATA_ID = 0xE7;
	public const byte DEVICE_INFO_ID = 0xF0;

	// Requests only
	public const byte CHECK_IN_APP_ID = 0x30;
	public const byte CALIBRATE_ID = 0xA4;
	public const byte GET_ALL_APP_PARAMS_ID = 0xB6;
	public const byte SAVE_SETTINGS_ID = 0xB7;
	public const byte GET_MODES_ID = 0xC0;
	public const byte GET_PID_PARAMS_ID = 0xC3;
	public const byte NEW_PID_PARAMS_ID = 0xC4;
	public const byte DELETE_GAME_MODE_ID = 0xC5;
	public const byte ROCKING_CMD_ID = 0xD2;
	public const byte GET_SYSTEM_INFO_ID = 0xE0;
	public const byte GET_SIMULATOR_STATE_ID = 0xE1;
	public const byte GET_WIFI_STRENGTH_ID = 0xE2;
	public const byte CPUINFO_REQUEST_ID = 0xE4;
	public const byte TELEMETRY_REQUEST_ID = 0xE6;
	public const byte TELEMETRY_AUTOSAVE_ID = 0xE8;
	public const byte TELEMETRY_MANUALSAVE_ID = 0xE9;
	public const byte SENSORSTAT_REQUEST_ID = 0xEB;
	public const byte TELEMETRY_CMD_ID = 0xEC;
	public const byte TELEMETRY_UPLOAD_ID = 0xED;
	public const byte SHUT_DOWN_ID = 0xF1;
	public const byte REPAIR_IMU_ID = 0xF2;
	public const byte REGISTER_DEBUG_ID = 0xF4;
	public const byte KICK_GAME_ID = 0xF5;
	public const byte LICENSE_SETUP_ID = 0xF6;

	/// <summary>
	/// Sent as plain ASCII text, with no id or length byte.
	/// </summary>
	public static readonly byte[] DEVICE_DISCOVERY = Encoding.ASCII.GetBytes("YAW_CALLING");

	/// <summary>
	/// Every caller shares these arrays, so their bytes must stay unchanged; readonly only keeps
	/// the field from being reassigned.
	/// </summary>
	public static readonly byte[] START = { START_ID };
	// [1]: 1 parks, 0 stops
	public static readonly byte[] STOP = { STOP_ID, 0 };
	public static readonly byte[] EXIT = { EXIT_ID };
	// [1]: 0 or 1 (all axes), 2 automatic
	public static readonly byte[] CALIBRATE = { CALIBRATE_ID, 0 };
	public static readonly byte[] GET_ALL_APP_PARAMS = { GET_ALL_APP_PARAMS_ID };
	public static readonly byte[] GET_MODES = { GET_MODES_ID };
	public static readonly byte[] SAVE_SETTINGS = { SAVE_SETTINGS_ID };
	public static readonly byte[] KICK_GAME = { KICK_GAME_ID };

	/// <summary>
	/// Total length including the id; -1 when byte 1 holds the total length (id and length byte
	/// included), 0 for the text replies handed over whole, -2 for an unknown id.
	/// </summary>
	public static int COMMAND_LENGTH_FOR_ID(byte id)
	{
		// Fixed lengths follow from the layouts. TILT_LIMIT_GET_SET_ID is the id plus three 4-byte
		// ints: 1 + 12 = 13. MODE_DETAILS is the id, a mode id, a 15-byte name, nine floats and a
		// 4-byte offset: 1 + 1 + 15 + 36 + 4 = 57.
		switch (id)
		{
			case START_ID:
			case EXIT_ID:
			case GET_ALL_APP_PARAMS_ID:
			case SAVE_SETTINGS_ID:
			case GET_MODES_ID:
			case GET_SYSTEM_INFO_ID:
			case GET_SIMULATOR_STATE_ID:
			case GET_WIFI_STRENGTH_ID:
			case CPUINFO_REQUEST_ID:
			case TELEMETRY_MANUALSAVE_ID:
			case SENSORSTAT_REQUEST_ID:
			case REPAIR_IMU_ID:
			case KICK_GAME_ID:
				// Commands that are the id alone.
				return 1;
			case STOP_ID:
			case CALIBRATE_ID:
			case YAW_LIMIT_HAS_ENABLED_ID:
			case GET_MODE_ID:
			case GET_PID_PARAMS_ID:
			case DELETE_GAME_MODE_ID:
			case GET_CALIBSTATUS_ID:
			case TELEMETRY_REQUEST_ID:
			case TELEMETRY_AUTOSAVE_ID:
			case SHUT_DOWN_ID:
			case ICP_DO_BRAKE_ID:
			case REGISTER_DEBUG_ID:
			case LICENSE_ACTIVATE_ID:
				// The id and one byte, such as a flag, a mode id or the REQUEST marker.
				return 2;
			case BUZZER_ENABLED_ID:
			case INTERVAL_SET_ID:
			case ROCKING_ID:
				return 3;
			case ROCKING_CMD_ID:
				return 4;
			case CHECK_IN_APP_ID:
			case YAW_LIMIT_GET_SET_ID:
			case YAW_RETURN_GET_SET_ID:
			case POWER_LIMIT_GET_SET_ID:
			case TRACTION_CTRL_ID:
			case CORRECTION_STETTING_ID:
				return 5;
			case CPUINFO_COMMAND_ID:
				return 9;
			case LAG_CMPENSATION_ID:
				return 10;
			case BUTTON_FEATURES_ID:
				return 12;
			case TILT_LIMIT_GET_SET_ID:
			case SIM_OFFSET_ID:
				return 13;
			case PARKING_SETTING_ID:
				return 18;
			case MODE_DETAILS_ID:
			case NEW_PID_PARAMS_ID:
				return 57;
			case CHECK_IN_ID:
			case ERROR_ID:
			case ERROR_MSG_ID:
			case GET_ALL_MODES_ID:
			case SMARTPLUG_COMMAND_ID:
			case LED_COMMAND:
			case NAME_CHANGED_ID:
			case WIFI_STRENGTH_ID:
			case TELEMETRY_CMD_ID:
			case TELEMETRY_UPLOAD_ID:
			case LICENSE_SETUP_ID:
				// For these, byte 1 is the whole length. The name "abc" gives [NAME_CHANGED_ID, 5,
				// 'a', 'b', 'c'].
				return -1;
			case SYSTEM_INFO_ID:
			case SENSORSTAT_COMMAND_ID:
			case GET_ZOH_DATA_ID:
			case DEVICE_INFO_ID:
				// No length can be read from these bytes, so the reply is taken whole as it
				// arrives.
				return 0;
			default:
				// -2 lets a caller tell an unknown id apart from the variable and whole-text
				// cases.
				return -2;
		}
	}

	public static int ByteArrayToInt(byte[] data, int index)
	{
		// Reads big-endian: bytes 00 00 01 2C give 300. A first byte of 0x80 or more lands in the
		// sign bit and gives a negative number. The four bytes from index must all be in the
		// array.
		return data[index] << 24 | data[index + 1] << 16 | data[index + 2] << 8 | data[index + 3];
	}

	public static float ByteArrayToFloat(byte[] data, int index)
	{
		// Reads the four bytes as an int and reinterprets its bits, which reverses Build's float
		// step; 3F 80 00 00 gives 1.0.
		return BitConverter.Int32BitsToSingle(ByteArrayToInt(data, index));
	}

	public static bool ByteArrayToBool(byte[] data, int index)
	{
		// Any nonzero byte counts as true.
		return data[index] != 0;
	}

	// Builders

	public static byte[] CHECK_IN_APP(int udpPort) { return Build(CHECK_IN_APP_ID, udpPort); }

	public static byte[] SET_YAW_LIMIT(int limit) { return Build(YAW_LIMIT_GET_SET_ID, limit); }

	public static byte[] SET_TILT_LIMITS(int pitchBackward, int pitchForward, int roll)
	{
		return Build(TILT_LIMIT_GET_SET_ID, pitchBackward, pitchForward, roll);
	}

	public static byte[] SET_HAS_YAW_LIMIT(bool enabled) { return Build(YAW_LIMIT_HAS_ENABLED_ID, enabled); }

	/// <summary>
	/// The flag comes first, then the limit, for 3 bytes: [BUZZER_ENABLED_ID, 1, limit].
	/// </summary>
	public static byte[] SET_HAS_BUZZER(bool enabled, byte vibrationLimit) { return Build(BUZZER_ENABLED_ID, enabled, vibrationLimit); }

	/// <summary>
	/// The float goes out as its 4 IEEE bits, so the command is 5 bytes, like the int limits.
	/// </summary>
	public static byte[] SET_YAW_RETURN_LIMIT(float value) { return Build(YAW_RETURN_GET_SET_ID, value); }

	public static byte[] SET_MAX_POWER(int power) { return Build(POWER_LIMIT_GET_SET_ID, power); }

	/// <summary>
	/// Setting a mode uses GET_MODE_ID followed by the mode's id.
	/// </summary>
	public static byte[] SET_GAME_MODE(byte id) { return Build(GET_MODE_ID, id); }

	public static byte[] GET_PID_PARAMS(byte id) { return Build(GET_PID_PARAMS_ID, id); }

	public static byte[] DELETE_GAME_MODE(byte id) { return Build(DELETE_GAME_MODE_ID, id); }

	public static byte[] SET_PID_PARAMS(byte id, string name, float yawP, float yawI, float yawD, float pitchP, float pitchI, float pitchD, float rollP, float rollI, float rollD, byte dOffset)
	{
		// dOffset is widened to an int so it takes 4 bytes, which fills the 57 the length table
		// gives. A name longer than 15 characters is cut.
		return Build(MODE_DETAILS_ID, id, Padded(name, 15), yawP, yawI, yawD, pitchP, pitchI, pitchD, rollP, rollI, rollD, (int)dOffset);
	}

	// The MODE_DETAILS layout with mode id 0: the device gives the new mode its id
	public static byte[] NEW_PID_PARAMS(string name, float yawP, float yawI, float yawD, float pitchP, float pitchI, float pitchD, float rollP, float rollI, float rollD, byte dOffset)
	{
		return Build(NEW_PID_PARAMS_ID, (byte)0, Padded(name, 15), yawP, yawI, yawD, pitchP, pitchI, pitchD, rollP, rollI, rollD, (int)dOffset);
	}

	/// <summary>
	/// The length byte makes the size follow the name, e.g. 2 + 3 = 5 for "abc".
	/// </summary>
	public static byte[] SET_DEVICE_NAME(string name) { return Variable(NAME_CHANGED_ID, name); }

	public static byte[] SET_LED_EFFECT(byte[] effect) { return Variable(LED_COMMAND, effect); }

	public static byte[] SHUT_DOWN(bool restart) { return Build(SHUT_DOWN_ID, restart); }

	public static byte[] REPAIR_IMU() { return Build(REPAIR_IMU_ID); }

	public static byte[] GET_SYSTEM_INFO() { return Build(GET_SYSTEM_INFO_ID); }

	// Answered with DEVICE_INFO
	public static byte[] GET_SIMULATOR_STATE() { return Build(GET_SIMULATOR_STATE_ID); }

	public static byte[] GET_WIFI_STRENGTH() { return Build(GET_WIFI_STRENGTH_ID); }

	public static byte[] REGISTER_DEBUG(bool enable) { return Build(REGISTER_DEBUG_ID, enable); }

	public static byte[] LICENSE_SETUP(string key) { return Variable(LICENSE_SETUP_ID, key); }

	public static byte[] FLAG_CALIBRATION(bool needed) { return Build(GET_CALIBSTATUS_ID, needed); }

	// set: flags calibration as needed; otherwise asks for the flag
	public static byte[] CALIBRATIONSTATE_COMMAND(bool set) { return set ? FLAG_CALIBRATION(true) : Build(GET_CALIBSTATUS_ID, REQUEST); }

	// All zero asks for the stored values
	public static byte[] TCS_SETTING(byte minPWM, byte percent, byte offsetIncrease, byte offsetDecrease)
	{
		// Four bytes after the id, 5 in all; all zeros makes this the request.
		return Build(TRACTION_CTRL_ID, minPWM, percent, offsetIncrease, offsetDecrease);
	}

	// All zero asks for the stored values
	public static byte[] INTERVAL_SETTING(byte telemetry, byte udp) { return Build(INTERVAL_SET_ID, telemetry, udp); }

	// All zero asks for the stored values
	public static byte[] DRIFTCORRECTION_SETTING(bool enabled, byte historySize, byte accuSize, byte strictness)
	{
		return Build(CORRECTION_STETTING_ID, enabled, historySize, accuSize, strictness);
	}

	// All four floats -1 ask for the stored values; time in ms
	public static byte[] PARKING_SETTING(float yaw, float pitch, float roll, float time, bool autopark)
	{
		// Four floats and a flag: 1 + 16 + 1 = 18 bytes.
		return Build(PARKING_SETTING_ID, yaw, pitch, roll, time, autopark);
	}

	public static byte[] LAGCOMPENSATION_SETTING(bool set, bool enable, int time, float distance)
	{
		// When set is false, this is the 10-byte request form: LAG_CMPENSATION_ID, REQUEST, then
		// eight zeros.
		return set ? Build(LAG_CMPENSATION_ID, enable, time, distance) : Request(LAG_CMPENSATION_ID);
	}

	public static byte[] GET_SIM_OFFSET(bool set, float yaw, float pitch, float roll)
	{
		// The request form is 13 bytes, the same size as the three-float set form.
		return set ? Build(SIM_OFFSET_ID, yaw, pitch, roll) : Request(SIM_OFFSET_ID);
	}

	// mode: 0 starts rocking, 1 sets amp and time, 2 asks; answered with ROCKING_ID
	public static byte[] ROCKING(byte mode, byte amp = 0, byte time = 0) { return Build(ROCKING_CMD_ID, mode, amp, time); }

	public static byte[] BUTTON_FEATURES(ButtonFeatureMode mode, bool allowDisable = false, ArcadeButtons.BUTTONFEATURE red = 0, ArcadeButtons.BUTTONFEATURE green = 0, int weightTreshold = 0, float weightScaler = 0)
	{
		if (mode == ButtonFeatureMode.REQUEST)
		{
			return Request(BUTTON_FEATURES_ID);
		}
		// The enums are cast to byte first, because Build can only write a boxed byte in its last
		// branch. The set form is 1 + 1 + 1 + 1 + 4 + 4 = 12 bytes.
		return Build(BUTTON_FEATURES_ID, allowDisable, (byte)red, (byte)green, weightTreshold, weightScaler);
	}

	// Type REQUEST without an address asks for the stored plug
	public static byte[] SMARTPLUG(bool set, SmartplugType type, string ip)
	{
		// The get form is Variable of REQUEST alone. Build gives two bytes, and the length byte
		// then makes [SMARTPLUG_COMMAND_ID, 3, REQUEST]. The set form carries the type byte, then
		// the address as ASCII.
		return set ? Variable(SMARTPLUG_COMMAND_ID, (byte)type, ip) : Variable(SMARTPLUG_COMMAND_ID, REQUEST);
	}

	public static byte[] TELEMETRY_REQUEST(byte page) { return Build(TELEMETRY_REQUEST_ID, page); }

	public static byte[] TELEMETRY_AUTOSAVE(bool on) { return Build(TELEMETRY_AUTOSAVE_ID, on); }

	public static byte[] TELEMETRY_MANUALSAVE() { return Build(TELEMETRY_MANUALSAVE_ID); }

	/// <summary>
	/// With no file name, this is [TELEMETRY_CMD_ID, 3, cmd].
	/// </summary>
	public static byte[] TELEMETRY_CMD(TelemetryCommandEnum cmd, string file = "") { return Variable(TELEMETRY_CMD_ID, (byte)cmd, file); }

	// Text "file;message"
	public static byte[] TELEMETRY_UPLOAD(string file, string message = "") { return Variable(TELEMETRY_UPLOAD_ID, file + ";" + message); }

	// Writes int, float, bool, byte, string and byte[] values after the id
	public static byte[] Build(byte id, params object[] values)
	{
		// Values are written back to back with no separator, so the receiver splits them by the
		// layout alone.
		List<byte> bytes = new List<byte> { id };
		foreach (object item in values)
		{
			// A float is swapped for its int bits, so it goes out through the int branch as 4
			// big-endian bytes; 1.0f becomes 3F 80 00 00.
			object value = item is float f ? BitConverter.SingleToInt32Bits(f) : item;
			if (value is int i)
			{
				// Highest byte first: 300 becomes 00 00 01 2C.
				bytes.Add((byte)(i >> 24));
				bytes.Add((byte)(i >> 16));
				bytes.Add((byte)(i >> 8));
				bytes.Add((byte)i);
			}
			else if (value is bool b)
			{
				bytes.Add((byte)(b ? 1 : 0));
			}
			else if (value is string s)
			{
				// ASCII text has no terminator or length of its own. Characters outside ASCII come
				// out as '?'.
				bytes.AddRange(Encoding.ASCII.GetBytes(s));
			}
			else if (value is byte[] a)
			{
				bytes.AddRange(a);
			}
			else
			{
				// Anything else must be a boxed byte. An enum, short or char fails this unboxing
				// cast with an InvalidCastException.
				bytes.Add((byte)value);
			}
		}
		return bytes.ToArray();
	}

	// Inserts the total length at index 1
	public static byte[] Variable(byte id, params object[] values)
	{
		List<byte> bytes = new List<byte>(Build(id, values));
		// The length counts itself. If Build gives [id, a, b, c], that is 4 bytes, and 4 + 1 = 5
		// is inserted at index 1, making 5 bytes in all. Since the length is a byte, it holds
		// totals only up to 255.
		bytes.Insert(1, (byte)(bytes.Count + 1));
		return bytes.ToArray();
	}

	// The fixed-length GET form: REQUEST at index 1, the rest zero
	static byte[] Request(byte id)
	{
		// The array is sized by the length table, so this suits only ids with a fixed length of 2
		// or more. Every byte past the marker stays zero.
		byte[] bytes = new byte[COMMAND_LENGTH_FOR_ID(id)];
		bytes[0] = id;
		bytes[1] = REQUEST;
		return bytes;
	}

	// Zero-padded or cut to length
	public static byte[] Padded(string text, int length)
	{
		byte[] bytes = new byte[length];
		byte[] ascii = Encoding.ASCII.GetBytes(text);
		// Copies at most length bytes, so a longer name is cut and a shorter one ends in zeros.
		// "Race" in 15 bytes is 4 letters and 11 zeros.
		Array.Copy(ascii, bytes, Math.Min(ascii.Length, length));
		return bytes;
	}
}
