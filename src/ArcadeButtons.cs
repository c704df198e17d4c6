/*
 * Shows and edits what the two arcade buttons do, plus two weight values. Enabling the page asks
 * ConfigManager for the device's current values, and GotRequest fills the controls from the
 * answer. Save parses the text fields and sends everything back through ConfigManager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class ArcadeButtons : MonoBehaviour
{
	public enum BUTTONFEATURE { NONE, START_STOP, PARK, EMERGENCY, CALIBRATE }

	[SerializeField] private Toggle allowDisable;
	[SerializeField] private Dropdown red;
	[SerializeField] private Dropdown green;
	[SerializeField] private InputField weightTreshold;
	[SerializeField] private InputField weightScaler;

	void Awake()
	{
		// The options are filled before any answer can set the dropdowns, and each option's index
		// matches its enum value.
		red.options = FeatureOptions();
		green.options = FeatureOptions();
	}

	void OnEnable()
	{
		ConfigManager.Instance().ArcadeButtonsRequest();
	}

	// One option per feature in the enum's order, so an option's index is its feature.
	List<Dropdown.OptionData> FeatureOptions()
	{
		return Enum.GetNames(typeof(BUTTONFEATURE)).Select(n => new Dropdown.OptionData(n)).ToList();
	}

	public void GotRequest(bool allowDisable, BUTTONFEATURE red, BUTTONFEATURE green, int weightTreshold, float weightScaler)
	{
		this.allowDisable.isOn = allowDisable;
		this.red.value = (int)red;
		this.green.value = (int)green;
		this.weightTreshold.text = weightTreshold.ToString();
		this.weightScaler.text = weightScaler.ToString();
	}

	public void Save()
	{
		// Parsing uses the current culture. If either field fails to parse, an error is shown and
		// nothing is sent.
		if (int.TryParse(weightTreshold.text, out int treshold) && float.TryParse(weightScaler.text, out float scaler))
		{
			ConfigManager.Instance().SetArcadeButtons(allowDisable.isOn, (BUTTONFEATURE)red.value, (BUTTONFEATURE)green.value, treshold, scaler);
		}
		else
		{
			ErrorScreen.Instance().ShowError("Error", "Invalid parameters!");
		}
	}
}
