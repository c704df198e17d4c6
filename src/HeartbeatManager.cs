/*
 * Drives the connection UI from heartbeat messages and polls the device while connected. Update
 * counts down three timers only while ConfigManager is Connected or Started. Every 5 s it saves
 * settings and asks for CPU temperature, every 15 s (the first after 2 s) it asks for Wi-Fi
 * strength, and when no heartbeat arrives within the stored timeout it disconnects and shows a
 * lost-connection error. GotHeartbeat rearms that timeout and maps the sim status string onto a
 * ConfigState, a device state and the start/stop button's text, colour and interactivity. Static
 * flags expose in-game and tracker status to other code.
 */
using System.Text;
using System.Net.Sockets;
using UnityEngine;
using UnityEngine.UI;
using DalvoLio;

public class HeartbeatManager : MonoBehaviour
{
    [SerializeField]
    private GameObject inGame;
    [SerializeField]
    private Text ingameText;
    [SerializeField]
    private Button startStopButton;
    [SerializeField]
    private Button parkButton;
    private Animation startStopAnim;
    [SerializeField]
    private Button calibrateButton;
    [SerializeField]
    private Color START;
    [SerializeField]
    private Color STOP;
    [SerializeField]
    private Color EMERGENCY;
    [SerializeField]
    private Color PARKING;
    [SerializeField]
    private Color ROCKING;
    [SerializeField]
    private Color EMERGENCYSWITCH;

    /// <summary>
    /// Static so other components can read these flags without a reference to this manager.
    /// </summary>
    public static bool deviceBusy = false;
    public static bool INGAME = false;
    public static bool TRACKER_ONLINE = false;
    private float saveTimer = 5.0f;
    private float wifiTimer = 2.0f;

    [SerializeField]
    private GameObject[] toEnableWhenInGame;
    [SerializeField]
    private GameObject[] toEnableWhenStarted;
    [SerializeField]
    private GameObject gameEngineButton;

    /// <summary>
    /// Seconds left before the connection counts as lost; GotHeartbeat and ResetTimeout refill it.
    /// </summary>
    private float previousHeartbeatTimer = 5.0f;

    [SerializeField]
    private Dropdown timeoutDropdown;

    private void Awake()
    {
        startStopAnim = startStopButton.GetComponent<Animation>();
        float timeout = PlayerPrefs.GetFloat("TIMEOUT", 10f);
        if (timeout == 0)
        {
            timeoutDropdown.value = 0;
        }
        // The cast binds before the division, so a stored 30f gives index 3 and 25f gives index 2.
        timeoutDropdown.value = (int)timeout / 10;
    }

    void Update()
    {
        // Outside these two states no timer moves, so each one resumes from where it stopped.
        if(ConfigManager.Instance().State == ConfigState.Connected || ConfigManager.Instance().State == ConfigState.Started)
        {
            saveTimer -= Time.deltaTime;
            wifiTimer -= Time.deltaTime;
            previousHeartbeatTimer -= Time.deltaTime;

            if (saveTimer <= 0)
            {
                ConfigManager.Instance().SaveSettings();
                saveTimer = 5.0f;

                ConfigManager.Instance().SendCPUTempRequest();
            }

            if (wifiTimer <= 0)
            {
                ConfigManager.Instance().GetWifiStrength();
                wifiTimer = 15.0f;
            }

            // A stored timeout of 0 turns this watchdog off, while the other timers keep running.
            if (previousHeartbeatTimer <= 0 && PlayerPrefs.GetFloat("TIMEOUT", 10f) != 0)
            {
                ConfigManager.Instance().Disconnect();
                ErrorScreen.Instance().Show(MessageType.Error, LocaleDropdown.GetString("error"), LocaleDropdown.GetString("connectionlost"));
            }
        }
    }

    public void TimeoutDropdownSelected(int index)
    {
        // Dropdown index times ten seconds, e.g. index 2 stores 20 and index 0 stores 0, which
        // disables the timeout.
        float timeout = index * 10;
        PlayerPrefs.SetFloat("TIMEOUT", timeout);
        PlayerPrefs.Save();
    }

