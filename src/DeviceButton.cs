/*
 * A list entry for one discovered device. Init stores the device's name, endpoint and type and
 * shows them, and Notify later updates the shown state. A click builds a YawDevice from the stored
 * values and hands it to ConfigManager, whose success or error callback hides the loading overlay
 * and then either switches to the main screen or shows the error.
 */
using System.Net;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One found device in the discovery list; a click connects to it and opens the main screen.
/// </summary>
[RequireComponent(typeof(Button))]
public class DeviceButton : MonoBehaviour
{
	public enum DeviceState { AVAILABLE, RESERVED }

	[SerializeField] private Text nameText;
	[SerializeField] private Text stateText;
	private string deviceName;
	private DeviceState state;
	private IPEndPoint endpoint;
	private DeviceType type;

	void Awake()
	{
		GetComponent<Button>().onClick.AddListener(Connect);
	}

	/// <summary>
	/// Init must run before the button is clicked, because Connect dereferences endpoint, which
	/// stays null until it is set here.
	/// </summary>
	public void Init(NetworkDiscoveryScript discovery, string name, DeviceState state, IPEndPoint endpoint, DeviceType type)
	{
		deviceName = name;
		this.endpoint = endpoint;
		this.type = type;
		nameText.text = name;
		Notify(state);
	}

	public void Notify(DeviceState state)
	{
		this.state = state;
		stateText.text = state.ToString();
	}

	public void Connect()
	{
		// Only the endpoint's address is used, and the ports are always the fixed YawDevice
		// constants. The last state given to Notify maps to the YawDeviceStatus of the same name.
		var device = new YawDevice(endpoint.Address, YawDevice.TCP_PORT, YawDevice.UDP_PORT, deviceName, state == DeviceState.AVAILABLE ? YawDeviceStatus.AVAILABLE : YawDeviceStatus.RESERVED);
		device.DeviceType = type;
		// Both callbacks hide FullscreenLoad, so the overlay is cleared whichever one
		// ConfigManager calls.
		ConfigManager.Instance().ConnectToDevice(device, () =>
		{
			FullscreenLoad.Hide();
			ScreenManager.ChangeScreen(ScreenType.main);
		}, error =>
		{
			FullscreenLoad.Hide();
			ErrorScreen.Instance().ShowError(LocaleDropdown.GetString("error"), error);
		});
	}
}
