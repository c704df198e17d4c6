/*
 * Colours a slider's label and background by whether its value exceeds the recommended one;
 * ResetDefault moves the slider back to that value.
 */
using UnityEngine;

public class SliderValueRecommended : MonoBehaviour
{
    [SerializeField] private Color below, above;
    private UnityEngine.UI.Slider slider;
    [SerializeField] private float recommended;
    [SerializeField] private UnityEngine.UI.Text text;
    [SerializeField] private UnityEngine.UI.Image bg;

    internal void ResetDefault()
    {
        slider.value = recommended;
    }

    private void Awake()
    {
        slider = GetComponent<UnityEngine.UI.Slider>();
    }

    public void OnSliderChange(float value)
    {
        // Equal counts as below: with recommended 5, value 5 gives white text and the below
        // colour.
        if(value > recommended)
        {
            text.color = above;
            bg.color = above;
        }
        else
        {
            text.color = Color.white;
            bg.color = below;
        }
    }
}
