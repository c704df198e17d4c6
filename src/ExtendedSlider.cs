/*
 * Wraps the Slider on the same object and reacts to its value changes by optionally writing the
 * value into a Text with a numeric format and blending a background Image colour by value over
 * maxValue. Each frame it can stretch the fill between the centre and the handle. On pointer
 * release it can snap the slider back to DEFAULT_VALUE, then invokes OnRelease. The listener is
 * registered in Awake.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using TMPro;

[RequireComponent(typeof(Slider))]
public class ExtendedSlider : MonoBehaviour, IPointerUpHandler
{
	[SerializeField] string TEXT_FORMAT = "0";
    [SerializeField] Text text;

    [SerializeField] bool lerpColor;
    [SerializeField] Color baseColor, highColor;
    [SerializeField] bool colorFromCenter;

    [SerializeField] bool autoSetText;

    [SerializeField] bool resetSliderOnRelease;
    [SerializeField] UnityEvent OnRelease;
    [SerializeField] float DEFAULT_VALUE;

    [SerializeField] Image background;

    public Slider SliderComponent { get; private set; }

    public void SetText(string str)
    {
        text.text = str;
    }

    public void SetValue(float v)
    {
        // SetValue may run before Awake, so the Slider is fetched here if needed.
        if (SliderComponent == null) SliderComponent = GetComponent<Slider>();

        SliderComponent.value = v;
    }

    void Awake()
    {
        SliderComponent = GetComponent<Slider>();

        SliderComponent.onValueChanged.AddListener(Changed);
    }

    public void Changed(float v)
    {
        if (autoSetText)
            text.text = v.ToString(TEXT_FORMAT);

        if (lerpColor)
        {
            // Color.Lerp clamps its factor to 0..1, e.g. maxValue 100 and v 25 give a quarter of
            // the way to highColor.
            background.color = Color.Lerp(baseColor, highColor, v / SliderComponent.maxValue);
        }
    }

    void Update()
    {
        if (colorFromCenter)
        {
            // The fill runs from the handle to the centre on either side, e.g. handle at 0.3 gives
            // 0.3..0.5 and at 0.8 gives 0.5..0.8.
            SliderComponent.fillRect.anchorMin = new Vector2(Mathf.Clamp(SliderComponent.handleRect.anchorMin.x, 0, 0.5f), 0);
            SliderComponent.fillRect.anchorMax = new Vector2(Mathf.Clamp(SliderComponent.handleRect.anchorMin.x, 0.5f, 1), 1);
        }
    }

    public void AddValue(float v)
    {
        SliderComponent.value += v;
    }

    public void OnPointerUp(PointerEventData eventData)
    {
        if (resetSliderOnRelease)
        {
            // Setting the value raises onValueChanged when it differs, so Changed runs before
            // OnRelease.
            SliderComponent.value = DEFAULT_VALUE;
        }
        OnRelease.Invoke();
    }
}
