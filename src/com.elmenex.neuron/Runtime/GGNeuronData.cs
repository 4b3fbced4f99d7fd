/*
 * Declares the data types the plugin shares: the DynamoDB record for a player, the serializable
 * initialization state, and Cognito credentials that log in through a custom web service.
 * GGNeuronState's three step results drive GGNeuron's polling coroutines. GGNeuronCredentials
 * overrides RefreshIdentity to block its calling thread while GGMainThreadDispatcher runs the
 * login request as a coroutine on Unity's main thread. It then registers the returned token with
 * the base credentials.
 */
using Amazon.CognitoIdentity;
using Amazon.DynamoDBv2.DataModel;
using Amazon.Runtime;
using ElmeNex.LitJson;
using ElmeNex.Neuron.Internal;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

namespace ElmeNex.Neuron
{
    /// <summary>
    /// DynamoDB object-persistence model keyed by id; the three JSON payloads are stored as plain
    /// strings.
    /// </summary>
    [DynamoDBTable("neuron-dev")]
	public class GGNeuronPlayerData {
		[DynamoDBHashKey]
		public string id { get; set; }

		[DynamoDBProperty]
		public string idfa { get; set; } 

		[DynamoDBProperty]
		public string serverJson { get; set; } 

		[DynamoDBProperty]
		public string clientJson { get; set; }

		[DynamoDBProperty]
		public string analyticsIDsJson { get; set; }
	}

    [System.Serializable]
    public class GGNeuronState
    {
        /// <summary>
        /// Single reused target of Copy, so each Copy call overwrites what the previous call
        /// returned.
        /// </summary>
        private GGNeuronState _copyInstance;

        public bool initializing = false;
        public bool PreInitializationDone = false;
        public AsyncOperationState idfaRetrieved = AsyncOperationState.NONE;
        public AsyncOperationState neuronConfigDataRetrieved = AsyncOperationState.NONE;
        public AsyncOperationState identityAndCredentialsRetrieved = AsyncOperationState.NONE;

        public GGNeuronState Copy()
        {
            if (_copyInstance == null)
            {
                _copyInstance = new GGNeuronState();
            }

            _copyInstance.initializing = this.initializing;
            _copyInstance.PreInitializationDone = this.PreInitializationDone;
            _copyInstance.idfaRetrieved = this.idfaRetrieved;
            _copyInstance.neuronConfigDataRetrieved = this.neuronConfigDataRetrieved;
            _copyInstance.identityAndCredentialsRetrieved = this.identityAndCredentialsRetrieved;

            return _copyInstance;
        }

        /// <summary>
        /// True once the idfa and config steps have both ended in SUCCESS or ERROR; NONE or
        /// IN_PROGRESS on either keeps it false.
        /// </summary>
        public bool IdfaAndConfigDataRetrievingFinished()
        {
            return (idfaRetrieved == AsyncOperationState.SUCCESS || idfaRetrieved == AsyncOperationState.ERROR) &&
            (neuronConfigDataRetrieved == AsyncOperationState.SUCCESS || neuronConfigDataRetrieved == AsyncOperationState.ERROR);
        }
        /// <summary>
        /// Not a pure query: once all three steps have ended it clears initializing. It returns
        /// true whenever initializing is false, so a failure path that calls
        /// RaiseOnInitializationFinished also ends the wait with credentials still NONE.
        /// </summary>
        public bool IsStableState()
        {
            if (idfaRetrieved == AsyncOperationState.SUCCESS || idfaRetrieved == AsyncOperationState.ERROR)
            {
                if (neuronConfigDataRetrieved == AsyncOperationState.SUCCESS || neuronConfigDataRetrieved == AsyncOperationState.ERROR)
                {
                    if (identityAndCredentialsRetrieved == AsyncOperationState.SUCCESS || identityAndCredentialsRetrieved == AsyncOperationState.ERROR)
                    {
                        this.initializing = false;
                    }
                }
            }
            return !this.initializing;
        }
    }
}

namespace ElmeNex.Neuron.Internal
{
    
    public class GGNeuronCredentials : CognitoAWSCredentials
    {

        /// <summary>
        /// Provider name under which the returned token is added as a login.
        /// </summary>
        private const string PROVIDER_NAME = "cognito-identity.amazonaws.com";
		public static readonly string KEY_IDENTITY_ID = "IdentityId";
		public static readonly string KEY_TOKEN = "Token";
        /// <summary>
        /// Text in a login response body that triggers a signup attempt.
        /// </summary>
        private const string userNotRegisteredResponsePattern = "No user found";

		public class PostRequestData{
			public string username;
			public string password;
		}

