/*
 * Tests GGNeuron as a game drives it, running frames through Engine and checking answers, state
 * and the player's stored record. The static constructor starts StandInServer on a free loopback
 * port and maps the S3 and login hosts to it through UNITY_HOSTS, which UnityWebRequest reads on
 * each request. PlayerPrefs, Application.isEditor, the live GameObject list and that server are
 * process-wide, so parallel runs are off and Dispose clears the Neuron after each test.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using Amazon;
using Amazon.DynamoDBv2;
using Amazon.DynamoDBv2.DataModel;
using Amazon.Runtime;
using ElmeNex.LitJson;
using ElmeNex.Neuron.Internal;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior (DisableTestParallelization = true)]

namespace ElmeNex.Neuron.Tests {
	// Drives GGNeuron as the game does, against the stand-in server started on a free loopback port.
	public class NeuronTests : IDisposable {
		/// <summary>
		/// PlayerPrefs key of the advertising id; tests set it to pick a player or delete it to
		/// have none.
		/// </summary>
		private const string IDFA_KEY = "GG_IdfaManager_IDFA";
		/// <summary>
		/// The id the tests expect when none is stored, as the advertising request answers with an
		/// empty id.
		/// </summary>
		private static readonly string FAKE_IDFA = "FAKE_IDFA_" + SystemInfo.deviceUniqueIdentifier;
		private static readonly HttpClient http = new HttpClient ();
		private static readonly string loginServiceUrl;
		private GGNeuron neuron;

		static NeuronTests () {
			int port = FreePort ();
			StandInServer.Start (port);
			Environment.SetEnvironmentVariable ("UNITY_HOSTS", "s3-eu-west-1.amazonaws.com=127.0.0.1:" + port + " login.example=127.0.0.1:" + port);
			// Login posts here with HttpClient, which does not read UNITY_HOSTS.
			loginServiceUrl = "http://127.0.0.1:" + port + "/dev/players/";
		}

		private static int FreePort () {
			// Port 0 lets the system pick a free port; the probe stops at once so the caller can
			// bind it.
			TcpListener probe = new TcpListener (IPAddress.Loopback, 0);
			probe.Start ();
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop ();
			return port;
		}

		/// <summary>
		/// xUnit makes one instance per test and calls Dispose after it; DestroyImmediate takes the
		/// GameObject off the live list, so later frames no longer reach this Neuron.
		/// </summary>
		public void Dispose () {
			if (neuron != null) {
				Object.DestroyImmediate (neuron.gameObject);
			}
			Application.isEditor = false;
		}

		// A Neuron GameObject with its config asset, as the game sets it up; in the editor, with this local config data.
		private void NewNeuron (bool editor = false, string localConfigJson = null) {
			if (neuron != null) {
				Object.DestroyImmediate (neuron.gameObject);
			}
			// Set before AddComponent, which calls Awake at once, so Awake already sees the mode.
			Application.isEditor = editor;
			neuron = new GameObject ("Neuron").AddComponent<GGNeuron> ();
			GGNeuronConfig config = ScriptableObject.CreateInstance<GGNeuronConfig> ();
			Engine.Assign (config, "_useLocalConfigData", editor);
			Engine.Assign (neuron, "_neuronConfig", config);
			// Without localConfigJson no local data is assigned even in editor mode, which one
			// test uses to make the config step fail.
			if (localConfigJson != null) {
				GGNeuronConfigData localData = ScriptableObject.CreateInstance<GGNeuronConfigData> ();
				JsonUtility.FromJsonOverwrite (localConfigJson, localData);
				Engine.Assign (neuron, "_localConfigData", localData);
			}
		}

		private void Start (GGNeuronEnvironment env = GGNeuronEnvironment.none, string analyticsId = "dd-1") {
			// A callback that does not come within 10 seconds leaves the answer false and fails
			// the assert.
			Assert.True (Engine.RunUntilCallback<bool> (done => neuron.Initialize (AnalyticsPlatform.DeltaDNA, analyticsId, env, () => done (true)), 10));
		}

		// A new player on this device: its advertising id, stored in PlayerPrefs.
		private static string NewPlayer () {
			// A fresh Guid is unknown to the server, so each test gets its own record.
			string idfa = "player-" + Guid.NewGuid ();
			PlayerPrefs.SetString (IDFA_KEY, idfa);
			return idfa;
		}

		private static string Login (string idfa) {
			StringContent request = new StringContent ("{\"username\": \"" + idfa + "\", \"password\": \"" + idfa + "\"}");
			// Returns the raw body, such as "No user found" for an unknown player.
			return http.PostAsync (loginServiceUrl + "login", request).Result.Content.ReadAsStringAsync ().Result;
		}

		// The player's record in the table store, under the Cognito identity that the login service gives.
		private static GGNeuronPlayerData Record (string idfa, string table = "neuron-dev") {
			// A body that is not PostResponseData JSON, such as "No user found", makes JsonMapper
			// throw JsonException.
			string identityId = JsonMapper.ToObject<GGNeuronCredentials.PostResponseData> (Login (idfa)).cognitoIdentity[GGNeuronCredentials.KEY_IDENTITY_ID];
			TaskCompletionSource<GGNeuronPlayerData> loaded = new TaskCompletionSource<GGNeuronPlayerData> ();
			// OverrideTableName picks the table of each test's config; with
			// ExecuteCallbackOnMainThread off, the callback completes the task that this thread
			// blocks on.
			new DynamoDBContext (new AmazonDynamoDBClient (null, RegionEndpoint.EUWest1)).LoadAsync<GGNeuronPlayerData> (identityId, new DynamoDBOperationConfig { OverrideTableName = table },
				result => loaded.SetResult (result.Result), new AsyncOptions { ExecuteCallbackOnMainThread = false });
			return loaded.Task.Result;
		}

		// The record seeded by GGNeuronDynamo.TestLoadExampleData: two payments, no analytics ids.
		private void Seed (string idfa, string table = "neuron-dev") {
			neuron.GetComponent<GGNeuronDynamo> ().TestLoadExampleData (idfa, true);
			// Each poll logs in and loads again, until serverJson is set or 5 seconds pass.
			Assert.True (Engine.RunUntil (() => Record (idfa, table).serverJson != null, 5));
		}

		[Fact]
		public void StartOnDeviceWithoutStoredIdUsesTheFakeIdfa () {
			// No stored id and an empty advertising id: the test expects Neuron to fall back to
			// FAKE_IDFA.
			PlayerPrefs.DeleteKey (IDFA_KEY);
			NewNeuron ();
			Assert.True (Engine.RunUntilCallback<bool> (done => neuron.Initialize (AnalyticsPlatform.GameAnalytics, "ga-1", () => done (true)), 10));

			Assert.True (neuron.IsNeuronAvailable ());
			GGNeuronState state = neuron.currentState;
			Assert.Equal (new[] { AsyncOperationState.SUCCESS, AsyncOperationState.SUCCESS, AsyncOperationState.SUCCESS },
				new[] { state.idfaRetrieved, state.neuronConfigDataRetrieved, state.identityAndCredentialsRetrieved });
			Assert.Equal (FAKE_IDFA, Record (FAKE_IDFA).idfa);
			// The platform is stored as the enum's number: 1 here for GameAnalytics, 0 for
			// DeltaDNA elsewhere.
			Assert.Contains ("{\"platform\":1,\"id\":\"ga-1\"}", Record (FAKE_IDFA).analyticsIDsJson);
			Start ();
		}

		[Fact]
		public void UnknownPlayerSignsUpWithTheStoredIdThenLogsIn () {
			string idfa = NewPlayer ();
			// The id is unknown to the login service, so the first start has to sign up.
			Assert.Equal ("No user found", Login (idfa));
			NewNeuron ();
			Start (analyticsId: "first");
			Assert.Equal (idfa, Record (idfa).idfa);

			// Same PlayerPrefs, new Neuron: this start logs in, and each start's id is appended in
			// order.
			NewNeuron ();
			Start (analyticsId: "second");
			Assert.Equal ("[{\"platform\":0,\"id\":\"first\"},{\"platform\":0,\"id\":\"second\"}]", Record (idfa).analyticsIDsJson);
		}

		[Fact]
		public void StartInEditorUsesLocalConfigDataOrFails () {
			NewNeuron (true, "{\"_ddbTableName\": \"neuron-local\"}");
			Start ();
			Assert.True (neuron.IsNeuronAvailable ());
			Assert.Equal (FAKE_IDFA, Record (FAKE_IDFA, "neuron-local").idfa);

			// Editor mode without local data: the config step is expected to end in ERROR.
			NewNeuron (true);
			Start ();
			Assert.False (neuron.IsNeuronAvailable ());
			Assert.Equal (AsyncOperationState.ERROR, neuron.currentState.neuronConfigDataRetrieved);
		}

		[Fact]
		public void StartWithOverrideEnvironmentThatHasNoConfig () {
			NewPlayer ();
			NewNeuron ();
			// GetNeuronEnvironment reports pro even though the config step fails.
			Start (GGNeuronEnvironment.pro);
			Assert.Equal (GGNeuronEnvironment.pro, neuron.GetNeuronEnvironment ());
			Assert.Equal (AsyncOperationState.ERROR, neuron.currentState.neuronConfigDataRetrieved);
			Assert.False (neuron.IsNeuronAvailable ());
			Start (GGNeuronEnvironment.dev);
			Assert.True (neuron.IsNeuronAvailable ());

			Object.DestroyImmediate (neuron.gameObject);
			// Made without _neuronConfig assigned, so even dev is expected to leave it
			// unavailable.
			neuron = new GameObject ("Neuron").AddComponent<GGNeuron> ();
			Start (GGNeuronEnvironment.dev);
			Assert.False (neuron.IsNeuronAvailable ());
		}

		[Fact]
		public void StartFailsWhenTheLoginServiceAnswersWithAnErrorPage () {
			string gatewayUrl = "http://127.0.0.1:" + FreePort () + "/players/";
			HttpListener gateway = new HttpListener ();
			gateway.Prefixes.Add (gatewayUrl);
			gateway.Start ();
			// Close in finally makes GetContext throw, which ends this loop.
			Task.Run (() => {
				while (true) {
					HttpListenerContext context = gateway.GetContext ();
					context.Response.StatusCode = 502;
					context.Response.Close (System.Text.Encoding.UTF8.GetBytes ("<html><body>502 Bad Gateway</body></html>"), false);
				}
			});
			try {
				NewNeuron (true, "{\"_loginServiceUrl\": \"" + gatewayUrl + "\"}");
				Start ();
				Assert.False (neuron.IsNeuronAvailable ());
				Assert.Equal (AsyncOperationState.ERROR, neuron.currentState.identityAndCredentialsRetrieved);
			} finally {
				gateway.Close ();
			}
		}

		[Fact]
		public void StartIsCancelledWhenConfigDisablesNeuron () {
			NewPlayer ();
			NewNeuron ();
			// The pre config is read but turns Neuron off, so the credentials step stays NONE.
			Start (GGNeuronEnvironment.pre);
			Assert.False (neuron.IsNeuronAvailable ());
			Assert.Equal (AsyncOperationState.SUCCESS, neuron.currentState.neuronConfigDataRetrieved);
			Assert.Equal (AsyncOperationState.NONE, neuron.currentState.identityAndCredentialsRetrieved);
		}

		[Fact]
		public void SaveGameJsonStoresClientJson () {
			string idfa = NewPlayer ();
			NewNeuron ();
			Assert.False (Engine.RunUntilCallback<bool> (done => neuron.SaveGameJson ("{}", done)));
			Start ();

			Assert.True (Engine.RunUntilCallback<bool> (done => neuron.SaveGameJson ("{\"level\":3}", done)));
			Assert.Equal ("{\"level\":3}", Record (idfa).clientJson);
			// TestSaveJson has no callback, so the record is polled.
			neuron.TestSaveJson ("{\"level\":4}");
			Assert.True (Engine.RunUntil (() => Record (idfa).clientJson == "{\"level\":4}", 5));
		}

		[Fact]
		public void UserDataIsReloadedOnlyOnceTheCacheExpires () {
			string idfa = NewPlayer ();
			NewNeuron ();
			Start ();
			// With the default cache time the seeded record is not reloaded: the refresh answers
			// true and keeps 0 payments.
			Assert.False (neuron.MustRefreshCachedUserData ());
			Seed (idfa);
			Assert.True (Engine.RunUntilCallback<bool> (neuron.RefreshUserData));
			Assert.Equal (0, neuron.GetNumPayments ());

			// An expiry of 0 minutes makes the cache stale at once, so the same refresh loads the
			// 2 seeded payments.
			NewNeuron (true, "{\"_cacheExpiredTimeInMinutes\": 0, \"_ddbTableName\": \"neuron-cache\"}");
			Start ();
			Assert.True (neuron.MustRefreshCachedUserData ());
			Seed (FAKE_IDFA, "neuron-cache");
			Assert.True (Engine.RunUntilCallback<bool> (neuron.RefreshUserData));
			Assert.Equal (2, neuron.GetNumPayments ());
		}

		[Fact]
		public void PayerStatusReadsNumPaymentsFromServerJson () {
			NewNeuron (true, "{\"_cacheExpiredTimeInMinutes\": 0, \"_ddbTableName\": \"neuron-payer\"}");
			// Before Initialize the payer calls answer false and 0.
			Assert.False (neuron.IsPayer ());
			Assert.Equal (0, neuron.GetNumPayments ());
			Assert.False (Engine.RunUntilCallback<bool> (neuron.IsPayerAsync));
			Assert.Equal (0, Engine.RunUntilCallback<int> (neuron.GetNumPaymentsAsync));
			bool started = false;
			neuron.Initialize (AnalyticsPlatform.DeltaDNA, "dd-1", () => started = true);
			Assert.True (Engine.RunUntil (neuron.IsNeuronAvailable, 10));
			Assert.False (neuron.IsPayer ());
			Assert.Equal (0, neuron.GetNumPayments ());
			Assert.True (Engine.RunUntil (() => started, 10));
			Assert.False (neuron.IsPayer ());

			Seed (FAKE_IDFA, "neuron-payer");
			// The async calls reload the seeded record; the sync calls then return its 2 payments.
			Assert.True (Engine.RunUntilCallback<bool> (neuron.IsPayerAsync));
			Assert.Equal (2, Engine.RunUntilCallback<int> (neuron.GetNumPaymentsAsync));
			Assert.True (neuron.IsPayer ());
			Assert.Equal (2, neuron.GetNumPayments ());
		}

		[Fact]
		public void AnalyticsIdsAreAddedOnce () {
			string idfa = NewPlayer ();
			NewNeuron ();
			Start (analyticsId: "dd-1");
			Assert.Equal ("[{\"platform\":0,\"id\":\"dd-1\"}]", Record (idfa).analyticsIDsJson);

			neuron.testSendAnalyticsID ("dd-2");
			Assert.True (Engine.RunUntil (() => Record (idfa).analyticsIDsJson.Contains ("dd-2"), 5));
			// Sending dd-2 again adds nothing: one entry per id, in sending order.
			neuron.testSendAnalyticsID ("dd-2");
			neuron.testSendAnalyticsID ("dd-3");
			Assert.True (Engine.RunUntil (() => Record (idfa).analyticsIDsJson.Contains ("dd-3"), 5));
			Assert.Equal ("[{\"platform\":0,\"id\":\"dd-1\"},{\"platform\":0,\"id\":\"dd-2\"},{\"platform\":0,\"id\":\"dd-3\"}]", Record (idfa).analyticsIDsJson);

			// Seed rewrites the record without analytics ids; afterwards only dd-4 is expected,
			// not the earlier ids.
			Seed (idfa);
			neuron.testSendAnalyticsID ("dd-4");
			Assert.True (Engine.RunUntil (() => Record (idfa).analyticsIDsJson == "[{\"platform\":0,\"id\":\"dd-4\"}]", 5));
		}

		[Fact]
		public void DebugLogsKeepTheLastTenLinesUntilNeuronIsAvailable () {
			TextWriter stdout = Console.Out;
			StringWriter output = new StringWriter ();
			// Debug writes to Console, so redirecting it captures the log; finally restores it
			// even when an assert fails.
			Console.SetOut (output);
			try {
				NewPlayer ();
				NewNeuron ();
				for (int i = 0; i < 3; i++) {
					GGNeuronDebug.Log ("[GGNeuron] before start " + i);
				}
				Assert.DoesNotContain ("[GGNeuron]", output.ToString ());
				Start ();
				Assert.True (neuron.IsDebugEnable ());
				Assert.Contains ("[GGNeuron] Plugin version: 0.1.0", output.ToString ());
				// Lines logged before the start are expected to stay unprinted after it.
				Assert.DoesNotContain ("before start", output.ToString ());

				NewNeuron (true, "{\"_logsEnabled\": false}");
				output.GetStringBuilder ().Clear ();
				Start ();
				Assert.False (neuron.IsDebugEnable ());
				Assert.DoesNotContain ("[GGNeuron]", output.ToString ());
			} finally {
				Console.SetOut (stdout);
			}
		}

		[Fact]
		public void StateIsStableOnceEveryStepHasEnded () {
			// SUCCESS plus IN_PROGRESS is unfinished; an ERROR also ends a step, and stability
			// needs the credentials step too.
			GGNeuronState state = new GGNeuronState { initializing = true, idfaRetrieved = AsyncOperationState.SUCCESS, neuronConfigDataRetrieved = AsyncOperationState.IN_PROGRESS };
			Assert.False (state.IdfaAndConfigDataRetrievingFinished ());
			Assert.False (state.IsStableState ());
			state.neuronConfigDataRetrieved = AsyncOperationState.ERROR;
			Assert.True (state.IdfaAndConfigDataRetrievingFinished ());
			Assert.False (state.IsStableState ());
			state.identityAndCredentialsRetrieved = AsyncOperationState.SUCCESS;
			Assert.True (state.IsStableState ());
		}

		[Fact]
		public void ConfigUrlNamesRegionGameEnvironmentAndVersion () {
			GGNeuronConfig config = ScriptableObject.CreateInstance<GGNeuronConfig> ();
			Assert.Equal ("https://s3-eu-west-1.amazonaws.com/cerebro-glad/neuron-dev/0.1/config.json", config.GetConfigUrl ());
			// _s3Region is an enum set by its number, as JsonUtility writes enums; the URL then
			// shows the new region, the acronym and pro.
			JsonUtility.FromJsonOverwrite ("{\"_s3Region\": 14, \"_gameAcronym\": \"abc\"}", config);
			Assert.Equal ("https://s3-us-west-2.amazonaws.com/cerebro-abc/neuron-pro/0.1/config.json", config.GetConfigUrl (GGNeuronEnvironment.pro));
		}
	}
}
