// Stands in for the motion simulator device (YAW1 or YAW2): discovery, TCP control, UDP stream.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

public class ControlModeStandIn
{
	public byte Id;
	public string Name;
	public float[] Pid;
	public int DOffset;
}

public class DeviceStandIn
{
	public const string DISABLED = "disabled", SIMULATION = "simulation mode", PARKING = "parking", CALIBRATION = "calibration", ROCKING = "Rockingchair", EMERGENCY_MODE = "emergency mode", EMERGENCY_SWITCH = "emergency switch";
	const int TELEMETRY_PAGE = 10, RESTART_SECONDS = 4;

	public DeviceType Type { get; }
	public string Name { get; private set; }
	public int Firmware { get; set; } = 46;
	public DeviceEdition Edition { get; set; } = DeviceEdition.DEFAULT;
	public string Mac { get; }
	public int[] UniboardVersion = { 2, 7 };

	// Sensors and switches of the seat (inputs a test may change)
	public bool EmergencySwitch { get; set; }
	public bool TrackerLost { get; set; }
	public bool Occupied { get; set; }
	public float Battery { get; set; } = 100;
	public byte WifiStrength { get; set; } = 80;

	// State
	public string Status { get; private set; } = DISABLED;
	public bool AppConnected => client != null;
	public bool InGame => gamePeer != null && (DateTime.Now - gameSeen).TotalSeconds < 2;
	public int AppUdpPort { get; private set; }
	bool StreamPortValid => AppUdpPort is > 0 and <= IPEndPoint.MaxPort;
	public float[] Position { get; } = new float[3];
	public float[] Target { get; } = new float[3];
	public float[] MotorSpeeds { get; } = new float[3];
	public float[] Pwms { get; } = new float[3];
	public float[] MotorTemps { get; } = { 30, 30, 30 };
	public float CpuTemp { get; private set; } = 45;
	public string Calibstate { get; private set; } = "1111";
	public byte[] Vibration { get; private set; } = new byte[4];
	public byte[] Fan { get; private set; } = new byte[2];
	public byte[] LedFrame { get; private set; }
	public int UdpFrequency { get; private set; }
	public int Saves { get; private set; }
	public bool Debugger { get; private set; }

	// Settings
	public int YawLimit { get; private set; } = 90;
	public int PitchBackLimit { get; private set; }
	public int PitchForwardLimit { get; private set; }
	public int RollLimit { get; private set; }
	public bool HasYawLimit { get; private set; } = true;
	public bool Buzzer { get; private set; } = true;
	public byte VibrationLimit { get; private set; }
	public float YawReturn { get; private set; } = 5;
	public int Power { get; private set; } = 70;
	public byte[] Traction { get; private set; } = { 40, 80, 5, 2 };
	public byte[] Interval { get; private set; } = { 5, 2 };
	public bool LagEnabled { get; private set; }
	public int LagTime { get; private set; } = 50;
	public float LagDistance { get; private set; } = 1.5f;
	public float[] Parking { get; private set; } = { 0, 0, 0, 2000 };
	public bool Autopark { get; private set; }
	public bool DriftEnabled { get; private set; }
	public byte[] Drift { get; private set; } = { 10, 5, 3 };
	public byte RockingAmp { get; private set; } = 10;
	public byte RockingTime { get; private set; } = 4;
	public bool ButtonsAllowDisable { get; private set; }
	public byte RedButton { get; private set; } = 1;
	public byte GreenButton { get; private set; } = 2;
	public int WeightTreshold { get; private set; } = 40;
	public float WeightScaler { get; private set; } = 1;
	public byte[] Led { get; private set; }
	public SmartplugType SmartplugType { get; private set; }
	public string SmartplugIp { get; private set; } = "";
	public bool TelemetryAutosave { get; private set; }
	public float[] SimOffset { get; private set; } = new float[3];
	public bool CalibrationNeeded { get; private set; }
	public List<ControlModeStandIn> Modes { get; } = new List<ControlModeStandIn>();
	public byte CurrentMode { get; private set; } = 1;
	public List<string> TelemetryFiles { get; } = new List<string>();

	private readonly object sync = new object();
	private readonly object sendLock = new object();
	private readonly DateTime started = DateTime.Now;
	private TcpListener listener;
	private UdpClient udp;
	private TcpClient client;
	private bool checkedIn;
	private IPEndPoint gamePeer;
	private DateTime gameSeen;
	private IPAddress lastMotionSender;
	private DateTime stateEnds = DateTime.MaxValue;
	// Off the network after SHUT_DOWN: for a few seconds on a restart, for good on a shut down
	private DateTime offUntil = DateTime.MinValue;
	private readonly Queue<DateTime> motionTimes = new Queue<DateTime>();
	private bool running, overheated, batteryLow, trackerWasLost;
	private string lastUdpLog;

