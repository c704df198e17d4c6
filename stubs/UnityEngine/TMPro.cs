// Stands in for TextMeshPro (TMPro namespace of the Unity engine): text and dropdown, no drawing.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
	public class TMP_Text : Graphic
	{
		[SerializeField] string m_text = "";
		public string text { get => m_text; set => m_text = value; }
	}

	public class TextMeshProUGUI : TMP_Text { }

	public class TMP_Dropdown : Dropdown { }
}
