/*
 * Shows parking yaw, pitch and roll on sliders plus a delay chosen from a dropdown, converting
 * between milliseconds and option labels.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Globalization;

public class ParkWindow : MonoBehaviour
{
    [SerializeField]
    private Slider yaw;

    [SerializeField]
    private Slider pitch;

    [SerializeField]
    private Slider roll;

    [SerializeField]
    private Dropdown time;

    [SerializeField]
    private Toggle enabledToggle;

    public void GotSetting(float yaw, float pitch, float roll, float time, bool autopark)
    {
        // A positive time switches the toggle on, and zero or less switches it off.
        if(time > 0)
        {
            this.enabledToggle.isOn = true;
        }
        else
        {
            this.enabledToggle.isOn = false;
        }

        this.yaw.value = yaw;
        this.pitch.value = pitch;
        this.roll.value = roll;
        // Picks the option whose label is the seconds value plus "s", e.g. 3000 ms matches "3s";
        // without a match FindIndex gives -1.
        this.time.value = this.time.options.FindIndex(i => i.text.Equals((time / 1000).ToString(CultureInfo.InvariantCulture) + "s"));
    }

    public void Show()
    {
        Debug.Log("requesting parking parameters..");
        // Sends -1 for every value and then opens the window.
        ConfigManager.Instance().SendParkingSettings(-1.0f, -1.0f, -1.0f, -1.0f, false);
        this.gameObject.SetActive(true);
    }

    public void Save()
    {
        ConfigManager.Instance().SendParkingSettings(
            this.yaw.value, 
            this.pitch.value, 
            this.roll.value, 
            this.enabledToggle.isOn ? 1000.0f * float.Parse(this.time.options[this.time.value].text.Replace("s", ""), CultureInfo.InvariantCulture) : 0.0f,
            false);
    }


}
