using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The bar over the main screen: sim status, Wi-Fi, battery, UDP rate and motor heat.
/// </summary>
public class StatusBar : MonoBehaviour
{
	private static StatusBar instance;
	[SerializeField] private Text statusText;
	[SerializeField] private Image wifiImage;
	[SerializeField] private Text wifiText;
	[SerializeField] private Image batteryImage;
	[SerializeField] private Text batteryText;
	[SerializeField] private Text udpFreqText;
	[SerializeField] private Image hotMeterImage;

	// 0 to 1: how close the hottest motor is to overheating.
	public float hotMeter { set { hotMeterImage.fillAmount = value; } }

	public static StatusBar Instance()
	{
		return instance;
	}

	void Awake()
	{
		instance = this;
	}

	public void ChangeStatus(ConfigState state)
	{
		statusText.text = state.ToString();
	}

	// Signal strength in percent, then the three text fields of the device's reply.
	public void WifiSignal(byte signal, string ssid, string ip, string channel)
	{
		wifiImage.fillAmount = signal / 100f;
		wifiText.text = signal + "% " + ssid + " " + ip + " " + channel;
	}

	// Only YAW1 reports a battery (in percent); the icon stays hidden at 0.
	public void BatteryLevelChanged(float level)
	{
		batteryImage.gameObject.SetActive(level > 0);
		batteryText.gameObject.SetActive(level > 0);
		batteryImage.fillAmount = level / 100f;
		batteryText.text = level.ToString("0") + "%";
	}

	public void UdpFreqency(int hz)
	{
		udpFreqText.text = hz + " Hz";
	}
}
