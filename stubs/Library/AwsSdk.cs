// Stand-in for the AWS SDK for Unity: Cognito is a sign-in service and is not rebuilt (credentials are issued
// for the identity and login token the caller was given); DynamoDB is a small in-process table store.
// As in the Unity SDK, the work runs off the main thread and each callback is called from the Update of the
// dispatcher that UnityInitializer attaches, on the main thread.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Amazon.DynamoDBv2;
using Amazon.DynamoDBv2.Model;
using Amazon.Runtime;
using Amazon.Runtime.Internal;
using Newtonsoft.Json;
using UnityEngine;

namespace Amazon {
	public static class UnityInitializer {
		public static void AttachToGameObject (GameObject gameObject) {
			if (gameObject.GetComponent<UnityMainThreadDispatcher> () == null) {
				gameObject.AddComponent<UnityMainThreadDispatcher> ();
			}
		}
	}

	public static class AWSConfigs {
		public enum HttpClientOption { UnityWWW, UnityWebRequest }

		public static HttpClientOption HttpClient = HttpClientOption.UnityWWW;
	}

	public class RegionEndpoint {
		public static readonly RegionEndpoint APNortheast1 = new RegionEndpoint ("ap-northeast-1");
		public static readonly RegionEndpoint APNortheast2 = new RegionEndpoint ("ap-northeast-2");
		public static readonly RegionEndpoint APSouth1 = new RegionEndpoint ("ap-south-1");
		public static readonly RegionEndpoint APSoutheast1 = new RegionEndpoint ("ap-southeast-1");
		public static readonly RegionEndpoint APSoutheast2 = new RegionEndpoint ("ap-southeast-2");
		public static readonly RegionEndpoint CACentral1 = new RegionEndpoint ("ca-central-1");
		public static readonly RegionEndpoint CNNorth1 = new RegionEndpoint ("cn-north-1");
		public static readonly RegionEndpoint CNNorthWest1 = new RegionEndpoint ("cn-northwest-1");
		public static readonly RegionEndpoint EUCentral1 = new RegionEndpoint ("eu-central-1");
		public static readonly RegionEndpoint EUWest1 = new RegionEndpoint ("eu-west-1");
		public static readonly RegionEndpoint EUWest2 = new RegionEndpoint ("eu-west-2");
		public static readonly RegionEndpoint EUWest3 = new RegionEndpoint ("eu-west-3");
		public static readonly RegionEndpoint SAEast1 = new RegionEndpoint ("sa-east-1");
		public static readonly RegionEndpoint USEast1 = new RegionEndpoint ("us-east-1");
		public static readonly RegionEndpoint USEast2 = new RegionEndpoint ("us-east-2");
		public static readonly RegionEndpoint USGovCloudWest1 = new RegionEndpoint ("us-gov-west-1");
		public static readonly RegionEndpoint USWest1 = new RegionEndpoint ("us-west-1");
		public static readonly RegionEndpoint USWest2 = new RegionEndpoint ("us-west-2");

		public string SystemName { get; private set; }

		private RegionEndpoint (string systemName) {
			SystemName = systemName;
		}
	}
}

namespace Amazon.Runtime {
	public abstract class AWSCredentials {
		public abstract ImmutableCredentials GetCredentials ();
	}

	public class ImmutableCredentials {
		public string AccessKey { get; private set; }
		public string SecretKey { get; private set; }
		public string Token { get; private set; }

		public ImmutableCredentials (string awsAccessKeyId, string awsSecretAccessKey, string token) {
			AccessKey = awsAccessKeyId;
			SecretKey = awsSecretAccessKey;
			Token = token;
		}
	}

	public class AsyncOptions {
		public bool ExecuteCallbackOnMainThread = true;
	}
}

namespace Amazon.Runtime.Internal {
	public class UnityMainThreadDispatcher : MonoBehaviour {
		private static readonly Queue<Action> callbacks = new Queue<Action> ();

		// Runs work on a worker thread, then hands its result or exception to done, on the main thread unless options say otherwise.
		internal static void Run<T> (Func<T> work, Action<T, Exception> done, AsyncOptions options) {
			ThreadPool.QueueUserWorkItem (_ => {
				T result = default(T);
				Exception exception = null;
				try {
					result = work ();
				} catch (Exception e) {
					exception = e;
				}
				if (options != null && !options.ExecuteCallbackOnMainThread) {
					done (result, exception);
				} else {
					lock (callbacks) {
						callbacks.Enqueue (() => done (result, exception));
					}
				}
			});
		}

		private void Update () {
			while (true) {
				Action callback;
				lock (callbacks) {
					if (callbacks.Count == 0) {
						return;
					}
					callback = callbacks.Dequeue ();
				}
				callback ();
			}
		}
	}
}

namespace Amazon.CognitoIdentity {
	public class AmazonCognitoIdentityResult<T> {
		public T Response { get; internal set; }
		public Exception Exception { get; internal set; }
	}

	public class CognitoAWSCredentials : AWSCredentials {
		public class IdentityState {
			public string IdentityId { get; private set; }
			public string LoginProvider { get; private set; }
			public string LoginToken { get; private set; }

			/// <summary>
			/// fromCache is ignored here, where the SDK keeps it on the state as its FromCache
			/// property.
			/// </summary>
			public IdentityState (string identityId, string provider, string token, bool fromCache) {
				IdentityId = identityId;
				LoginProvider = provider;
				LoginToken = token;
			}

			public IdentityState (string identityId, bool fromCache) : this (identityId, null, null, fromCache) {
			}
		}

		private readonly Dictionary<string, string> logins = new Dictionary<string, string> ();
		private string identityId;

		public string IdentityPoolId { get; private set; }

