// Stands in for a small web server (the smart plug's page, the online parameters server): GET only.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

public class HttpStandIn
{
	private readonly TcpListener listener;
	private readonly Func<string, string> page;

	// page maps a request path to its body; null answers 404.
	public HttpStandIn(IPAddress address, int port, Func<string, string> page)
	{
		listener = new TcpListener(address, port);
		this.page = page;
	}

	public void Start()
	{
		listener.Start();
		new Thread(Accept) { IsBackground = true }.Start();
	}

	public void Stop()
	{
		listener.Stop();
	}

	private void Accept()
	{
		try
		{
			while (true)
			{
				TcpClient client = listener.AcceptTcpClient();
				new Thread(() => Answer(client)) { IsBackground = true }.Start();
			}
		}
		catch (Exception) { }
	}

	private void Answer(TcpClient client)
	{
		try
		{
			using (client)
			{
				NetworkStream stream = client.GetStream();
				var reader = new StreamReader(stream, Encoding.ASCII);
				string line = reader.ReadLine();
				if (line == null)
				{
					return;
				}
				string[] request = line.Split(' ');
				while (!string.IsNullOrEmpty(reader.ReadLine())) { }
				// The method in request[0] is never checked, so any method, HEAD or POST included,
				// gets the same status and body, and the log still says GET.
				string path = request.Length > 1 ? request[1] : "/";
				string body = page(path);
				Console.WriteLine("HTTP " + ((IPEndPoint)listener.LocalEndpoint).Address + " GET " + path + (body == null ? " 404" : ""));
				byte[] content = Encoding.UTF8.GetBytes(body ?? "Not found");
				string head = "HTTP/1.1 " + (body == null ? "404 Not Found" : "200 OK") + "\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: " + content.Length + "\r\nConnection: close\r\n\r\n";
				stream.Write(Encoding.ASCII.GetBytes(head));
				stream.Write(content);
			}
		}
		catch (Exception) { }
	}
}
