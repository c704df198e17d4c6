/*
 * Restores every configured recommended-value slider to its default.
 */
using UnityEngine;
using UnityEngine.UI;

public class Limits : MonoBehaviour
{
    [SerializeField]
    private SliderValueRecommended[] sliders;

    public void ResetDefaults()
    {
        foreach(SliderValueRecommended slider in sliders)
        {
            slider.ResetDefault();
        }
    }
}
