/*
 * Hides this object whenever the reported device state isn't EMERGENCYSWITCH.
 */
using UnityEngine;

public class EmergencyScreen : MonoBehaviour
{
    public void GotSensorStats(DeviceState state)
    {
        if (state != DeviceState.EMERGENCYSWITCH)
            this.gameObject.SetActive(false);
    }
}
