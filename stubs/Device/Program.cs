// Stands in for the device's power switch: starts the device, the smart plug page and the online parameters server.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;

public static class DeviceProgram
{
	public const string PLUG_ADDRESS = "127.0.1.5", PARAMETERS_ADDRESS = "127.0.2.1";

	// Args: YAW1|YAW2 [name] [--no-http] [--parameters FILE]
	public static int Main(string[] args)
	{
		if (args.Length == 0 || !Enum.TryParse(args[0], out DeviceType type) || (type != DeviceType.YAW1 && type != DeviceType.YAW2))
		{
			Console.Error.WriteLine("usage: Device YAW1|YAW2 [name] [--no-http] [--parameters FILE]");
			return 2;
		}
		// A second argument that starts with -- is taken as an option, so the name falls back to
		// Seat or, for YAW2, Seat 2.
		string name = args.Length > 1 && !args[1].StartsWith("--") ? args[1] : type == DeviceType.YAW2 ? "Seat 2" : "Seat";
		int file = Array.IndexOf(args, "--parameters");
		string parameters = file > 0 && file + 1 < args.Length ? args[file + 1] : FindParameters();

		var device = new DeviceStandIn(type, name);
		device.Start();
		if (!args.Contains("--no-http"))
		{
			// The plug page answers only /; every other path gets null and so a 404.
			Serve(PLUG_ADDRESS, path => path == "/" ? SmartplugPage() : null);
			Serve(PARAMETERS_ADDRESS, path => Parameters(parameters, path));
		}
		// Only piped or redirected input: a terminal is left to the app beside it
		if (Console.IsInputRedirected)
			new Thread(() => Events(device)) { IsBackground = true }.Start();

		var quit = new ManualResetEvent(false);
		Console.CancelKeyPress += (s, e) => { e.Cancel = true; quit.Set(); };
		AppDomain.CurrentDomain.ProcessExit += (s, e) => quit.Set();
		quit.WaitOne();
		device.Stop();
		return 0;
	}

	// The seat's own events, one a line from standard input; its end leaves the device running
	static void Events(DeviceStandIn device)
	{
		string line;
		while ((line = Console.ReadLine()) != null)
		{
			string[] w = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
			string value = w.Length > 1 ? w[1].Trim() : "";
			bool onOff = value == "on" || value == "off", on = value == "on";
			switch (w.FirstOrDefault())
			{
				case "emergency" when onOff: device.EmergencySwitch = on; break;
				case "tracker" when onOff: device.TrackerLost = !on; break;
				case "overheat" when onOff: Array.Fill(device.MotorTemps, on ? 90 : 30); break;
				case "lowbattery" when onOff: device.Battery = on ? 10 : 100; break;
				case "battery" when float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float level): device.Battery = level; break;
				case "occupied" when onOff: device.Occupied = on; break;
				case "edition" when Enum.TryParse(value, true, out DeviceEdition edition) && Enum.IsDefined(edition): device.Edition = edition; break;
				case "version" when int.TryParse(value, out int version): device.Firmware = version; break;
				default:
					Console.WriteLine("unknown: " + line + " (emergency|tracker|overheat|lowbattery|occupied on|off, battery N, edition DEFAULT|PLATFORM, version N)");
					continue;
			}
			Console.WriteLine("event: " + line.Trim());
		}
	}

	static void Serve(string address, Func<string, string> page)
	{
		try
		{
			new HttpStandIn(IPAddress.Parse(address), 80, page).Start();
			Console.WriteLine("HTTP on " + address + ":80");
		}
		catch (Exception e)
		{
			Console.WriteLine("HTTP on " + address + ":80 not started: " + e.Message);
		}
	}

	public static string SmartplugPage()
	{
		return "<!DOCTYPE html><html><head><title>Smart plug - Tasmota</title></head><body><h2>Smart plug</h2><p>Tasmota</p></body></html>";
	}

	// Serves /configapp/parameters/KEY from the "KEY=values" lines of the file
	public static string Parameters(string file, string path)
	{
		const string prefix = "/configapp/parameters/";
		if (!path.StartsWith(prefix) || !File.Exists(file))
			return null;
		string key = path.Substring(prefix.Length) + "=";
		// Only the first line starting with KEY= counts, and its value is trimmed; an unknown key,
		// another path or a missing file gives null, which HttpStandIn answers with 404.
		return File.ReadLines(file).Where(l => l.StartsWith(key)).Select(l => l.Substring(key.Length).Trim()).FirstOrDefault();
	}

	// parameters.txt beside the project, found upward from the program's folder
	static string FindParameters()
	{
		for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
		{
			string path = Path.Combine(dir.FullName, "parameters.txt");
			if (File.Exists(path))
				return path;
		}
		return "parameters.txt";
	}
}
