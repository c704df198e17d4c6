using UnityEngine;
using UnityEngine.UI;

public class SensorErrorScreen : MonoBehaviour
{
	[SerializeField] private Text statsText;

	void OnEnable()
	{
		ConfigManager.Instance().GetSensorStatus();
	}

	// One sensor per ';'-separated field, shown one per line.
	public void GotSensorStats(string stats)
	{
		statsText.text = stats.Replace(';', '\n');
	}

	public void Close()
	{
		gameObject.SetActive(false);
	}
}
