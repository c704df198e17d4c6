/*
 * Runs a guided self-test of the connected motion device. Init refuses to start while the tracker
 * is offline or a game client is connected. It opens a UDP socket to the device, records the
 * traction-control offset and power, and asks the user to remove the shell. Acknowledge starts the
 * SelfTesting coroutine, which zeroes the offset, sets power to 50 and calibrates. It then checks
 * encoder and temperature readings, drives the motors with two test commands while reading speeds
 * from UDPParser, writes back the recorded values and lists the errors it found.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace DalvoLio
{
	public class SelfTest : MonoBehaviour
	{
		bool yawLimitBefore;

		/// <summary>
		/// Overwritten in Init; the offset and power are what SelfTesting writes back once the test
		/// ends.
		/// </summary>
		byte offsetInBefore = 5;
		float powerBefore = 50;

		[SerializeField] private ConfigManager manager;
		[SerializeField] private TractionControl trc;
		[SerializeField] private TempManager temps;
		[SerializeField] private UDPParser udpParser;
		[SerializeField] private Animator bowl;
		[SerializeField] private Text text;
		[SerializeField] private Slider maxPower;


		private Vector3 bowlDefaultPosition;

		private struct Error {
			public byte motorid;
			public ErrorType type;

			public Error(byte motorid, ErrorType type) {
				this.motorid = motorid;
				this.type = type;
			}
		}

		private enum ErrorType {
			NO_ENCODER,
			NO_TEMP_SENSOR,
			COMM_ERROR,
			ZERO_SPEED,
			WRONG_DIRECTION,
			SWAP_MOTOR,
		}

		enum State {
			INIT,
			CALIBRATING,
			YAW,
			PITCH,
		}

		private State state;

		private void Awake() {
			bowlDefaultPosition = bowl.gameObject.transform.position;
		}

		private UdpClient udpClient;
		private IPEndPoint endPoint;

		[Header("UI")]
		[SerializeField] private Button ackBtn;
		[SerializeField] private Button cancelBtn;

		public void Init() {
			if (!HeartbeatManager.TRACKER_ONLINE) {
				ErrorScreen.Instance().ShowError("No tracker", "Please enable the tracker!");
				return;
			}
			if (HeartbeatManager.INGAME) {
				ErrorScreen.Instance().ShowError("In game", "Device is in game. Please disconnect client before continuing!");
				return;
			}

			// Closing any client from an earlier Init keeps repeated runs from leaving sockets
			// open.
			udpClient?.Close();
			udpClient = new UdpClient();
			endPoint = new IPEndPoint(manager.Device.IPAddress, YawDevice.UDP_PORT);

			state = State.INIT;
			gameObject.SetActive(true);
			// The snapshot must be taken here, before SelfTesting changes the offset and the power
			// slider.
			yawLimitBefore = manager.HasYawLimit();
			offsetInBefore = trc.TrcParameters.offsetIncrease;
			powerBefore = manager.GetPower();
			Debug.Log($"SelfTest Init Power: {powerBefore}; yawLimit: {yawLimitBefore}; TRC: {offsetInBefore}");

			bowl.enabled = true;
			bowl.Play("RemoveShell");
			text.text = "Please remove the shell from the base and put it in a stationary position";
			cancelBtn.GetComponentInChildren<Text>().text = "Cancel";
			cancelBtn.gameObject.SetActive(true);
			ackBtn.gameObject.SetActive(true);


		}

		public void Acknowledge () {
			DialogScript.Instance.Show("Please confirm, that the shell is removed from the base.",
				(string s) => { cor = StartCoroutine(SelfTesting()); });
		}

		Coroutine cor;
		IEnumerator SelfTesting() {
			ackBtn.gameObject.SetActive(false);
			cancelBtn.gameObject.SetActive(false);
			Debug.Log("STARTING SELFTEST");
			var errors = new List<Error>();
			var wait = new WaitForSeconds(2);

			text.text = "Calibrating device before testing..";

			// Disable bowl model
			bowl.enabled = false;
			yield return wait;

			// Turn off traction control
			manager.SendTractionControlSettings(trc.TrcParameters.min, trc.TrcParameters.percent, 0 , trc.TrcParameters.offsetDecrease);
			yield return wait;

			// Set the power slider to 50%
			maxPower.value = 50f;
			yield return wait;

			manager.Calibrate(true);
			yield return wait;

			// Check peripherals
			text.text = "Checking peripherals";
			yield return new WaitForSeconds(5);
			{
				if (!TractionControl.ENCODER_OK && manager.Device.DeviceType == DeviceType.YAW1) {
					errors.Add(new Error(0, ErrorType.NO_ENCODER));
				}
				// Readings are bytes, so <= 0 means a zero reading; YAW1 checks three sensors,
				// other types two, e.g. {30, 0, 28} on a two-sensor device gives min 0 and one
				// NO_TEMP_SENSOR.
				if (temps.mTemps.Take(manager.Device.DeviceType == DeviceType.YAW1 ? 3 : 2).Min() <= 0) {
					errors.Add(new Error(0, ErrorType.NO_TEMP_SENSOR));
				}
			}
			manager.StartDevice();

			// Check directions
			float[] speeds = new float[3];
			{
				text.text = "Checking rotate directions..";

				// Pitch
				SendData(50, 0, 0);
				yield return wait;
				// Copying into a local array keeps later UDP updates from changing the values
				// being judged.
				udpParser.motorSpeeds.CopyTo(speeds, 0);
				// Each motor gets at most one error with id i + 1 (1 to 3): -1 is COMM_ERROR,
				// positive is WRONG_DIRECTION, exactly 0 is ZERO_SPEED, and any other negative
				// speed passes.
				for (int i = 0; i < 3; ++i) {
					if (speeds[i] == -1) {
						errors.Add(new Error((byte)(i + 1), ErrorType.COMM_ERROR));
					} else if (speeds[i] > 0) {
						errors.Add(new Error((byte)(i + 1), ErrorType.WRONG_DIRECTION));
					} else if (speeds[i] == 0) {
						errors.Add(new Error((byte)(i + 1), ErrorType.ZERO_SPEED));
					}
				}

				SendData(0, 0, 0);
				yield return wait;

				// Yaw

				SendData(0, 30, 0);
				yield return wait;
				udpParser.motorSpeeds.CopyTo(speeds, 0);
				// Passes only when motors 1 and 3 both turn at 30 or more in magnitude and motor 2
				// stays within 5, e.g. {40, 2, -35} passes and {40, 10, 35} logs SWAP_MOTOR
				// against id 1.
				if (Mathf.Abs(speeds[0]) < 30 || Mathf.Abs(speeds[1]) > 5 || Mathf.Abs(speeds[2]) < 30) {
					errors.Add(new Error(1, ErrorType.SWAP_MOTOR));
				}

				SendData(0, 0, 0);
				yield return wait;
				manager.StopDevice();
			}

			// Restore pre-selftest

			text.text = "Restoring device settings..";

			bowl.enabled = false;
			yield return wait;

			manager.SendTractionControlSettings(trc.TrcParameters.min, trc.TrcParameters.percent, offsetInBefore, trc.TrcParameters.offsetDecrease);
			yield return wait;

			maxPower.value = powerBefore;
			yield return wait;

			Result(errors);
		}

		void Result(List<Error> errors) {
			Debug.Log("SELFTEST ENDED");
			if (errors.Count == 0) {
				Debug.Log("No error found on selftest");
				text.text = "<color=green>No errors detected</color>";
			}
			else {
				// Each error adds a red-tagged line of type and motor id below this heading.
				text.text = "Error(s) found on self diagnostics:\n";
				foreach (Error e in errors) {
					text.text += $"<color=red>{e.type}</color> ID:{e.motorid}\n";
					Debug.LogError($"SelfTest: found error: {e.type} motorid: {e.motorid}");
				}
			}
			cancelBtn.gameObject.SetActive(true);
			cancelBtn.GetComponentInChildren<Text>().text = "OK";
		}

		public void Close() {
			if (cor != null)
				StopCoroutine(cor);
			bowl.enabled = false;
			bowl.gameObject.transform.position = bowlDefaultPosition;
			gameObject.SetActive(false);
		}

		void SendData(float yaw, float pitch, float roll) {
			// Text command such as Y[50]P[0]R[0]; the first argument fills Y, so SendData(50, 0,
			// 0) drives the Y value and SendData(0, 30, 0) the P value.
			var message = $"Y[{yaw}]P[{pitch}]R[{roll}]";
			byte[] data = Encoding.ASCII.GetBytes(message);
			udpClient.Send(data, data.Length, endPoint);
		}
	}
}
