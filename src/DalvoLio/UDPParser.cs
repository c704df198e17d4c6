/*
 * Turns text status messages from the configured device into orientation, motor speed, PWM,
 * battery and diagnostic values. DidRecieveUDPMessage drops messages from any other address and
 * picks the parser by device type. Both parsers only store strings and numbers in fields, and
 * Update copies them to text fields, rotation circles, the model and sliders each frame. A parse
 * exception is logged: fields written before it keep their new values and the rest stay unchanged.
 */
using System;
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace DalvoLio
{
	public class UDPParser : MonoBehaviour, YawUDPClientDelegate
	{
		private ConfigManager config;

		[Header("Diag")]
		[SerializeField] private Text simYawText;
		[SerializeField] private Text simPitchText;
		[SerializeField] private Text simRollText;
		[SerializeField] private Text gameYawText;
		[SerializeField] private Text gamePitchText;
		[SerializeField] private Text gameRollText;
		[SerializeField] private Text batteryLevelText;
		[SerializeField] private Text speedText;
		[SerializeField] private Text X3Text;
		float batteryLevel;
		string speedString;
		string pwmString;

		string debugText;

		private Vector3 eulerAnglesVector_sim;
		private string sim_yaw;
		private string sim_pitch;
		private string sim_roll;

		public int UdpFreq { get; private set; }
		public string GamePeer { get; private set; }
		public float FanData {get; private set;}
		public float Amp { get; private set; }
		public float Hz { get; private set; }

		private string game_yaw;
		private string game_pitch;
		private string game_roll;
		private Vector3 eulerAnglesVector_game;
		[SerializeField] private PositionsCircles circles;
		[SerializeField] Color pwmSliderBase;
		[SerializeField] Color pwmSliderHigh;
		[SerializeField] ExtendedSlider[] pwmSliders;


		/// <summary>
		/// Four digits from the Calibstate token of a YAW1 debug field.
		/// </summary>
		public byte[] Calibstate = new byte[4];
		/// <summary>
		/// Overwritten in place by each message, so readers such as SelfTest copy the values they
		/// need to keep stable.
		/// </summary>
		public float[] motorSpeeds = new float[3];
		public float[] pwms = new float[3];

		void Start() {
			config = ConfigManager.Instance();
		}

		void Update() {
			// Nothing is shown until a device is configured.
			if (ConfigManager.Instance().Device != null) {
				if (DALVOLIO.instance != null) {
					DALVOLIO.instance.RotateTo(eulerAnglesVector_sim);
				}
				circles.RotateSimTo(eulerAnglesVector_sim);

				simYawText.text = sim_yaw;
				simPitchText.text = sim_pitch;
				simRollText.text = sim_roll;
				circles.RotateGameTo(eulerAnglesVector_game);
				gameYawText.text = game_yaw;
				gamePitchText.text = game_pitch;
				gameRollText.text = game_roll;
				if (StatusBar.Instance() != null) {
					StatusBar.Instance().BatteryLevelChanged(batteryLevel);
				}

				speedText.text = speedString;
				X3Text.text = debugText;

				for (int i = 0; i < 3; ++i) {
					pwmSliders[i].SetText(pwms[i].ToString());
					if (pwmSliders[i].SliderComponent != null)
						pwmSliders[i].SliderComponent.value = Mathf.Abs(pwms[i]);
				}
			}
		}

		public void DidRecieveUDPMessage(string message, IPEndPoint remoteEndPoint) {
			// Addresses are compared as strings; with no device the left side is null and the
			// message is skipped.
			if (config.Device?.IPAddress.ToString() == remoteEndPoint.Address.ToString()) {
				try {
					switch (ConfigManager.Instance().Device.DeviceType) {
						case DeviceType.YAW1:
							ParseYAW1(message);
							break;
						case DeviceType.YAW2:
							ParseYAW2(message);
							break;
					}
				}
				catch (Exception ex) {
					Debug.LogError("Error when parsing UDP message " + ex);
				}
			}
		}

		private void ParseYAW2(string message) {
			if (message.StartsWith("SY[") && message.EndsWith("]") && config.State != ConfigState.Initial && config.Device != null) {
				// Splitting on both brackets puts labels at even indices and values at odd ones,
				// e.g. SY[1]P[2] gives SY, 1, P, 2 and a trailing empty string; only the first
				// label is checked.
				string[] sArray = message.Split('[', ']');
				float yaw;

				// The three simulator angles are stored only when all three parse, and that vector
				// also becomes the device's ActualPosition.
				if (float.TryParse(sArray[1], NumberStyles.Any, CultureInfo.InvariantCulture, out yaw)
					&& float.TryParse(sArray[3], NumberStyles.Any, CultureInfo.InvariantCulture, out float pitch)
					&& float.TryParse(sArray[5], NumberStyles.Any, CultureInfo.InvariantCulture, out float roll)) {
					sim_pitch = sArray[3];
					sim_yaw = sArray[1];
					sim_roll = sArray[5];

					eulerAnglesVector_sim.z = roll;
					eulerAnglesVector_sim.y = yaw;
					eulerAnglesVector_sim.x = pitch;

					config.Device.ActualPosition = eulerAnglesVector_sim;
				}

				// The game angles follow the same all-or-nothing rule, reusing the yaw, pitch and
				// roll locals.
				if (float.TryParse(sArray[7], NumberStyles.Any, CultureInfo.InvariantCulture, out yaw)
					&& float.TryParse(sArray[9], NumberStyles.Any, CultureInfo.InvariantCulture, out pitch)
					&& float.TryParse(sArray[11], NumberStyles.Any, CultureInfo.InvariantCulture, out roll)) {
					game_pitch = sArray[9];
					game_yaw = sArray[7];
					game_roll = sArray[11];

					eulerAnglesVector_game.x = pitch;
					eulerAnglesVector_game.y = yaw;
					eulerAnglesVector_game.z = roll;
				}

				speedString = sArray[13];
				// YAW2 speeds are comma-separated, e.g. 12.5,-3,0.
				string[] speedValues = speedString.Split(',');
				for (int i = 0; i < 3; ++i) {
					// A failed parse writes 0, which SelfTest reports as ZERO_SPEED. Fewer than
					// three values throw, leaving pwms and the later fields unchanged.
					float.TryParse(speedValues[i], NumberStyles.Any, CultureInfo.InvariantCulture, out motorSpeeds[i]);
				}
				pwmString = sArray[15];
				string[] pwmValues = pwmString.Split(',');

				for (int i = 0; i < 3; ++i) {
					float.TryParse(pwmValues[i], NumberStyles.Any, CultureInfo.InvariantCulture, out pwms[i]);
				}

				debugText = sArray[17];
				Match m = Regex.Match(sArray[17], "udpfq:([0-9]+)");
				// Without a udpfq: match the group is empty, int.Parse throws, and GamePeer is
				// left as it was.
				UdpFreq = int.Parse(m.Groups[1].Value);
				StatusBar.Instance().UdpFreqency(UdpFreq);

				m = Regex.Match(sArray[17], @"GamePeer:([0-9]+\.[0-9]+\.[0-9]+\.[0-9]+)");
				// Empty when no dotted IPv4 address follows GamePeer:.
				GamePeer = m.Groups[1].Value;
			}
		}

		private void ParseYAW1(string message) {
			if (message.StartsWith("SY[") && message.EndsWith("]") && config.State != ConfigState.Initial && config.Device != null) {
				string[] sArray = message.Split('[', ']');
				float yaw;

				if (float.TryParse(sArray[1], NumberStyles.Any, CultureInfo.InvariantCulture, out yaw)
					&& float.TryParse(sArray[3], NumberStyles.Any, CultureInfo.InvariantCulture, out float pitch)
					&& float.TryParse(sArray[5], NumberStyles.Any, CultureInfo.InvariantCulture, out float roll)) {
					sim_pitch = sArray[3];
					sim_yaw = sArray[1];
					sim_roll = sArray[5];

					eulerAnglesVector_sim.z = roll;
					eulerAnglesVector_sim.y = yaw;
					eulerAnglesVector_sim.x = pitch;

					config.Device.ActualPosition = eulerAnglesVector_sim;
				}

				if (float.TryParse(sArray[7], NumberStyles.Any, CultureInfo.InvariantCulture, out yaw)
					&& float.TryParse(sArray[9], NumberStyles.Any, CultureInfo.InvariantCulture, out pitch)
					&& float.TryParse(sArray[11], NumberStyles.Any, CultureInfo.InvariantCulture, out roll)) {
					game_pitch = sArray[9];
					game_yaw = sArray[7];
					game_roll = sArray[11];

					eulerAnglesVector_game.x = pitch;
					eulerAnglesVector_game.y = yaw;
					eulerAnglesVector_game.z = roll;
				}

				speedString = sArray[13];
				// Uses the first line of the field, splits it on runs of two or more whitespace
				// characters and parses the part before each underscore, e.g. 120_a  -80_b  0_c
				// gives 120, -80, 0.
				string[] speedValues = Regex.Split(speedString.Split('\n')[0], @"\s{2,}");
				float.TryParse(speedValues[0].Split('_')[0], NumberStyles.Any, CultureInfo.InvariantCulture, out motorSpeeds[0]);
				float.TryParse(speedValues[1].Split('_')[0], NumberStyles.Any, CultureInfo.InvariantCulture, out motorSpeeds[1]);
				float.TryParse(speedValues[2].Split('_')[0], NumberStyles.Any, CultureInfo.InvariantCulture, out motorSpeeds[2]);

				pwmString = sArray[15];
				// A zero-length separator array splits on whitespace; with RemoveEmptyEntries, "
				// 10  -20 30" yields 10, -20, 30.
				string[] pwmValues = pwmString.Split(new char[0], StringSplitOptions.RemoveEmptyEntries);
				for (int i = 0; i < pwmValues.Length; ++i) {
					float.TryParse(pwmValues[i], NumberStyles.Any, CultureInfo.InvariantCulture, out pwms[i]);
				}

				// YAW1 messages carry a battery level as the tenth value, index 19.
				float.TryParse(sArray[19], NumberStyles.Any, CultureInfo.InvariantCulture, out batteryLevel);

				debugText = sArray[17];
				// Takes the four characters after Calibstate and a space, each parsed as one
				// digit, e.g. Calibstate 1102 gives 1, 1, 0, 2; no match throws and the caller
				// logs it.
				string calibstateString = Regex.Matches(sArray[17], "Calibstate (?<Token>.{4})", RegexOptions.ExplicitCapture)[0].Groups["Token"].Value;
				Calibstate[0] = byte.Parse(calibstateString[0].ToString());
				Calibstate[1] = byte.Parse(calibstateString[1].ToString());
				Calibstate[2] = byte.Parse(calibstateString[2].ToString());
				Calibstate[3] = byte.Parse(calibstateString[3].ToString());

			}
		}
	}
}
