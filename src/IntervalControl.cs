/*
 * Shows and edits two interval settings through sliders and pushes changes to ConfigManager.
 */
using UnityEngine;
using UnityEngine.UI;

public class IntervalControl : MonoBehaviour
{
    [SerializeField]
    private Slider telemetrySlider;
    [SerializeField]
    private Slider udpSlider;
    [SerializeField]
    private Text telemetryText;
    [SerializeField]
    private Text udpText;

    private bool shouldSend = false;

    private void OnEnable()
    {
        Fetch();
    }

    public void GotSetting(byte telemetry, byte udp)
    {
        // shouldSend is cleared while the sliders are set from code, so OnSliderChange updates the
        // labels without sending the values back.
        this.shouldSend = false;
        // The slider stores 5 minus the byte; a byte of 2 gives slider 3, and the label shows 100
        // / 2 = 50.
        telemetrySlider.value = 5 - telemetry;
        udpSlider.value = udp;
        UpdateTexts();
        this.shouldSend = true;
    }

    private void UpdateTexts()
    {
        telemetryText.text = string.Format("{0:0}", (100f / (5f - telemetrySlider.value)));
        // The UDP label is 25 times the slider, e.g. 4 gives "100".
        udpText.text = string.Format("{0}", 25f * udpSlider.value);
    }

    public void OnSliderChange()
    {
        UpdateTexts();

        if(shouldSend)
        {
            ConfigManager.Instance().SendIntervalSettings((byte)(5f - telemetrySlider.value), (byte)udpSlider.value);
        }
    }

    public void Fetch()
    {
        // Called on every enable and sends zeros through the same call that OnSliderChange uses.
        ConfigManager.Instance().SendIntervalSettings(0, 0);
    }
}
