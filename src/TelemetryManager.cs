/*
 * Pages through the telemetry files on the device. Enabling the window resets to the first page
 * and requests it, and the reply arrives in GotTelemetryList, which fills the autosave toggle and
 * the file dropdown. Delete, delete-all and upload act on the selected file only after the dialog
 * confirms, and deletes request the current page again.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class TelemetryManager : MonoBehaviour
{
	[SerializeField] private Toggle autosaveToggle;
	[SerializeField] private Dropdown files;
	[SerializeField] private Text pageText;

	private byte page = 0;
	/// <summary>
	/// Cleared while GotTelemetryList sets the toggle, so showing the device's value does not send
	/// it straight back as an autosave command.
	/// </summary>
	private bool shouldSend = true;

	void Awake()
	{
		autosaveToggle.onValueChanged.AddListener(on =>
		{
			if (shouldSend)
				ConfigManager.Instance().TelemetryAutosave(on);
		});
	}

	void OnEnable()
	{
		page = 0;
		Request();
	}

	void Request()
	{
		// Shown one-based, so page 0 reads "1".
		pageText.text = (page + 1).ToString();
		ConfigManager.Instance().TelemetryRequest(page);
	}

	// The list holds one page of file names, separated by ';'.
	public void GotTelemetryList(bool autosave, string list)
	{
		shouldSend = false;
		autosaveToggle.isOn = autosave;
		shouldSend = true;

		// Empty entries are dropped, so "" gives no options and "a;;b;" gives two. With no
		// options, SelectedFile returns null and delete and upload do nothing.
		files.options = list.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(f => new Dropdown.OptionData(f)).ToList();
		files.value = 0;
	}

	public void NextPage()
	{
		page++;
		Request();
	}

	public void PreviousPage()
	{
		// On the first page, page stays 0 but that page is still requested again.
		if (page > 0)
			page--;
		Request();
	}

	string SelectedFile()
	{
		return files.options.Count > 0 ? files.options[files.value].text : null;
	}

	public void Delete()
	{
		string file = SelectedFile();
		if (file == null)
			return;

		DialogScript.Instance.Show("DELETE \"" + file + "\"?", (s) =>
		{
			ConfigManager.Instance().TelemetryCommand(file, Commands.TelemetryCommandEnum.Delete);
			Request();
		}, null);
	}

	public void DeleteAll()
	{
		DialogScript.Instance.Show("DELETE ALL?", (s) =>
		{
			ConfigManager.Instance().TelemetryDeleteAll();
			page = 0;
			Request();
		}, null);
	}

	// The message typed in the dialog goes with the file.
	public void Upload()
	{
		string file = SelectedFile();
		if (file == null)
			return;

		DialogScript.Instance.Show("Message for the upload of " + file + ":", (s) =>
		{
			ConfigManager.Instance().TelemetryUpload(file, s);
			FullscreenLoad.Show(LocaleDropdown.GetString("uploadingtelemetry"), 30f);
		}, null, true);
	}
}
