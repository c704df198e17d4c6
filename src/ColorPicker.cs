/*
 * A colour picker. Show stores the caller's callback, opens the panel and loads the colour into
 * three sliders, and each slider change redraws the preview. Ok hands the preview colour to the
 * callback and then closes the panel.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class ColorPicker : MonoBehaviour
{
	// Channels run 0..1, as Color's do.
	[SerializeField] private Slider red;
	[SerializeField] private Slider green;
	[SerializeField] private Slider blue;
	[SerializeField] private Image preview;

	private Action<Color> callback;

	void Awake()
	{
		red.onValueChanged.AddListener(v => UpdatePreview());
		green.onValueChanged.AddListener(v => UpdatePreview());
		blue.onValueChanged.AddListener(v => UpdatePreview());
	}

	public void Show(Action<Color> callback, Color colour)
	{
		this.callback = callback;
		gameObject.SetActive(true);
		red.value = colour.r;
		green.value = colour.g;
		blue.value = colour.b;
		UpdatePreview();
	}

	void UpdatePreview()
	{
		// Alpha is always 1, so the alpha of the colour given to Show is not carried through.
		preview.color = new Color(red.value, green.value, blue.value);
	}

	public void Ok()
	{
		callback(preview.color);
		Cancel();
	}

	public void Cancel()
	{
		gameObject.SetActive(false);
	}
}
