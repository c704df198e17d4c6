using UnityEngine;

//EDITION has to be static in case whole aplication gets restarted
public class LicenseManager : MonoBehaviour
{
    public static DeviceEdition EDITION;

    /// <summary>
    /// The value is static, so it applies to every instance and survives scene loads.
    /// </summary>
    public void SetType(DeviceEdition edition)
    {
        EDITION = edition;
    }
}
