/*
 * Shows and hides a test environment panel, stopping the device in both cases with a different
 * flag. configManager is set in Start, so Show and Hide work only after Start has run.
 */
using UnityEngine;

public class TestMode : MonoBehaviour
{
    [SerializeField]
    GameObject wrapper;

	[SerializeField]
	GameObject blocker;

    private ConfigManager configManager;

    [SerializeField]
	GameObject buzzerDisabled;

	// Start is called before the first frame update
	void Start()
    {
        configManager = ConfigManager.Instance();
    }

    public void Show(bool buzzerEnabled)
    {
        configManager.StopDevice(false);

		FullscreenLoad.Show("Setting up test environment",.5f);
		// The buzzer-disabled notice is shown only when the buzzer is off.
		buzzerDisabled.SetActive(!buzzerEnabled);
        wrapper.SetActive(true);

        // Show and Hide allow a missing blocker.
        if(blocker != null)
        {
            blocker.SetActive(true);
        }
    }

    public void Hide()
    {

        FullscreenLoad.Show("Exiting test environment",.1f);
        configManager.StopDevice(true);

        wrapper.SetActive(false);
        
        if(blocker != null)
        {
            blocker.SetActive(false);
        }
    }
}
