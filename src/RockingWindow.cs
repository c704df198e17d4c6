/*
 * Rocking chair window. Each time it is enabled it asks ConfigManager for the current amplitude
 * and time, whose answer arrives through GotSetting. Save sends edited values, and StartRocking
 * starts the motion.
 */
using UnityEngine;
using UnityEngine.UI;

public class RockingWindow : MonoBehaviour
{
	[SerializeField] private InputField amplitude;
	[SerializeField] private InputField time;

	void OnEnable()
	{
		ConfigManager.Instance().RockingRequest();
	}

	public void GotSetting(byte amp, byte time)
	{
		amplitude.text = amp.ToString();
		this.time.text = time.ToString();
	}

	public void Save()
	{
		// Both fields must parse as bytes from 0 to 255, or nothing is sent.
		if (byte.TryParse(amplitude.text, out byte amp) && byte.TryParse(time.text, out byte t))
		{
			ConfigManager.Instance().SetRocking(amp, t);
		}
		else
		{
			ErrorScreen.Instance().ShowError("Error", "Invalid parameters!");
		}
	}

	public void StartRocking()
	{
		ConfigManager.Instance().StartRocking();
	}
}