		public class PostResponseData{
			public string id;
			public Dictionary<string, string> local;
			public Dictionary<string, string> cognitoIdentity;
		}

		private enum PostType {login, signup}
		
		private PostResponseData _postLoginResponse;
		public PostResponseData PostLoginResponse{
			get{ return this._postLoginResponse;}
			private set{ this._postLoginResponse = value;}
		}

		private string _username = string.Empty;
		private string _loginServiceUrl = string.Empty;

		/// <summary>
		/// The login alias is the IDFA passed from GGNeuron; the pool and region come from the
		/// config data.
		/// </summary>
		public GGNeuronCredentials(string loginAlias, GGNeuronConfigData awsData) : base (awsData.AWSIdentityPoolId, awsData.CognitoIdentityRegion){
			_username = loginAlias;
			_loginServiceUrl = awsData.LoginServiceUrl;
		}

		/// <summary>
		/// Blocks the calling thread on waitLock until the queued coroutine calls back, so this
		/// must not run on Unity's main thread: that thread drains the dispatcher queue and would
		/// never start the request. A response lacking IdentityId or Token yields an identity state
		/// with no id and adds no login.
		/// </summary>
		protected override IdentityState RefreshIdentity(){
			IdentityState state = null;
			System.Threading.ManualResetEvent waitLock = new System.Threading.ManualResetEvent(false);
			GGMainThreadDispatcher.ExecuteCoroutineOnMainThread (PostLoginProviderRequest (PostType.login, (responsedata) =>{
				if(responsedata != null && responsedata.cognitoIdentity != null && responsedata.cognitoIdentity.ContainsKey(KEY_IDENTITY_ID) && responsedata.cognitoIdentity.ContainsKey(KEY_TOKEN)){
			 		this._postLoginResponse = responsedata;
					state = new IdentityState(this._postLoginResponse.cognitoIdentity[KEY_IDENTITY_ID], PROVIDER_NAME, this._postLoginResponse.cognitoIdentity[KEY_TOKEN].ToString(), false);
				}
				waitLock.Set();
			}));
			waitLock.WaitOne();
			if (state != null) {
				// Registering the token as a login lets the base class exchange it for
				// credentials.
				base.AddLogin(state.LoginProvider, state.LoginToken);	
			} else {
				state = new IdentityState("", false);
			}
			
			return state;
		}

		/// <summary>
		/// The branch depends on the response body text alone. A login body containing the no-user
		/// pattern queues a signup with the same callback, so the callback fires once, from the
		/// signup. Any other non-empty body is parsed with LitJson, and a parse error gives null.
		/// An empty body, or a signup body with the pattern, also gives null.
		/// </summary>
		private IEnumerator PostLoginProviderRequest(PostType postType, Action<PostResponseData> callback){
			// postType.ToString yields login or signup, appended to the service URL.
			string url = this._loginServiceUrl + postType.ToString();
			
			PostRequestData postRequestData = new PostRequestData ();
			postRequestData.username = _username;
			postRequestData.password = _username;
			
			string postData = JsonUtility.ToJson (postRequestData);
			
			UnityWebRequest req = CreateUnityWebRequest (url, postData);
			yield return req.SendWebRequest ();
			string reqErrorMessage = req.downloadHandler.text;
			if (!string.IsNullOrEmpty (reqErrorMessage) && postType == PostType.login && reqErrorMessage.Contains (userNotRegisteredResponsePattern)) {
				GGMainThreadDispatcher.ExecuteCoroutineOnMainThread(PostLoginProviderRequest (PostType.signup, callback));
			} else if (!string.IsNullOrEmpty (reqErrorMessage) && !reqErrorMessage.Contains (userNotRegisteredResponsePattern)) {
				PostResponseData postResponseData = null;
				try {
					postResponseData = JsonMapper.ToObject<PostResponseData> (req.downloadHandler.text);
				} catch (JsonException) {
				}
				if (callback != null) {
					callback.Invoke (postResponseData);
				}
			} else {
				if (callback != null) {
					callback.Invoke (null);
				}
				
			}
		}

		/// <summary>
		/// POST with a raw UTF-8 JSON body and a buffered response, so downloadHandler.text can be
		/// read after sending.
		/// </summary>
		private UnityWebRequest CreateUnityWebRequest(string url, string param)
		{
			var req = new UnityWebRequest(url, "POST");
			UploadHandlerRaw uploader = new UploadHandlerRaw(Encoding.UTF8.GetBytes(param));
			uploader.contentType = "application/json";
			req.uploadHandler   = uploader;
			req.downloadHandler = new DownloadHandlerBuffer();
			req.SetRequestHeader("Content-Type", "application/json");
			return req;
		}
    }

}
