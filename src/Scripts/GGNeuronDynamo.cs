/*
 * Stores and reads one player record per Cognito identity in a DynamoDB table, keeping the last
 * loaded record and its parsed server section in memory. Initialize must run first, since it
 * builds the client and sets the credentials and config that every call uses. Save calls go
 * through SyncPlayerData, which either reuses the cached record while it is younger than the
 * configured expiry or reloads it, then modify the record and upload it whole. All results arrive
 * through callbacks.
 */
using System;
using UnityEngine;
using Amazon;
using Amazon.Runtime;
using Amazon.DynamoDBv2;
using Amazon.DynamoDBv2.Model;
using Amazon.DynamoDBv2.DataModel;

namespace ElmeNex.Neuron.Internal {
	public class GGNeuronDynamo : MonoBehaviour {

		private GGNeuronConfigData _neuronConfigData = null;
		private AmazonDynamoDBClient _clientDDB;
		/// <summary>
		/// Built lazily on first use, so it needs the client created in Initialize.
		/// </summary>
		private DynamoDBContext context
		{
			get
			{
				if (_context == null)
				{
					_context = new DynamoDBContext(_clientDDB);
				}
				return _context;
			}
		}
		private DynamoDBContext _context = null;
		private DynamoDBOperationConfig _ddbOperationConfig = null;
		/// <summary>
		/// Reapplies the configured table name on every read, so every load and save targets that
		/// table.
		/// </summary>
		private DynamoDBOperationConfig ddbOperationConfig
		{
			get
			{
				if (_ddbOperationConfig == null)
				{
					_ddbOperationConfig = new DynamoDBOperationConfig();
				}

				if (_neuronConfigData != null) {
					_ddbOperationConfig.OverrideTableName = _neuronConfigData.DDBTableName;
				}

				return _ddbOperationConfig;
			}
		}
		private GGNeuronCredentials _credentials;
		private string _idfa;
		private GGNeuronPlayerData _cachedPlayerData;
		private GGNeuronServerData _cachedServerData = new GGNeuronServerData();
		private DateTime timeDataCached;

		public void Initialize( GGNeuronCredentials credentials, GGNeuronConfigData neuronConfigData, string idfa ) {
			_credentials = credentials;
			_neuronConfigData = neuronConfigData;
			_idfa = idfa;

			_clientDDB = new AmazonDynamoDBClient(credentials, _neuronConfigData.CognitoIdentityRegion);
			GGNeuronDebug.Log("[GGNeuron] [GGNeuronDynamo] DynamoDB Initialized");
		}

		/// <summary>
		/// May reuse a cached record if it has not expired, then overwrites only clientJson before
		/// uploading the whole record.
		/// </summary>
		public void SaveClientJson(string json, Action<bool> callback = null ) {

			SyncPlayerData( false, (success, playerdata, newUser) => {
				if( success ) {
					_cachedPlayerData = playerdata;

					_cachedPlayerData.clientJson = json;

					UploadPlayerData( _cachedPlayerData, callback );	
				} else {
					if( callback != null ) {
						callback(success);
					}
				}
			});
			
		}
		/// <summary>
		/// Forces a fresh load so the ID list is merged into the latest stored record.
		/// </summary>
		public void SaveAnalyticsID( AnalyticsPlatformData apd, Action<bool> callback = null ) {

			SyncPlayerData( true, (success, playerdata, newUser) => {
				if( success ) {
					bool mustUpdate = newUser;

					_cachedPlayerData = playerdata;

					string s = _cachedPlayerData.analyticsIDsJson;

					string aIds = s;
					// A stored list that is empty or does not end in "}]" is replaced by a
					// one-element array holding only this entry.
					if( string.IsNullOrEmpty(s) || !OptimizedEndsWithAux(s,"}]") ) {
						mustUpdate = true;
						aIds = "[" + JsonUtility.ToJson(apd) + "]";
					} else if( !s.Contains(apd.id) ) {
						mustUpdate = true;
						// Inserts before the final ']', e.g. "[{A}]" becomes "[{A},{B}]".
						aIds = aIds.Insert(aIds.Length-1,"," + JsonUtility.ToJson(apd));						
					} 
					
					if( mustUpdate ) {
						_cachedPlayerData.analyticsIDsJson = aIds;
						UploadPlayerData( _cachedPlayerData, callback );
					} else {
						if( callback != null ) {
							callback(true);
						}
					}
				} else {
					if( callback != null ) {
						callback(false);
					}
				}
			});
			
		}

