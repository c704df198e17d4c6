/*
 * Edits lag compensation through a toggle and two text fields, reading from and writing to
 * ConfigManager.
 */
using UnityEngine;
using UnityEngine.UI;

public class LagCompensation : MonoBehaviour
{
    [SerializeField]
    private InputField timeInput;
    [SerializeField]
    private InputField distInput;
    [SerializeField]
    private Toggle enableBtn;

    private bool shouldSend = true;

    private void Awake()
    {
        // Fetch runs two seconds after Awake instead of straight away.
        StartCoroutine(CoroutineUtils.DelaySeconds(() => this.Fetch(), 2f));
    }

    public void Fetch()
    {
        // The first argument is false here and true in SendSettings; this call carries no real
        // values.
        ConfigManager.Instance().SendLagCompensationSettings(false, false, 0, 0f);
    }

    public void GotSetting(bool enabled, int time, float distance)
    {
        // Blocks SendSettings while the fields are set from code, since those changes can raise
        // the UI callbacks.
        this.shouldSend = false;
        this.enableBtn.isOn = enabled;
        timeInput.text = time.ToString();
        distInput.text = distance.ToString();
        this.shouldSend = true;
    }   

    public void SendSettings()
    {
        if (!this.shouldSend)
            return;

        float newDistance;
        int newTime;

        // Both fields must parse; if either fails, nothing is sent and Fetch runs again.
        if (float.TryParse(this.distInput.text, out newDistance) && int.TryParse(this.timeInput.text, out newTime))
        {
            ConfigManager.Instance().SendLagCompensationSettings(true, this.enableBtn.isOn, newTime, newDistance);
        }
        else
        {
            Debug.LogError("LagCompensation format error!");
            this.Fetch();
        }
    }
}
