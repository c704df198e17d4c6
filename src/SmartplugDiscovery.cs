/*
 * Scans the local IPv4 subnet for hosts on port 80 whose web page contains "Tasmota" and lists
 * each as a button that fills the IP field. StartDiscovery clears old buttons and runs
 * DiscoverSmartplugs on a worker thread. The worker pushes found addresses into a locked queue,
 * which Update drains on the main thread, and sends progress text through ActionBus. Ok sends the
 * chosen type and IP to ConfigManager and closes the panel, while SmartplugData shows the paired
 * values.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Net.Sockets;
using UnityEngine;
using System.Threading;
using System.Net;
using UnityEngine.UI;
using DalvoLio;

public class SmartplugDiscovery : MonoBehaviour
{
    /// <summary>
    /// Shared by the worker thread and Update, so every access locks on it.
    /// </summary>
    private Queue<string> ip = new Queue<string>();

    [SerializeField] private GameObject prefabButton;
    [SerializeField] private InputField ipField;
    [SerializeField] private Dropdown state;
    [SerializeField] private GameObject refreshBtn;
    [SerializeField] private Text scanningObj;

    private Thread discoveryThread;
    [SerializeField] private Text pairedIP;

    private void OnEnable()
    {
        // On YAW2 devices a send with false, OFF and an empty IP is made before each scan.
        if (ConfigManager.Instance().Device.DeviceType == DeviceType.YAW2)
        {
            ConfigManager.Instance().SendSmartplugIP(false, SmartplugType.OFF, "");
        }
        StartDiscovery();
    }

    private void OnDisable()
    {
        discoveryThread.Abort();
    }
    public void StartDiscovery()
    {
        refreshBtn.SetActive(false);
        listParent = prefabButton.transform.parent;
        // Only active children are destroyed, so the inactive prefab template stays available to
        // Instantiate.
        for (int i = 0; i < listParent.childCount; i++)
        {
            GameObject go = listParent.GetChild(i).gameObject;
            if (go.activeSelf)
                Destroy(go);
        }
        scanningObj.gameObject.SetActive(true);

        discoveryThread = new Thread((e) => DiscoverSmartplugs());
        discoveryThread.Start();
    }

    Transform listParent;

    public void DiscoverSmartplugs()
    {
        lock (ip)
        {
            ip.Clear();
        }
        string mySubnetwork = GetSubnet();
        
        Debug.Log("My subnetwork: " + mySubnetwork);

        var webClient = new WebClient();

        int i;
        // Hosts 1 to 254 are tried: with subnet prefix P, the targets run from P1 to P254, and
        // each gets 200 ms to accept on port 80.
        for ( i = 1; i < 255; i++)
        {
            // The label update is queued through ActionBus and is not set directly from this
            // worker thread.
            ActionBus.Instance().Add(() =>
            {
                scanningObj.text = "Searching.. " + i + "/255";
            });
            using (TcpClient tcp = new TcpClient())
            {
                try
                {
                    if (tcp.ConnectAsync(mySubnetwork + i, 80).Wait(200))
                    {
                        tcp.Close();
                        Debug.Log("Port open " + i);
                        Debug.Log(webClient.DownloadString("http://" + mySubnetwork + i));

                        // Only hosts whose page contains "Tasmota" are queued; any connect or
                        // download error is logged and the scan moves on to the next host.
                        if (webClient.DownloadString("http://" + mySubnetwork + i).Contains("Tasmota"))
                        {
                            lock (ip)
                            {
                                ip.Enqueue(mySubnetwork + i);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Debug.LogError(i + e.ToString());
                }
            }
        }

        Debug.Log("DISCOVERY DONE");
        ActionBus.Instance().Add(()=>
        {
            refreshBtn.SetActive(true);
            scanningObj.gameObject.SetActive(false);
        });
        

    }

    private void Update()
    {
        lock (ip)
        {
            // At most one button is created per frame.
            if (ip.Count > 0)
                CreateButton(ip.Dequeue());
        }
    }

    private void CreateButton(string ip)
    {
        GameObject g = Instantiate(prefabButton, listParent);
        g.SetActive(true);

        g.GetComponentInChildren<Text>().text = "IoT <size=30>(" + ip + ")</size>";
        g.GetComponent<Button>().onClick.AddListener(() =>
        {
            ipField.text = ip;
        });
    }

    public static string GetSubnet()
    {
        var host = Dns.GetHostEntry(Dns.GetHostName());
        foreach (var ip in host.AddressList)
        {
            if (ip.AddressFamily == AddressFamily.InterNetwork)
            {
                
                // Cuts the first IPv4 address after its last dot and keeps the dot, giving the
                // prefix that host numbers are appended to.
                return ip.ToString().Substring(0,ip.ToString().LastIndexOf(".")) + ".";
            }
        }
        throw new Exception("No network adapters with an IPv4 address in the system!");
    }

    public void Ok()
    {
        // The selected option's text must match a SmartplugType member name, or Enum.Parse throws.
        ConfigManager.Instance().SendSmartplugIP(true, (SmartplugType)Enum.Parse(typeof(SmartplugType), state.options[state.value].text), ipField.text);
        gameObject.SetActive(false);
    }

    public void SmartplugData(SmartplugType type, string ip)
    {
        // The enum value is used directly as the dropdown index.
        state.value = (int)type;
        Debug.Log($"SMartplug type: {type}, ip : {ip}");
        // A blank or whitespace-only IP is shown as "None".
        pairedIP.text = ip.Trim() == string.Empty ? "None" : ip;
    }
}