		/// <summary>
		/// The region argument is dropped here, whereas the SDK uses it to choose the Cognito
		/// Identity endpoint that identities and credentials come from.
		/// </summary>
		public CognitoAWSCredentials (string identityPoolId, RegionEndpoint region) {
			IdentityPoolId = identityPoolId;
		}

		// Unauthenticated identities are not issued by this stand-in.
		protected virtual IdentityState RefreshIdentity () {
			throw new InvalidOperationException ("Unauthenticated access is not supported for identity pool " + IdentityPoolId);
		}

		public void AddLogin (string providerName, string token) {
			lock (logins) {
				logins[providerName] = token;
			}
		}

		public string GetIdentityId () {
			if (string.IsNullOrEmpty (identityId)) {
				identityId = RefreshIdentity ().IdentityId;
			}
			return identityId;
		}

		/// <summary>
		/// Each call here makes new random keys and hands back the login token as the session
		/// token. The SDK instead fetches keys and a session token from Cognito and reuses them
		/// until they near expiry. Without a login token this throws, while the SDK can issue
		/// credentials to an unauthenticated identity.
		/// </summary>
		public override ImmutableCredentials GetCredentials () {
			string id = GetIdentityId ();
			string token;
			lock (logins) {
				token = logins.Values.FirstOrDefault ();
			}
			if (string.IsNullOrEmpty (id) || string.IsNullOrEmpty (token)) {
				throw new InvalidOperationException ("Not authorized: no identity and login token to issue credentials for");
			}
			return new ImmutableCredentials ("ASIA" + Guid.NewGuid ().ToString ("N").Substring (0, 16).ToUpperInvariant (), Guid.NewGuid ().ToString ("N"), token);
		}

		public void GetIdentityIdAsync (Action<AmazonCognitoIdentityResult<string>> callback, AsyncOptions options = null) {
			UnityMainThreadDispatcher.Run (GetIdentityId, (id, e) => callback (new AmazonCognitoIdentityResult<string> { Response = id, Exception = e }), options);
		}

		public void GetCredentialsAsync (Action<AmazonCognitoIdentityResult<ImmutableCredentials>> callback, AsyncOptions options = null) {
			UnityMainThreadDispatcher.Run (GetCredentials, (credentials, e) => callback (new AmazonCognitoIdentityResult<ImmutableCredentials> { Response = credentials, Exception = e }), options);
		}
	}
}

namespace Amazon.DynamoDBv2 {
	// The store does not check the credentials that a real client signs its requests with.
	public class AmazonDynamoDBClient {
		public RegionEndpoint Region { get; private set; }

		public AmazonDynamoDBClient (AWSCredentials credentials, RegionEndpoint region) {
			Region = region;
		}
	}
}

namespace Amazon.DynamoDBv2.Model {
	public class AmazonDynamoDBResult<T> {
		public T Result { get; internal set; }
		public Exception Exception { get; internal set; }
	}
}

namespace Amazon.DynamoDBv2.DataModel {
	[AttributeUsage (AttributeTargets.Class)]
	public sealed class DynamoDBTableAttribute : Attribute {
		public string TableName { get; private set; }

		public DynamoDBTableAttribute (string tableName) {
			TableName = tableName;
		}
	}

	[AttributeUsage (AttributeTargets.Property)]
	public class DynamoDBPropertyAttribute : Attribute {
	}

	[AttributeUsage (AttributeTargets.Property)]
	public sealed class DynamoDBHashKeyAttribute : DynamoDBPropertyAttribute {
	}

	public class DynamoDBOperationConfig {
		public string OverrideTableName { get; set; }
	}

	// One table store for every context in the process, as one server would be: items by region, table and hash key.
	public class DynamoDBContext {
		private static readonly Dictionary<string, string> items = new Dictionary<string, string> ();
		private readonly AmazonDynamoDBClient client;

		public DynamoDBContext (AmazonDynamoDBClient client) {
			this.client = client;
		}

		public void LoadAsync<T> (object hashKey, DynamoDBOperationConfig operationConfig, Action<AmazonDynamoDBResult<T>> callback, AsyncOptions asyncOptions = null) where T : class {
			UnityMainThreadDispatcher.Run (() => {
				string item;
				lock (items) {
					// Tables need not be created first. A key that was never saved, in any table
					// name, gives a null result, where the SDK fails when the table does not
					// exist.
					items.TryGetValue (ItemKey (typeof(T), operationConfig, hashKey), out item);
				}
				return item == null ? null : JsonConvert.DeserializeObject<T> (item);
			}, (result, e) => callback (new AmazonDynamoDBResult<T> { Result = result, Exception = e }), asyncOptions);
		}

		public void SaveAsync<T> (T value, DynamoDBOperationConfig operationConfig, Action<AmazonDynamoDBResult<T>> callback, AsyncOptions asyncOptions = null) {
			UnityMainThreadDispatcher.Run (() => {
				object hashKey = typeof(T).GetProperties ().First (p => p.IsDefined (typeof(DynamoDBHashKeyAttribute))).GetValue (value);
				lock (items) {
					items[ItemKey (typeof(T), operationConfig, hashKey)] = JsonConvert.SerializeObject (value);
				}
				return value;
			}, (result, e) => callback (new AmazonDynamoDBResult<T> { Result = result, Exception = e }), asyncOptions);
		}

		private string ItemKey (Type type, DynamoDBOperationConfig operationConfig, object hashKey) {
			string table = operationConfig != null && !string.IsNullOrEmpty (operationConfig.OverrideTableName) ? operationConfig.OverrideTableName : type.GetCustomAttribute<DynamoDBTableAttribute> ().TableName;
			return client.Region.SystemName + "/" + table + "/" + hashKey;
		}
	}
}
