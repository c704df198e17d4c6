/*
 * Previews one rotation axis at a time: each Show method puts that axis's render texture into
 * prevImage and redraws two radial-fill images from the axis sliders. Roll and pitch fill both
 * images equally and mirrored; yaw fills only the positive image.
 */
using UnityEngine;
using UnityEngine.UI;

public class LimitsScreen : MonoBehaviour
{
    [SerializeField]
    private RawImage prevImage = null;

    [SerializeField]
    private GameObject[] cameras = null;

    [Header("Renders"), SerializeField]
    private Texture rollCam = null;
    [SerializeField]
    private Texture pitchCam = null;
    [SerializeField]
    private Texture yawCam = null;

    [SerializeField]
    private Image negativeLimitsImage = null;
    [SerializeField]
    private Image positiveLimitsImage = null;

    [SerializeField]
    private Slider rollSlider = null;
    [SerializeField]
    private Slider pitchFSlider = null;
    [SerializeField]
    private Slider pitchBSlider = null;
    [SerializeField]
    private Slider yawSlider = null;

    public void ShowRollCam()
    {
        prevImage.texture = rollCam;
        SetLimitCircles(rollSlider.value, -rollSlider.value);
    }
    public void ShowPitchCam()
    {
        prevImage.texture = pitchCam;
        SetLimitCircles(pitchFSlider.value, -pitchBSlider.value);

    }
    public void ShowYawCam()
    {
        prevImage.texture = yawCam;
        SetLimitCircles(yawSlider.value);

    }
    public void EnableRenderCameras()
    {
        foreach (var item in cameras)
        {
            item.SetActive(true);
        }
    }
    public void DisableRenderCameras()
    {
        foreach (var item in cameras)
        {
            item.SetActive(false);
        }
    }
    public void SetLimitCircles(float yaw)
    {
        // Yaw 90 gives fill 0.5 rotated to 90 degrees; yaw 0 gives a full fill rotated to 180.
        float posAmount = 1f - yaw / 180f;
        float fillRot = 180 - yaw;
        positiveLimitsImage.fillAmount = posAmount;
        positiveLimitsImage.rectTransform.localEulerAngles = new Vector3(0, 0, fillRot);
        // A zero fill hides the negative image for yaw.
        negativeLimitsImage.fillAmount = 0;
    }
    public void SetLimitCircles(float positiveLimit, float negativeLimit)
    {
        // Roll 30 passes 30 and -30: fill (180-60)/360 = 0.33, rotation 60, and the negative image
        // at 240.
        float posAmount = (180-(positiveLimit-negativeLimit)) / 360f;
        float fillRot = 90 + negativeLimit;
        positiveLimitsImage.fillAmount = posAmount;
        positiveLimitsImage.rectTransform.localEulerAngles = new Vector3(0, 0, fillRot);

        negativeLimitsImage.fillAmount = posAmount;
        // The extra 180 degrees places the negative arc opposite the positive one.
        negativeLimitsImage.rectTransform.localEulerAngles = new Vector3(0, 0, fillRot+180);
    }
}
