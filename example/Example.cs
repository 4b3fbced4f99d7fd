// The game's part: what a Unity game does with Neuron, as a console program on the Unity stand-in.
// Options: --platform DeltaDNA|GameAnalytics|Swrve, --id ANALYTICS_ID, --json GAME_JSON, --editor, --env dev|pre|pro
using System;
using System.IO;
using ElmeNex.Neuron;
using UnityEngine;

/// <summary>
/// Builds the Neuron GameObject as a scene would, runs frames until Initialize calls back, then
/// prints the state and the answers of the user-data calls.
/// </summary>
public static class Example {
	public static void Main (string[] args) {
		// Enum.Parse is case-sensitive and throws on a name outside AnalyticsPlatform, so a
		// mistyped --platform stops the program before any object is made.
		AnalyticsPlatform platform = (AnalyticsPlatform)Enum.Parse (typeof(AnalyticsPlatform), Option (args, "--platform", "DeltaDNA"));
		string id = Option (args, "--id", "analytics-id-1");
		string json = Option (args, "--json", null);
		string env = Option (args, "--env", null);
		Application.isEditor = Array.IndexOf (args, "--editor") >= 0;

		// The assets and the inspector's settings of the Neuron GameObject.
		GGNeuronConfig config = ScriptableObject.CreateInstance<GGNeuronConfig> ();
		Engine.Assign (config, "_useLocalConfigData", Application.isEditor);
		GGNeuron neuron = new GameObject ("Neuron").AddComponent<GGNeuron> ();
		Engine.Assign (neuron, "_neuronConfig", config);
		if (Application.isEditor) {
			GGNeuronConfigData localData = ScriptableObject.CreateInstance<GGNeuronConfigData> ();
			// File.ReadAllText throws when NeuronConfigData.json is not beside the program, so
			// --editor needs that file.
			JsonUtility.FromJsonOverwrite (File.ReadAllText (Path.Combine (AppContext.BaseDirectory, "NeuronConfigData.json")), localData);
			Engine.Assign (neuron, "_localConfigData", localData);
		}

		bool started = false;
		if (env != null) {
			neuron.Initialize (platform, id, (GGNeuronEnvironment)Enum.Parse (typeof(GGNeuronEnvironment), env), () => started = true);
		} else {
			neuron.Initialize (platform, id, () => started = true);
		}
		// After 30 seconds RunUntil returns false and Main goes on, printing whatever state was
		// reached.
		Engine.RunUntil (() => started);
		GGNeuronState state = neuron.currentState;
		Console.WriteLine ("IsNeuronAvailable: " + neuron.IsNeuronAvailable () + ", environment: " + neuron.GetNeuronEnvironment ());
		Console.WriteLine ("currentState: idfa " + state.idfaRetrieved + ", config " + state.neuronConfigDataRetrieved + ", credentials " + state.identityAndCredentialsRetrieved);

		if (json != null) {
			// RunUntilCallback returns default(bool) when no answer comes in 30 seconds, so a
			// printed False may also mean no answer.
			Console.WriteLine ("SaveGameJson: " + Engine.RunUntilCallback<bool> (done => neuron.SaveGameJson (json, done)));
		}
		Console.WriteLine ("RefreshUserData: " + Engine.RunUntilCallback<bool> (neuron.RefreshUserData));
		// The string is built left to right, so GetNumPayments is read only after IsPayerAsync has
		// answered.
		Console.WriteLine ("IsPayerAsync: " + Engine.RunUntilCallback<bool> (neuron.IsPayerAsync) + ", GetNumPayments: " + neuron.GetNumPayments ());
	}

	private static string Option (string[] args, string name, string fallback) {
		int i = Array.IndexOf (args, name);
		// The value is the argument after the name: "--env pro" gives "pro", while an absent name
		// or a name given last gives the fallback.
		return i >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;
	}
}
