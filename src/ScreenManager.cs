using UnityEngine;

public enum ScreenType { discovery, main }

public class ScreenManager : MonoBehaviour
{
	private static ScreenManager instance;
	[SerializeField] private GameObject discoveryScreen;
	[SerializeField] private GameObject mainScreen;

	void Awake()
	{
		instance = this;
	}

	// In Start, so the scripts under both screens have run Awake before one is hidden.
	void Start()
	{
		ChangeScreen(ScreenType.discovery);
	}

	public static void ChangeScreen(ScreenType screen)
	{
		instance.discoveryScreen.SetActive(screen == ScreenType.discovery);
		instance.mainScreen.SetActive(screen == ScreenType.main);
	}
}
