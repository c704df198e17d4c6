// Stands in for the Unity engine: UnityEngine.Networking (UnityWebRequest over HttpClient).
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
	public class UnityWebRequest : IDisposable
	{
		public enum Result { InProgress, Success, ConnectionError, ProtocolError }

		/// <summary>
		/// Every request gives up after five seconds with a connection error, unlike Unity, whose
		/// default timeout of zero waits without limit.
		/// </summary>
		static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
		public string url { get; set; }
		public DownloadHandler downloadHandler { get; } = new DownloadHandler();
		public Result result { get; private set; }
		public string error { get; private set; }

		public static UnityWebRequest Get(string uri) => new UnityWebRequest { url = uri };

		public UnityWebRequestAsyncOperation SendWebRequest()
		{
			var op = new UnityWebRequestAsyncOperation();
			Task.Run(async () =>
			{
				try
				{
					var r = await http.GetAsync(url);
					downloadHandler.text = await r.Content.ReadAsStringAsync();
					result = r.IsSuccessStatusCode ? Result.Success : Result.ProtocolError;
					if (!r.IsSuccessStatusCode) error = "HTTP/1.1 " + (int)r.StatusCode + " " + r.ReasonPhrase;
				}
				catch (Exception e)
				{
					result = Result.ConnectionError;
					error = e.Message;
				}
				op.isDone = true;
			});
			return op;
		}

		// Nothing native is held here; the shared HttpClient stays.
		public void Dispose() { }
	}

	public class DownloadHandler
	{
		public string text { get; internal set; } = "";
	}

	public class UnityWebRequestAsyncOperation : AsyncOperation { }
}
