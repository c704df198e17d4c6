/*
 * Decodes a temperature packet into motor and CPU temperatures plus a power factor, and reflects
 * them in gauges, icons and a power-limit slider. HandleTempCommand stores the values in mTemps
 * and pwmFactor, which SelfTest also reads. It then calls SetFactorSlider, which combines
 * pwmFactor with the power slider and the hottest motor reading.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DalvoLio
{
	public class TempManager : MonoBehaviour
	{
		[SerializeField] private Image[] motorTempImages;
		[SerializeField] private TMP_Text[] motorTempTexts;
		[SerializeField] private Image cpuTempImage;
		[SerializeField] private TMP_Text cpuTempText;

		[SerializeField] private Slider pwmFactorSlider;
		[SerializeField] private Slider powerSlider;
		[SerializeField] private StatusBar bar;
		[SerializeField] private Text reducedPowerText;

		public float pwmFactor = 1f;

		public byte[] mTemps = new byte[3];
		byte[] zeroCounter = new byte[3];

		public void HandleTempCommand(byte[] data) {
			// The factor is a float starting at byte 5; YAW2 devices with a version below 45
			// always get 1.
			pwmFactor = Commands.ByteArrayToFloat(data, 5);
			if (ConfigManager.Instance().Device.DeviceType == DeviceType.YAW2 && ConfigManager.Instance().Device.Version < 45) {
				pwmFactor = 1f;
			}


			mTemps[0] = data[1];
			mTemps[1] = data[2];
			if (ConfigManager.Instance().Device.DeviceType == DeviceType.YAW1) {
				mTemps[2] = data[3];
			}
			NotifyIcons.Instance.TempSensor(mTemps.Min() <= 0 && ConfigManager.Instance().Device.DeviceType == DeviceType.YAW1);

			cpuTempText.text = $"{data[4]}";
			cpuTempImage.fillAmount = (data[4] / 100f);

			for (int index = 0; index < 3; index++) {
				if (mTemps[index] != 0) {
					motorTempTexts[index].text = mTemps[index].ToString();
					// A reading of 75 fills the ring; 30 gives 0.4.
					motorTempImages[index].fillAmount = (mTemps[index] / 75f);
					zeroCounter[index] = 0;
				}
				else {
					// The post-increment compares the old count, so the text turns to ? on the
					// seventh zero reading in a row; any nonzero reading resets the count.
					if (zeroCounter[index]++ > 5) {
						motorTempTexts[index].text = "?";
					}
				}
			}

			SetFactorSlider();
		}

		public void SetFactorSlider() {
			float mtemp = mTemps.Max();
			if (pwmFactorSlider != null) {
				float val = powerSlider.value * pwmFactor;

				if (NotifyIcons.Instance != null) {
					NotifyIcons.Instance.Fan(mtemp > 34);
				}
				switch (ConfigManager.Instance().Device.DeviceType) {
					case DeviceType.YAW1:
						// E.g. power 50 and factor 0.7 show the slider at 35; at a factor of 0.8
						// or above it is hidden.
						pwmFactorSlider.gameObject.SetActive(pwmFactor < 0.8 && ConfigManager.Instance().Device.DeviceType == DeviceType.YAW1);
						pwmFactorSlider.value = val;
						break;
					case DeviceType.YAW2:
						reducedPowerText.text = string.Format(LocaleDropdown.GetString("powerreduced"), pwmFactor * 100);
						// The slider and the reduced-power notice appear only when the requested
						// power exceeds the factor as a percentage, e.g. power 80 with factor 0.6
						// shows both at 60.
						pwmFactorSlider.gameObject.SetActive(powerSlider.value > (pwmFactor * 100));
						reducedPowerText.transform.parent.gameObject.SetActive(powerSlider.value > (pwmFactor * 100));
						pwmFactorSlider.value = pwmFactor * 100;
						break;
				}
			}
			// Maps the hottest motor from 55 to 70 onto 0 to 1, e.g. 62.5 gives 0.5.
			bar.hotMeter = Mathf.InverseLerp(55, 70, mtemp);
		}

		public void ResetCircles() {
			foreach (var item in motorTempTexts) {
				item.text = "?";
			}
		}

		public void Reset() {
			if (pwmFactorSlider != null) {
				pwmFactorSlider.gameObject.SetActive(false);
			}
		}
	}
}
