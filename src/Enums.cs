using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

public enum ConfigState { Initial, Connecting, Connected, Starting, Started, Stopping, Disconnecting, Calibrating, Rocking, Parked }

public enum DeviceState { YAW, STARTED, STOPPED, PARKING, NOTRACKER, EMERGENCYSWITCH }

public enum DeviceType { YAW1, YAW2, EMU, TRACKER }

public enum DOFs { DOF_2, DOF_3 }

public enum DeviceEdition { DEFAULT, PLATFORM }

public enum SliderType { POWER, ROLL, PITCH_B, PITCH_F, LIMIT, RETURN }

public enum SmartplugType { OFF, TASMOTA }

// The severities of the error reply
public enum MessageType { Info = 0, Warning = 1, Error = 2 }

public interface ConfigDelegate
{
	void DidDisconnectFrom(YawDevice device);
	void ControllerStateChanged(ConfigState state);
}

public interface ControllerModesDelegate
{
	void SetCurrentModes(List<ControlModeListItem> modes);
	void ControlModeDetails(ControlMode mode);
}

public static class EnumExtensions
{
	// The digits name the DOFs ("2", "2DOF" or "DOF_2" give DOF_2); text without a known count gives DOF_3
	public static DOFs ParseDOFString(string text)
	{
		DOFs dofs;
		return Enum.TryParse("DOF_" + Regex.Replace(text, "[^0-9]", ""), out dofs) ? dofs : DOFs.DOF_3;
	}
}