    public void GotHeartbeat(bool inGame, string simStat, string gameName)
    {
        // Each heartbeat refills the watchdog from the stored timeout, not from a fixed value.
        this.previousHeartbeatTimer = PlayerPrefs.GetFloat("TIMEOUT", 10f);
        HeartbeatManager.INGAME = inGame;

        if(inGame)
        {
            // The in-game text is only written when inGame is true, so it keeps its last game name
            // otherwise.
            ingameText.text = LocaleDropdown.GetString("ingame") + gameName;
        }

        foreach(var o in toEnableWhenInGame)
        {
            o.SetActive(HeartbeatManager.INGAME);
        }

        // Enable start by gameengine button if name is GAMEENGINE_NAME
        this.gameEngineButton.SetActive(inGame && gameName == GAMEENGINE_NAME);

        // Cases that don't set these, such as "calibration", leave the button text empty and its
        // colour black.
        string txt = string.Empty;
        Color color = Color.black;

        // Everything above runs on every heartbeat, while the state and button update below runs
        // only when the status string changes.
        if (simStat == prev)
        {
            return;
        }

        // The emergency cases and the default case keep this Connected value.
        ConfigState state = ConfigState.Connected;
        switch (simStat)
        {
            case "calibration":
                state = ConfigState.Calibrating;
                startStopAnim.enabled = true;
                break;

            case "Rockingchair":
                state = ConfigState.Rocking;
                txt = LocaleDropdown.GetString("stopbtn");
                color = ROCKING;
                startStopButton.interactable = true;
                startStopAnim.enabled = false;
                break;

            case "simulation mode":
                ConfigManager.Instance().DeviceState = DeviceState.STARTED;
                state = ConfigState.Started;
                txt = LocaleDropdown.GetString("stopbtn");
                color = STOP;
                calibrateButton.interactable = false;
                startStopButton.interactable = true;
                TRACKER_ONLINE = true;
                startStopAnim.enabled = false;
                parkButton.gameObject.SetActive(true);
                break;

            case "disabled":
                state = ConfigState.Connected;
                ConfigManager.Instance().DeviceState = DeviceState.STOPPED;
                txt = "START";
                color = START;
                parkButton.gameObject.SetActive(false);
                startStopAnim.enabled = false;
                calibrateButton.interactable = true;
                startStopButton.interactable = true;
                TRACKER_ONLINE = true;
                break;

            case "parking":
                state = ConfigState.Parked;
                ConfigManager.Instance().DeviceState = DeviceState.PARKING;
                txt = LocaleDropdown.GetString("parking");
                color = PARKING;
                parkButton.gameObject.SetActive(false);
                startStopAnim.enabled = true;
                startStopButton.interactable = true;
                break;

            case "emergency mode":
                ConfigManager.Instance().DeviceState = DeviceState.NOTRACKER;
                // Tracker devices show "notracker" and get their start and calibrate buttons
                // disabled; every other device type shows "nosensor" and keeps both enabled.
                txt = ConfigManager.Instance().Device.DeviceType == DeviceType.TRACKER ? LocaleDropdown.GetString("notracker") : LocaleDropdown.GetString("nosensor");
                color = EMERGENCY;
                parkButton.gameObject.SetActive(false);
                calibrateButton.interactable = ConfigManager.Instance().Device.DeviceType != DeviceType.TRACKER;
                startStopButton.interactable = ConfigManager.Instance().Device.DeviceType != DeviceType.TRACKER;
                TRACKER_ONLINE = false;
                startStopAnim.enabled = true;
                break;
            case "emergency switch":
                ConfigManager.Instance().DeviceState = DeviceState.EMERGENCYSWITCH;
                txt = LocaleDropdown.GetString("emergencyswitch");
                color = EMERGENCYSWITCH;
                startStopAnim.enabled = true;
                parkButton.gameObject.SetActive(false);
                calibrateButton.interactable = true;
                startStopButton.interactable = true;
                break;
            // An unknown status is shown verbatim on the button, for example "xyz" becomes the
            // button text.
            default:
                txt = simStat;
                TRACKER_ONLINE = true;
                break;
        }

        foreach (GameObject g in toEnableWhenStarted)
            g.SetActive(state == ConfigState.Started);

        // The state goes to both ConfigManager and the status bar, and prev is stored only after
        // that, so the same status is not applied twice.
        ConfigManager.Instance().SetState(state);
        StatusBar.Instance().ChangeStatus(state);
        prev = simStat;

        startStopButton.GetComponentInChildren<Text>().text = txt;
        startStopButton.GetComponent<Image>().color = color;
    }

    public void ResetState()
    {
        // Clearing prev makes the next heartbeat reapply its status even if it matches the last
        // one.
        prev = "";
    }

    public void ResetTimeout()
    {
        // Always sets 10 s here, whatever timeout is stored.
        previousHeartbeatTimer = 10.0f;
    }
    [SerializeField]
    private string GAMEENGINE_NAME = "DalvoLio GameEngine";
    private string prev = "";
}
