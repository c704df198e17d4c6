/*
 * Finds devices on the local network by broadcasting Commands.DEVICE_DISCOVERY every 0.5 s on
 * YawDevice.UDP_PORT and listening for replies on the same UdpClient. Receive runs as an
 * asynchronous callback that re-arms itself after each datagram and queues parsing on ActionBus.
 * DidRecieveUDPMessage then creates one DeviceButton for each sender endpoint from a cloned
 * template, or notifies the existing one. Enabling starts discovery after a short delay; disabling
 * stops the broadcast coroutine, closes the client and clears the list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using UnityEngine;
using DalvoLio;

public class NetworkDiscoveryScript : MonoBehaviour
{
    IPEndPoint ip = new IPEndPoint(IPAddress.Broadcast, YawDevice.UDP_PORT);
    Dictionary<IPEndPoint, DeviceButton> foundDevices = new Dictionary<IPEndPoint, DeviceButton>();
    [SerializeField]
    GameObject scanButton;
    [SerializeField]
    GameObject networkButtonSample;
    [SerializeField]
    GameObject notyet;
    UdpClient udpClient;
    Coroutine disc;
    private IAsyncResult receiveResult = null;
    [SerializeField]
    RenameDevice renamePanel;

    private void OnEnable()
    {
        Invoke("StartDiscovery", 0.2f);
        
    }
    private void OnDisable()
    {
        StopListening();
    }
    private void EmptyList()
    {
        foundDevices.Clear();
        // Only active children are destroyed, so an inactive template under the same parent
        // survives.
        foreach (Transform t in networkButtonSample.transform.parent)
        {
            if (t.gameObject.activeSelf)
            {
                Destroy(t.gameObject);
            }
        }
    }
    public void StartDiscovery()
    {
        
        // Any exception here re-shows the scan button and leaves it shown, so discovery can be
        // retried.
        try
        {
            EmptyList();
            udpClient?.Close();
            // Port 0 lets the system pick a free local port; this one client both sends broadcasts
            // and receives replies.
            udpClient = new UdpClient(0);
            Debug.Log("STARTED DISCOVERY");
            disc = StartCoroutine(SearchForDevices());
            StartListeningToMessages();
        }
        catch (Exception e)
        {
            Debug.LogError("Network error while sending broadcast " + e);
            scanButton.SetActive(true);
            return;
        }

        scanButton.SetActive(false);
        notyet.SetActive(true);

    }

    IEnumerator SearchForDevices()
    {
        WaitForSeconds delay = new WaitForSeconds(0.5f);
        while (true)
        {
            // The wait comes first, so the first broadcast goes out 0.5 s after discovery starts.
            yield return delay;
            try
            {
                udpClient.Send(Commands.DEVICE_DISCOVERY, Commands.DEVICE_DISCOVERY.Length, ip);
            }
            catch (Exception)
            {
                // A failed send stops this coroutine and offers the scan button again.
                ErrorWhileDiscovery();
            }
        }
    }
    void ErrorWhileDiscovery() {
        if (disc != null)
            StopCoroutine(disc);
        Debug.LogError("Network error while sending broadcast");
        scanButton.SetActive(true);
        ErrorScreen.Instance().ShowError(LocaleDropdown.GetString("error"),LocaleDropdown.GetString("nonetwork"));
    }
    public void StartListening()
    {
        try
        {
            StartListeningToMessages();
        }
        catch (Exception e)
        {
            Debug.Log("Error in starting udp listening port: " + e);
        }

    }
    public void StopListening()
    {
        notyet.SetActive(false);
        Debug.Log("Discovery stopped");
        EmptyList();
        if (disc != null)
            StopCoroutine(disc);
        try
        {
            // Closing the client also ends a pending BeginReceive: its EndReceive throws, and
            // Receive logs the error and stops re-arming.
            udpClient.Close();
        }
        catch (Exception e)
        {
            Debug.Log("Error happened on closing udp listening client" + e);
        }
    }

    private void StartListeningToMessages()
    {
        receiveResult = udpClient.BeginReceive(Receive, new object());
    }

    private void Receive(IAsyncResult ar)
    {
        string message;
        IPEndPoint ipEndPoint;


        try
        {
            ipEndPoint = new IPEndPoint(IPAddress.Any, 50050);
            // EndReceive replaces ipEndPoint with the sender's address and port, which becomes the
            // dictionary key.
            var bytes = udpClient.EndReceive(ar, ref ipEndPoint);
            message = Encoding.ASCII.GetString(bytes);
            // Messages containing YAW_CALLING are dropped; others are queued on ActionBus instead
            // of being handled inside this callback.
            if (!message.Contains("YAW_CALLING"))
                ActionBus.Instance().Add(()=> DidRecieveUDPMessage(message, ipEndPoint));
            // Listening is re-armed after each datagram; an exception skips this, which ends the
            // receive loop.
            StartListeningToMessages();
        }
        catch (Exception e)
        {
            Debug.LogError("NetworkDiscovery: receive error: " + e);
            return;
        }
    }
    private void DidRecieveUDPMessage(string message, IPEndPoint ipEndPoint)
    {


        if (!message.Contains("YAWDEVICE"))
            return;

        // Field 0 is the device type, field 2 the name and field 4 the state; messages with fewer
        // than five fields are ignored.
        var fields = message.Split(';');
        if (fields.Length < 5)
            return;

        var devicename = fields[2];
        // An unparsable state is not rejected; state is then left at the enum default.
        Enum.TryParse(fields[4], out DeviceButton.DeviceState state);
        if (!foundDevices.ContainsKey(ipEndPoint))
        {
            notyet.SetActive(false);
            Debug.Log("NETWORK: Device discovered: " + message + " " + ipEndPoint);

            var newInstance = Instantiate(networkButtonSample, networkButtonSample.transform.parent);
            newInstance.SetActive(true);
            var netDeviceComp = newInstance.GetComponent<DeviceButton>();
            DeviceType type = DeviceType.YAW1;
            // A field 0 other than the two known tags keeps the YAW1 default.
            switch (fields[0])
            {
                case "YAWDEVICE":
                    type = DeviceType.YAW1;
                    break;
                case "YAWDEVICE2":
                    type = DeviceType.YAW2;
                    break;
                default:
                    break;
            }
            netDeviceComp.Init(this,devicename,state,ipEndPoint,type);
            foundDevices.Add(ipEndPoint,netDeviceComp);
        }
        else
        {
            // A repeat reply from a known endpoint only updates that button's state.
            foundDevices[ipEndPoint].Notify(state);
        }
    }

    public void RemoveFromDictionary(IPEndPoint ip)
    {
        // Once removed, the next reply from that endpoint creates a new button.
        foundDevices.Remove(ip);
    }
    public void SetupWithBluetooth()
    {
        Setup.Instance().GoToBLE();
    }

    public void OnValueChanged(Vector2 change)
    {
        Debug.Log(change);
    }
    public void OpendUserManual()
    {
        // The page opens only from the dialog's callback.
        DialogScript.Instance.Show(LocaleDropdown.GetString("openbrowser"),s=>Application.OpenURL("https://www.motionsim.example/help"));
    }
}
