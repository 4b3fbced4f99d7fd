// Stand-in for Unity's UnityEngine.Networking: the request really goes out over HTTP with HttpClient, off the
// main thread. The setting UNITY_HOSTS ("host=address:port ...", like a hosts file) sends the requests for a
// host to that address over plain HTTP, e.g. to the stand-in server on this machine.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace UnityEngine.Networking {
	public class UnityWebRequest {
		private static readonly HttpClient client = new HttpClient ();
		private readonly Dictionary<string, string> headers = new Dictionary<string, string> ();

		private readonly string url;
		private readonly string method;
		private long responseCode;

		public UploadHandlerRaw uploadHandler { get; set; }
		public DownloadHandlerBuffer downloadHandler { get; set; }
		public string error { get; private set; }
		public bool isNetworkError { get; private set; }
		public bool isHttpError { get { return responseCode >= 400; } }

		public UnityWebRequest (string url, string method) {
			this.url = url;
			this.method = method;
		}

		public static UnityWebRequest Get (string uri) {
			return new UnityWebRequest (uri, "GET") { downloadHandler = new DownloadHandlerBuffer () };
		}

		public void SetRequestHeader (string name, string value) {
			headers[name] = value;
		}

		public AsyncOperation SendWebRequest () {
			AsyncOperation operation = new AsyncOperation ();
			Task.Run (async () => {
				try {
					HttpRequestMessage request = new HttpRequestMessage (new HttpMethod (method), Resolve (new Uri (url)));
					if (uploadHandler != null) {
						request.Content = new ByteArrayContent (uploadHandler.data);
						request.Content.Headers.TryAddWithoutValidation ("Content-Type", uploadHandler.contentType);
					}
					foreach (KeyValuePair<string, string> header in headers) {
						if (!request.Headers.TryAddWithoutValidation (header.Key, header.Value) && request.Content != null) {
							request.Content.Headers.Remove (header.Key);
							request.Content.Headers.TryAddWithoutValidation (header.Key, header.Value);
						}
					}
					HttpResponseMessage response = await client.SendAsync (request);
					if (downloadHandler != null) {
						downloadHandler.text = await response.Content.ReadAsStringAsync ();
					}
					responseCode = (long)response.StatusCode;
					if (isHttpError) {
						error = "HTTP/1.1 " + responseCode + " " + response.ReasonPhrase;
					}
				} catch (Exception e) {
					isNetworkError = true;
					error = e.Message;
				}
				operation.isDone = true;
			});
			return operation;
		}

		/// <summary>
		/// Unity has no such mapping: entries split on spaces or commas, the first whose host
		/// matches wins, and the new address keeps the path and query but drops the scheme and
		/// port.
		/// </summary>
		private static Uri Resolve (Uri uri) {
			foreach (string entry in (Environment.GetEnvironmentVariable ("UNITY_HOSTS") ?? string.Empty).Split (new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries)) {
				string[] hostAndAddress = entry.Split ('=');
				if (hostAndAddress[0] == uri.Host) {
					return new Uri ("http://" + hostAndAddress[1] + uri.PathAndQuery);
				}
			}
			return uri;
		}
	}

	public class UploadHandlerRaw {
		public byte[] data { get; private set; }
		public string contentType { get; set; }

		public UploadHandlerRaw (byte[] data) {
			this.data = data;
			contentType = "application/octet-stream";
		}
	}

	public class DownloadHandlerBuffer {
		public string text { get; internal set; }
	}
}
