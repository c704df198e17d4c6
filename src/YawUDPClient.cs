using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UnityEngine;

public interface YawUDPClientDelegate
{
	void DidRecieveUDPMessage(string message, IPEndPoint remoteEndPoint);
}

/// <summary>
/// Listens on a UDP port for the device's stream. Each datagram is passed as ASCII text to the
/// delegate on the main thread through ActionBus.
/// </summary>
public class YawUDPClient
{
	public YawUDPClientDelegate udpDelegate;
	public IPEndPoint RemoteEndPoint { get; private set; }

	private readonly int port;
	private UdpClient client;

	public YawUDPClient(int port)
	{
		this.port = port;
	}

	public void StartListening()
	{
		client = new UdpClient(port);
		UdpClient listening = client;
		Thread thread = new Thread(() => ReceiveLoop(listening));
		thread.IsBackground = true;
		thread.Start();
	}

	public void StopListening()
	{
		if (client != null)
		{
			// Closing ends the blocked Receive of the loop.
			client.Close();
			client = null;
		}
	}

	// The device's endpoint, set once it has checked in
	public void SetRemoteEndPoint(IPAddress address, int port)
	{
		RemoteEndPoint = new IPEndPoint(address, port);
	}

	private void ReceiveLoop(UdpClient listening)
	{
		try
		{
			while (true)
			{
				IPEndPoint sender = new IPEndPoint(IPAddress.Any, 0);
				string message = Encoding.ASCII.GetString(listening.Receive(ref sender));
				ActionBus.Instance().Add(() =>
				{
					if (listening == client)
					{
						udpDelegate.DidRecieveUDPMessage(message, sender);
					}
				});
			}
		}
		catch (Exception e)
		{
			Debug.Log("UDP listening ended: " + e.Message);
		}
	}
}
