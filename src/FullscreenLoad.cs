using System.Collections;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// The wait overlay. The script stays on an active object and only shows or hides its panel.
/// </summary>
public class FullscreenLoad : MonoBehaviour
{
	private static FullscreenLoad instance;
	[SerializeField] private GameObject panel;
	[SerializeField] private Text text;
	[SerializeField] private Button cancelButton;
	private UnityAction onCancel;
	private Coroutine timer;

	void Awake()
	{
		instance = this;
		cancelButton.onClick.AddListener(Cancel);
	}

	/// <summary>
	/// A time above 0 hides the overlay after that many seconds and then calls onTimeout.
	/// </summary>
	public static void Show(string text, float time = 0, UnityAction onTimeout = null, bool cancellable = false, UnityAction onCancel = null)
	{
		Hide();
		instance.text.text = text;
		instance.onCancel = onCancel;
		instance.cancelButton.gameObject.SetActive(cancellable);
		instance.panel.SetActive(true);
		if (time > 0)
		{
			instance.timer = instance.StartCoroutine(instance.HideAfter(time, onTimeout));
		}
	}

	public static void Hide()
	{
		if (instance.timer != null)
		{
			instance.StopCoroutine(instance.timer);
			instance.timer = null;
		}
		instance.panel.SetActive(false);
	}

	public void Cancel()
	{
		var action = onCancel;
		Hide();
		if (action != null)
		{
			action();
		}
	}

	IEnumerator HideAfter(float time, UnityAction onTimeout)
	{
		yield return new WaitForSeconds(time);
		timer = null;
		Hide();
		if (onTimeout != null)
		{
			onTimeout();
		}
	}
}
