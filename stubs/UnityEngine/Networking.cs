// Stands in for the Unity engine: UnityEngine.Networking (UnityWebRequest over HttpClient).
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
	public class UnityWebRequest
	{
		static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
		public string url { get; set; }
		public DownloadHandler downloadHandler { get; } = new DownloadHandler();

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
				}
				catch (Exception)
				{
				}
				op.isDone = true;
			});
			return op;
		}
	}

	public class DownloadHandler
	{
		public string text { get; internal set; } = "";
	}

	public class UnityWebRequestAsyncOperation : AsyncOperation { }
}
