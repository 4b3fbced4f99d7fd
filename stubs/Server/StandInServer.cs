// Stand-in for the game's servers, on loopback only: the S3 config bucket (GET serves the files under bucket/
// by their path) and the login service (POST .../login and .../signup). Players are kept while it runs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;

public static class StandInServer {
	private static readonly Dictionary<string, object> players = new Dictionary<string, object> ();

	public static void Main (string[] args) {
		int port = args.Length > 0 ? int.Parse (args[0]) : 5080;
		Start (port);
		Console.WriteLine ("Stand-in server on http://127.0.0.1:" + port + "/");
		Console.WriteLine ("export UNITY_HOSTS=\"s3-eu-west-1.amazonaws.com=127.0.0.1:" + port + " login.example=127.0.0.1:" + port + "\"");
		Thread.Sleep (Timeout.Infinite);
	}

	public static void Start (int port) {
		HttpListener listener = new HttpListener ();
		listener.Prefixes.Add ("http://127.0.0.1:" + port + "/");
		listener.Start ();
		new Thread (() => {
			while (true) {
				Answer (listener.GetContext ());
			}
		}) { IsBackground = true }.Start ();
	}

	private static void Answer (HttpListenerContext context) {
		string path = context.Request.Url.AbsolutePath;
		string action = path.Substring (path.LastIndexOf ('/') + 1);
		int status;
		string body;
		if (context.Request.HttpMethod == "POST" && (action == "login" || action == "signup")) {
			string username = JsonSerializer.Deserialize<Dictionary<string, string>> (new StreamReader (context.Request.InputStream).ReadToEnd ())["username"];
			object player;
			lock (players) {
				if (action == "signup" && !players.ContainsKey (username)) {
					players[username] = new {
						id = Guid.NewGuid ().ToString (),
						local = new Dictionary<string, string> { { "username", username } },
						cognitoIdentity = new Dictionary<string, string> { { "IdentityId", "eu-west-1:" + Guid.NewGuid () }, { "Token", Convert.ToBase64String (Guid.NewGuid ().ToByteArray ()) } }
					};
				}
				players.TryGetValue (username, out player);
			}
			body = player != null ? JsonSerializer.Serialize (player) : "No user found";
			status = player != null ? 200 : 404;
		} else {
			string file = Path.Combine (AppContext.BaseDirectory, "bucket", path.TrimStart ('/'));
			bool found = context.Request.HttpMethod == "GET" && File.Exists (file);
			// A missing file, or any request other than GET, answers 404 with the bare text
			// NoSuchKey, where S3 sends its errors as an XML error document.
			body = found ? File.ReadAllText (file) : "NoSuchKey";
			status = found ? 200 : 404;
		}
		Console.WriteLine (context.Request.HttpMethod + " " + path + " -> " + status);
		byte[] bytes = Encoding.UTF8.GetBytes (body);
		context.Response.StatusCode = status;
		context.Response.OutputStream.Write (bytes, 0, bytes.Length);
		context.Response.Close ();
	}
}
