// Stands in for the Unity engine: UnityEngine.UI (graphics and controls, no drawing).
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
	[RequireComponent(typeof(RectTransform))]
	public class Graphic : MonoBehaviour
	{
		[SerializeField] Color m_Color = Color.white;
		public Color color { get => m_Color; set => m_Color = value; }
		public RectTransform rectTransform => (RectTransform)transform;
	}

	public class Text : Graphic
	{
		[SerializeField] string m_Text = "";
		public string text { get => m_Text; set => m_Text = value; }
	}

	public class Image : Graphic
	{
		[SerializeField] float m_FillAmount = 1;
		public float fillAmount { get => m_FillAmount; set => m_FillAmount = Mathf.Clamp01(value); }
	}

	public class RawImage : Graphic
	{
		[field: SerializeField] public Texture texture { get; set; }
	}

	[RequireComponent(typeof(RectTransform))]
	public class Selectable : MonoBehaviour
	{
		[SerializeField] bool m_Interactable = true;
		public bool interactable { get => m_Interactable; set => m_Interactable = value; }
		public void Select() => EventSystem.current?.SetSelectedGameObject(gameObject);
	}

	public class Button : Selectable
	{
		[Serializable] public class ButtonClickedEvent : UnityEvent { }
		[SerializeField] ButtonClickedEvent m_OnClick = new ButtonClickedEvent();
		public ButtonClickedEvent onClick => m_OnClick;
	}

	public class Toggle : Selectable
	{
		[Serializable] public class ToggleEvent : UnityEvent<bool> { }
		public ToggleEvent onValueChanged = new ToggleEvent();
		[SerializeField] bool m_IsOn;

		public bool isOn
		{
			get => m_IsOn;
			set { if (m_IsOn == value) return; m_IsOn = value; onValueChanged.Invoke(value); }
		}

		public void SetIsOnWithoutNotify(bool value) => m_IsOn = value;
	}

	public class Slider : Selectable
	{
		[Serializable] public class SliderEvent : UnityEvent<float> { }
		[SerializeField] RectTransform m_FillRect, m_HandleRect;
		[SerializeField] float m_MinValue, m_MaxValue = 1, m_Value;
		[SerializeField] bool m_WholeNumbers;
		[SerializeField] SliderEvent m_OnValueChanged = new SliderEvent();

		/// <summary>
		/// Both rects are only stored; no value change resizes the fill or moves the handle, as
		/// Unity's Slider does.
		/// </summary>
		public RectTransform fillRect { get => m_FillRect; set => m_FillRect = value; }
		public RectTransform handleRect { get => m_HandleRect; set => m_HandleRect = value; }
		public SliderEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
		public float minValue { get => m_MinValue; set { m_MinValue = value; Set(m_Value); } }
		public float maxValue { get => m_MaxValue; set { m_MaxValue = value; Set(m_Value); } }
		public bool wholeNumbers { get => m_WholeNumbers; set { m_WholeNumbers = value; Set(m_Value); } }
		public float value { get => m_Value; set => Set(value); }

		// Clamped to the range (rounded for whole numbers); listeners hear only real changes.
		void Set(float v)
		{
			v = Mathf.Clamp(v, m_MinValue, m_MaxValue);
			if (m_WholeNumbers) v = Mathf.Round(v);
			if (v == m_Value) return;
			m_Value = v;
			m_OnValueChanged.Invoke(v);
		}
	}

	public class InputField : Selectable
	{
		public enum ContentType { Standard, Password }
		[Serializable] public class SubmitEvent : UnityEvent<string> { }
		[Serializable] public class OnChangeEvent : UnityEvent<string> { }
		[SerializeField] string m_Text = "";
		[field: SerializeField] public ContentType contentType { get; set; }
		[field: SerializeField] public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
		[field: SerializeField] public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();

		// Set from code: onValueChanged is raised, onEndEdit is not.
		public string text
		{
			get => m_Text;
			set { value ??= ""; if (m_Text == value) return; m_Text = value; onValueChanged.Invoke(value); }
		}
	}

	public class Dropdown : Selectable
	{
		[Serializable]
		public class OptionData
		{
			public string text;
			public OptionData() { }
			public OptionData(string text) { this.text = text; }
		}
		[Serializable] public class DropdownEvent : UnityEvent<int> { }
		[SerializeField] List<OptionData> m_Options = new List<OptionData>();
		[SerializeField] int m_Value;
		[field: SerializeField] public DropdownEvent onValueChanged { get; set; } = new DropdownEvent();

		public List<OptionData> options { get => m_Options; set => m_Options = value; }

		public int value
		{
			get => m_Value;
			set
			{
				if (value == m_Value || m_Options.Count == 0) return;
				m_Value = Mathf.Clamp(value, 0, m_Options.Count - 1);
				onValueChanged.Invoke(m_Value);
			}
		}
	}
}
