/*
 * Drives one connection at a time to a simulator device and mirrors that device's settings in a
 * Unity settings screen. Connecting first opens a TCP link through YawTCPClient, then a UDP
 * listener, and then sends a check-in. The device's check-in reply moves the state to Connected,
 * fixes the device type and slider ranges, and starts a half-second check-in heartbeat plus a
 * short run of info requests. Each TCP read is split into commands by DidRecieveTCPMessage and
 * dispatched by id in HandleReceivedTCPCommand, which updates sliders, windows and the shared
 * device object. Start, stop and exit requests store success and error callbacks with a
 * five-second timeout coroutine that the matching reply cancels, and every state change goes
 * through SetState.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using DalvoLio;
using System.Net;
using System.Collections;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Diagnostics;
using UnityEngine.Events;
using System.IO;
using Debug = UnityEngine.Debug;
using Environment = System.Environment;
using UnityEngine.UI;

/// <summary>
/// Serves as the scene-wide single instance and is the delegate for both the TCP and the UDP
/// client, so all device traffic arrives here.
/// </summary>
public class ConfigManager : MonoBehaviour, YawTCPClientDelegate, YawUDPClientDelegate
{
    /// <summary>
    /// Read-only to callers; the backing field is written only inside SetState, which also notifies
    /// ConfigDelegate of each change.
    /// </summary>
    public ConfigState State { get { return state; } }

	/// <summary>
	/// Settable from outside; StartStopSim reads it to block a YAW2 start, and each heartbeat
	/// passes it to the emergency screen.
	/// </summary>
	public DeviceState DeviceState { get { return deviceState; } set { deviceState = value; } }

    public ConfigDelegate ConfigDelegate { get; set; }
	public YawDevice Device { get { return device; } }
	/// <summary>
	/// Cleared when a connection attempt begins, and set again at check-in for YAW1 or when a
	/// DEVICE_INFO reply arrives.
	/// </summary>
	public bool DeviceCheckedIn { get; private set; } = false;
    /// <summary>
    /// Filled from the "Uniboard sw: a,b" entry of a system info reply, so it stays {0, 0} until
    /// that reply is parsed.
    /// </summary>
    public int[] uniVer = new int[2];
	private LicenseManager licenseManager;
	[SerializeField] private LEDScript ledScript;
	//Main
	[SerializeField] private Text versionNumberText;
	[SerializeField] private Button startStopButton;
	[SerializeField] private DALVOLIO dalvoLio;
	// --
	[Header("Limits")]
	[SerializeField] private Toggle buzzerToggle;
	[SerializeField] private Slider vibrationLimitSlider;
	[SerializeField] private Text vibrationLimitText;
	[SerializeField] private GameObject vibrationDisabledWarningOnSlider;
	[SerializeField] private Toggle yawToggle;
	[SerializeField] private Slider rollLimitSlider;
	[SerializeField] private Text rollLimitText;
	[SerializeField] private Slider pitchBackSlider;
	[SerializeField] private Text pitchBackwardLimitText;
	[SerializeField] private Slider pitchForwardSlider;
	[SerializeField] private Text pitchForwardLimitText;
	[SerializeField] private Slider yawLimitSlider;
	[SerializeField] private Text yawLimitText;
	[SerializeField] private Slider yawReturnSlider;
	[SerializeField] private Text yawReturnText;
	[SerializeField] private Slider maxPowerSlider;
	[SerializeField] private Text maxPowerText;
	// --
	[Header("Info/Debug")]

	[SerializeField] private Text systemInfoText;
	[SerializeField] private Text macAddr;
	//--
	[Header("License")]
	[SerializeField] private GameObject licenseWindow;
	[SerializeField] private InputField licenseInput;
	[SerializeField] private GameObject closeGame;
	[SerializeField] private GameObject enterLicenseBtn;

    public ControllerModesDelegate controllerModesDelegate;
	private static ConfigManager instance;
	/// <summary>
	/// Default listening port. ConnectToDevice swaps in the saved PlayerPrefs value and
	/// SetUdpListeningPort can change it, and the current value is announced in every check-in.
	/// </summary>
	private int udpListeningPort = 28067;
	private YawTCPClient tcpClient;
	private YawUDPClient udpClient;
	private IPEndPoint udpEndpoint;
	/// <summary>
	/// Drives almost every guard in this class; most senders do nothing while this is Initial or
	/// Disconnecting.
	/// </summary>
	private ConfigState state = ConfigState.Initial;
	private DeviceState deviceState = DeviceState.YAW;
	private YawDevice device = null;
	/// <summary>
	/// CallBacks is a struct kept in a field, so writes through this field change the stored value
	/// in place rather than a copy.
	/// </summary>
	private CallBacks callBacks = new CallBacks();
	private CallbackTimeouts callbackTimeouts = new CallbackTimeouts();
	/// <summary>
	/// Set by each method that changes a persistent device setting; SaveSettings sends
	/// SAVE_SETTINGS only while this is true and then clears it.
	/// </summary>
	private bool shouldSave = false;
	private bool calibrationNeeded = false;
	/// <summary>
	/// Filled in Awake so that LimitChanged can find a slider from the SliderType named in its
	/// string argument.
	/// </summary>
	private Dictionary<SliderType, Slider> sliders;
	[Header("ControllerScript")]
	[SerializeField] private ControlSettingsManager controllerScript;
	[SerializeField] private GameObject saving;
	private HeartbeatManager heartbeatManager;
	private TempManager tempManager;
	private UpdateManager updateManager;
	[SerializeField] private ParkWindow parkingWindow;
	[SerializeField] private DriftWindow driftWindow;
	[SerializeField] private TractionControl tractionControl;
	[SerializeField] private IntervalControl intervalControl;
	[SerializeField] private RockingWindow rockingControl;
	[SerializeField] private LagCompensation lagCompControl;
	[SerializeField] private ArcadeButtons arcadeWindow;
	[SerializeField] private SensorErrorScreen sensorScreen;
	[SerializeField] private EmergencyScreen emergencyScreen;
	private UDPParser udpParser;
	[SerializeField] private SmartplugDiscovery smartplugWindow;
	[SerializeField] private TelemetryManager telemetryMgr;
	// Events
	[Header("Events")]
	[SerializeField] UnityEvent onConnect;
	[SerializeField] UnityEvent onDisconnect;
	[SerializeField] UnityEvent onStop;
	[SerializeField] UnityEvent onStart;

	//Variables
	public static List<Action> OnConnectReceivers = new List<Action>();
	/// <summary>
	/// Falls back to 35 whenever a tilt limit reply carries all three limits as zero.
	/// </summary>
	public float lastMaxTiltLimit = 35;

	public bool HasYawLimit() { return yawToggle.isOn; }
	public int GetPower() { return (int)maxPowerSlider.value; }

	/// <summary>
	/// Cleared while device reply values are being written into sliders and toggles, so
	/// LimitChanged and ToggleBuzzer send nothing back to the device during that window.
	/// </summary>
	bool sliderCallbackShouldBeTriggered = true;
	/// <summary>
	/// Limit replies move the sliders only while this is true; the texts beside them are updated
	/// either way. A return to Initial sets it true again.
	/// </summary>
	bool sliderValueIsInInitialSetState = true;

	/// <summary>
	/// Throws rather than returning null, so callers never get a missing instance silently.
	/// </summary>
	public static ConfigManager Instance()
	{
		if (instance == null)
		{
			throw new Exception("Please drag ConfigManager prefab into your scene");
		}
		return instance;
	}

	void Awake()
	{
		// These components are fetched from the same GameObject, so the prefab has to carry them
		// alongside this script.
		udpParser = GetComponent<UDPParser>();
		heartbeatManager = GetComponent<HeartbeatManager>();
		updateManager = GetComponent<UpdateManager>();
		tempManager = GetComponent<TempManager>();
		licenseManager = GetComponent<LicenseManager>();

		Application.targetFrameRate = 30;
		// Makes invariant the default culture for threads that don't set their own, so number
		// formatting such as ToString("00") and the int parses below don't follow the user's
		// locale.
		CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
		CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.InvariantCulture;
		// Maps each SliderType to its serialized slider; the ROLL, PITCH_F and PITCH_B entries all
		// lead to one combined tilt-limit send in LimitChanged.
		sliders = new Dictionary<SliderType, Slider>()
		{
			{ SliderType.POWER, maxPowerSlider },
			{ SliderType.ROLL, rollLimitSlider },
			{ SliderType.PITCH_B, pitchBackSlider},
			{ SliderType.PITCH_F, pitchForwardSlider },
			{ SliderType.LIMIT, yawLimitSlider },
			{ SliderType.RETURN, yawReturnSlider }
		};

		// Registers the first instance; any later copy destroys its own GameObject, so Instance()
		// keeps returning the first one.
		if (instance == null)
		{
			instance = this;
		}
		else if (instance != this)
		{
			Destroy(gameObject);
		}

		// The TCP client is created once here and reused for every connection; only the UDP client
		// is recreated per connection.
		tcpClient = new YawTCPClient();
		tcpClient.tcpDelegate = this;
	}

	void OnApplicationQuit()
	{
		// A graceful EXIT is sent only when a device is attached and no disconnect is already
		// underway; the connection is closed right after either way, without waiting for the
		// reply.
		if (this.state != ConfigState.Initial && this.state != ConfigState.Disconnecting && this.device != null)
		{
			DisconnectFromDevice(null, null);
		}
		tcpClient.CloseConnection();
		// udpClient is only created once a connection succeeds, so it may still be null here.
		udpClient?.StopListening();
	}

	public void SetUdpListeningPort(InputField inputField)
	{
		if(int.TryParse(inputField.text, out int value))
		{
			// Accepts only ports strictly between 1024 and 65535; for example 28067 passes, while
			// 1024 and 65535 are both refused and the input is ignored.
			if(value > 1024 && value < 65535){
				// The old listener is stopped before a new one binds the new port, and the port is
				// then saved so the next connection uses it too.
				this.udpClient?.StopListening();
				this.udpListeningPort = value;
				this.udpClient = new YawUDPClient(this.udpListeningPort);
				this.udpClient.udpDelegate = this;
				this.udpClient.StartListening();

				PlayerPrefs.SetInt("UDP_LISTENING_PORT",value);
				PlayerPrefs.Save();
			}
		}
	}

	public void ConnectToDevice(YawDevice yawDevice, Action onSuccess, Action<String> onError) {
		// Starts the heartbeat timeout afresh for each attempt, even one that is refused at once
		// below.
		heartbeatManager.ResetTimeout();
		// A device that isn't AVAILABLE is refused before any network work, and the state is
		// forced back to Initial.
		if (yawDevice.Status != YawDeviceStatus.AVAILABLE) {
			onError("Device is not available");
			this.SetState(ConfigState.Initial);
			return;
		}

		// Only one connection attempt can run; from any other state the call only logs an error.
		if (this.state == ConfigState.Initial) {
			this.SetState(ConfigState.Connecting);

			// Passed to the loading overlay as its cancel action: it aborts the TCP attempt and
			// stops a pending check-in timeout if one is already running.
			UnityAction disconnect = () => {
				SetState(ConfigState.Initial);
				tcpClient.StopConnecting();
				if (callbackTimeouts.connectingTimeout != null)
				{
					StopCoroutine(callbackTimeouts.connectingTimeout);
					callbackTimeouts.connectingTimeout = null;
				}
			};
			FullscreenLoad.Show(LocaleDropdown.GetString("connecting"), 0f, null, true, disconnect);
			DeviceCheckedIn = false;

			// The first lambda runs once TCP is connected and the second runs if it fails;
			// check-in handling finishes the connection later, in CheckInMessage.
			this.tcpClient.Initialize (yawDevice.IPAddress.ToString(), yawDevice.TCPPort, () => {
				if (this.udpClient != null) {
					this.udpClient.StopListening ();
				}
				// A saved port overrides the default; check-in and heartbeat announce this field.
				this.udpListeningPort = PlayerPrefs.GetInt("UDP_LISTENING_PORT", this.udpListeningPort);
				this.udpClient = new YawUDPClient (this.udpListeningPort);
				this.udpClient.udpDelegate = this;
				this.udpClient.StartListening ();

				this.callbackTimeouts.tcpConnectionAttemptTimeout = null;
				
				this.device = yawDevice;
				this.tcpClient.BeginRead ();

				this.callBacks.connectingError = onError;
				this.callBacks.connectingSuccess = onSuccess;

				// If no CHECK_IN_ID reply arrives within five seconds, onError fires and the state
				// returns to Initial; HandleReceivedTCPCommand stops this coroutine when the
				// check-in does arrive.
				this.callbackTimeouts.connectingTimeout = StartCoroutine(ResponseTimeout (error => {
					onError (error);
					this.SetState (ConfigState.Initial);
				}));

				// The device answers this with a CHECK_IN_ID command, and while the state is
				// Connecting that answer completes the connection.
				this.tcpClient.BeginSend (Commands.CHECK_IN_APP(udpListeningPort));
				tempManager.Reset();
				onConnect.Invoke();
			}, error => {
				// On a TCP failure the error goes to the caller and the state returns to Initial,
				// which also closes the client if it is connected.
				callbackTimeouts.tcpConnectionAttemptTimeout = null;
				onError (error);
				this.SetState (ConfigState.Initial);

			});
		} else {
			Debug.LogError ("ALREADY CONNECTED");
		}
	}


	public void StartStopSim(bool park)
	{
		// For YAW2, an emergency-switch or missing-tracker state opens its own screen instead of
		// starting or stopping anything.
		if (Device.DeviceType == DeviceType.YAW2)
		{
			if (DeviceState == global::DeviceState.EMERGENCYSWITCH)
			{
				emergencyScreen.gameObject.SetActive(true);
				return;
			}
			else if(DeviceState == global::DeviceState.NOTRACKER)
			{
				sensorScreen?.gameObject.SetActive(true);
				return;

			}

		}

		// Any moving state is stopped, with park selecting park or stop. If the stop fails or
		// times out, the state is set back to Started.
		if (state == ConfigState.Started || state == ConfigState.Rocking || state == ConfigState.Parked)
		{
			startStopButton.GetComponentInChildren<Text>().text = park ? LocaleDropdown.GetString("parking") : LocaleDropdown.GetString("stopping");
			this.StopDevice(park, () => { }, (string error) => {
				this.SetState(ConfigState.Started);
				Debug.Log("Error while trying to stop");
			});
		}
		else if (state == ConfigState.Connected)
		{
			this.StartDevice(() =>
			{ },
			(string error) =>
			{ });
		}
	}

	public void GetOrSetSimOffset(bool set, float yaw, float pitch, float roll )
	{
		// The request goes out only while Connected or Started, but a set call marks settings for
		// saving in any state.
		if(state == ConfigState.Connected || state == ConfigState.Started){
			tcpClient.BeginSend(Commands.GET_SIM_OFFSET(set, yaw, pitch, roll));
			
		}

		if(set)
		{
			shouldSave = true;
		}
	}

	public void StartRocking ()
	{
		if(state == ConfigState.Connected)
		{
			tcpClient.BeginSend(Commands.ROCKING(0,0,0));
		}
	}

	/// <summary>
	/// This request, SetRocking and StartRocking all send ROCKING and differ in the arguments
	/// passed; replies arrive as ROCKING_ID and go to the rocking window.
	/// </summary>
	public void RockingRequest()
	{
		if(state == ConfigState.Started || state == ConfigState.Connected)

		{
			tcpClient.BeginSend(Commands.ROCKING(2));
		}
	}

	public void SetRocking(byte amp, byte time)
	{
		if(state == ConfigState.Started || state == ConfigState.Connected)
		{
			shouldSave = true;
			tcpClient.BeginSend(Commands.ROCKING(1, amp, time));
		}
	}

	public void ArcadeButtonsRequest()
	{
		tcpClient.BeginSend(Commands.BUTTON_FEATURES(Commands.ButtonFeatureMode.REQUEST));
	}

	public void SetArcadeButtons(bool allowDisable, ArcadeButtons.BUTTONFEATURE red, ArcadeButtons.BUTTONFEATURE green, int weightTreshold, float weightScaler)
	{
		tcpClient.BeginSend(Commands.BUTTON_FEATURES(Commands.ButtonFeatureMode.SET, allowDisable, red, green, weightTreshold, weightScaler));
		shouldSave = true;
	}

	public void StartDevice(Action onSuccess = null, Action<String> onError = null)
	{
		if (state == ConfigState.Connected)
		{
			callBacks.startSuccess = onSuccess;
			callBacks.startError = onError;
			// The timeout starts before the calibration checks, so when the method returns early
			// below it still calls onError after five seconds unless a START reply arrives.
			callbackTimeouts.startTimeout = StartCoroutine(ResponseTimeout(onError));

			if (device.DeviceType == DeviceType.YAW1)
			{
				// Counts axes whose calibration state is 0; for example a Calibstate of {0, 0, 1}
				// gives 2, which asks for confirmation before starting.
				var uncalibratedAxes = udpParser.Calibstate.Where(x => x == 0).Count();
				if (uncalibratedAxes >= 2)
				{
					DialogScript.Instance.Show(LocaleDropdown.GetString("badcalib"), (a) =>
					{
						// The dialog callback ignores its argument and sends START.
						SendStart();

					});
					return;
				}
			}
			// A device flagged as needing calibration is not started at all; only a warning is
			// shown.
			if (device.CalibrationNeeded)
			{
				ErrorScreen.Instance().ShowWarning("Warning", LocaleDropdown.GetString("calibneeded"));
				return;
			}

			SendStart();
		}
		else
		{
			if (onError != null)
			{
				onError("Attempted to start device when device has not been in connected ready state");
			}
		}
	}

	void SendStart ()
	{
		// Moving to Starting is what lets the START reply mark the state Started and run
		// startSuccess.
		tcpClient.BeginSend (Commands.START);
		SetState (ConfigState.Starting);
		startStopButton.GetComponentInChildren<Text>().text = LocaleDropdown.GetString("starting");
	}

	public void StopDevice(bool park = false, Action onSuccess = null, Action<String> onError = null)
	{
		// Calibrating is accepted here although StartStopSim never stops from that state.
		if (state == ConfigState.Started || state == ConfigState.Calibrating || state == ConfigState.Parked || state == ConfigState.Rocking) {
			callBacks.stopSuccess = onSuccess;
			callBacks.stopError = onError;
			callbackTimeouts.stopTimeout = StartCoroutine(ResponseTimeout(onError));

			// Sends the STOP id followed by a park flag byte, so park = true sends {STOP[0], 1}
			// and park = false sends {STOP[0], 0}.
			tcpClient.BeginSend(new byte[] { Commands.STOP[0], (byte)(park ? 1 : 0) });
			SetState(ConfigState.Stopping);

		} else {
			if (onError != null) {
				onError ("Attempted to stop simulator when simulator had not been in started state");
			}
		}
	}

	public void DisconnectFromDevice(Action onSuccess, Action<String> onError) {
		if (this.state != ConfigState.Initial) {
			this.callBacks.exitSuccess = onSuccess;
			this.callBacks.exitError = onError;

			// Unlike the start and stop timeouts, this one also resets the state to Initial and
			// hides the overlay before it reports the error.
			this.callbackTimeouts.exitTimeout = StartCoroutine (ResponseTimeout (error => {
				this.SetState (ConfigState.Initial);
				FullscreenLoad.Hide();
				if(onError != null)
					onError (error);
			}));
			// EXIT is sent before the state becomes Disconnecting, and the EXIT reply later sets
			// Initial, which closes the TCP link.
			tcpClient.BeginSend (Commands.EXIT);
			SetState (ConfigState.Disconnecting);
			FullscreenLoad.Show("Please wait..");
			onDisconnect.Invoke();
		} else {
			onError ("Attempted to disconnect when no device was connected");
		}
	}

	public void Disconnect()
	{

		// A second call during a disconnect is ignored, so SAVE_SETTINGS and EXIT are not sent
		// twice.
		if (this.state == ConfigState.Disconnecting)
		{
			return;
		}
		// Saving runs first so that SAVE_SETTINGS reaches the device before EXIT; both outcomes of
		// the disconnect lead back to the discovery screen.
		SaveSettings();
        DisconnectFromDevice(() => {
			ScreenManager.ChangeScreen(ScreenType.discovery);
			FullscreenLoad.Hide();
        }, (string error) => {
			ScreenManager.ChangeScreen(ScreenType.discovery);
			FullscreenLoad.Hide();
        });

	}

	public void DidLostServerConnection () {
		Debug.Log ("TCP Client have disconnected");
		// The delegate is told before SetState(Initial), because SetState clears device and the
		// delegate would then receive null.
		if (ConfigDelegate != null)
        {
			ConfigDelegate.DidDisconnectFrom(device);        
		}
		
		this.SetState (ConfigState.Initial);
		ScreenManager.ChangeScreen(ScreenType.discovery);
	}

	public void DidRecieveTCPMessage (byte[] data) {

		// The TCP client sometimes receives > 1 command in one callback.
		// Parse out each TCP command and handle them.

		List<byte> remainingBytes = new List<byte> (data);
		// Each pass takes one command off the front of the buffer. A break inside the if blocks
		// below leaves the loop, so the rest of this read is dropped and not kept for the next
		// one.
		while (remainingBytes.Count > 0) {
			byte firstByte = remainingBytes [0];
			switch (firstByte) {
			case Commands.SYSTEM_INFO_ID:
			case Commands.SENSORSTAT_COMMAND_ID:
			case Commands.GET_ZOH_DATA_ID:
			case Commands.DEVICE_INFO_ID:
				// These ids are handed the rest of the buffer, not a slice, and parsing stops there,
				// so anything after them in the same read is dropped. They must therefore arrive
				// alone or last.
				this.HandleReceivedTCPCommand (remainingBytes.ToArray());
				return;
			default:
				break;
			}

			// The length lookup gives -1 when the command carries its own length in byte 1, -2 for
			// an unknown id, and otherwise the fixed byte count for that id.
			int commandLength = Commands.COMMAND_LENGTH_FOR_ID (firstByte);
			if (commandLength == -1) {
				// Command length is defined by second byte of command
				if (remainingBytes.Count < 2) {
					Debug.LogError ("INCOMPLETE TCP: " + firstByte);
					break;
				}
				// The length byte counts the whole command, id and length byte included. For
				// example {id, 4, a, b} yields {id, a, b}: the length byte is removed before
				// handling, and 4 bytes are consumed.
				int lengthOfCommandToUse = remainingBytes [1];
				if (lengthOfCommandToUse < 2 || lengthOfCommandToUse > remainingBytes.Count) {
					Debug.LogError ("INVALID TCP LENGTH: " + firstByte);
					break;
				}
				List<byte> dataToHandle = remainingBytes.GetRange (0, lengthOfCommandToUse);
				dataToHandle.RemoveAt (1);
				this.HandleReceivedTCPCommand (dataToHandle.ToArray());
				remainingBytes.RemoveRange (0, lengthOfCommandToUse);
			} else if (commandLength == -2) {
				// We don't accommodate for this command
				Debug.LogError ("UNRECOGNIZED TCP: " + firstByte);
				// The end of an unknown command can't be found, so everything left in this read is
				// discarded.
				remainingBytes.RemoveRange (0, remainingBytes.Count);
			} else {
				// Command length is defined by command id
				if (commandLength < 1 || commandLength > remainingBytes.Count) {
					Debug.LogError ("INCOMPLETE TCP: " + firstByte);
					break;
				}
				List<byte> dataToHandle = remainingBytes.GetRange (0, commandLength);
				this.HandleReceivedTCPCommand (dataToHandle.ToArray());
				remainingBytes.RemoveRange (0, commandLength);
			}
		}
	}

	/// <summary>
	/// Sends a check-in every half second until the state returns to Initial. Replies to these land
	/// in the heartbeat branch of CheckInMessage, because by then the state is no longer
	/// Connecting.
	/// </summary>
	public IEnumerator SendHeartBeat () {
		var half = new WaitForSeconds (0.5f);
		while (this.state != ConfigState.Initial) {
			yield return half;
			tcpClient.BeginSend (Commands.CHECK_IN_APP(udpListeningPort));
		}
	}

	public void GetSimulatorState() {
		this.tcpClient.BeginSend(Commands.GET_SIMULATOR_STATE());
	}

	public void ShowSimState()
	{

	}

	public void GetWifiStrength()
	{
		this.tcpClient.BeginSend(Commands.GET_WIFI_STRENGTH());
	}

	void CheckInMessage(byte[] data)
	{
		// Only the first check-in of a connection comes through here; each later check-in is
		// treated as a heartbeat in the else branch.
		if (state == ConfigState.Connecting)
		{
			Debug.Log("First CheckIn :" + Encoding.ASCII.GetString(data, 1, data.Length - 1));
			// The UDP target is set from the device's own address and UDP port only once the
			// device has answered.
			udpClient.SetRemoteEndPoint(device.IPAddress, device.UDPPort);
			this.SetState(ConfigState.Connected);

			string[] checkinData = Encoding.ASCII.GetString(data, 1, data.Length - 1).Split(';');

			// Field 1 is the version number; int.Parse throws if that field is not numeric. Type
			// and DOFs start at YAW1 and DOF_3, and only field 5 can change the type.
			device.Version = int.Parse(checkinData[1]);
			device.DeviceType = DeviceType.YAW1;
			device.Dofs = DOFs.DOF_3;

			versionNumberText.text = "RPI ver. " + device.Version;
            if(closeGame != null)
            {
				// The same version threshold of 44 gates RepairIMU.
				closeGame.gameObject.SetActive(device.Version >= 44);
			}

			// Field 5 exists only when there are at least six fields; "YAWDEVICE2" selects YAW2
			// and "YAWDEVICE_EMU" selects EMU.
			if (checkinData.Length >= 6)
			{
				if (checkinData[5] == "YAWDEVICE2")
				{
					device.DeviceType = DeviceType.YAW2;
				}
				else if (checkinData[5] == "YAWDEVICE_EMU")
				{
					device.DeviceType = DeviceType.EMU;
				}
			}
			dalvoLio.SetDeviceType(device.DeviceType);

			// Receivers run before connectingSuccess, so they already see the state as Connected
			// and the device type set.
			foreach (var x in OnConnectReceivers)
			{
				x.Invoke();
			}

			// The pair is cleared after use, so a later check-in can't run the success callback a
			// second time.
			if (callBacks.connectingSuccess != null) {
				callBacks.connectingSuccess ();
				callBacks.connectingSuccess = null;
				callBacks.connectingError = null;
			}

			if (device.DeviceType == DeviceType.YAW2)
			{
				// Lowering a slider's maxValue can clamp its value and raise its change event, so
				// the callback guard is off while the YAW2 ranges are set, to keep clamped values
				// from being sent back.
				sliderCallbackShouldBeTriggered = false;
				this.rollLimitSlider.maxValue = 20;
				this.pitchForwardSlider.maxValue = 15;
				this.pitchBackSlider.maxValue = 55;
				sliderCallbackShouldBeTriggered = true;

                try
                {
					// Field 2 is parsed as a DeviceEdition name in upper case; a name that doesn't
					// match throws ArgumentException, and the edition is then left as it was.
					licenseManager.SetType((DeviceEdition)Enum.Parse(typeof(DeviceEdition), checkinData[2].ToUpper()));
				}catch (ArgumentException)
                {
                    
                }
			}
			else if (device.DeviceType == DeviceType.YAW1)
			{
                // YAW1 counts as checked in at once, while YAW2 waits for a DEVICE_INFO reply.
                DeviceCheckedIn = true;
                this.rollLimitSlider.maxValue = 35;
				this.pitchForwardSlider.maxValue = 35;
				this.pitchBackSlider.maxValue = 35;

				// For YAW1, a field 2 of "1" means PLATFORM and anything else means DEFAULT.
				licenseManager.SetType( checkinData[2] == "1" ? DeviceEdition.PLATFORM : DeviceEdition.DEFAULT);
			}

			if (enterLicenseBtn)
            {
				// The license button is shown only for a YAW1 running the DEFAULT edition.
				enterLicenseBtn.SetActive(LicenseManager.EDITION == DeviceEdition.DEFAULT && device.DeviceType == DeviceType.YAW1);
			}
			// Both coroutines run only after the state is Connected, and the heartbeat loop ends
			// on its own once the state returns to Initial.
			StartCoroutine(SendHeartBeat());

			Debug.Log("Sending systeminfo request..");
			StartCoroutine(GetSystemInfos());
		}
		else if(state != ConfigState.Initial)
		{
			// A heartbeat needs at least five ';' fields. Field 0 equal to "RESERVED" marks the
			// device as reserved, and fields 3 and 4 go to the heartbeat manager; shorter payloads
			// are ignored.
			string[] heartbeatData = Encoding.ASCII.GetString(data, 1, data.Length - 1).Split(';');
			if (heartbeatData.Length < 5)
			{
				return;
			}
			var reserved = heartbeatData[0] == "RESERVED";
			heartbeatManager.GotHeartbeat(reserved, heartbeatData[3], heartbeatData[4]);
			emergencyScreen?.GotSensorStats(DeviceState);
		}
	}

	public void OpenWebDebugger()
	{
		// Builds a plain http URL on port 8080 from the connected device's address.
		Application.OpenURL("http://" + device.IPAddress + ":8080");
	}

	public void HandleReceivedTCPCommand (byte[] data) {
        // data[0] is the command id. DidRecieveTCPMessage has already removed any length byte, so
        // for variable-length commands the payload starts at index 1.
        switch (data[0])
        {
			case Commands.CHECK_IN_ID:
				// Any CHECK_IN_ID stops a pending connect timeout and clears the busy flag before
				// the payload is parsed.
				if (callbackTimeouts.connectingTimeout != null)
				{
					StopCoroutine(callbackTimeouts.connectingTimeout);
					callbackTimeouts.connectingTimeout = null;
				}
				HeartbeatManager.deviceBusy = false;
				this.CheckInMessage(data);

				break;

			case Commands.START_ID:
				if (callbackTimeouts.startTimeout != null)
				{
					StopCoroutine(callbackTimeouts.startTimeout);
					callbackTimeouts.startTimeout = null;
				}

				// The START reply completes only a start that SendStart began; its callbacks are
				// cleared so they run once.
				if (state == ConfigState.Starting)
				{
					SetState(ConfigState.Started);

					if (callBacks.startSuccess != null)
					{
						callBacks.startSuccess();
						callBacks.startSuccess = null;
						callBacks.startError = null;

					}
				}

				break;

			case Commands.STOP_ID:
				if (callbackTimeouts.stopTimeout != null)
				{
					StopCoroutine(callbackTimeouts.stopTimeout);
					callbackTimeouts.stopTimeout = null;
				}

				// A STOP reply always returns a live connection to Connected, even when the stop
				// came from EmergencyStop with no callbacks waiting.
				if (state != ConfigState.Initial && state != ConfigState.Disconnecting)
				{
					SetState(ConfigState.Connected);
					if (callBacks.stopSuccess != null)
					{
						callBacks.stopSuccess();
						callBacks.stopSuccess = null;
						callBacks.stopError = null;
					}
				}

				break;

			case Commands.EXIT_ID:
				if (callbackTimeouts.exitTimeout != null)
				{
					StopCoroutine(callbackTimeouts.exitTimeout);
					callbackTimeouts.exitTimeout = null;
				}

				// SetState(Initial) also closes the TCP link and clears device before exitSuccess
				// runs.
				SetState(ConfigState.Initial);
				if (callBacks.exitSuccess != null)
				{
					callBacks.exitSuccess();
					callBacks.exitSuccess = null;
					callBacks.exitError = null;
				}

				break;

			case Commands.YAW_LIMIT_GET_SET_ID:
				if (data.Length != 5)
				{
					break;
				}

				// The payload must be exactly one id byte plus a 4-byte int, 5 bytes in all.
				int yawLimit = Commands.ByteArrayToInt(data, 1);
				yawLimitText.text = yawLimit.ToString();

				// Slider moves are wrapped in the guard so that showing device values doesn't send
				// them straight back as new limits.
				if (sliderValueIsInInitialSetState)
				{
					sliderCallbackShouldBeTriggered = false;
					Debug.Log("Yaw limit set: " + yawLimit);
					yawLimitSlider.value = yawLimit;
					sliderCallbackShouldBeTriggered = true;
				}

				break;

			case Commands.TILT_LIMIT_GET_SET_ID:
				if (data.Length != 13)
				{
					break;
				}
				// 13 bytes is the id plus three 4-byte ints: pitch backward at index 1, pitch
				// forward at 5 and roll at 9.
				int tiltLimitPitchForward = Commands.ByteArrayToInt(data, 5);
				int tiltLimitPitchBackward = Commands.ByteArrayToInt(data, 1);
				int tiltLimitRoll = Commands.ByteArrayToInt(data, 9);

				pitchForwardLimitText.text = tiltLimitPitchForward.ToString("00");
				pitchBackwardLimitText.text = tiltLimitPitchBackward.ToString("00");
				rollLimitText.text = tiltLimitRoll.ToString("00");

				if (sliderValueIsInInitialSetState)
				{
					sliderCallbackShouldBeTriggered = false;
					pitchBackSlider.value = tiltLimitPitchBackward;
					pitchForwardSlider.value = tiltLimitPitchForward;
					rollLimitSlider.value = tiltLimitRoll;
					sliderCallbackShouldBeTriggered = true;
					Debug.Log("Tilt limit set: " + tiltLimitPitchForward + " " + tiltLimitPitchBackward + " " + tiltLimitRoll);
				}

				if (PositionsCircles.instance != null)
				{
					// The largest of the three limits sets the circle scale; for example 20, 15
					// and 55 give 55.
					float maxLimit = Mathf.Max(tiltLimitPitchForward, tiltLimitPitchBackward, tiltLimitRoll);
					if (maxLimit != 0)
					{
						lastMaxTiltLimit = maxLimit;
						PositionsCircles.instance.tiltMaxLimit = maxLimit;
						// return leaves the method here instead of break; nothing follows the
						// switch, so the effect is the same.
						return;
					}
					else
					{
						lastMaxTiltLimit = 35;
						PositionsCircles.instance.tiltMaxLimit = 35;
					}
				}


				break;

			case Commands.YAW_LIMIT_HAS_ENABLED_ID:
				if (data.Length != 2)
				{
					break;
				}

				// The toggle is set without notify so that ToggleYawLimit doesn't echo the value
				// back, and both yaw sliders are usable only while the limit is on.
				bool limitEnabled = Commands.ByteArrayToBool(data, 1);
				yawToggle.SetIsOnWithoutNotify(limitEnabled);
				yawReturnSlider.interactable = limitEnabled;
				yawLimitSlider.interactable = limitEnabled;

				break;

			case Commands.BUZZER_ENABLED_ID:
				if (data.Length < 2)
				{
					break;
				}

				bool enabled = Commands.ByteArrayToBool(data, 1);
				buzzerToggle.SetIsOnWithoutNotify(enabled);
				vibrationDisabledWarningOnSlider.SetActive(!enabled);

				if (device.DeviceType == DeviceType.YAW2)
				{
					sliderCallbackShouldBeTriggered = false;
					// Only YAW2 carries the vibration limit in byte 2, and a value of 0 is shown
					// as "∞".
					vibrationLimitSlider.value = data[2];
					vibrationLimitText.text = (data[2] == 0) ? "∞" : data[2].ToString();
					sliderCallbackShouldBeTriggered = true;

				}

				break;

			case Commands.YAW_RETURN_GET_SET_ID:
				if (data.Length != 5)
				{
					break;
				}

				float yawReturn = Commands.ByteArrayToFloat(data, 1);
				// Shown as a percentage of the slider range; for example a value of 1 on a slider
				// with maxValue 2 gives "50%".
				yawReturnText.text = string.Format("{0:0}%", (yawReturn / yawReturnSlider.maxValue * 100f));

				if (sliderValueIsInInitialSetState)
				{
					sliderCallbackShouldBeTriggered = false;
					yawReturnSlider.value = yawReturn;
					sliderCallbackShouldBeTriggered = true;
				}

				break;

			case Commands.POWER_LIMIT_GET_SET_ID:
				if (data.Length != 5)
				{
					break;
				}

				int power = Commands.ByteArrayToInt(data, 1);
				// Power is shown with two digits, so 7 reads "07".
				maxPowerText.text = power.ToString("00");

				if (sliderValueIsInInitialSetState)
				{
					sliderCallbackShouldBeTriggered = false;
					maxPowerSlider.value = power;
					sliderCallbackShouldBeTriggered = true;
				}

				break;

			case Commands.GET_MODE_ID:
				if (data.Length < 2)
				{
					break;
				}

				byte mode = data[1];
				controllerScript.SetCurrentMode(mode);

				break;

			case Commands.GET_ALL_MODES_ID:
				if (controllerModesDelegate == null) { break; }
                List<ControlModeListItem> controlModes = new List<ControlModeListItem>();

				// Records are 16 bytes each, an id byte and then a 15-byte name; a 33-byte reply
				// gives two modes, starting at indices 1 and 17.
				for (int i = 1; i < data.Length; i+=16)
				{
					byte cmid = data[i];
					string name = GoodStringFromBytes(data, i + 1, 15);

					controlModes.Add(new ControlModeListItem() { id = cmid, name = name });
				}
				controllerModesDelegate.SetCurrentModes(controlModes);

				break;

			case Commands.MODE_DETAILS_ID:
				{
					// 57 bytes is the id, a mode id, a 15-byte name, nine 4-byte floats from index
					// 17 and a 4-byte int at index 53.
					if (data.Length != 57)
					{
						break;
					}

					byte id = data[1];
					string pidName = GoodStringFromBytes(data, 2, 15);

					float yawp = Commands.ByteArrayToFloat(data, 17);
					float yawi = Commands.ByteArrayToFloat(data, 21);
					float yawd = Commands.ByteArrayToFloat(data, 25);

					float pitchp = Commands.ByteArrayToFloat(data, 29);
					float pitchi = Commands.ByteArrayToFloat(data, 33);
					float pitchd = Commands.ByteArrayToFloat(data, 37);

					float rollp = Commands.ByteArrayToFloat(data, 41);
					float rolli = Commands.ByteArrayToFloat(data, 45);
					float rolld = Commands.ByteArrayToFloat(data, 49);

					int dOffset = Commands.ByteArrayToInt(data, 53);

					ControlMode controlMode = new ControlMode(id, pidName, yawp, yawi, yawd, pitchp, pitchi, pitchd, rollp, rolli, rolld, dOffset);
					// The mode is parsed before this null check, so with no delegate the reply is
					// read and then dropped.
					if (controllerModesDelegate == null) { break; }

					controllerModesDelegate.ControlModeDetails(controlMode);
					break;
				}

			case Commands.ERROR_ID:
				{
					if (data.Length < 2)
					{
						break;
					}
					byte errorType = data[1];
					string errorText = GoodStringFromBytes(data, 2, data.Length - 2);
					Debug.Log("GOT ERROR TCP COMMAND: " + errorType + "   " + errorText);
					// Types 0, 1 and 2 show info, warning and error screens; any other type is
					// only logged.
					switch (errorType)
					{
						case 0:
							ErrorScreen.Instance().ShowInfo("INFO", errorText);
							break;
						case 1:
							ErrorScreen.Instance().ShowWarning("WARNING", errorText);
							break;
						case 2:
							ErrorScreen.Instance().ShowError("ERROR", errorText);
							break;
						default:
							break;
					}
					break;
				}

			case Commands.BUTTON_FEATURES_ID:
				{
					if (data.Length < 12)
					{
						break;
					}
					// Byte 1 is the allow-disable flag, bytes 2 and 3 are the red and green
					// features, index 4 holds a 4-byte int and index 8 a 4-byte float, hence the
					// minimum of 12 bytes.
					int weightTreshold = Commands.ByteArrayToInt(data, 4);
					float weightScaler = Commands.ByteArrayToFloat(data, 8);
					arcadeWindow.GotRequest(data[1] == 1, (ArcadeButtons.BUTTONFEATURE)data[2], (ArcadeButtons.BUTTONFEATURE)data[3], weightTreshold, weightScaler);
					break;
				}

			case Commands.ICP_DO_BRAKE_ID:
				if (data.Length < 2)
				{
					break;
				}
				Debug.Log ("Repair IMU response: " + data [1]);
				// A response byte of 0 is reported as not supported on this device.
				if (data[1] == 0)
				{
					ErrorScreen.Instance().ShowWarning("Not supported", "Not supported by this device. Please use the hardware switch near the backside swivel wheel");
				}
				break;
			case Commands.GET_ZOH_DATA_ID:
				if (data.Length < 2)
				{
					break;
				}
				// Byte 1 is a flag passed to the telemetry list handler and the text starts at
				// index 2. The reply also clears the busy flag that SendTelemetryUpload set, and
				// hides its overlay.
				string zoh = Encoding.ASCII.GetString(data, 2, data.Length - 2);
				telemetryMgr.GotTelemetryList(data[1] == 1, zoh);
				HeartbeatManager.deviceBusy = false;
				FullscreenLoad.Hide();

				break;
			case Commands.GET_CALIBSTATUS_ID:
				if (data.Length < 2)
				{
					break;
				}
				// Any nonzero byte marks the device as needing calibration, which StartDevice then
				// refuses to start.
				device.CalibrationNeeded = data[1] != 0;
				break;
			case Commands.LICENSE_ACTIVATE_ID:
				{
					if (data.Length < 2)
					{
						break;
					}
					Debug.Log("License response: " + data[1]);
					bool success = data[1] == 1;
					FullscreenLoad.Hide();
					if (success)
					{
						ErrorScreen.Instance().ShowInfo("OK", LocaleDropdown.GetString("licenseactivated"));
						// After a successful activation the app disconnects, so the next check-in
						// reads the edition again.
						Disconnect();
						licenseWindow.SetActive(false);
					}
					else
					{
						ErrorScreen.Instance().ShowError(LocaleDropdown.GetString("error"), LocaleDropdown.GetString("invalidkey"));
					}
					break;
				}
			case Commands.TRACTION_CTRL_ID:
				if (data.Length < 5)
				{
					break;
				}
				Debug.Log("got TCS settings");
				tractionControl.GotSetting(data[1], data[2], data[3], data[4]);
				break;
			case Commands.INTERVAL_SET_ID:
				if (data.Length < 3)
				{
					break;
				}
				intervalControl.GotSetting(data[1], data[2]);
				break;
			case Commands.ROCKING_ID:
				if (data.Length < 3)
				{
					break;
				}
				rockingControl.GotSetting(data[1], data[2]);
				break;
			case Commands.LAG_CMPENSATION_ID:
				if (data.Length < 10)
				{
					break;
				}
				// Byte 1 is the enable flag, index 2 a 4-byte int and index 6 a 4-byte float, ten
				// bytes in all.
				lagCompControl.GotSetting(data[1] != 0, Commands.ByteArrayToInt(data, 2), Commands.ByteArrayToFloat(data, 6));
				break;
			case Commands.PARKING_SETTING_ID:
				{
					if (data.Length < 17)
					{
						break;
					}
					Debug.Log("got parking settings");
					bool autopark = false;
					// Four floats fill indices 1 to 16, and an 18th byte, if present, carries
					// autopark; without it autopark stays false.
					if (data.Length > 17)
					{
						autopark = Commands.ByteArrayToBool(data, 17);
						
					}
					parkingWindow.GotSetting(
					Commands.ByteArrayToFloat(data, 1),
					Commands.ByteArrayToFloat(data, 5),
					Commands.ByteArrayToFloat(data, 9),
					Commands.ByteArrayToFloat(data, 13),
					autopark);
					break;
				}
			case Commands.CORRECTION_STETTING_ID:
				{
					if (data.Length < 5)
					{
						break;
					}
					// Byte 1 equal to 1 means enabled; bytes 2 to 4 are passed through unchanged.
					driftWindow.GotSetting(data[1] == 1, data[2], data[3], data[4]);
					break;
				}
			case Commands.SYSTEM_INFO_ID:
				{
					string info = Encoding.ASCII.GetString(data, 1, data.Length - 1);
					Debug.Log("Got system info " + info);
					// Each ';' field becomes its own line in the info panel.
					string[] lines = info.Split(';');
					systemInfoText.text = "";
					foreach (var line in lines)
					{
						systemInfoText.text += line + "\n";
					}

					// If no MAC entry is found, the group is empty and the text reads "MAC: ".
					macAddr.text = "MAC: " + Regex.Match(info, @"MAC address: ([^;]*)").Groups[1].Value;

					// For example "Uniboard sw: 3,12" stores {3, 12}; TryParse writes 0 for a
					// group that doesn't fit in an int.
					var match = Regex.Match(info, @"Uniboard sw: ([0-9]+),([0-9]+)");
					if (match.Success)
					{
						Int32.TryParse(match.Groups[1].Value, out uniVer[0]);
						Int32.TryParse(match.Groups[2].Value, out uniVer[1]);
					}

					break;
				}
			case Commands.NAME_CHANGED_ID:
				{
					Debug.Log("Name changed to " + Encoding.ASCII.GetString(data, 1, data.Length - 1));
					FullscreenLoad.Hide();
					// The rename flow decides through this static flag whether a rename should end
					// the connection.
					if (RenameDevice.SHOULD_DISCONNECT)
					{
                        Disconnect();
                    }
					break;
				}
			case Commands.LED_COMMAND:
				{
					ledScript.Changed(data);
					break;
				}
			case Commands.SENSORSTAT_COMMAND_ID:
				sensorScreen?.GotSensorStats(Encoding.ASCII.GetString(data, 1, data.Length - 1));
				break;
			case Commands.CPUINFO_COMMAND_ID:
				tempManager.HandleTempCommand(data);
				break;
			case Commands.SMARTPLUG_COMMAND_ID:
				{
					if (device.DeviceType == DeviceType.YAW2)
					{
						if (data.Length < 3)
						{
							break;
						}
						var subcmd = (SmartplugType)data[1];
						// Text is read from index 2 for data[2] + 1 bytes, capped by the bytes
						// left from index 2; for example with 10 bytes and data[2] = 3 it reads
						// indices 2 to 5.
						var json = Encoding.ASCII.GetString(data, 2, Math.Min(data[2] + 1, data.Length - 2));
						smartplugWindow.SmartplugData(subcmd, json);
					}
					break;
				}
			case Commands.SIM_OFFSET_ID:
				if (data.Length < 13)
				{
					break;
				}
				// Three 4-byte floats at indices 1, 5 and 9 go into the device's stored offset.
				device.simoffset.x = Commands.ByteArrayToFloat(data, 1);
				device.simoffset.y = Commands.ByteArrayToFloat(data, 5);
				device.simoffset.z = Commands.ByteArrayToFloat(data, 9);
				break;
			case Commands.WIFI_STRENGTH_ID:
				if (data.Length < 2)
				{
					break;
				}
				// Byte 1 is passed as the signal value, followed by three ';' fields starting at
				// index 2; fewer than three fields and the reply is ignored.
				string[] wifidata = Encoding.ASCII.GetString(data, 2, data.Length - 2).Split(';');
				
				if (wifidata.Length < 3) break;
				StatusBar.Instance().WifiSignal(data[1], wifidata[0], wifidata[1], wifidata[2]);

				break;

			case Commands.DEVICE_INFO_ID:
				{
					if (data.Length < 2)
					{
						break;
					}
					// Fields start at index 2; field 1 is the DOF string, field 3 occupancy and
					// field 4 the calibration flag, each "1" meaning true.
					string[] infos = Encoding.ASCII.GetString(data, 2, data.Length - 2).Split(';');
					// Set before the field count is checked, so even a short reply counts as a
					// completed check-in.
					DeviceCheckedIn = true;
					if (infos.Length < 2)
					{
						break;
					}
					
					device.Dofs = EnumExtensions.ParseDOFString(infos[1]);
					if (infos.Length >= 4)
					{
						device.Occupied = infos[3] == "1";
						
						if(infos.Length >= 5)
                        {
							device.CalibrationNeeded = infos[4] == "1";
                        }
					}
					dalvoLio.setDOF(device.Dofs);
                }
				break;
			case Commands.ERROR_MSG_ID:
				if (data.Length < 2)
				{
					break;
				}
				// Byte 1 is cast to MessageType, and the text from index 2 on is used as a locale
				// key, not shown as it is.
				ErrorScreen.Instance().Show((MessageType)data[1], string.Empty, LocaleDropdown.GetString(Encoding.ASCII.GetString(data, 2, data.Length - 2)));
				FullscreenLoad.Hide();
				break;

			default:
				break;
		}
	}

    /// <summary>
    /// Copies bytes until the first zero byte, the given length or the end of the array; for
    /// example a 15-byte field holding "Race" followed by zeros gives "Race".
    /// </summary>
    private string GoodStringFromBytes (byte[] data, int startIndex, int length) {
		List<byte> bytes = new List<byte>();
		for (int i = startIndex; i < startIndex + length && i < data.Length; i++) {
			if (data [i] != 0) {
				bytes.Add (data [i]);
			} else {
				break;
			}
        }
        return Encoding.ASCII.GetString(bytes.ToArray());
    }

	public void DidRecieveUDPMessage(string message, IPEndPoint remoteEndPoint)
	{
		// All UDP traffic is handed to UDPParser unchanged; none of it is interpreted here.
		udpParser.DidRecieveUDPMessage(message, remoteEndPoint);
    }

    public void SendLEDEffects(byte[] bytes)
    {
		shouldSave = true;
        tcpClient.BeginSend(Commands.SET_LED_EFFECT(bytes));
    }

    public void GetSensorStatus()
	{
		tcpClient.BeginSend(new byte[] { Commands.SENSORSTAT_REQUEST_ID });
	}

	public void SendCPUTempRequest()
	{
		tcpClient.BeginSend(new byte[] { Commands.CPUINFO_REQUEST_ID });
	}

	public void ToggleYawLimit () {
		// Does nothing without a live connection; otherwise the toggle decides both the value sent
		// and whether both yaw sliders can be used.
		if (state == ConfigState.Initial || state == ConfigState.Disconnecting) {
			return;
		}

		tcpClient.BeginSend (Commands.SET_HAS_YAW_LIMIT (yawToggle.isOn));
		yawReturnSlider.interactable = yawToggle.isOn;
		yawLimitSlider.interactable = yawToggle.isOn;
		shouldSave = true;
	}

	public void ToggleBuzzer()
	{
		if (state == ConfigState.Initial || state == ConfigState.Disconnecting)
		{
			return;
		}

		// If this runs while a BUZZER reply is being written into the vibration slider, nothing is
		// sent; otherwise the toggle state and the vibration limit go together in one command.
		if (sliderCallbackShouldBeTriggered)
		{
			tcpClient.BeginSend(Commands.SET_HAS_BUZZER(buzzerToggle.isOn, (byte)vibrationLimitSlider.value));
			shouldSave = true;
		}
	}

	public void LimitChanged (string slidertype) {
		if (state == ConfigState.Initial || state == ConfigState.Disconnecting)
		{
			return;
		}

		if (sliderCallbackShouldBeTriggered)
		{
			SliderType st;
			// The string is parsed into SliderType and the slider's value rounded to two places;
			// for example 12.3456 becomes 12.35, and the yaw limit then sends 12 after the int
			// cast.
			Enum.TryParse<SliderType>(slidertype, out st);
			var value = (float)Math.Round(sliders[st].value, 2);
			switch (st)
			{
				case	SliderType.ROLL:
				case	SliderType.PITCH_F:
				case	SliderType.PITCH_B:
						SetTiltLimits();
						break;
				case SliderType.POWER:
					tcpClient.BeginSend(Commands.SET_MAX_POWER(GetPower()));
					break;
				case SliderType.LIMIT:
					tcpClient.BeginSend(Commands.SET_YAW_LIMIT((int)value));
					break;
				case SliderType.RETURN:
					tcpClient.BeginSend(Commands.SET_YAW_RETURN_LIMIT(value));
					break;
				default:
					break;
			}

			shouldSave = true;
		}
	}

	public void SetTiltLimits()
	{
		// All three tilt limits are sent together, truncated to whole numbers, whichever of the
		// sliders moved.
		tcpClient.BeginSend(Commands.SET_TILT_LIMITS((int)pitchBackSlider.value, (int)pitchForwardSlider.value, (int)rollLimitSlider.value));
	}

	public void SetDeviceName (string name) {
		tcpClient.BeginSend (Commands.SET_DEVICE_NAME (name));
	}

	public void Calibrate (bool allAxis) {
		if (state == ConfigState.Initial || state == ConfigState.Disconnecting) {
			return;
		} 
		// The local flag is cleared before the request goes out, so StartDevice stops blocking
		// even if the device never confirms.
		device.CalibrationNeeded = false;

		tcpClient.BeginSend(new byte[]{ Commands.CALIBRATE[0], (byte)(allAxis ? 1 : 0) });
	}

    public void FlagForCalibration()
    {
        this.tcpClient.BeginSend(Commands.FLAG_CALIBRATION(true));
		// The local flag is set together with the request, and the flag is persisted through the
		// next save.
		device.CalibrationNeeded = true;
		shouldSave = true;
    }

    public void AutoCalibrate()
    {
		if (state == ConfigState.Initial || state == ConfigState.Disconnecting)
		{
			return;
		}

		// Sends the CALIBRATE id with 2 as the second byte, where Calibrate sends 1 or 0.
		tcpClient.BeginSend(new byte[] { Commands.CALIBRATE[0], 2 });
	}

	public void EmergencyStop()
	{
		UnityEngine.Debug.Log("Emergency Button Pressed");
		if (state == ConfigState.Initial)
		{
			return;
		}
		// Sends the bare STOP command without the park byte and leaves the state alone; only the
		// STOP reply moves it back to Connected.
		tcpClient.BeginSend(Commands.STOP);

		if (callbackTimeouts.startTimeout != null)
		{
			StopCoroutine(callbackTimeouts.startTimeout);
			callbackTimeouts.startTimeout = null;
		}

		if (callbackTimeouts.stopTimeout != null)
		{
			StopCoroutine(callbackTimeouts.stopTimeout);
			callbackTimeouts.stopTimeout = null;
		}

		// Pending start and stop callbacks are dropped, so a later reply or timeout fires neither.
		if (callBacks.startSuccess != null)
		{
			callBacks.startSuccess = null;
			callBacks.startError = null;
		}

		if (callBacks.stopSuccess != null)
		{
			callBacks.stopSuccess = null;
			callBacks.stopError = null;
		}
	}

	public void GetSimulatorParameters()
	{
		if (state != ConfigState.Initial && state != ConfigState.Disconnecting)
		{
			tcpClient.BeginSend(Commands.GET_ALL_APP_PARAMS);
		}
	}

	public void GetControlModes()
    {
		if (state != ConfigState.Initial && state != ConfigState.Disconnecting)
		{
			Debug.Log("Requesting PIDs..");
			tcpClient.BeginSend(Commands.GET_MODES);
		}
	}

	public void GetControlModeDetails(byte id)
    {
		if (state != ConfigState.Initial && state != ConfigState.Disconnecting)
		{
			tcpClient.BeginSend(Commands.GET_PID_PARAMS(id));
		}
	}

	public void SetGameMode(byte id)
	{
		if (state != ConfigState.Initial && state != ConfigState.Disconnecting)
		{
			tcpClient.BeginSend(Commands.SET_GAME_MODE(id));
		}
	}

	public void SetPIDParamsForControlMode(ControlMode controlMode)
	{
		if (state != ConfigState.Initial && state != ConfigState.Disconnecting)
		{
			tcpClient.BeginSend(Commands.SET_PID_PARAMS(controlMode.id, controlMode.name, controlMode.yawP, controlMode.yawI, controlMode.yawD,
				controlMode.pitchP, controlMode.pitchI, controlMode.pitchD, controlMode.rollP, controlMode.rollI, controlMode.rollD, (byte)controlMode.dOffset));
		}
	}

	public void SetNewControlMode(ControlMode controlMode)
	{
		if (state != ConfigState.Initial && state != ConfigState.Disconnecting)
		{
			tcpClient.BeginSend(Commands.NEW_PID_PARAMS(controlMode.name, controlMode.yawP, controlMode.yawI, controlMode.yawD,
				controlMode.pitchP, controlMode.pitchI, controlMode.pitchD, controlMode.rollP, controlMode.rollI, controlMode.rollD, (byte)controlMode.dOffset));
		}
	}

	public void DeleteControlMode(byte id)
    {
		if (state != ConfigState.Initial && state != ConfigState.Disconnecting)
		{
			tcpClient.BeginSend(Commands.DELETE_GAME_MODE(id));
		}
	}

	public void SaveSettings () {
		// Nothing is sent unless some setting has changed since the last save and a device is
		// connected.
		if (state != ConfigState.Initial && state != ConfigState.Disconnecting && shouldSave)
		{
			Debug.Log("sending save");
			tcpClient.BeginSend(Commands.SAVE_SETTINGS);
			shouldSave = false;

			saving.SetActive(true);
			// The saving indicator is shown for one second, whatever the device answers.
			StartCoroutine(CoroutineUtils.DelaySeconds(() =>
			{
				saving.SetActive(false);
			}, 1f));
		}
	}

	public void ShutDownSimulator()
    {
		if (state != ConfigState.Initial && state != ConfigState.Disconnecting)
		{
			tcpClient.BeginSend(Commands.SHUT_DOWN(false));
		}
	}

	public void RepairIMU()
    {
		if (state != ConfigState.Initial && state != ConfigState.Disconnecting)
		{
			// Devices below version 44 get a warning instead of the pairing dialog.
			if (this.device.Version < 44)
			{
				ErrorScreen.Instance().ShowWarning("Not supported", "Not supported by this device");
                return;
			}
			DialogScript.Instance.Show(LocaleDropdown.GetString("imupairrequest"), (s) => {

				this.tcpClient.BeginSend(Commands.REPAIR_IMU());

			});
		}
	}

	public void RestartButtonPressed()
    {
		DialogScript.Instance.Show(LocaleDropdown.GetString("restartsim"), (s) => {
			this.RestartSimulator();
		});
    }

	public void RestartSimulator()
	{
		if (state != ConfigState.Initial && state != ConfigState.Disconnecting)
		{
			// SHUT_DOWN(true) restarts the device while ShutDownSimulator sends false; the app
			// goes to discovery at once without waiting for a reply.
			tcpClient.BeginSend(Commands.SHUT_DOWN(true));
			ScreenManager.ChangeScreen(ScreenType.discovery);
			ErrorScreen.Instance().ShowInfo(LocaleDropdown.GetString("pleasewait"), LocaleDropdown.GetString("simrestarting"));
		}
	}

	public void RestartApplication()
	{
		udpClient?.StopListening();
		tcpClient.CloseConnection();
		// Networking is stopped first, and the active scene is reloaded a tenth of a second later.
		StartCoroutine(CoroutineUtils.DelaySeconds(() =>
		{
			SceneManager.LoadScene(SceneManager.GetActiveScene().name);
		}, .1f));
	}

	public void SetState (ConfigState newState) {
		// Setting the current state again does nothing, so the delegate is not notified twice.
		if (state == newState)
		{
			return;
		}

		Debug.Log("CHANGED STATE TO " + newState);
		state = newState;

		if (newState == ConfigState.Initial)
		{
			startStopButton.GetComponentInChildren<Text>().text = "...";
			heartbeatManager.ResetState();
			// Once device is null, code that reads device must wait for the next check-in.
			device = null;

			if (tcpClient.Connected)
			{
				tcpClient.CloseConnection();
			}
			sliderValueIsInInitialSetState = true;
            sliderCallbackShouldBeTriggered = true;
		}

		// The delegate is notified after every real change, including the reset to Initial.
		if (ConfigDelegate != null)
        {
			ConfigDelegate.ControllerStateChanged(newState);
        }
	}

	private IEnumerator ResponseTimeout(Action<string> onError) {

		// Without an error callback the coroutine ends at once, so the stored handle never fires
		// anything.
		if (onError == null) {
			yield break;
		}
		yield return new WaitForSeconds (5f);

		onError ("Command timeout");
	}

	/// <summary>
	/// Maps angles from 180 up to negative values; for example 270 becomes -90, while 90 stays 90.
	/// </summary>
	float SignedForm(float angle) {
		if (angle >= 180f) {
			return -360f + angle;
		}
		return angle;
	}

	/// <summary>
	/// The inverse of SignedForm for negative input; for example -90 becomes 270.
	/// </summary>
	float UnsignedForm(float angle) {
		if (angle < 0) {
			return 360f + angle;
		}
		return angle;
	}

    public void SendParkingSettings(float yaw, float pitch, float roll, float time, bool autopark)
    {
        Debug.Log("sending parking request");
		tcpClient.BeginSend(Commands.PARKING_SETTING(yaw, pitch, roll, time, autopark));
		shouldSave = true;

    }
	public void SendTractionControlSettings(byte minPWM, byte percent, byte offsetIncrease, byte offsetDecrease)
	{
		// The request goes out only for YAW1, but settings are marked for saving either way.
		if (device.DeviceType == DeviceType.YAW1)
			tcpClient.BeginSend(Commands.TCS_SETTING(minPWM, percent, offsetIncrease, offsetDecrease));
		shouldSave = true;
	}

	public void SendIntervalSettings(byte telemetry, byte udp)
	{
		if(device.DeviceType == DeviceType.YAW2)
			tcpClient.BeginSend(Commands.INTERVAL_SETTING(telemetry, udp));
		shouldSave = true;
	}

	public void SendLagCompensationSettings(bool set, bool enable = false, int time = 0, float distance = 0)
	{
		if (device.DeviceType == DeviceType.YAW2)
			tcpClient.BeginSend(Commands.LAGCOMPENSATION_SETTING(set, enable, time, distance));
	}

	public void SendDriftCorrectionSettings(bool enabled, byte historySize, byte accuSize, byte strictness)
	{
		tcpClient.BeginSend(Commands.DRIFTCORRECTION_SETTING(enabled, historySize, accuSize, strictness));
		shouldSave = true;
	}

	public void GetSystemInfo()
	{
		tcpClient.BeginSend(Commands.GET_SYSTEM_INFO());
	}

	/// <summary>
	/// Requests are spaced half a second apart; for YAW1 the all-zero traction and drift sends also
	/// set shouldSave, so the next SaveSettings after connecting sends SAVE_SETTINGS.
	/// </summary>
	IEnumerator GetSystemInfos()
    {
		var wait = new WaitForSeconds(.5f);
		GetSystemInfo();
        yield return wait;
		if (device.DeviceType == DeviceType.YAW1)
		{
			SendTractionControlSettings(0, 0, 0, 0);
			yield return wait;
		}
       
        if (device.DeviceType == DeviceType.YAW1)
		{
			SendDriftCorrectionSettings(false, 0, 0, 0);
			yield return wait;
		}
        if (device.DeviceType == DeviceType.YAW2)
        {
			GetSimulatorState();
        }
	}

    public void SendCalibrationState(bool set)
    {
        tcpClient.BeginSend(Commands.CALIBRATIONSTATE_COMMAND(set));
    }

	public void SendTelemetryUpload()
	{
		if (state == ConfigState.Started)
		{
			ErrorScreen.Instance().ShowWarning(LocaleDropdown.GetString("devicestarted"), LocaleDropdown.GetString("pleasestopdevice"));
			return;
		}
		DialogScript.Instance.Show(LocaleDropdown.GetString("telemetryupload"), (s) => {

			// Strips every character outside letters, digits, underscore and dot; for example "my
			// run!.csv" becomes "myrun.csv".
			var filename = Regex.Replace(s, @"[^a-zA-Z0-9_.]+", "");
			this.tcpClient.BeginSend(Commands.TELEMETRY_UPLOAD(filename));
			// Stays busy until a GET_ZOH_DATA reply clears the flag; the overlay is given 30
			// seconds.
			HeartbeatManager.deviceBusy = true;
			FullscreenLoad.Show(LocaleDropdown.GetString("uploadingtelemetry"), 30f);

		}, null, true);
	}

	public void TelemetryRequest(byte page)
	{
		tcpClient.BeginSend(Commands.TELEMETRY_REQUEST(page));
	}

	public void TelemetryAutosave(bool on)
	{
		tcpClient.BeginSend(Commands.TELEMETRY_AUTOSAVE(on));
		shouldSave = true;
	}

	public void TelemetryManualsave()
	{
		tcpClient.BeginSend(Commands.TELEMETRY_MANUALSAVE());
		DialogScript.Instance.Show(LocaleDropdown.GetString("opentmanager"), (a) => {
			telemetryMgr.gameObject.SetActive(true);
		});

	}

	public void TelemetryCommand(string file, Commands.TelemetryCommandEnum cmd)
	{
		tcpClient.BeginSend(Commands.TELEMETRY_CMD(cmd, file));
	}

	public void TelemetryUpload(string file, string msg)
	{
		tcpClient.BeginSend(Commands.TELEMETRY_UPLOAD(file, msg));
	}

	public void TelemetryDeleteAll()
	{
		tcpClient.BeginSend(Commands.TELEMETRY_CMD(Commands.TelemetryCommandEnum.Clear));
	}

	public void SendSmartplugIP(bool set, SmartplugType type = SmartplugType.OFF, string ip = "")
	{
		tcpClient.BeginSend(Commands.SMARTPLUG(set, type, ip));
	}

    public void RegisterAsDebugger(bool enable)
    {
		UnityEngine.Debug.Log("registering debug: " + enable);
		tcpClient.BeginSend(Commands.REGISTER_DEBUG(enable));
    }

	public void KickGame()
	{
		DialogScript.Instance.Show("Close connection to active game?", (a) => {

			tcpClient.BeginSend(Commands.KICK_GAME);

		});
	}

	public void OnPlatformChecked(bool c)
    {
		UnityEngine.Debug.Log("Onplatform changed: " + c);
		// With the box checked the forward pitch range goes up to 35, otherwise to 12.
		if(c)
        {
			this.pitchForwardSlider.maxValue = 35;
			return;
        }
		this.pitchForwardSlider.maxValue = 12;
	}

    public void SendLicense()
    {
		FullscreenLoad.Show("Checking license..", 10f);
		var key = licenseInput.text;
		tcpClient.BeginSend(Commands.LICENSE_SETUP(key));
    }

	public void CallStartEvents()
    {
		onStart.Invoke();
	}

	public void CallStopEvents()
    {
		onStop.Invoke();
    }

	public void OpenGameEngine()
    {
		try
		{
			// The executable path is the first line of a file under the user's documents folder; a
			// missing file or a failed launch ends in the catch below.
			StreamReader sr = new StreamReader(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) + "/DalvoLio_GameEngine" + "/EXECUTABLE_PATH");
			string location = sr.ReadLine();
			sr.Close();


			// Double quotes are removed from the device name so it can't break the quoted
			// argument; for example a name of Sim "A" is passed as -name "Sim A".
			Process.Start(location, "-name \"" + (device.Name ?? "").Replace("\"", "") + "\" -ip " + device.IPAddress);
		}catch(Exception)
        {
			ErrorScreen.Instance().ShowError(LocaleDropdown.GetString("error"), LocaleDropdown.GetString("cantfindge"));
		}
	}

	public float[] GetLimits()
    {
		// Order is yaw, pitch forward, pitch back, roll; with the yaw limit off, the yaw entry is
		// 180.
		return new float[] { HasYawLimit() ? yawLimitSlider.value : 180f, pitchForwardSlider.value, pitchBackSlider.value, rollLimitSlider.value };
    }

	public void ResetLayout()
    {
		LayoutSelector.ForgetLayout();
    }

	public static void StartActivity(String activity) {
	}

	/// <summary>
	/// Success and error callbacks are kept in pairs per request, and both of a pair are cleared
	/// together once the success callback has run.
	/// </summary>
	private struct CallBacks
	{
		public Action connectingSuccess;
		public Action<string> connectingError;
		public Action startSuccess;
		public Action<string> startError;
		public Action stopSuccess;
		public Action<string> stopError;
		public Action exitSuccess;
		public Action<string> exitError;
	}

	/// <summary>
	/// Handles of the running ResponseTimeout coroutines; each is stopped and set to null when its
	/// matching reply arrives.
	/// </summary>
	private struct CallbackTimeouts
	{
		public Coroutine connectingTimeout;
		public Coroutine startTimeout;
		public Coroutine stopTimeout;
		public Coroutine exitTimeout;
		public Coroutine tcpConnectionAttemptTimeout;
	}
}
