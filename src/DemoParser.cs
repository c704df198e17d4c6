/*
 * Streams orientation, vibration and fan values to a motion device over UDP in one of three modes.
 * RIDE reads angles from a tracker moved by an animation, RANDOM moves the tracker through random
 * tilts in coroutines, and MANUAL scales slider values by limits from ConfigManager. FixedUpdate
 * builds and sends one text packet per physics step while the sending flag is set. StartSending
 * starts the device and resolves the endpoint; StopSending resets the outputs, stops the
 * coroutines and sends a zero-angle packet from both StopDevice callbacks.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System.Threading;
using System.Text;
using System.Net.Sockets;
using System.Net;
using UnityEngine.UI;
using System.Globalization;

public class DemoParser : MonoBehaviour
{
    /// <summary>
    /// DISABLED means no mode is streaming.
    /// </summary>
    enum Mode {DISABLED, MANUAL, RIDE, RANDOM }

    /// <summary>
    /// One unbound client used for every send; each Send names the endpoint.
    /// </summary>
    UdpClient client = new UdpClient();
    [SerializeField]
    float yawSensitivity = .5f;
    /// <summary>
    /// Seconds each random tilt takes; changed from the dropdown.
    /// </summary>
    float interpolate_time = 2f;

    private float newYawSliderValue;
    /// <summary>
    /// Angles sent in the packet: y is yaw, x is pitch and z is roll.
    /// </summary>
    public Vector3 vektor;
    public AnimationClip demos;
    Thread parseThread;

    [SerializeField]
    ConfigManager config;

    [SerializeField]
    GameObject blocker;

    Vector3 ParsedData;

    IPEndPoint endpoint;
    bool sending = false;
    [SerializeField]
    Transform tracker;
    /// <summary>
    /// Last random target as Euler angles; RandomGenerator resets the tracker to it at the start of
    /// a run.
    /// </summary>
    Vector3 randomDest = Vector3.zero;

    [Header("Buttons")]
    [SerializeField]
    Button testRide;
    [SerializeField]
    Button exit;
    [SerializeField]
    Button manual;
    [SerializeField]
    Button random;

    [SerializeField]
    Animator animator;
    [SerializeField]
    AnimEnded animManager;

    [Header("Sliders")]
    [SerializeField]
    ExtendedSlider yaw;
    [SerializeField]
    ExtendedSlider pitch;
    [SerializeField]
    ExtendedSlider roll;
    [SerializeField]
    Slider sAmp;
    [SerializeField]
    Slider sHz;
    [SerializeField]
    Slider sFan;
    public int amp;
    public int hz;
    public int fan;

    Mode mode = Mode.DISABLED;

    [SerializeField]
    TMPro.TMP_Dropdown interpolateDropdown;
    [SerializeField]
    Toggle randomYaw;
    [SerializeField]
    Toggle tiltControl;

    float randomYawAngle;
    float randomYawAngleTarget;

    /// <summary>
    /// Ignored while already sending.
    /// </summary>
    public void TestRide()
    {
        if (!sending)
        {
            mode = Mode.RIDE;
            StartSending();
            DisableSliders();
        }
    }

    public void ManualRide()
    {

        if (!sending)
        {
            mode = Mode.MANUAL;
            StartSending();
            EnableSliders();
        }
    }

    /// <summary>
    /// The mode is set and sending started only when the dialog is confirmed.
    /// </summary>
    public void RandomRide()
    {

        DialogScript.Instance.Show(LocaleDropdown.GetString("randommovement"), delegate
        {
            if (!sending)
            {
                mode = Mode.RANDOM;
                StartSending();
            }
        }, null);
    }
    public void StartSending()
    {
        ConfigManager.Instance().StartDevice();
        testRide.gameObject.SetActive(false);
        manual.gameObject.SetActive(false);
        random.gameObject.SetActive(false);
        exit.gameObject.SetActive(true);
        sending = true;

        try
        {
            // If the device address cannot be read, the error is ignored and endpoint keeps its
            // earlier value.
            endpoint = new IPEndPoint(ConfigManager.Instance().Device.IPAddress, YawDevice.UDP_PORT);
        }
        catch
        {
        }

        if (mode == Mode.RIDE)
        {
            animator.enabled = true;
            animator.Play("ride");
            animManager.Started();
        }
        else
        if (mode == Mode.RANDOM)
        {
            // The animator is turned off and RandomGenerator rotates the tracker instead.
            animator.enabled = false;

            StartCoroutine(RandomGenerator());
        }
    }

    IEnumerator RandomYaw()
    {
        while(sending)
        {
            // The int overload of Random.Range excludes the maximum, so targets run from -180 to
            // 179.
            randomYawAngleTarget = UnityEngine.Random.Range(-180, 180);
            yield return StartCoroutine(InterpolateYaw());
        }
    }

    /// <summary>
    /// For ten seconds of frame time, each frame moves randomYawAngle 2% of the remaining gap
    /// toward the target. At 60 frames per second, about 30% of the gap is left after one second.
    /// </summary>
    IEnumerator InterpolateYaw()
    {
        float t = 10f;

        while (t > 0f)
        {
            randomYawAngle = Mathf.Lerp(randomYawAngle, randomYawAngleTarget, 0.02f);
            t -= Time.deltaTime;
            yield return null;
        }
    }

    IEnumerator RandomGenerator()
    {
        if(randomYaw.isOn)
        {
            StartCoroutine(RandomYaw());
        }

        tracker.rotation = Quaternion.Euler(randomDest);

        while (sending)
        {
            // Pitch and roll targets are whole degrees from -35 to 34, with no yaw.
            randomDest.x = UnityEngine.Random.Range(-35, 35);
            randomDest.y = 0;
            randomDest.z = UnityEngine.Random.Range(-35, 35);

            yield return StartCoroutine(InterPolatePos(Quaternion.Euler(randomDest)));
        }
    }

    IEnumerator InterPolatePos(Quaternion randomDest)
    {
        Quaternion startPos = tracker.rotation;

        float t = interpolate_time;

        while(t>0f)
        {
            // The blend factor is (interpolate_time - t) / interpolate_time, rising from 0 toward
            // 1; with 2 seconds and t at 1.5 it is 0.25.
            tracker.rotation = Quaternion.Lerp(startPos, randomDest, (-1 * (t - interpolate_time)/interpolate_time));
            vektor.y = 0;
            t -= Time.deltaTime;
            yield return null;
        }     
    }

    private void OnDisable()
    {
        // Ends the while(sending) loops and stops FixedUpdate from sending.
        sending = false;
    }

    public void StopSending()
    {
        animManager.ResetData();
        vektor = Vector3.zero;
        amp = 0;
        hz = 0;
        fan = 0;
        animator.enabled = true;
        mode = Mode.DISABLED;
        animator.StopPlayback();
        ResetSliders();
        DisableSliders();
        
        
        testRide.GetComponentInChildren<Text>(true).text = "TEST RIDE";
        manual.gameObject.SetActive(true);
        testRide.gameObject.SetActive(true);
        random.gameObject.SetActive(true);
        exit.gameObject.SetActive(false);

        animator.Play("init");
        // The flag is cleared before StopDevice so FixedUpdate stops streaming. Otherwise it would
        // overwrite the zero packet sent in the callbacks. The random ride's coroutines end here
        // too, so a ride started next does not meet them.
        sending = false;
        StopAllCoroutines();



        ConfigManager.Instance().StopDevice(false, () =>
        {
            // Sends zero angles with no vibration or fan parts; only the second callback catches
            // send errors.
            var zeroPacket = System.Text.Encoding.ASCII.GetBytes("Y[0]P[0]R[0]");
            client.Send(zeroPacket, zeroPacket.Length, endpoint);
        }, (s) =>
        {
            var zeroPacket = System.Text.Encoding.ASCII.GetBytes("Y[0]P[0]R[0]");
            try
            {
                client.Send(zeroPacket, zeroPacket.Length, endpoint);
            }
            catch
            {

            }

        });
    }



    private void FixedUpdate()
    {
        try
        {
            if (!sending)
                return;

            if (mode == Mode.RIDE || mode == Mode.RANDOM)
            {
                vektor = tracker.eulerAngles;

                // LimitVector maps 0 to 360 Euler angles into -180 to 180, so x 350 becomes -10.
                vektor = LimitVector(vektor);
                vektor.y = randomYaw.isOn ? randomYawAngle : 0;
                // The sliders show normalised values: yaw divided by 180, pitch by 30, roll
                // negated and divided by 30, so a 15 degree pitch shows 0.5.
                yaw.SliderComponent.value = vektor.y / 180;
                pitch.SliderComponent.value = vektor.x / 30;
                roll.SliderComponent.value = -vektor.z / 30;


            }
            else
            if (mode == Mode.MANUAL)
            {
                if (SystemInfo.supportsGyroscope && tiltControl.isOn)
                {
                    UnityEngine.Input.gyro.enabled = true;

                    Vector3 tiltAngle = Input.gyro.gravity;

                    roll.SliderComponent.value = tiltAngle.x > 180 ? tiltAngle.x - 360 : tiltAngle.x;
                    pitch.SliderComponent.value = tiltAngle.y > 180 ? tiltAngle.y - 360 : tiltAngle.y;

                }

                // The limits are used as yaw scale [0], positive pitch [1], negative pitch [2] and
                // roll [3]. A pitch slider of 0.5 with a positive limit of 20 gives 10 degrees.
                float[] cuboid = ConfigManager.Instance().GetLimits();

                newYawSliderValue = yaw.SliderComponent.value * cuboid[0];
                // Yaw moves 10% of the way to its target each step; from 0 toward 30 it goes 3,
                // then 5.7.
                vektor.y += (newYawSliderValue - vektor.y) * 0.1f;

                vektor.x = pitch.SliderComponent.value >= 0 ? pitch.SliderComponent.value * cuboid[1] : pitch.SliderComponent.value * cuboid[2];
                vektor.z = -roll.SliderComponent.value * cuboid[3];


                amp = (int)sAmp.value;
                hz = (int)sHz.value;
                fan = (int)sFan.value;
            }

           

            yaw.SetText(vektor.y.ToString("0.0"));
            pitch.SetText(vektor.x.ToString("0.0"));
            roll.SetText(vektor.z.ToString("0.0"));



            // The invariant culture keeps a decimal point whatever the device locale; yaw 12.5
            // becomes "012.500" and -3.25 becomes "-003.250".
            string packet = string.Format("Y[{0}]P[{1}]R[{2}]", vektor.y.ToString("000.000", CultureInfo.InvariantCulture), vektor.x.ToString("000.000", CultureInfo.InvariantCulture), vektor.z.ToString("000.000", CultureInfo.InvariantCulture));

            // Amplitude repeats three times before the frequency, so amp 5 and hz 20 give
            // "V[5,5,5,20]"; the fan value is sent twice.
            string vibrationPacket = string.Format("V[{0},{0},{0},{1}]", amp, hz);
            packet += vibrationPacket;

            string fanPacket = string.Format("F[{0},{0}]", fan);
            packet += fanPacket;


            var data = System.Text.Encoding.ASCII.GetBytes(packet);
            client.Send(data, data.Length, endpoint);
        }
        catch (System.Exception e)
        {
            // The exception is logged, and the next physics step tries again.
            Debug.LogError(e);
        }
    }

    private void DisableSliders()
    {
        yaw.SliderComponent.interactable = false;
        pitch.SliderComponent.interactable = false;
        roll.SliderComponent.interactable = false;
        sAmp.interactable = false;
        sHz.interactable = false;
        sFan.interactable = false;
    }

    private void EnableSliders()
    {
        yaw.SliderComponent.interactable = true;
        pitch.SliderComponent.interactable = true;
        roll.SliderComponent.interactable = true;
        sAmp.interactable = true;
        sHz.interactable = true;
        sFan.interactable = true;
    }

    private void ResetSliders()
    {
        yaw.SliderComponent.value = 0;
        pitch.SliderComponent.value = 0;
        roll.SliderComponent.value = 0;
        sHz.value = 0;
        sAmp.value = 0;
        sFan.value = 0;
    }

    Vector3 LimitVector(Vector3 v)
    {
        if (v.x > 180)
        {
            v.x -= 360;
        }
        if (v.z > 180)
        {
            v.z -= 360;
        }
        vektor.y = 0;



        return v;
    }

    public void InterpolateTimeChanged()
    {
        // Option text such as "2s" gives 2 seconds; text that still fails float.Parse after
        // removing "s" throws.
        interpolate_time = float.Parse(interpolateDropdown.options[interpolateDropdown.value].text.Replace("s", ""));
    }
}
