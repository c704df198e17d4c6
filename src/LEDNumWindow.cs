/*
 * While enabled, sends a test pattern to the configured device over UDP every 0.1 s: LED 0 and the
 * LED at the slider value are white, and the LED at half that value is cyan. Apply copies the
 * slider value into ledInput and resends through LEDScript. Disabling sets stop, which ends the
 * loop, and closes the client.
 */
using System.Net;
using System.Net.Sockets;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class LEDNumWindow : MonoBehaviour
{
    private UdpClient client;
    private Coroutine sendRoutine;
    private Color[] colors = new Color[200];
    private bool stop = false;

    [SerializeField]
    private ExtendedSlider numSlider;
    [SerializeField]
    private InputField ledInput;
    [SerializeField]
    private LEDScript ledScript;
    void OnEnable()
    {
        client = new UdpClient();
        // ledInput must hold an integer when the window opens; it seeds the slider.
        numSlider.SetValue(int.Parse(ledInput.text));
        numSlider.SetText(ledInput.text);
        stop = false;
        sendRoutine = StartCoroutine(SendLED());
    }
    void OnDisable()
    {
        stop = true;
        client.Close();
        client = null;
    }

    IEnumerator SendLED()
    {
        WaitForSeconds waitforsec = new WaitForSeconds(0.1f);
        while (!stop)
        {
            for (int i = 0; i < colors.Length; i++)
            {
                colors[i] = Color.black;
            }
            colors[0] = Color.white;
            // Slider value 60 lights indices 0 and 59 white and index 30 cyan.
            colors[(int)numSlider.SliderComponent.value - 1] = Color.white;
            colors[(int)numSlider.SliderComponent.value / 2] = Color.cyan;
            // Three header bytes, then three bytes for each of the 200 LEDs in green, red, blue
            // order.
            byte[] sendbuffer = new byte[3 + (3 * 200)];
            sendbuffer[0] = 178; sendbuffer[1] = 1; sendbuffer[2] = 1;
            int curr = 3;
            for (int i = 0; i < colors.Length; i++)
            {
                sendbuffer[curr] = (byte)(colors[i].g * 255);
                sendbuffer[curr + 1] = (byte)(colors[i].r * 255);
                sendbuffer[curr + 2] = (byte)(colors[i].b * 255);
                curr += 3;
            }
            client.Send(sendbuffer, sendbuffer.Length, ConfigManager.Instance().Device.IPAddress.ToString(), YawDevice.UDP_PORT);
            yield return waitforsec;
        }
    }
    public void Apply()
    {
        ledInput.text = ((int)numSlider.SliderComponent.value).ToString();
        ledScript.Send();
    }
}
