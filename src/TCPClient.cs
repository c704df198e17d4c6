/*
 * Runs a TCP connection on a background thread that wakes every 100 ms; the main thread reaches it
 * only through fields guarded by syncObj. Connect, Disconnect and SendMessageToServer only record
 * requests. On each tick the loop takes those requests, reconnects or closes the connection,
 * writes any pending bytes and reads whatever is available. GetMessageFromServer hands out the
 * last read and empties it, and OnApplicationQuit sets the exit flag and joins the thread.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

public class TCPClient : MonoBehaviour
{
	private Thread _thread;
	/// <summary>
	/// Used and replaced only by the worker thread; on each tick its Connected state is copied into
	/// _connected.
	/// </summary>
	private TcpClient _tcpClient = new TcpClient();

	private readonly object syncObj = new object();
	private bool _exit = false;
	private bool _reconnect = false;
	private bool _disconnect = false;
	private bool _connected = false;
	private bool _connecting = false;

	/// <summary>
	/// Holds one pending message, so a second SendMessageToServer call before the next tick
	/// replaces the first.
	/// </summary>
	private byte[] _dataToSend = new byte[0];
	private byte[] _dataReceived = new byte[0];
	private string _host = "";
	private int _port = 0;

	public static void Log(string message)
	{
		Debug.Log("[TCP]: " + message);
	}

	void Start()
	{
		_thread = new Thread(ThreadLoop);
		_thread.IsBackground = true;
		_thread.Start();
	}

	void Update()
	{

	}

	void OnApplicationQuit()
	{
		Log("Waiting for TCP thread to exit...");
		// Join blocks until the loop ends its current tick, which covers up to 100 ms of sleep
		// plus any blocking connect or read.
		lock (syncObj) { _exit = true; }
		_thread.Join();
		Log("TCP thread exited.");
	}

	///////////////////////////////////////////////////////////////////////////
	// public section

	public void Connect(string host, int port)
	{
		lock (syncObj)
		{
			_host = host;
			_port = port;
			// The connection is made on the next tick; repeated calls before then keep only the
			// last host and port.
			_reconnect = true;
		}
	}

	public void Disconnect()
	{
		lock (syncObj)
		{
			_disconnect = true;
		}
	}

	public void SendMessageToServer(byte[] data)
	{
		if (data == null)
		{
			return;
		}

		lock (syncObj)
		{
			_dataToSend = data;
		}
	}

	public byte[] GetMessageFromServer()
	{
		lock (syncObj)
		{
			byte[] data = _dataReceived;
			// Each read is handed out once, so a second call before the next tick gets an empty
			// array.
			_dataReceived = new byte[0];
			return data;
		}
	}

	public bool IsConnected()
	{
		lock (syncObj)
		{
			return _connected;
		}
	}

	public bool IsConnecting()
	{
		lock (syncObj)
		{
			return _connecting;
		}
	}

	///////////////////////////////////////////////////////////////////////////
	// private section

	private void ThreadLoop()
	{
		// Local copies let the network work run outside the lock.
		bool exit = false;
		bool reconnect = false;
		bool disconnect = false;
		byte[] dataToSend = new byte[0];
		byte[] dataReceived = new byte[0];
		string host = "";
		int port = 0;

		while (!exit)
		{
			Thread.Sleep(100);
			try
			{
				// Takes a snapshot of the requests and resets them in a single lock so none are
				// lost between ticks. The previous read is published here, one tick late, and then
				// cleared; an empty read overwrites any data not yet fetched.
				lock (syncObj)
				{
					exit = _exit;
					reconnect = _reconnect;
					disconnect = _disconnect;
					dataToSend = _dataToSend;
					host = _host;
					port = _port;

					_reconnect = false;
					_disconnect = false;
					_dataToSend = new byte[0];
					_dataReceived = dataReceived;
					dataReceived = new byte[0];
					_connected = _tcpClient.Connected;
				}

				// A TcpClient cannot connect again once used or closed, so a fresh one is made
				// before any reconnect.
				if (disconnect || reconnect)
				{
					Log("Closing connection");
					_tcpClient.Close();
					_tcpClient = new TcpClient();
				}

				if (reconnect)
				{
					lock (syncObj) { _connecting = true; }
					// _ConnectToServer logs its own failures, so a failed connect leaves the
					// client unconnected and the tick stops at the Connected check.
					_ConnectToServer(host, port);
					lock (syncObj) { _connecting = false; }
				}

				if (!_tcpClient.Connected)
				{
					continue;
				}

				if (dataToSend.Length > 0)
				{
					_SendMessageToServer(dataToSend);
				}

				dataReceived = _ReadMessageFromServer();
			}
			catch (Exception e)
			{
				Log("Exception in TCP thread: " + e);
			}
		}
	}

	private void _ConnectToServer(string host, int port)
	{
		try
		{
			Log(string.Format("Connecting {0}:{1}...", host, port));
			_tcpClient.Connect(host, port);
			Log(string.Format("Connected {0}:{1}", host, port));
		}
		catch (Exception e)
		{
			Log("Error during connect: " + e);
		}
	}

	private void _SendMessageToServer(byte[] message)
	{
		// Hex dump for the log: the bytes 0x01 and 0xAB appear as "01 AB".
		string hex = BitConverter.ToString(message).Replace('-', ' ');
		Log(string.Format("Sending message: {0}", hex));

		try
		{
			NetworkStream stream = _tcpClient.GetStream();
			if (stream.CanWrite)
			{
				stream.Write(message, 0, message.Length);
			}
			else
			{
				Log("Cannot write to stream");
			}
		}
		catch (Exception e)
		{
			Log("Error during write: " + e);
		}
	}

	private byte[] _ReadMessageFromServer()
	{
		byte[] outputData = new byte[0];

		try
		{
			NetworkStream stream = _tcpClient.GetStream();
			if (stream.CanRead)
			{
				// Skips reading when nothing is buffered, so an idle tick returns an empty array
				// without blocking.
				if (_tcpClient.Available > 0)
				{
					byte[] buff = new byte[1024];

					// A read that waits longer than 250 ms throws; the error is logged, and the
					// chunks gathered so far are still returned.
					stream.ReadTimeout = 250;
					// loop to receive all the data sent by the server.
					do
					{
						// Read the current chunk of data
						int bytes = stream.Read(buff, 0, buff.Length);

						// Save the current chunk of data into the output byte array
						byte[] prev = outputData;
						// The array grows by each chunk: reading 1024 bytes and then 300 gives
						// arrays of 1024 and then 1324 bytes.
						outputData = new byte[prev.Length + bytes];
						prev.CopyTo(outputData, 0);
						Array.Copy(buff, 0, outputData, prev.Length, bytes);
					}
					while (stream.DataAvailable);
				}
			}
			else
			{
				Log("Cannot read from stream");
			}
		}
		catch (Exception e)
		{
			Log("Error during read: " + e);
		}

		if (outputData.Length > 0)
		{
			string hex = BitConverter.ToString(outputData).Replace('-', ' ');
			Log(string.Format("Received message: {0}", hex));
		}

		return outputData;
	}
}
