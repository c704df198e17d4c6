using UnityEngine;

/// <summary>
/// Warning icons: temperature sensor fault, fan running, traction control off.
/// </summary>
public class NotifyIcons : MonoBehaviour
{
	public static NotifyIcons Instance { get; private set; }
	[SerializeField] private GameObject tempSensorIcon;
	[SerializeField] private GameObject fanIcon;
	[SerializeField] private GameObject trcIcon;

	void Awake()
	{
		Instance = this;
	}

	public void TempSensor(bool show)
	{
		tempSensorIcon.SetActive(show);
	}

	public void Fan(bool show)
	{
		fanIcon.SetActive(show);
	}

	public void Trc(bool show)
	{
		trcIcon.SetActive(show);
	}
}