	public DeviceStandIn(DeviceType type, string name)
	{
		Type = type;
		Name = name;
		var mac = BitConverter.GetBytes(name.Aggregate(7, (h, c) => h * 31 + c));
		Mac = "02:00:" + string.Join(":", mac.Select(b => b.ToString("x2")));
		bool yaw2 = type == DeviceType.YAW2;
		PitchBackLimit = yaw2 ? 30 : 25;
		PitchForwardLimit = yaw2 ? 12 : 25;
		RollLimit = yaw2 ? 15 : 25;
		Led = new byte[yaw2 ? 37 : 35];
		// Count, G R B colours from 1, effects 31, repetition 32, speed 33, UDP 34 (YAW2: LED count 35, error indication 36)
		Led[0] = (byte)(yaw2 ? 5 : 1);
		for (int i = 1; i <= Led[0] * 3; i += 3)
			Led[i] = 255;
		Led[31] = 128;
		Led[32] = 1;
		Led[33] = 50;
		Led[34] = 1;
		if (yaw2)
			Led[35] = 60;
		AddMode("Default", 1.2f, 0.01f, 0.3f, 2f, 0.02f, 0.5f, 2f, 0.02f, 0.5f, 0);
		AddMode("Racing", 1.6f, 0.02f, 0.4f, 2.5f, 0.03f, 0.6f, 2.5f, 0.03f, 0.6f, 2);
		AddMode("Flight", 0.9f, 0.01f, 0.2f, 1.5f, 0.01f, 0.4f, 1.5f, 0.01f, 0.4f, 1);
		TelemetryFiles.Add("telemetry_1.csv");
	}

	ControlModeStandIn AddMode(string name, params float[] values)
	{
		var mode = new ControlModeStandIn { Id = (byte)(Modes.Count == 0 ? 1 : Modes.Max(m => m.Id) + 1), Name = name, Pid = values.Take(9).ToArray(), DOffset = (int)values[9] };
		Modes.Add(mode);
		return mode;
	}

	public void Start()
	{
		running = true;
		udp = new UdpClient();
		udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
		udp.EnableBroadcast = true;
		udp.Client.Bind(new IPEndPoint(IPAddress.Any, YawDevice.UDP_PORT));
		listener = new TcpListener(IPAddress.Any, YawDevice.TCP_PORT);
		listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
		listener.Start();
		Run(UdpLoop);
		Run(AcceptLoop);
		Run(TickLoop);
		Console.WriteLine($"Device {Type} \"{Name}\" on TCP {YawDevice.TCP_PORT}, UDP {YawDevice.UDP_PORT}");
	}

	public void Stop()
	{
		running = false;
		listener?.Stop();
		udp?.Close();
		// Under the lock, so the tick loop never streams to a closed client
		lock (sync)
		{
			client?.Close();
			client = null;
		}
	}

	static void Run(ThreadStart loop)
	{
		new Thread(loop) { IsBackground = true }.Start();
	}

	// UDP 50010: the discovery probe, motion commands and LED frames
	void UdpLoop()
	{
		var from = new IPEndPoint(IPAddress.Any, 0);
		while (running)
		{
			byte[] data;
			try
			{
				data = udp.Receive(ref from);
			}
			catch (Exception)
			{
				if (!running)
					return;
				continue;
			}
			if (DateTime.Now < offUntil)
				continue;
			string text = Encoding.ASCII.GetString(data);
			if (text.StartsWith(Encoding.ASCII.GetString(Commands.DEVICE_DISCOVERY)))
			{
				string reply = (Type == DeviceType.YAW2 ? "YAWDEVICE2" : "YAWDEVICE") + ";" + Firmware + ";" + Name + ";" + YawDevice.TCP_PORT + ";" + (AppConnected ? "RESERVED" : "AVAILABLE");
				UdpLog("DISCOVERY from " + from + " -> " + reply);
				Send(from, reply);
			}
			else if (data.Length > 0 && data[0] == 178)
			{
				LedFrame = data;
				UdpLog("LED frame from " + from.Address + ", " + data.Length + " bytes");
			}
			else
			{
				Motion(text, from);
			}
		}
	}

	void Send(IPEndPoint to, string text)
	{
		byte[] bytes = Encoding.ASCII.GetBytes(text);
		try
		{
			udp.Send(bytes, bytes.Length, to);
		}
		catch (Exception) { }
	}

	void UdpLog(string line)
	{
		string kind = line.Substring(0, 8);
		if (kind != lastUdpLog)
			Console.WriteLine("<- UDP " + line);
		lastUdpLog = kind;
	}

