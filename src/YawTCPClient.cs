/*
 * Runs the app's TCP control connection. Initialize connects with a five-second limit, and after
 * its success callback BeginRead starts a background reader that passes each received chunk to
 * tcpDelegate. That delegate must therefore be set before reading starts. BeginSend writes on the
 * caller's thread, and CloseConnection drops the client.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

public interface YawTCPClientDelegate
{
	void DidRecieveTCPMessage(byte[] data);
	void DidLostServerConnection();
}

/// <summary>
/// The TCP control connection. Socket threads pass every callback to the main thread through
/// ActionBus; a callback of a connection already closed or replaced is dropped.
/// </summary>
public class YawTCPClient
{
	public YawTCPClientDelegate tcpDelegate;

	private TcpClient client;

	public bool Connected { get { return client != null && client.Connected; } }

	public void Initialize(string ip, int port, Action onSuccess, Action<string> onError)
	{
		// Becomes client before connecting, so a later Initialize or CloseConnection makes this
		// attempt stale and its result is ignored.
		TcpClient attempt = new TcpClient();
		client = attempt;
		Task connect = attempt.ConnectAsync(ip, port);
		// The wait ends when either the connect or the 5000 ms delay finishes first, and a connect
		// still running at that point counts as a failure.
		Task.WhenAny(connect, Task.Delay(5000)).ContinueWith(t => ActionBus.Instance().Add(() =>
		{
			if (attempt != client)
			{
				return;
			}
			if (connect.Status == TaskStatus.RanToCompletion)
			{
				onSuccess();
				return;
			}
			CloseConnection();
			// A faulted connect reports its inner exception's message. Any other unfinished state,
			// including a cancelled connect, reports the timeout text.
			onError(connect.IsFaulted ? connect.Exception.InnerException.Message : "Connection timeout");
		}));
	}

	public void StopConnecting()
	{
		CloseConnection();
	}

	public void BeginRead()
	{
		// Captured now, so the thread keeps reading this connection even if client is replaced
		// later.
		TcpClient reading = client;
		Thread thread = new Thread(() => ReadLoop(reading));
		thread.IsBackground = true;
		thread.Start();
	}

	private void ReadLoop(TcpClient reading)
	{
		byte[] buffer = new byte[8192];
		try
		{
			NetworkStream stream = reading.GetStream();
			int count;
			// Read returns 0 when the peer closes, which ends the loop. Closing the client locally
			// makes Read throw instead, which lands in the catch.
			while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
			{
				// Copied because the next Read reuses buffer before the main thread runs the
				// queued action. A chunk may hold part of a message or several messages, since no
				// framing is done here.
				byte[] data = new byte[count];
				Array.Copy(buffer, data, count);
				ActionBus.Instance().Add(() =>
				{
					if (reading == client)
					{
						tcpDelegate.DidRecieveTCPMessage(data);
					}
				});
			}
		}
		catch (Exception e)
		{
			Debug.Log("TCP read ended: " + e.Message);
		}
		// Queued after both a normal end and an exception. The delegate is told only if this
		// connection is still current, and it is closed first.
		ActionBus.Instance().Add(() =>
		{
			if (reading == client)
			{
				CloseConnection();
				tcpDelegate.DidLostServerConnection();
			}
		});
	}

	public void BeginSend(byte[] data)
	{
		// Sends nothing, without an error, when there is no connected client.
		if (!Connected)
		{
			return;
		}
		try
		{
			// This write blocks the calling thread until the data is handed to the stream.
			client.GetStream().Write(data, 0, data.Length);
		}
		catch (Exception e)
		{
			// A broken connection is reported by the read loop.
			Debug.LogError("TCP send error: " + e.Message);
		}
	}

	public void CloseConnection()
	{
		if (client != null)
		{
			client.Close();
			client = null;
		}
	}
}
