// Stands in for TextMeshPro (TMPro namespace of the Unity engine): text and dropdown, no drawing.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
	public class TMP_Text : Graphic
	{
		[SerializeField] string m_text = "";
		public string text { get => m_text; set => m_text = value; }
	}

	public class TextMeshProUGUI : TMP_Text { }

	public class TMP_Dropdown : Selectable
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