	static float Parse(string text)
	{
		float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float value);
		// 0..360 turns into -180..180
		return value > 180 ? value - 360 : value;
	}

	void Motion(string text, IPEndPoint from)
	{
		Match m = Regex.Match(text, @"Y\[([^\]]*)\]P\[([^\]]*)\]R\[([^\]]*)\]");
		if (!m.Success)
		{
			UdpLog("UNKNOWN from " + from + ": " + text);
			return;
		}
		lock (sync)
		{
			for (int i = 0; i < 3; i++)
				Target[i] = Parse(m.Groups[i + 1].Value);
			Match v = Regex.Match(text, @"V\[(\d+),(\d+),(\d+),(\d+)\]");
			if (v.Success)
				Vibration = Enumerable.Range(1, 4).Select(i => byte.Parse(v.Groups[i].Value)).ToArray();
			Match f = Regex.Match(text, @"F\[(\d+),(\d+)\]");
			if (f.Success)
				Fan = new[] { byte.Parse(f.Groups[1].Value), byte.Parse(f.Groups[2].Value) };
			motionTimes.Enqueue(DateTime.Now);
			lastMotionSender = from.Address;
			if (client == null || !from.Address.Equals(((IPEndPoint)client.Client.RemoteEndPoint).Address))
			{
				gamePeer = from;
				gameSeen = DateTime.Now;
			}
		}
		UdpLog("MOTION from " + from.Address + " " + text);
	}

	// Moves the seat, follows timed states and sends the UDP stream
	void TickLoop()
	{
		DateTime last = DateTime.Now, lastStream = last;
		while (running)
		{
			Thread.Sleep(10);
			DateTime now = DateTime.Now;
			float dt = (float)(now - last).TotalSeconds;
			last = now;
			lock (sync)
			{
				Tick(now, dt);
				int period = Type == DeviceType.YAW2 && Interval[0] > 0 ? Interval[0] * 10 : 50;
				if (client != null && checkedIn && StreamPortValid && (now - lastStream).TotalMilliseconds >= period)
				{
					lastStream = now;
					Send(new IPEndPoint(((IPEndPoint)client.Client.RemoteEndPoint).Address, AppUdpPort), Stream());
				}
			}
		}
	}

	void Tick(DateTime now, float dt)
	{
		if (now >= stateEnds)
		{
			stateEnds = DateTime.MaxValue;
			if (Status == CALIBRATION)
			{
				CalibrationNeeded = false;
				Calibstate = "1111";
				Array.Clear(Position);
				Message(0, "calibrationdone");
			}
			if (Status == PARKING)
				Array.Copy(Parking, Position, 3);
			Status = DISABLED;
		}
		if (TrackerLost && !trackerWasLost)
			Message(2, "trackerlost");
		trackerWasLost = TrackerLost;
		while (motionTimes.Count > 0 && (now - motionTimes.Peek()).TotalSeconds > 1)
			motionTimes.Dequeue();
		UdpFrequency = motionTimes.Count;

		float[] goal = (float[])Position.Clone();
		if (Status == SIMULATION)
		{
			goal = Target.Select((t, i) => t + SimOffset[i]).ToArray();
			float yawMax = HasYawLimit ? YawLimit : 180;
			goal[0] = Math.Clamp(goal[0], -yawMax, yawMax);
			goal[1] = Math.Clamp(goal[1], -PitchBackLimit, PitchForwardLimit);
			goal[2] = Math.Clamp(goal[2], -RollLimit, RollLimit);
		}
		else if (Status == PARKING)
			goal = Parking.Take(3).ToArray();
		else if (Status == CALIBRATION)
			goal = new float[3];
		else if (Status == ROCKING)
			goal = new[] { 0, RockingAmp * (float)Math.Sin((now - started).TotalSeconds * 2 * Math.PI / Math.Max(1, (int)RockingTime)), 0 };

		// Yaw turns at up to 20 deg/s, pitch and roll at 10 deg/s
		float[] velocity = new float[3];
		for (int i = 0; i < 3; i++)
		{
			float max = (i == 0 ? 20 : 10) * dt;
			float step = Math.Clamp(goal[i] - Position[i], -max, max);
			Position[i] += step;
			velocity[i] = dt > 0 ? step / dt : 0;
		}
		MotorSpeeds[0] = -2 * velocity[0] + 4 * velocity[1] + 2 * velocity[2];
		MotorSpeeds[1] = -2 * velocity[0] + 4 * velocity[2];
		MotorSpeeds[2] = -2 * velocity[0] - 4 * velocity[1] + 2 * velocity[2];
		float factor = PwmFactor();
		for (int i = 0; i < 3; i++)
		{
			Pwms[i] = (float)Math.Round(Math.Clamp(MotorSpeeds[i] * Power / 100f * factor, -100, 100));
			// Motors warm toward 30 + |pwm| / 2 over about 20 s
			MotorTemps[i] += (30 + Math.Abs(Pwms[i]) / 2 - MotorTemps[i]) * dt / 20;
		}
		CpuTemp += (45 + UdpFrequency / 10f - CpuTemp) * dt / 20;
		if (MotorTemps.Max() > 60 != overheated)
		{
			overheated = !overheated;
			if (overheated)
				Message(1, "overheat");
		}
		if (Type == DeviceType.YAW1 && Battery < 20 != batteryLow)
		{
			batteryLow = !batteryLow;
			if (batteryLow)
				Message(1, "lowbattery");
		}
	}

	// 1 up to 60 C, then down to 0.5 at 70 C
	float PwmFactor()
	{
		return Math.Clamp(1 - (MotorTemps.Max() - 60) / 20, 0.5f, 1);
	}

	static string F(float value)
	{
		return value.ToString("0.00", CultureInfo.InvariantCulture);
	}

	string Stream()
	{
		string head = $"SY[{F(Position[0])}]SP[{F(Position[1])}]SR[{F(Position[2])}]GY[{F(Target[0])}]GP[{F(Target[1])}]GR[{F(Target[2])}]";
		string[] speeds = MotorSpeeds.Select(s => Math.Round(s).ToString(CultureInfo.InvariantCulture)).ToArray();
		string[] pwms = Pwms.Select(p => p.ToString(CultureInfo.InvariantCulture)).ToArray();
		if (Type == DeviceType.YAW2)
		{
			string peer = (lastMotionSender ?? IPAddress.Any).ToString();
			return head + $"MS[{string.Join(",", speeds)}]PW[{string.Join(",", pwms)}]DB[udpfq:{UdpFrequency} GamePeer:{peer}]";
		}
		return head + $"MS[{speeds[0]}_m1  {speeds[1]}_m2  {speeds[2]}_m3]PW[{string.Join(" ", pwms)}]DB[Calibstate {Calibstate}]BA[{F(Battery)}]";
	}

	// TCP: one app at a time
	void AcceptLoop()
	{
		while (running)
		{
			TcpClient next;
			try
			{
				next = listener.AcceptTcpClient();
			}
			catch (Exception)
			{
				return;
			}
			lock (sync)
			{
				if (client != null || DateTime.Now < offUntil)
				{
					Console.WriteLine("<- TCP connection from " + next.Client.RemoteEndPoint + " refused: " + (client != null ? "RESERVED" : "off"));
					next.Close();
					continue;
				}
				client = next;
				checkedIn = false;
			}
			Console.WriteLine("<- TCP connection from " + next.Client.RemoteEndPoint);
			Run(() => ReadLoop(next));
		}
	}

	void ReadLoop(TcpClient tcp)
	{
		var buffer = new List<byte>();
		var chunk = new byte[4096];
		try
		{
			NetworkStream stream = tcp.GetStream();
			int n;
			// Until the connection ends, or SHUT_DOWN closes it
			while (client == tcp && (n = stream.Read(chunk, 0, chunk.Length)) > 0)
			{
				buffer.AddRange(chunk.Take(n));
				while (buffer.Count > 0 && client == tcp)
				{
					// Split as the app does: a fixed length, or the length in byte 1 (then removed)
					int length = Commands.COMMAND_LENGTH_FOR_ID(buffer[0]);
					if (length == -1 && buffer.Count >= 2)
						length = Math.Max((int)buffer[1], 2);
					else if (length <= 0)
					{
						if (length != -1)
						{
							Console.WriteLine("<- UNKNOWN " + BitConverter.ToString(buffer.ToArray()));
							buffer.Clear();
						}
						break;
					}
					if (buffer.Count < length)
						break;
					List<byte> command = buffer.GetRange(0, length);
					buffer.RemoveRange(0, length);
					if (Commands.COMMAND_LENGTH_FOR_ID(command[0]) == -1)
						command.RemoveAt(1);
					lock (sync)
					{
						Handle(command.ToArray());
					}
				}
			}
		}
		catch (Exception e)
		{
			if (running)
				Console.WriteLine("TCP error: " + e.Message);
		}
		lock (sync)
		{
			if (client == tcp)
			{
				client = null;
				Console.WriteLine("<- TCP disconnected");
			}
		}
		tcp.Close();
	}

	// Replies: plain writes, and the four text replies without length byte, alone in their write with
	// a pause on each side, so the app reads them alone even when it reads late
	void Reply(params byte[][] replies)
	{
		TcpClient tcp = client;
		if (tcp == null)
			return;
		lock (sendLock)
		{
			try
			{
				foreach (byte[] reply in replies)
				{
					bool whole = Commands.COMMAND_LENGTH_FOR_ID(reply[0]) == 0;
					if (whole)
						Thread.Sleep(100);
					tcp.GetStream().Write(reply);
					if (whole)
						Thread.Sleep(100);
				}
			}
			catch (Exception) { }
		}
	}

	void Error(byte severity, string text)
	{
		Reply(Commands.Variable(Commands.ERROR_ID, severity, text));
	}

	void Message(byte type, string key)
	{
		Console.WriteLine("-> MESSAGE " + key);
		Reply(Commands.Variable(Commands.ERROR_MSG_ID, type, key));
	}

	static string Text(byte[] data, int index)
	{
		return Encoding.ASCII.GetString(data, index, data.Length - index);
	}

	static bool Zero(byte[] data)
	{
		return data.Skip(1).All(b => b == 0);
	}

	static bool Req(byte[] data)
	{
		return data[1] == Commands.REQUEST;
	}

	void Log(string line)
	{
		Console.WriteLine("<- " + line);
	}

	string SimStatus()
	{
		return EmergencySwitch ? EMERGENCY_SWITCH : TrackerLost ? EMERGENCY_MODE : Status;
	}

	byte[] CheckIn()
	{
		string edition = Type == DeviceType.YAW2 ? Edition.ToString() : Edition == DeviceEdition.PLATFORM ? "1" : "0";
		string type = Type == DeviceType.YAW2 ? "YAWDEVICE2" : "YAWDEVICE";
		return Commands.Variable(Commands.CHECK_IN_ID, (InGame ? "RESERVED" : "AVAILABLE") + ";" + Firmware + ";" + edition + ";" + SimStatus() + ";" + (InGame ? "Game " + gamePeer.Address : "") + ";" + type);
	}

	void SetStatus(string status, double seconds = 0)
	{
		Status = status;
		stateEnds = seconds > 0 ? DateTime.Now.AddSeconds(seconds) : DateTime.MaxValue;
	}

	void Handle(byte[] d)
	{
		switch (d[0])
		{
			case Commands.CHECK_IN_APP_ID:
				AppUdpPort = Commands.ByteArrayToInt(d, 1);
				if (!checkedIn)
					Log("CHECK_IN_APP udp port " + AppUdpPort + (StreamPortValid ? "" : ", not a port: no stream"));
				checkedIn = true;
				Reply(CheckIn());
				break;
			case Commands.START_ID:
				Log("START");
				if (Status == PARKING || Status == CALIBRATION || SimStatus() != Status)
				{
					Error(1, "The simulator is busy (" + SimStatus() + ")");
					break;
				}
				SetStatus(SIMULATION);
				Reply(Commands.START);
				break;
			case Commands.STOP_ID:
				Log("STOP park " + d[1]);
				SetStatus(d[1] == 1 ? PARKING : DISABLED, 1.5);
				Reply(new byte[] { Commands.STOP_ID, d[1] });
				break;
			case Commands.EXIT_ID:
				Log("EXIT");
				Reply(Commands.EXIT);
				break;
			case Commands.CALIBRATE_ID:
				Log("CALIBRATE " + (d[1] == 2 ? "auto" : d[1] == 1 ? "all axes" : "axes"));
				SetStatus(CALIBRATION, 2);
				break;
			case Commands.YAW_LIMIT_GET_SET_ID:
				YawLimit = Commands.ByteArrayToInt(d, 1);
				Log("SET_YAW_LIMIT " + YawLimit);
				Reply(Commands.SET_YAW_LIMIT(YawLimit));
				break;
			case Commands.TILT_LIMIT_GET_SET_ID:
				PitchBackLimit = Commands.ByteArrayToInt(d, 1);
				PitchForwardLimit = Commands.ByteArrayToInt(d, 5);
				RollLimit = Commands.ByteArrayToInt(d, 9);
				Log($"SET_TILT_LIMITS back {PitchBackLimit} forward {PitchForwardLimit} roll {RollLimit}");
				Reply(Commands.SET_TILT_LIMITS(PitchBackLimit, PitchForwardLimit, RollLimit));
				break;
			case Commands.YAW_LIMIT_HAS_ENABLED_ID:
				HasYawLimit = d[1] != 0;
				Log("SET_HAS_YAW_LIMIT " + HasYawLimit);
				Reply(Commands.SET_HAS_YAW_LIMIT(HasYawLimit));
				break;
			case Commands.BUZZER_ENABLED_ID:
				Buzzer = d[1] != 0;
				VibrationLimit = d[2];
				Log($"SET_HAS_BUZZER {Buzzer} vibration {VibrationLimit}");
				Reply(Commands.SET_HAS_BUZZER(Buzzer, VibrationLimit));
				break;
			case Commands.YAW_RETURN_GET_SET_ID:
				YawReturn = Commands.ByteArrayToFloat(d, 1);
				Log("SET_YAW_RETURN_LIMIT " + YawReturn);
				Reply(Commands.SET_YAW_RETURN_LIMIT(YawReturn));
				break;
			case Commands.POWER_LIMIT_GET_SET_ID:
				Power = Commands.ByteArrayToInt(d, 1);
				Log("SET_MAX_POWER " + Power);
				Reply(Commands.SET_MAX_POWER(Power));
				break;
			case Commands.GET_ALL_APP_PARAMS_ID:
				Log("GET_ALL_APP_PARAMS");
				Reply(Commands.SET_YAW_LIMIT(YawLimit), Commands.SET_TILT_LIMITS(PitchBackLimit, PitchForwardLimit, RollLimit), Commands.SET_HAS_YAW_LIMIT(HasYawLimit),
					Commands.SET_HAS_BUZZER(Buzzer, VibrationLimit), Commands.SET_YAW_RETURN_LIMIT(YawReturn), Commands.SET_MAX_POWER(Power), Commands.SET_LED_EFFECT(Led));
				break;
			case Commands.SAVE_SETTINGS_ID:
				Saves++;
				Log("SAVE_SETTINGS");
				break;
			case Commands.GET_MODES_ID:
				Log("GET_MODES");
				ReplyModes();
				break;
			case Commands.GET_MODE_ID:
				Log("SET_GAME_MODE " + d[1]);
				if (Modes.Any(m => m.Id == d[1]))
					CurrentMode = d[1];
				else
					Error(2, "No control mode " + d[1]);
				Reply(Commands.SET_GAME_MODE(CurrentMode));
				break;
			case Commands.GET_PID_PARAMS_ID:
				{
					Log("GET_PID_PARAMS " + d[1]);
					ControlModeStandIn mode = Modes.FirstOrDefault(m => m.Id == d[1]);
					if (mode != null)
						Reply(Details(mode));
					break;
				}
			case Commands.MODE_DETAILS_ID:
			case Commands.NEW_PID_PARAMS_ID:
				{
					string name = Encoding.ASCII.GetString(d, 2, 15).TrimEnd('\0');
					float[] pid = Enumerable.Range(0, 9).Select(i => Commands.ByteArrayToFloat(d, 17 + i * 4)).ToArray();
					int offset = Commands.ByteArrayToInt(d, 53);
					Log((d[0] == Commands.NEW_PID_PARAMS_ID ? "NEW_PID_PARAMS " : "SET_PID_PARAMS " + d[1] + " ") + name + " " + string.Join(" ", pid) + " offset " + offset);
					ControlModeStandIn mode = Modes.FirstOrDefault(m => m.Id == d[1]);
					if (d[0] == Commands.NEW_PID_PARAMS_ID)
					{
						if (Modes.Count >= 15)
						{
							Error(2, "There can only be 15 control modes");
							break;
						}
						mode = AddMode(name, pid.Append(offset).ToArray());
					}
					if (mode == null)
					{
						Error(2, "No control mode " + d[1]);
						break;
					}
					mode.Name = name;
					mode.Pid = pid;
					mode.DOffset = offset;
					ReplyModes();
					break;
				}
			case Commands.DELETE_GAME_MODE_ID:
				Log("DELETE_GAME_MODE " + d[1]);
				if (d[1] == CurrentMode)
					Error(2, "The current control mode cannot be deleted");
				else
					Modes.RemoveAll(m => m.Id == d[1]);
				ReplyModes();
				break;
			case Commands.TRACTION_CTRL_ID:
				Log("TCS_SETTING " + string.Join(" ", d.Skip(1)));
				if (!Zero(d))
					Traction = d.Skip(1).ToArray();
				Reply(Commands.TCS_SETTING(Traction[0], Traction[1], Traction[2], Traction[3]));
				break;
			case Commands.INTERVAL_SET_ID:
				Log($"INTERVAL_SETTING telemetry {d[1]} udp {d[2]}");
				if (!Zero(d))
					Interval = new[] { d[1], d[2] };
				Reply(Commands.INTERVAL_SETTING(Interval[0], Interval[1]));
				break;
			case Commands.ROCKING_CMD_ID:
				Log($"ROCKING mode {d[1]} amp {d[2]} time {d[3]}");
				if (d[1] == 0)
					SetStatus(ROCKING);
				else
				{
					if (d[1] == 1)
					{
						RockingAmp = d[2];
						RockingTime = d[3];
					}
					Reply(new byte[] { Commands.ROCKING_ID, RockingAmp, RockingTime });
				}
				break;
			case Commands.LAG_CMPENSATION_ID:
				if (!Req(d))
				{
					LagEnabled = d[1] != 0;
					LagTime = Commands.ByteArrayToInt(d, 2);
					LagDistance = Commands.ByteArrayToFloat(d, 6);
				}
				Log(Req(d) ? "LAGCOMPENSATION_SETTING request" : $"LAGCOMPENSATION_SETTING {LagEnabled} time {LagTime} distance {LagDistance}");
				Reply(Commands.LAGCOMPENSATION_SETTING(true, LagEnabled, LagTime, LagDistance));
				break;
			case Commands.PARKING_SETTING_ID:
				{
					float[] values = Enumerable.Range(0, 4).Select(i => Commands.ByteArrayToFloat(d, 1 + i * 4)).ToArray();
					bool request = values.All(v => v == -1);
					if (!request)
					{
						Parking = values;
						Autopark = d[17] != 0;
					}
					Log(request ? "PARKING_SETTING request" : "PARKING_SETTING " + string.Join(" ", values) + " autopark " + Autopark);
					Reply(Commands.PARKING_SETTING(Parking[0], Parking[1], Parking[2], Parking[3], Autopark));
					break;
				}
			case Commands.CORRECTION_STETTING_ID:
				Log("DRIFTCORRECTION_SETTING " + string.Join(" ", d.Skip(1)));
				if (!Zero(d))
				{
					DriftEnabled = d[1] != 0;
					Drift = d.Skip(2).ToArray();
				}
				Reply(Commands.DRIFTCORRECTION_SETTING(DriftEnabled, Drift[0], Drift[1], Drift[2]));
				break;
			case Commands.SIM_OFFSET_ID:
				if (!Req(d))
					SimOffset = Enumerable.Range(0, 3).Select(i => Commands.ByteArrayToFloat(d, 1 + i * 4)).ToArray();
				Log(Req(d) ? "GET_SIM_OFFSET" : "SET_SIM_OFFSET " + string.Join(" ", SimOffset));
				Reply(Commands.GET_SIM_OFFSET(true, SimOffset[0], SimOffset[1], SimOffset[2]));
				break;
			case Commands.GET_CALIBSTATUS_ID:
				if (!Req(d))
				{
					CalibrationNeeded = d[1] != 0;
					Calibstate = CalibrationNeeded ? "0000" : "1111";
				}
				Log(Req(d) ? "CALIBRATIONSTATE request" : "FLAG_CALIBRATION " + CalibrationNeeded);
				Reply(Commands.FLAG_CALIBRATION(CalibrationNeeded));
				break;
			case Commands.SMARTPLUG_COMMAND_ID:
				if (d[1] != Commands.REQUEST)
				{
					SmartplugType = (SmartplugType)d[1];
					SmartplugIp = Text(d, 2);
				}
				Log(d[1] == Commands.REQUEST ? "SMARTPLUG request" : $"SMARTPLUG {SmartplugType} {SmartplugIp}");
				Reply(Commands.SMARTPLUG(true, SmartplugType, SmartplugIp == "" ? " " : SmartplugIp));
				break;
			case Commands.LED_COMMAND:
				Led = d.Skip(1).ToArray();
				Log("SET_LED_EFFECT " + BitConverter.ToString(Led));
				Reply(Commands.SET_LED_EFFECT(Led));
				break;
			case Commands.NAME_CHANGED_ID:
				{
					string name = Text(d, 1).Trim();
					Log("SET_DEVICE_NAME " + name);
					if (name.Length == 0 || name.Contains(';'))
					{
						Error(2, "Invalid name");
						break;
					}
					Name = name;
					Reply(Commands.SET_DEVICE_NAME(Name));
					break;
				}
			case Commands.GET_SYSTEM_INFO_ID:
				Log("GET_SYSTEM_INFO");
				Reply(Commands.Build(Commands.SYSTEM_INFO_ID, $"Name: {Name};Type: {Type};Firmware: {Firmware};MAC address: {Mac};Uniboard sw: {UniboardVersion[0]},{UniboardVersion[1]};IP address: {LocalAddress()};Uptime: {(int)(DateTime.Now - started).TotalSeconds} s;Control mode: {Modes.FirstOrDefault(m => m.Id == CurrentMode)?.Name}"));
				break;
			case Commands.GET_SIMULATOR_STATE_ID:
				Log("GET_SIMULATOR_STATE");
				Reply(Commands.Build(Commands.DEVICE_INFO_ID, (byte)0, $"{Type};3DOF;{Firmware};{(Occupied ? 1 : 0)};{(CalibrationNeeded ? 1 : 0)}"));
				break;
			case Commands.GET_WIFI_STRENGTH_ID:
				Log("GET_WIFI_STRENGTH");
				Reply(Commands.Variable(Commands.WIFI_STRENGTH_ID, WifiStrength, $"SimNet;{LocalAddress()};6"));
				break;
			case Commands.CPUINFO_REQUEST_ID:
				Log("CPU_TEMPERATURE request");
				Reply(Commands.Build(Commands.CPUINFO_COMMAND_ID, (byte)MotorTemps[0], (byte)MotorTemps[1], (byte)(Type == DeviceType.YAW1 ? MotorTemps[2] : 0), (byte)CpuTemp, PwmFactor()));
				break;
			case Commands.SENSORSTAT_REQUEST_ID:
				Log("SENSOR_STATUS request");
				Reply(Commands.Build(Commands.SENSORSTAT_COMMAND_ID, $"IMU: {(TrackerLost ? "LOST" : "OK")};Emergency switch: {(EmergencySwitch ? "PRESSED" : "released")};Encoder: {(Traction[0] > 0 ? "OK" : "none")};Motor temperatures: {string.Join(", ", MotorTemps.Select(t => (int)t))} C;Seat occupied: {(Occupied ? "yes" : "no")}"));
				break;
			case Commands.TELEMETRY_REQUEST_ID:
				Log("TELEMETRY_REQUEST page " + d[1]);
				ReplyTelemetry(d[1]);
				break;
			case Commands.TELEMETRY_AUTOSAVE_ID:
				TelemetryAutosave = d[1] != 0;
				Log("TELEMETRY_AUTOSAVE " + TelemetryAutosave);
				ReplyTelemetry(0);
				break;
			case Commands.TELEMETRY_MANUALSAVE_ID:
				Log("TELEMETRY_MANUALSAVE");
				TelemetryFiles.Add(NewFile("telemetry"));
				break;
			case Commands.TELEMETRY_CMD_ID:
				{
					var cmd = (Commands.TelemetryCommandEnum)d[1];
					string file = Text(d, 2);
					Log("TELEMETRY_CMD " + cmd + " " + file);
					if (cmd == Commands.TelemetryCommandEnum.Clear)
						TelemetryFiles.Clear();
					else if (!TelemetryFiles.Remove(file))
						Error(1, "No telemetry file " + file);
					ReplyTelemetry(0);
					break;
				}
			case Commands.TELEMETRY_UPLOAD_ID:
				{
					string[] parts = Text(d, 1).Split(new[] { ';' }, 2);
					Log("TELEMETRY_UPLOAD " + parts[0] + " message " + parts.ElementAtOrDefault(1));
					string file = parts[0].Length == 0 ? NewFile("upload") : parts[0];
					if (!TelemetryFiles.Contains(file))
						TelemetryFiles.Add(file);
					Error(0, "Telemetry " + file + " uploaded");
					ReplyTelemetry(0);
					break;
				}
			case Commands.SHUT_DOWN_ID:
				Log("SHUT_DOWN restart " + (d[1] != 0));
				SetStatus(DISABLED);
				offUntil = d[1] != 0 ? DateTime.Now.AddSeconds(RESTART_SECONDS) : DateTime.MaxValue;
				Console.WriteLine(d[1] != 0 ? "Restarting: off the network for " + RESTART_SECONDS + " s" : "Shut down: off the network");
				client.Close();
				client = null;
				break;
			case Commands.REPAIR_IMU_ID:
				Log("REPAIR_IMU");
				Reply(new byte[] { Commands.ICP_DO_BRAKE_ID, (byte)(Type == DeviceType.YAW2 ? 1 : 0) });
				if (Type == DeviceType.YAW2)
					TrackerLost = false;
				break;
			case Commands.REGISTER_DEBUG_ID:
				Debugger = d[1] != 0;
				Log("REGISTER_DEBUG " + Debugger);
				break;
			case Commands.KICK_GAME_ID:
				Log("KICK_GAME " + gamePeer);
				gamePeer = null;
				break;
			case Commands.LICENSE_SETUP_ID:
				Log("LICENSE_SETUP " + Text(d, 1));
				Reply(new byte[] { Commands.LICENSE_ACTIVATE_ID, 0 });
				break;
			case Commands.BUTTON_FEATURES_ID:
				if (!Req(d))
				{
					ButtonsAllowDisable = d[1] != 0;
					RedButton = d[2];
					GreenButton = d[3];
					WeightTreshold = Commands.ByteArrayToInt(d, 4);
					WeightScaler = Commands.ByteArrayToFloat(d, 8);
				}
				Log(Req(d) ? "BUTTON_FEATURES request" : $"BUTTON_FEATURES allowDisable {ButtonsAllowDisable} red {RedButton} green {GreenButton} weight {WeightTreshold} scaler {WeightScaler}");
				Reply(Commands.BUTTON_FEATURES(Commands.ButtonFeatureMode.SET, ButtonsAllowDisable, (ArcadeButtons.BUTTONFEATURE)RedButton, (ArcadeButtons.BUTTONFEATURE)GreenButton, WeightTreshold, WeightScaler));
				break;
			default:
				Log("UNHANDLED " + BitConverter.ToString(d));
				break;
		}
	}

	string LocalAddress()
	{
		return ((IPEndPoint)client.Client.LocalEndPoint).Address.ToString();
	}

	string NewFile(string prefix)
	{
		int n = 1;
		while (TelemetryFiles.Contains(prefix + "_" + n + ".csv"))
			n++;
		return prefix + "_" + n + ".csv";
	}

	void ReplyTelemetry(int page)
	{
		Reply(Commands.Build(Commands.GET_ZOH_DATA_ID, TelemetryAutosave, string.Join(";", TelemetryFiles.Skip(page * TELEMETRY_PAGE).Take(TELEMETRY_PAGE))));
	}

	void ReplyModes()
	{
		var list = new List<object>();
		foreach (ControlModeStandIn mode in Modes)
		{
			list.Add(mode.Id);
			list.Add(Commands.Padded(mode.Name, 15));
		}
		Reply(Commands.Variable(Commands.GET_ALL_MODES_ID, list.ToArray()), Commands.SET_GAME_MODE(CurrentMode));
	}

	static byte[] Details(ControlModeStandIn m)
	{
		float[] p = m.Pid;
		return Commands.SET_PID_PARAMS(m.Id, m.Name, p[0], p[1], p[2], p[3], p[4], p[5], p[6], p[7], p[8], (byte)m.DOffset);
	}
}
