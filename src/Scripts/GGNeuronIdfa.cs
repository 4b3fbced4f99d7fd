using UnityEngine;
using System;
using ElmeNex.Neuron.Internal;

namespace ElmeNex.Neuron.Internal {
/// <summary>
/// Resolves the advertising id, or a stored or fake substitute, and then invokes the initialization
/// callback.
/// </summary>
public class GGNeuronIdfa : MonoBehaviour {

	/// <summary>
	/// Current inner state.
	/// </summary>
	public IdfaManagerState currentState;

	/// <summary>
	/// The idfa.
	/// </summary>
	public string Idfa { 
		get { 
			return cachedIdfa; 
		}
		private set {
			cachedIdfa = value;	
		}
	}

	/// <summary>
	/// The cached idfa.
	/// </summary>
	private string cachedIdfa = String.Empty;

	/// <summary>
	/// The name of the PlayerPrefs key related to the store idfa.
	/// </summary>
	private readonly string STORED_IDFA_KEY = "GG_IdfaManager_IDFA";

	/// <summary>
	/// Indicates if we just have requested the idfa.
	/// </summary>
	private bool idfaRequested = false;

	private Action _onInitializationFinished = null;

	/// <summary>
	/// Initialize the instance.
	/// </summary>
	public void Initialize( Action OnInitializationFinished ) {

		_onInitializationFinished = OnInitializationFinished;

		// In the editor, a device-based fake id is reported as IDFA_OK and nothing is written to
		// PlayerPrefs.
		if( Application.isEditor == true) {

			this.cachedIdfa = "FAKE_IDFA_" + SystemInfo.deviceUniqueIdentifier;

			this.currentState = IdfaManagerState.IDFA_OK;

			OnInitializationFinished();

			return;
		}

		// While a request is pending, the stored callback fires when it completes; a repeated call
		// replaces the earlier callback.
		if(this.currentState == IdfaManagerState.NONE)
		{
			this.requestIdfaAsync();
		}
		else if(this.currentState != IdfaManagerState.RETRIEVING_IDFA)
		{
			// Already resolved, so the callback runs at once.
			OnInitializationFinished();
		}
	}

	/// <summary>
	/// Determines if idfa is cached.
	/// </summary>
	/// <returns><c>true</c> if idfa is cached; otherwise, <c>false</c>.</returns>
	private bool isIdfaCached()
	{
		return !String.IsNullOrEmpty(this.cachedIdfa);
	}

	/// <summary>
	/// Requests the advertising identifier asynchronous.
	/// </summary>
	private void requestIdfaAsync()
	{
		// Prevents a second platform request while one is pending or after an id is cached.
		if(!this.isIdfaCached() && !this.idfaRequested)
		{
			this.idfaRequested = true;

			this.currentState = IdfaManagerState.RETRIEVING_IDFA;

			Application.RequestAdvertisingIdentifierAsync(
				this.requestAdvertisingCallback);
		}	
	}

	/// <summary>
	/// Callback method for the idfa asynchronous request.
	/// It either succeeded or failed.
	/// </summary>
	/// <param name="advertisingId">Advertising Id.</param>
	/// <param name="trackingEnabled">If set to <c>true</c> tracking is enabled.</param>
	/// <param name="errorMsg">Error message.</param>
	private void requestAdvertisingCallback(
		string advertisingId, bool trackingEnabled, string errorMsg)
	{
		this.idfaRequested = false;

		GGNeuronDebug.Log(
			"[GGNeuron] [GGNeuronIdfa] request idfa callback: " + errorMsg + " tracking: " + (trackingEnabled ? "true" : "false"));

		// The platform id is used only when tracking is enabled and there is no error.
		if( trackingEnabled == true && String.IsNullOrEmpty(errorMsg) == true ) {

			this.cachedIdfa = advertisingId;

			this.currentState = IdfaManagerState.IDFA_OK;
		}
		else
		{
			// An id stored by an earlier run is preferred over generating a new fake one.
			if( PlayerPrefs.HasKey(STORED_IDFA_KEY) ) {

				this.cachedIdfa = PlayerPrefs.GetString(STORED_IDFA_KEY);

				this.currentState = IdfaManagerState.IDFA_OK;
			}
			else {

				this.cachedIdfa = "FAKE_IDFA_" + SystemInfo.deviceUniqueIdentifier;

				this.currentState = IdfaManagerState.IDFA_FAKE;
			}			
		}

		// Saved for every outcome, so the next run can fall back to it.
		PlayerPrefs.SetString(STORED_IDFA_KEY, this.cachedIdfa);

		if(_onInitializationFinished != null) {
			_onInitializationFinished();

			// Cleared so the callback runs at most once per Initialize.
			_onInitializationFinished = null;
		}
	}
}
}

public enum IdfaManagerState
{
	/// <summary>
	/// Empty state.
	/// </summary>
	NONE,

	/// <summary>
	/// Idfa obtained.
	/// </summary>
	IDFA_OK,

	/// <summary>
	/// A fake idfa is used.
	/// </summary>	
	IDFA_FAKE,

	/// <summary>
	/// Retrieving the idfa.
	/// </summary>
	RETRIEVING_IDFA
}
