using UnityEngine;

/// <summary>
/// First-time setup; GoToBLE opens the Bluetooth setup panel.
/// </summary>
public class Setup : MonoBehaviour
{
	private static Setup instance;
	[SerializeField] private GameObject blePanel;

	public static Setup Instance()
	{
		return instance;
	}

	void Awake()
	{
		instance = this;
	}

	public void GoToBLE()
	{
		blePanel.SetActive(true);
	}
}
