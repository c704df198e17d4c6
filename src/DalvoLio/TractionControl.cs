/*
 * Keeps the four traction-control bytes for the device and mirrors them in input fields and a
 * toggle. OnEnable resets TrcParameters and sends four zeros through ConfigManager. GotSetting
 * then stores the reported values; a min of 0 means no encoder and clears the static ENCODER_OK
 * flag that SelfTest checks. Send parses the fields back to bytes and sends them, while GetOnline
 * only fills the fields from a downloaded list.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;


namespace DalvoLio
{
	public class TractionControl : MonoBehaviour
	{
		static string ONLINE_PARAMETERS_URL = "http://config.example/configapp/parameters/encoder";

		[SerializeField] private InputField minPWM;
		[SerializeField] private InputField percent;
		[SerializeField] private InputField offsetIncrease;
		[SerializeField] private InputField offsetDecrease;
		[SerializeField] private Toggle toggle;

		/// <summary>
		/// Replaced on every OnEnable, so until GotSetting runs all four values read 0.
		/// </summary>
		public TRCParams TrcParameters { get; private set; } = new TRCParams();
		public static bool ENCODER_OK;

		
		


		private void OnEnable() {
			TrcParameters = new TRCParams();
			Request();
		}

		public void Request() {
			ConfigManager.Instance().SendTractionControlSettings(0, 0, 0, 0);
		}

		public void GotSetting(byte min, byte percent, byte offsetIncrease, byte offsetDecrease) {
			if (min == 0) {
				ENCODER_OK = false;
				Debug.LogError("No encoder reader");
				NotifyIcons.Instance.Trc(false);
				ErrorScreen.Instance().Show(MessageType.Error, LocaleDropdown.GetString("error"), LocaleDropdown.GetString("noencoder"));
				gameObject.SetActive(false);
				toggle.enabled = false;
			}
			else {
				// Activating an inactive object runs OnEnable first, which replaces TrcParameters
				// and sends zeros again; the assignments below then fill the new instance.
				gameObject.SetActive(true);
				ENCODER_OK = true;
				toggle.enabled = true;
			}
			this.minPWM.text = min.ToString();
			this.percent.text = percent.ToString();
			this.offsetIncrease.text = offsetIncrease.ToString();
			this.offsetDecrease.text = offsetDecrease.ToString();

			TrcParameters.min = min;
			TrcParameters.percent = percent;
			TrcParameters.offsetIncrease = offsetIncrease;
			TrcParameters.offsetDecrease = offsetDecrease;

			NotifyIcons.Instance.Trc(!IsOn());

			toggle.SetIsOnWithoutNotify(IsOn());
		}

		public bool IsOn() {
			// Traction control counts as on whenever the offset increase is nonzero, the value
			// SelfTest sets to 0 during its run.
			return TrcParameters.offsetIncrease != 0;
		}

		public void EnableDisable() {
			// Only edits the field; nothing reaches the device until Send.
			offsetIncrease.text = toggle.isOn ? "5" : "0";
		}

		public void Send() {
			try {
				// byte.Parse throws for empty, non-numeric or out-of-range text such as 300, which
				// lands in the catch, and nothing is sent.
				ConfigManager.Instance().SendTractionControlSettings(byte.Parse(minPWM.text), byte.Parse(percent.text), byte.Parse(offsetIncrease.text), byte.Parse(offsetDecrease.text));
			}
			catch (Exception r) {
				Debug.LogError(r);
				ErrorScreen.Instance().ShowError("Error", "Invalid parameters!");
			}
		}

		public class TRCParams {
			public byte min { get; set; }
			public byte percent { get; set; }
			public byte offsetIncrease { get; set; }
			public byte offsetDecrease { get; set; }
		}

		public void GetOnline() {
			FullscreenLoad.Show("Fetching..", 3);
			StartCoroutine(OnlineParameters());
		}


		/// <summary>
		/// Expects "min,percent,offsetIncrease,offsetDecrease". Fewer values throw after the
		/// earlier fields are already overwritten. A failed request is only logged. The values are
		/// only shown, not sent, and the loader hides either way.
		/// </summary>
		IEnumerator OnlineParameters() {
			using UnityWebRequest req = UnityWebRequest.Get(ONLINE_PARAMETERS_URL);
			yield return req.SendWebRequest();
			try {
				if (req.result != UnityWebRequest.Result.Success)
					throw new Exception(req.error);
				string res = req.downloadHandler.text;
				Debug.Log("Online encoder: " + res);
				// Values beyond the fourth are ignored, and none are range-checked until Send
				// parses them.
				string[] values = res.Split(',');
				minPWM.text = values[0];
				percent.text = values[1];
				offsetIncrease.text = values[2];
				offsetDecrease.text = values[3];
			}
			catch (Exception err) {
				Debug.LogError("cannot download encoder profile: " + err);
			}

			FullscreenLoad.Hide();
		}
	}
}
