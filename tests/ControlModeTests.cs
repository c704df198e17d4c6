/*
 * Exercises the control-mode screen against a connected device: listing, choosing, editing,
 * saving, creating, deleting and fetching PID values online. Each test starts from Open, then
 * drives the UI through app.Run commands and checks both the screen text and the device's stored
 * modes. The helpers read button labels, input fields and the device's mode records, so an
 * assertion can compare what is shown with what was sent. Edit must run before any field is read,
 * because the fields count as filled only once the edited mode's name shows in nameInputField.
 */
using System.Linq;
using System.Net;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class ControlModeTests
{
	// Connects and opens the control settings; the device holds Default (1, current), Racing (2), Flight (3).
	static App Open()
	{
		var app = new App();
		app.Connect();
		app.Run("ControlSettingsManager SetActive true");
		// Waiting on both the count and the header name means the list and the current mode are
		// loaded before a test clicks anything; checking either one alone could still catch a
		// half-filled screen.
		app.Until(() => Names(app).Length == 3 && app.Text("currentGameModeName") == "Default");
		return app;
	}

	/// <summary>
	/// Labels are read in child order, so comparing arrays also checks the order the list is sorted
	/// in.
	/// </summary>
	static string[] Names(App app) => app.Find("scrollViewContent").GetComponentsInChildren<ModeButtonComponents>().Select(b => b.buttonText.text).ToArray();

	static string Field(App app, string name) => app.Find("ControlSettingsManager/" + name).GetComponent<InputField>().text;

	static void Edit(App app, string mode)
	{
		// Each mode button is named MODEBUTTON_ plus the mode name, with main, edit and delete
		// children that the tests click by path.
		app.Run($"click MODEBUTTON_{mode}/edit");
		app.Until(() => Field(app, "nameInputField") == mode);
	}

	/// <summary>
	/// Gives null when the device holds no mode of that name, which the delete test relies on.
	/// </summary>
	static ControlModeStandIn Mode(App app, string name) => app.Device.Modes.FirstOrDefault(m => m.Name == name);

	[Fact]
	public void ListShowsModesSortedWithCurrentActive()
	{
		using var app = Open();
		// The list is sorted by name, so Flight comes before Racing even though the device numbers
		// Flight 3 and Racing 2.
		Assert.Equal(new[] { "Default", "Flight", "Racing" }, Names(app));
		app.Until(() => app.Find("MODEBUTTON_Default").GetComponent<Image>().color == Color.green);
		Assert.Equal(Color.white, app.Find("MODEBUTTON_Racing").GetComponent<Image>().color);
		// The current mode's button is green, the others white, and its delete button stays
		// hidden.
		Assert.False(app.Find("MODEBUTTON_Default/delete").activeSelf);
	}

	[Fact]
	public void ChoosingAModeMakesItCurrent()
	{
		using var app = Open();
		app.Run("click MODEBUTTON_Racing/main");
		app.Until(() => app.Text("currentGameModeName") == "Racing");
		// Racing sits third in the list but the device records 2, so choosing sends the mode's own
		// number, not its list position.
		Assert.Equal(2, app.Device.CurrentMode);
		Edit(app, "Flight");
		// SetButtonPressed applies the mode open for editing, here Flight, number 3.
		app.Run("ControlSettingsManager SetButtonPressed");
		app.Until(() => app.Text("currentGameModeName") == "Flight");
		Assert.Equal(3, app.Device.CurrentMode);
	}

	[Fact]
	public void EditFillsFieldsAndSaveStoresAndRereads()
	{
		using var app = Open();
		Edit(app, "Flight");
		Assert.Equal("0.9", Field(app, "yawP"));
		Assert.Equal("1", Field(app, "dOffset"));
		app.Run("set yawP 7");
		// Undo puts back the values last read from the device, so 7 never reaches it.
		app.Run("ControlSettingsManager UndoButtonPressed");
		Assert.Equal("0.9", Field(app, "yawP"));
		app.Run("set yawP 3.5");
		app.Run("set dOffset 4");
		app.Run("ControlSettingsManager SaveButtonPressed");
		// The fields are reread after a save, so dOffset showing 4 means the stored value came
		// back, and the save leaves Flight current.
		app.Until(() => app.Text("currentGameModeName") == "Flight" && Field(app, "dOffset") == "4");
		Assert.Equal("3.5", Field(app, "yawP"));
		Assert.Equal(3.5f, Mode(app, "Flight").Pid[0]);
		Assert.Equal(4, Mode(app, "Flight").DOffset);
		Assert.Equal(3, app.Device.CurrentMode);
	}

	[Fact]
	public void SaveRefusesBadValuesTakenNameAndStartedDevice()
	{
		using var app = Open();
		Edit(app, "Flight");
		app.Run("set yawP abc");
		app.Run("ControlSettingsManager SaveButtonPressed");
		// A non-numeric PID value is refused before the name is even checked.
		Assert.Equal("INVALID PARAMETER IN DOFFSET OR PID FIELDS", app.Text("errorPanel/message"));
		app.Run("set yawP 2");
		app.Run("set nameInputField racing");
		app.Run("ControlSettingsManager SaveButtonPressed");
		// The name check ignores case: racing collides with Racing.
		Assert.Equal("ANOTHER CONTROL MODE ALREADY EXISTS WITH NAME: racing", app.Text("errorPanel/message"));
		app.Run("set nameInputField Flight");
		// A negative dOffset is refused with the same message as a bad PID value.
		app.Run("set dOffset -1");
		app.Run("ControlSettingsManager SaveButtonPressed");
		Assert.Equal("INVALID PARAMETER IN DOFFSET OR PID FIELDS", app.Text("errorPanel/message"));
		app.Run("set dOffset 2");
		app.Run("ConfigManager StartStopSim false");
		app.Until(() => app.Config.State == ConfigState.Started);
		// Even valid fields are refused while the device is started.
		app.Run("ControlSettingsManager SaveButtonPressed");
		Assert.Equal("Please stop device before updating PID settings", app.Text("errorPanel/message"));
		// Half a second of frames gives any update that was sent time to arrive, so the unchanged
		// Flight values show nothing was stored.
		PlayerLoop.Run(0.5f);
		Assert.Equal(0.9f, Mode(app, "Flight").Pid[0]);
		Assert.Equal(1, Mode(app, "Flight").DOffset);
	}

	[Fact]
	public void CreateAddsModeAndRefusesBadNames()
	{
		using var app = Open();
		Edit(app, "Flight");
		// The empty and the eleven-character names both break the 1 to 8 length rule, and racing
		// clashes with Racing regardless of case.
		foreach (var (name, message) in new[] { ("", "The name must be 1 to 8 characters long."), ("racing", "A mode with this name already exists."), ("TooLongName", "The name must be 1 to 8 characters long.") })
		{
			app.Run("set CreateNewInput " + name);
			app.Run("ControlSettingsManager CreateNewOk");
			Assert.Equal(message, app.Text("errorPanel/message"));
		}
		Assert.Equal(3, app.Device.Modes.Count);
		app.Run("set CreateNewInput Drift");
		app.Run("ControlSettingsManager CreateNewOk");
		app.Until(() => Names(app).SequenceEqual(new[] { "Default", "Drift", "Flight", "Racing" }));
		// A new mode copies the PID values of the mode open for editing (Flight), and its dOffset
		// of 1 matches Flight's.
		Assert.Equal(Mode(app, "Flight").Pid, Mode(app, "Drift").Pid);
		Assert.Equal(1, Mode(app, "Drift").DOffset);
	}

	[Fact]
	public void DeleteRemovesModeButNotTheCurrent()
	{
		using var app = Open();
		app.Run("click MODEBUTTON_Racing/delete");
		Assert.Equal("DELETE \"Racing\"?", app.Text("DialogScript/question"));
		app.Run("DialogScript Yes");
		app.Until(() => Names(app).SequenceEqual(new[] { "Default", "Flight" }));
		Assert.Null(Mode(app, "Racing"));
		// Number 1 is Default, the current mode, so this delete is refused.
		app.Run("ControlSettingsManager DeleteMode 1");
		Assert.Equal("CANNOT DELETE CURRENT MODE", app.Text("errorPanel/message"));
		PlayerLoop.Run(0.5f);
		Assert.NotNull(Mode(app, "Default"));
	}

	[Fact]
	public void OnlineValuesFillTheFields()
	{
		// Only the PID path is answered; its ten comma-separated values fill the nine PID fields
		// in yaw, pitch, roll order, and the tenth goes to dOffset.
		var server = new HttpStandIn(IPAddress.Parse(DeviceProgram.PARAMETERS_ADDRESS), 80, p => p == "/configapp/parameters/pid" ? "1.5,0.1,0.2,2.5,0.3,0.4,3.5,0.5,0.6,7" : null);
		server.Start();
		try
		{
			using var app = Open();
			app.Run("ControlSettingsManager GetOnline");
			app.Until(() => Field(app, "dOffset") == "7");
			Assert.Equal(new[] { "1.5", "0.1", "0.2", "2.5", "0.3", "0.4", "3.5", "0.5", "0.6" },
				new[] { "yawP", "yawI", "yawD", "pitchP", "pitchI", "pitchD", "rollP", "rollI", "rollD" }.Select(f => Field(app, f)));
		}
		finally
		{
			// The server is stopped even when an assertion fails.
			server.Stop();
		}
	}
}
