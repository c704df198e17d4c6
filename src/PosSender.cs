/*
 * Sends this object's rotation to the device over UDP on every physics step.
 */
using UnityEngine;
using System.Net;
using System.Text;
using System.Net.Sockets;
using System.Globalization;

public class PosSender : MonoBehaviour
{
    IPEndPoint endpoint;
    UdpClient client = new UdpClient();

    void OnEnable()
    {
        this.endpoint = new IPEndPoint(ConfigManager.Instance().Device.IPAddress, YawDevice.UDP_PORT);
    }

    void FixedUpdate()
    {
        // Yaw comes from euler y, pitch from z and roll from x, e.g. "Y[90]P[10.5]R[0]".
        string msg = string.Format("Y[{0}]P[{1}]R[{2}]", FToS(this.transform.eulerAngles.y), FToS(this.transform.eulerAngles.z), FToS(this.transform.eulerAngles.x));

        byte[] data = Encoding.ASCII.GetBytes(msg);

        client.Send(data, data.Length, endpoint);
    }

    void OnDestroy()
    {
        client.Close();
    }

    private string FToS(float f)
    {
        // Invariant culture keeps a '.' decimal separator whatever the system locale.
        return f.ToString(CultureInfo.InvariantCulture);
    }
}
