/*
 * Edits LED settings for the configured device and converts them to and from byte packets handled
 * by ConfigManager. Changed decodes an incoming packet into the UI: a YAW1 main colour plus colour
 * buttons created under content, or the fixed YAW2 buttons, and then the effect toggles,
 * repetition, speed, UDP flag and YAW2 LED count and error mode. Send performs the reverse and
 * builds a 35- or 37-byte buffer. Incoming fields sit one byte later than outgoing ones. Colours
 * travel in green-red-blue order.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;

public class LEDScript : MonoBehaviour
{
	/// <summary>
	/// Indices into y2_colors whose colours drive the logo material and the leg light.
	/// </summary>
	const int Y2_FRONTLOGO = 4, Y2_HANDLE = 2;

	/// <summary>
	/// While false, Send returns early. Changed clears it while filling controls so that no send
	/// fires until decoding is done.
	/// </summary>
	static bool SHOULD_SEND = false;

	public EventSystem eventsystem;

	[SerializeField] ColorPicker picker;

	[SerializeField] Image mainColorImg;

	[SerializeField] Transform content;
	[SerializeField] GameObject buttonPrefab;

	Animator animator;

	Vector2 startPosition = Vector3.zero, endPosition = Vector3.zero;

	bool active;

	Color32 mainColor;

	[SerializeField] Toggle[] effects;
	[SerializeField] Toggle allowUDP;
	[SerializeField] Slider repetition, speed;

	[SerializeField] Material yawlogo;

	[Header("YAW2")]
	[SerializeField] LEDColorButton[] y2_colors;
	[SerializeField] Material y2logo;
	[SerializeField] Light y2leg;
	[SerializeField] InputField ledNum;
	[SerializeField] TMP_Dropdown errorIndication;

	void Awake()
	{
		animator = GetComponent<Animator>();
	}

	public void ChangeMainColor()
	{
		picker.Show(MainColorChanged, mainColor);
	}

	void MainColorChanged(Color newColor)
	{
		mainColor = newColor;
		mainColorImg.color = mainColor;
	}

	public void AddColor()
	{
		// A YAW1 packet holds the main colour plus nine extras in bytes 1..30, just before the
		// effect byte at 31.
		if (content.childCount >= 9)
		{
			ErrorScreen.Instance().ShowError("Error", "There can only be 9 extra colors!");
			return;
		}

		GameObject go = Instantiate(buttonPrefab, content);
		LEDColorButton button = go.GetComponent<LEDColorButton>();
		button.Changed(new Color32(255, 0, 0, 255));
		go.GetComponent<DragOrderObject>().PassLedScript(this);
		button.Init(picker, this);
		button.SelectButton();
	}

	public void DeleteColor(GameObject go)
	{
		// Immediate destruction drops the child from content before Send counts and enumerates
		// children.
		DestroyImmediate(go);
		Send();
	}

	void ResetColors()
	{
		for (int i = 0; i < content.childCount; i++)
		{
			// Destroy is deferred to the end of the frame, so content.childCount still includes
			// these children right afterwards.
			Destroy(content.GetChild(i).gameObject);
		}
	}

	internal void Changed(byte[] data)
	{
		Debug.Log("got LED");
		SHOULD_SEND = false;

		ResetColors();

		int childCount = data[1];
		Debug.Log("number of LED colors: " + childCount);

		if (ConfigManager.Instance().Device.DeviceType == DeviceType.YAW1)
		{
			// The bytes are green, red, blue, so data[3] is red.
			Color32 col = new Color32(data[3], data[2], data[4], 255);
			MainColorChanged(col);

			// Extra colours start at offset 5, e.g. childCount 4 gives i = 5, 8, 11 and three
			// buttons. The clamp caps them at ten.
			for (int i = 5; i < 5 + Mathf.Clamp((childCount - 1) * 3, 0, 30); i += 3)
			{
				Color32 col1 = new Color32(data[i + 1], data[i], data[i + 2], 255);

				GameObject go = Instantiate(buttonPrefab, content);

				LEDColorButton button = go.GetComponent<LEDColorButton>();
				go.GetComponent<DragOrderObject>().PassLedScript(this);
				button.Init(picker, this);
				button.Changed(col1);
			}
			yawlogo.color = col;
		}
		else
		{ //Y2
			// childCount colours start at offset 2. Entries beyond y2_colors are read but ignored.
			for (int i = 2; i < 2 + Mathf.Clamp(childCount * 3, 0, 30); i += 3)
			{
				Color32 col = new Color32(data[i + 1], data[i], data[i + 2], 255);
				if ((i-2) / 3 < y2_colors.Length)
					y2_colors[(i - 2) / 3].Changed(col);
			}
			y2logo.color = y2_colors[Y2_FRONTLOGO].color;
			y2leg.color = y2_colors[Y2_HANDLE].color;
			ledNum.text = data[36].ToString();
			errorIndication.value = data[37];
		}

		// BitArray puts the low bit at index 0. Reversing makes effects[0] the high bit, which
		// matches ConvertToByte.
		BitArray bitmask = new BitArray(new byte[] { data[32] });
		Reverse(bitmask);
		for (int i = 0; i < 8; i++)
		{
			effects[i].isOn = bitmask[i];
		}

		allowUDP.isOn = data[35] == 1;

		repetition.value = data[33];
		speed.value = data[34];

		SHOULD_SEND = true;
	}

	public void Send()
	{
		if (!SHOULD_SEND) return;

		Debug.Log("SENDING LED");

		BitArray bitmask = new BitArray(8, false);
		for (int i = 0; i < 8; i++)
		{
			bitmask[i] = effects[i].isOn;
		}
		byte bitmask_byte = ConvertToByte(bitmask);

		// YAW2 adds the LED count and error indication at 35 and 36.
		byte[] buffer = ConfigManager.Instance().Device.DeviceType == DeviceType.YAW2 ? new byte[37] : new byte[35];
		// For YAW1 this is the colour count including the main one. YAW2 always sends 5.
		byte length = ConfigManager.Instance().Device.DeviceType == DeviceType.YAW1 ? (byte)(content.childCount + 1) : (byte)(5);
		buffer[0] = length;

		switch (ConfigManager.Instance().Device.DeviceType)
		{
			case DeviceType.YAW1:
				Color32 gmainCol = RGBtoGRB(mainColor);
				buffer[1] = gmainCol.r;
				buffer[2] = gmainCol.g;
				buffer[3] = gmainCol.b;

				int pos = 4;
				foreach (Transform child in content.transform) //all others
				{
					LEDColorButton btn = child.GetComponent<LEDColorButton>();

					Color32 gCol = RGBtoGRB(btn.color);
					buffer[pos] = gCol.r;
					buffer[pos + 1] = gCol.g;
					buffer[pos + 2] = gCol.b;

					pos += 3;
				}
				break;
			case DeviceType.YAW2:
				// Colour i occupies bytes 3i+1..3i+3.
				for (int i = 0; i < y2_colors.Length; i++)
				{
					Color32 col = RGBtoGRB(y2_colors[i].color);
					buffer[i * 3 + 1] = col.r;
					buffer[i * 3 + 1 + 1] = col.g;
					buffer[i * 3 + 1 + 2] = col.b;
				}
				break;
		}

		buffer[31] = bitmask_byte;
		buffer[32] = (byte)repetition.value;
		buffer[33] = (byte)speed.value;
		buffer[34] = (byte)(allowUDP.isOn ? 1 : 0);
		if (ConfigManager.Instance().Device.DeviceType == DeviceType.YAW2)
        {
			// byte.Parse throws if the text is not a number from 0 to 255.
			buffer[35] = byte.Parse(ledNum.text);
			buffer[36] = (byte)errorIndication.value;
		}

		ConfigManager.Instance().SendLEDEffects(buffer);
	}

	private Color32 RGBtoGRB(Color32 color)
	{
		// Swaps red and green and forces full alpha.
		return new Color32(color.g, color.r, color.b, 255);
	}

	protected byte ConvertToByte(BitArray bits)
	{
		if (bits.Count != 8)
		{
			Debug.LogError("Expected 8 bits!");
			throw new System.Exception("Expected 8 bits!");
		}

		byte value = 0;

		// bits[0] weighs 128 and bits[7] weighs 1, e.g. only bits 0 and 7 set gives 129.
		if (bits.Get(7))
			value++;
		if (bits.Get(6))
			value += 2;
		if (bits.Get(5))
			value += 4;
		if (bits.Get(4))
			value += 8;

		if (bits.Get(3))
			value += 16;
		if (bits.Get(2))
			value += 32;
		if (bits.Get(1))
			value += 64;
		if (bits.Get(0))
			value += 128;

		return value;
	}


	public void Reverse(BitArray array)
	{
		// Swaps pairs in place from both ends. With eight bits the middle is 4.
		int length = array.Length;
		int mid = (length / 2);

		for (int i = 0; i < mid; i++)
		{
			bool bit = array[i];
			array[i] = array[length - i - 1];
			array[length - i - 1] = bit;
		}
	}
}
