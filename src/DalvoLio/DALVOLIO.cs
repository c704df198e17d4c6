using UnityEngine;
using UnityEngine.UI;

namespace DalvoLio
{
	/// <summary>
	/// The seat model: shows the model of the connected type and turns with the seat.
	/// </summary>
	public class DALVOLIO : MonoBehaviour
	{
		public static DALVOLIO instance;
		[SerializeField] private GameObject yaw1Model;
		[SerializeField] private GameObject yaw2Model;
		[SerializeField] private Text dofText;

		void Awake() {
			instance = this;
		}

		public void SetDeviceType(DeviceType type) {
			yaw1Model.SetActive(type == DeviceType.YAW1);
			yaw2Model.SetActive(type != DeviceType.YAW1);
		}

		public void setDOF(DOFs dofs) {
			dofText.text = dofs.ToString();
		}

		// euler is x pitch, y yaw, z roll, as Unity's Euler angles take them.
		public void RotateTo(Vector3 euler) {
			transform.localRotation = Quaternion.Euler(euler);
		}
	}
}
