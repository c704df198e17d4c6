/*
 * Shows and edits the drift correction settings. GotSetting fills the toggle and the three fields
 * from the values the device reports, and Save parses the fields back as bytes and sends them,
 * with the toggle state, through ConfigManager.
 */
using UnityEngine;
using UnityEngine.UI;

public class DriftWindow : MonoBehaviour
{
	[SerializeField] private Toggle enabledToggle;
	[SerializeField] private InputField historySize;
	[SerializeField] private InputField accuSize;
	[SerializeField] private InputField strictness;

	// ConfigManager asks for these on connect (YAW1).
	public void GotSetting(bool enabled, byte historySize, byte accuSize, byte strictness)
	{
		enabledToggle.isOn = enabled;
		this.historySize.text = historySize.ToString();
		this.accuSize.text = accuSize.ToString();
		this.strictness.text = strictness.ToString();
	}

	public void Save()
	{
		// Each field must parse as a byte from 0 to 255. Empty, negative, non-numeric or too large
		// text such as "300" sends nothing and shows the error instead.
		if (byte.TryParse(historySize.text, out byte history) && byte.TryParse(accuSize.text, out byte accu) && byte.TryParse(strictness.text, out byte strict))
		{
			ConfigManager.Instance().SendDriftCorrectionSettings(enabledToggle.isOn, history, accu, strict);
		}
		else
		{
			ErrorScreen.Instance().ShowError("Error", "Invalid parameters!");
		}
	}
}
