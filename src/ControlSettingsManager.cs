/*
 * Manages a list of control modes and an editor for each mode's yaw, pitch and roll P/I/D gains
 * and dOffset, exchanging them with ConfigManager, for which it registers itself as the
 * controller-modes delegate. A fresh state starts with ClearAllKnownMode and a delayed
 * GetControlModes request. The incoming list goes to SetCurrentModes, which stores and sorts it,
 * builds one button per mode and requests details for lastEditedMode. Those details arrive in
 * ControlModeDetails, which fills the input fields and sets editedMode, the mode that save, set
 * and undo act on. Highlighting is done later by ReColorModes, which finds the active button by
 * the name "MODEBUTTON_" plus the displayed current mode name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using DalvoLio;


/// <summary>
/// Full parameter set of one mode, built from the input fields before being handed to
/// ConfigManager.
/// </summary>
[Serializable]
public class ControlMode
{
	public byte id;
	public string name;
	public float yawP;
	public float yawI;
	public float yawD;
	public float pitchP;
	public float pitchI;
	public float pitchD;
	public float rollP;
	public float rollI;
	public float rollD;
	public int dOffset;

	/// <summary>
	/// Copies each argument into the field of the same name; CreateNewOk passes id 0 for a mode
	/// that does not exist yet.
	/// </summary>
	public ControlMode(byte id, string name, float yawP, float yawI, float yawD, float pitchP,float pitchI,float pitchD,float rollP,float rollI,float rollD,int dOffset)
	{
		this.id = id;
		this.name = name;
		this.yawP = yawP;
		this.yawI = yawI;
		this.yawD = yawD;
		this.pitchP = pitchP;
		this.pitchI = pitchI;
		this.pitchD = pitchD;
		this.rollP = rollP;
		this.rollI = rollI;
		this.rollD = rollD;
		this.dOffset = dOffset;
	}

}

/// <summary>
/// Id and name pair for the mode list; List.Sort orders these by name through CompareTo.
/// </summary>
[Serializable]
public class ControlModeListItem : IComparable<ControlModeListItem>
{
	public byte id;
    public string name;

    /// <summary>
    /// A null other sorts before this item; otherwise the order is string.CompareTo on the names,
    /// which is culture-sensitive, so "Drift" comes before "Race".
    /// </summary>
    public int CompareTo(ControlModeListItem other)
	{
        if(other == null)
        {
			return 1;
        }
		return name.CompareTo(other.name);
    }
}

public class ControlSettingsManager : MonoBehaviour, ControllerModesDelegate
{
	/// <summary>
	/// Queried by the OnlineParameters coroutine, which expects a comma-separated text reply.
	/// </summary>
	private static string ONLINE_PARAMETERS_URL = "http://simulator.example/configapp/parameters/pid";

	/// <summary>
	/// Shows the loading overlay and starts the download; the coroutine hides the overlay when it
	/// ends.
	/// </summary>
	public void GetOnline()
	{
		FullscreenLoad.Show("Fetching..", 3f);
		StartCoroutine(OnlineParameters());
	}

	IEnumerator OnlineParameters()
	{
		// The using declaration disposes the request when the coroutine finishes.
		using var req = UnityEngine.Networking.UnityWebRequest.Get(ONLINE_PARAMETERS_URL);

		// A network or HTTP error is only logged, and the fields keep their values.
		yield return req.SendWebRequest();

		try
		{
			if (req.result != UnityEngine.Networking.UnityWebRequest.Result.Success)
				throw new Exception(req.error);
			string v = req.downloadHandler.text;
			Debug.Log("Online PID: " + v);

			// The reply must hold at least ten values in the order yaw P, I, D, pitch P, I, D,
			// roll P, I, D, dOffset. With fewer, the first missing index throws into the catch
			// below, and the fields before it have already been overwritten.
			string[] p = v.Split(',');

			// The values are copied as raw text; they are only parsed and range-checked when the
			// user saves.
			this.yawP.text = p[0];
			this.yawI.text = p[1];
			this.yawD.text = p[2];
			this.pitchP.text = p[3];
			this.pitchI.text = p[4];
			this.pitchD.text = p[5];
			this.rollP.text = p[6];
			this.rollI.text = p[7];
			this.rollD.text = p[8];
			this.dOffset.text = p[9];

		}
		catch (Exception e)
		{
			Debug.LogError("cannot download encoder profile: " + e);
		}

		// Reached after success or failure, since every exception in the block above is caught.
		FullscreenLoad.Hide();
		yield break;
	}

	[Header("CREATE")]
	[SerializeField]
	InputField CreateNewInput;

	[Header("MODELIST")]
	[SerializeField]
	Text currentGameModeName;
	[SerializeField]
	public GameObject page1;
	[SerializeField]
	public GameObject page2;
	[Header("Config")]
	[SerializeField]
	InputField nameInputField;
	[SerializeField]
	InputField yawP;
	[SerializeField]
	InputField yawI;
	[SerializeField]
	InputField yawD;
	[SerializeField]
	InputField pitchP;
	[SerializeField]
	InputField pitchI;
	[SerializeField]
	InputField pitchD;
	[SerializeField]
	InputField rollP;
	[SerializeField]
	InputField rollI;
	[SerializeField]
	InputField rollD;
	[SerializeField]
	InputField dOffset;

	// DATA
	ControlMode editedMode;
	/// <summary>
	/// Last list received from SetCurrentModes; used for name lookups and duplicate-name checks.
	/// </summary>
	List<ControlModeListItem> currentlyKnownModes = new List<ControlModeListItem>();

//UI references
	[SerializeField]
	GameObject scrollViewContent;
	[SerializeField]
	GameObject ListItemPrefab;

	[SerializeField]
	string buttonTag;
	[SerializeField]
	Color inactiveColor;
	[SerializeField]
	Color activeColor;




	//RUNTIME
	byte currentModeID = 0;
	/// <summary>
	/// Id whose details SetCurrentModes requests, so after a save the editor reopens on the mode
	/// just saved; starts as 0.
	/// </summary>
	byte lastEditedMode = 0;
	//unity functions
	void Start()
	{
		// Registers only when no delegate is set yet, so an already registered one is kept.
		if (ConfigManager.Instance().controllerModesDelegate == null)
		{
			ConfigManager.Instance().controllerModesDelegate = this;
		}


	}
	void OnEnable()
	{
		if (ConfigManager.Instance().controllerModesDelegate == null)
		{
			ConfigManager.Instance().controllerModesDelegate = this;
		}

		// Clears old buttons and fields, then asks for the mode list after a one-second delay.
		ClearAllKnownMode();

		StartCoroutine(CoroutineUtils.DelaySeconds(ConfigManager.Instance().GetControlModes, 1));
	}

	/// <summary>
	/// Does nothing until ControlModeDetails has loaded a mode.
	/// </summary>
	public void SetButtonPressed()
	{
		if (editedMode != null)
		{
			ConfigManager.Instance().SetGameMode(editedMode.id);
		}
	}

	/// <summary>
	/// Rewrites the fields from editedMode, discarding unsaved edits; editedMode holds the values
	/// last received in ControlModeDetails.
	/// </summary>
	public void UndoButtonPressed()
	{
		if (editedMode != null)
		{
			ControlModeDetails(editedMode);
		}
	}

	public void SaveButtonPressed()
	{
		// PID values are not sent while the device is in the Started state.
		if (ConfigManager.Instance().State == ConfigState.Started)
		{
			ErrorScreen.Instance().ShowError("Not allowed", "Please stop device before updating PID settings");
			return;
		}

		FullscreenLoad.Show("Saving..", 2f);

		try
		{

			// Remembered so the next SetCurrentModes requests details for this mode again.
			lastEditedMode = editedMode.id;
			Debug.Log("SAVING MODE: " + editedMode.id);

			// Counts known modes whose trimmed, lower-cased name equals the entered name.
			int nameUsedCounter = 0;
			foreach (ControlModeListItem item in currentlyKnownModes)
			{
				if (nameInputField.text.Trim().ToLower() == item.name.Trim().ToLower())
				{
					nameUsedCounter++;
				}	
			}

			if (editedMode != null)
			{


				// Allowed when no mode uses the name, or exactly one does and the entered name
				// matches the edited mode's own name ignoring case. Renaming "Race" to "race"
				// gives count 1 with a match and passes; using another mode's name gives count 1
				// without a match and shows the error.
				if ((nameUsedCounter == 1 && nameInputField.text.ToLower() == editedMode.name.ToLower()) || nameUsedCounter == 0)
				{
					// Every gain must parse as a float of at least 0 and dOffset as an int of at
					// least 0; the && chain stops at the first failure. Parsing uses the current
					// culture, like the ToString calls in ControlModeDetails.
					if (float.TryParse(yawP.text, out float _yawP) && _yawP >= 0 &&
									float.TryParse(yawI.text, out float _yawI) && _yawI >= 0 &&
									float.TryParse(yawD.text, out float _yawD) && _yawD >= 0 &&
									float.TryParse(pitchP.text, out float _pitchP) && _pitchP >= 0 &&
									float.TryParse(pitchI.text, out float _pitchI) && _pitchI >= 0 &&
									float.TryParse(pitchD.text, out float _pitchD) && _pitchD >= 0 &&
									float.TryParse(rollP.text, out float _rollP) && _rollP >= 0 &&
									float.TryParse(rollI.text, out float _rollI) && _rollI >= 0 &&
									float.TryParse(rollD.text, out float _rollD) && _rollD >= 0 &&
									int.TryParse(dOffset.text, out int _dOffset)
									&& _dOffset >= 0)
					{

						// Keeps the edited mode's id, so the stored mode with that id receives the
						// new name and values.
						ControlMode cm = new ControlMode(editedMode.id,
								nameInputField.text,
								_yawP,
								_yawI,
								_yawD,
								_pitchP,
								_pitchI,
								_pitchD,
								_rollP,
								_rollI,
								_rollD,
								_dOffset);
						ConfigManager.Instance().SetPIDParamsForControlMode(cm);

						Debug.Log("names when save: current: " + currentGameModeName.text + "edited mode: " + editedMode.name);

						// Makes the saved mode active, then requests its details so the fields
						// show what ConfigManager returns.
						ConfigManager.Instance().SetGameMode(editedMode.id);
						ConfigManager.Instance().GetControlModeDetails(editedMode.id);
					}
					else
					{
						ErrorScreen.Instance().ShowWarning("WARNING", "INVALID PARAMETER IN DOFFSET OR PID FIELDS");
					}
				}
				else
				{
					ErrorScreen.Instance().ShowError("ERROR", "ANOTHER CONTROL MODE ALREADY EXISTS WITH NAME: " + nameInputField.text);
				}



			}
		}
		catch (Exception e)
		{
			Debug.Log("SaveButtonException: " + e);
		}
	}

	/// <summary>
	/// Deletion is refused when the mode's name equals the displayed current mode name. Otherwise
	/// the local list and buttons are cleared and rebuilt the next time SetCurrentModes is called.
	/// </summary>
	public void DeleteMode(byte id)
	{
		if (currentGameModeName.text.Trim() != GetModeNameForModeId(id).Trim())
		{
			ConfigManager.Instance().DeleteControlMode(id);
			ClearAllKnownMode();
		}
		else
		{
			ErrorScreen.Instance().ShowError("ERROR", "CANNOT DELETE CURRENT MODE");
		}

	}

	/// <summary>
	/// Replaces all local state with the incoming list.
	/// </summary>
	public void SetCurrentModes(List<ControlModeListItem> modes)
	{
		ClearAllKnownMode();

		currentlyKnownModes = modes;

		List<Dropdown.OptionData> options = new List<Dropdown.OptionData>();

		foreach (ControlModeListItem mode in modes)
		{
			Dropdown.OptionData data = new Dropdown.OptionData();
			data.text = mode.name;
			options.Add(data);
		}

		// currentlyKnownModes and modes are the same list, so this sort also puts the buttons laid
		// out next in name order.
		currentlyKnownModes.Sort();


		LayoutDeviceButtons(modes);

		// Requests details for the last saved mode, which is 0 if nothing was saved yet.
		SetCurrentConfigPage(lastEditedMode);


		Debug.Log("CURRENT MODE ID: " + currentModeID);
		// Shows null if currentModeID is not in the new list.
		currentGameModeName.text = GetModeNameForModeId(currentModeID);


		//UI stuff

		Invoke("ReColorModes", .1f);
	}

	/// <summary>
	/// Takes the mode as the one being edited and writes its values using current-culture ToString.
	/// </summary>
	public void ControlModeDetails(ControlMode mode)
	{
		editedMode = mode;
		nameInputField.text = mode.name;
		yawP.text = mode.yawP.ToString();
		yawI.text = mode.yawI.ToString();
		yawD.text = mode.yawD.ToString();
		pitchP.text = mode.pitchP.ToString();
		pitchI.text = mode.pitchI.ToString();
		pitchD.text = mode.pitchD.ToString();
		rollP.text = mode.rollP.ToString();
		rollI.text = mode.rollI.ToString();
		rollD.text = mode.rollD.ToString();
		dOffset.text = mode.dOffset.ToString();
	}

	/// <summary>
	/// Records the active mode, updates its label and re-highlights the buttons a tenth of a second
	/// later.
	/// </summary>
	public void SetCurrentMode(byte id)
	{
		Debug.Log("SET_CURRENT_MODE: id: " + id);
		currentModeID = id;
		currentGameModeName.text = GetModeNameForModeId(currentModeID);
		Invoke("ReColorModes", .1f);
	}

	/// <summary>
	/// Requests the mode's details and opens the second page, whose fields fill when
	/// ControlModeDetails runs.
	/// </summary>
	public void ModeConfigOpened(byte id)
	{
		SetCurrentConfigPage(id);
		page2.SetActive(true);
    }

	/// <summary>
	/// The fields are cleared just after the request and stay empty until ControlModeDetails writes
	/// the reply.
	/// </summary>
	public void SetCurrentConfigPage(byte id)
	{
		ConfigManager.Instance().GetControlModeDetails(id);
		ClearFields();
	}

//UTILS
	void ClearAllKnownMode()
	{
		ClearFields();
		RemoveButtons();
		currentlyKnownModes.Clear();
		editedMode = null;
	}

	void ClearFields()
	{
		nameInputField.text = "";
		yawP.text = "";
		yawI.text = "";
		yawD.text = "";
		pitchP.text = "";
		pitchI.text = "";
		pitchD.text = "";
		rollP.text = "";
		rollI.text = "";
		rollD.text = "";
		dOffset.text = "";
	}

	/// <summary>
	/// Destroy takes effect at the end of the frame, so the old buttons still exist during the
	/// current frame.
	/// </summary>
	void RemoveButtons()
	{
		foreach (Transform transform in scrollViewContent.transform)
		{
			Destroy(transform.gameObject);
		}
	}

	/// <summary>
	/// Exact, case-sensitive match on the name; null when no known mode has it.
	/// </summary>
	byte? GetModeIdForModeName(string name)
	{
		if (currentlyKnownModes != null)
		{
			foreach (ControlModeListItem item in currentlyKnownModes)
			{
				if (item.name == name)
				{
					return item.id;
				}
			}
		}

		return null;
	}
	/// <summary>
	/// Returns the first matching name, or logs an error and returns null.
	/// </summary>
	string GetModeNameForModeId(byte id)
	{
		if (currentlyKnownModes != null)
		{
			foreach (ControlModeListItem item in currentlyKnownModes)
			{
				if (item.id == id)
				{
					return item.name;
				}
			}
		}
		else
		{
			Debug.LogError("NO KNOWN MODES!");
		}
		Debug.LogError("CANT FIND MODENAME FOR ID " + id);
		return null;
	}

	/// <summary>
	/// Each button's GameObject is named "MODEBUTTON_" plus the mode name for ReColorModes. Because
	/// item is declared inside the loop, each lambda captures its own mode. The main button selects
	/// the mode, edit opens its config page, and delete asks for confirmation before DeleteMode.
	/// </summary>
	public void LayoutDeviceButtons(List<ControlModeListItem> modes)
	{
		RemoveButtons();

		var viewContent = scrollViewContent.GetComponent<RectTransform>();
		
		for(int i = 0; i < modes.Count; i++)
		{
			ControlModeListItem item = modes[i];
			string name = item.name;
			var newButton = Instantiate(ListItemPrefab, viewContent);
			newButton.name = "MODEBUTTON_" + name;

			var components = newButton.GetComponent<ModeButtonComponents>();
			components.buttonText.text = name;
			components.main.onClick.AddListener(() => ListItemPressed(item));
			components.edit.onClick.AddListener(() => ModeConfigOpened(item.id));
			components.delete.onClick.AddListener(() =>
			{
				DialogScript.Instance.Show("DELETE \"" + item.name + "\"?", (s) => { DeleteMode(item.id); }, null);
			});
		}
	}

	void ListItemPressed(ControlModeListItem item)
	{
		ConfigManager.Instance().SetGameMode(item.id);
	}



	/// <summary>
	/// A new name must differ from every known name after trimming and lower-casing and be 1 to 8
	/// characters long; the same "tooshort" text is shown for both length failures. The gains come
	/// from the config page fields, and if any fails validation the method returns without a
	/// message.
	/// </summary>
	public void CreateNewOk()
	{
		foreach (ControlModeListItem item in currentlyKnownModes)
		{
			if (CreateNewInput.text.Trim().ToLower() == item.name.Trim().ToLower())
			{
				ErrorScreen.Instance().ShowError(LocaleDropdown.GetString("error"), LocaleDropdown.GetString("alreadyexists"));
				return;
			}
		}
		if (CreateNewInput.text.Length == 0 || CreateNewInput.text.Length > 8)
		{
			ErrorScreen.Instance().ShowError(LocaleDropdown.GetString("error"), LocaleDropdown.GetString("tooshort"));
			return;
		}

		if (float.TryParse(yawP.text, out float _yawP) &&_yawP >= 0 &&
						float.TryParse(yawI.text, out float _yawI) && _yawI >= 0 &&
						float.TryParse(yawD.text, out float _yawD) && _yawD >= 0 &&
						float.TryParse(pitchP.text, out float _pitchP) && _pitchP >= 0 &&
						float.TryParse(pitchI.text, out float _pitchI) && _pitchI >= 0 &&
						float.TryParse(pitchD.text, out float _pitchD) && _pitchD >= 0 &&
						float.TryParse(rollP.text, out float _rollP) && _rollP >= 0 &&
						float.TryParse(rollI.text, out float _rollI) && _rollI >= 0 &&
						float.TryParse(rollD.text, out float _rollD) && _rollD >= 0 &&
						int.TryParse(dOffset.text, out int _dOffset) && _dOffset >= 0)
		{
			ControlMode cm = new ControlMode(0,
											CreateNewInput.text,
											_yawP,
											_yawI,
											_yawD,
											_pitchP,
											_pitchI,
											_pitchD,
											_rollP,
											_rollI,
											_rollD,
											_dOffset);
			ConfigManager.Instance().SetNewControlMode(cm);
			ClearAllKnownMode();
		}
	}

	/// <summary>
	/// Resets every button with the tag to the inactive colour with its delete button visible, then
	/// marks the current mode's button active and hides its delete button. If no object has that
	/// name, Find returns null and the resulting NullReferenceException is caught and logged.
	/// </summary>
	void ReColorModes()
	{
		GameObject[] buttons = GameObject.FindGameObjectsWithTag(buttonTag);

		foreach (GameObject button in buttons)
		{
			button.GetComponent<Image>().color = inactiveColor;
			button.GetComponent<ModeButtonComponents>().delete.gameObject.SetActive(true);
		}


		try
		{
			ModeButtonComponents currentlyActiveButton = GameObject.Find("MODEBUTTON_" + currentGameModeName.text).GetComponent<ModeButtonComponents>();
			currentlyActiveButton.img.color = activeColor;
			currentlyActiveButton.delete.gameObject.SetActive(false);
		}
		catch (NullReferenceException)
		{
			Debug.LogError("cant find active mode button");
		}
    
    
    }
}