		/// <summary>
		/// Calls back with success, the record and whether no record existed; a missing record
		/// yields a new in-memory one that is not stored until a later upload.
		/// </summary>
		public void SyncPlayerData( bool forceRefreshCache, Action<bool, GGNeuronPlayerData, bool> callback ) {

			if( forceRefreshCache || MustRefreshCachedData() ) {
				context.LoadAsync<GGNeuronPlayerData>(_credentials.PostLoginResponse.cognitoIdentity[GGNeuronCredentials.KEY_IDENTITY_ID], ddbOperationConfig, (playerResult) => {

					bool newUser = false;

					if (playerResult.Exception == null)
					{
						if( playerResult.Result != null ) {
							_cachedPlayerData = playerResult.Result;
						} else {
							newUser = true;
							CreateNewPlayerData();
						}

						timeDataCached = DateTime.Now;

						// Server data is rebuilt from serverJson on each load, so fields absent
						// from the JSON keep their defaults.
						_cachedServerData = new GGNeuronServerData();
						if( !string.IsNullOrEmpty(_cachedPlayerData.serverJson) ) {
							JsonUtility.FromJsonOverwrite(_cachedPlayerData.serverJson, _cachedServerData);
						}
					}

					if( callback != null ) {
						// On a load error the callback still receives whatever record was cached
						// before.
						callback(playerResult.Exception == null, _cachedPlayerData, newUser);
					}
				}, null);

			} else {
				GGNeuronDebug.Log("[GGNeuron] [GGNeuronDynamo] Avoid SyncPlayer, cached data returned");

				if( callback != null ) {
					// Success here only means a record is cached; it can be stale-free but never
					// reloaded.
					callback( _cachedPlayerData != null, _cachedPlayerData, false );
				}
			}

		}

		public GGNeuronServerData GetServerData() {
			return _cachedServerData;
		}

		public void GetServerDataAsync( Action<bool, GGNeuronServerData> callback ) {
			SyncPlayerData(false, (success, playerdata, newUser) => {
				callback(success, _cachedServerData);
			});
		}

		/// <summary>
		/// timeDataCached starts at DateTime's default minimum, so the first call always reports a
		/// refresh is needed.
		/// </summary>
		public bool MustRefreshCachedData() {
			TimeSpan deltaTime = DateTime.Now.Subtract(timeDataCached);

			bool mustRefresh = false;

			//if data is over expired time minutes
			if( !mustRefresh ) {
				mustRefresh = deltaTime.TotalMinutes > _neuronConfigData.CacheExpiredTimeInMinutes;
			}

			return mustRefresh;
		}

        /// <summary>
        /// Walks both strings from their last character; returns true when the shorter one matches
        /// the tail of the longer.
        /// </summary>
        bool OptimizedEndsWithAux(string a, string b)
        {
            int i = a.Length - 1;
            int j = b.Length - 1;
            for (; (i >= 0 && j >= 0); i--, j--)
            {
                if (a[i] != b[j])
                {
                    return false;
                }
            }
            return (j < 0 && a.Length >= b.Length) || (i < 0 && b.Length >= a.Length);
        }

		private void CreateNewPlayerData() {
			_cachedPlayerData = new GGNeuronPlayerData();
			_cachedPlayerData.id = _credentials.GetIdentityId();
			_cachedPlayerData.idfa = _idfa;
		}

		private void UploadPlayerData( GGNeuronPlayerData playerData, Action<bool> callback ) {
			// Uses its own context built on the shared client instead of the lazy one.
			DynamoDBContext context = new DynamoDBContext (_clientDDB);
			context.SaveAsync(playerData, ddbOperationConfig, (result) =>
			{
				if (result.Exception == null) {
					GGNeuronDebug.Log("[GGNeuron] [GGNeuronDynamo] data uploaded");	
				} else { 
					GGNeuronDebug.Log("[GGNeuron] [GGNeuronDynamo] upload failed " + result.Exception.Message);	
				}

				if( callback != null ) {
					callback(result.Exception == null);
				}
			}, null);
		}

		/// <summary>
		/// Uploads a sample record under the current identity with fixed client text and two
		/// payments.
		/// </summary>
		public void TestLoadExampleData( string idfa, bool isPayer ) {
			GGNeuronPlayerData newPlayer = new GGNeuronPlayerData();
			newPlayer.idfa = idfa;
			newPlayer.clientJson = "ola k ase";
			newPlayer.id = _credentials.PostLoginResponse.cognitoIdentity[GGNeuronCredentials.KEY_IDENTITY_ID];

			GGNeuronServerData newServerData = new GGNeuronServerData();
			newServerData.numPayments = 2;
			newPlayer.serverJson = JsonUtility.ToJson(newServerData);

			UploadPlayerData( newPlayer, OnTestPlayerUploaded );
		}

		private void OnTestPlayerUploaded( bool success ) {

		}

	}
}
