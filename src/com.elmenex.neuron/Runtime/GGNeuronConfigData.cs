/*
 * Holds the settings the plugin needs after startup: the on/off switch, the Cognito identity pool
 * and region, the login service address, the log flag, the cache lifetime and the DynamoDB table
 * name. It is either a local asset or a runtime instance filled from downloaded JSON with
 * JsonUtility.FromJsonOverwrite. That call matches JSON keys to serialized field names, so remote
 * files must use names such as _neuronEnabled rather than the property names.
 */
using Amazon;
using UnityEngine;

namespace ElmeNex.Neuron
{
    [CreateAssetMenu(fileName = "NeuronConfigData", menuName = "ElmeNex/NeuronConfigData", order = 1)]
    public class GGNeuronConfigData : ScriptableObject
    {
        /// <summary>
        /// Defaults to true, so a downloaded config that omits this key leaves the plugin enabled;
        /// false stops initialization after step 1.
        /// </summary>
        [SerializeField]
        private bool _neuronEnabled = true;
        public bool NeuronEnabled
        {
            get
            {
                return this._neuronEnabled;
            }
        }

        /// <summary>
        /// Passed with CognitoIdentityRegion to the CognitoAWSCredentials base constructor in
        /// GGNeuronCredentials.
        /// </summary>
        [SerializeField]
        private string _AWSIdentityPoolId = "eu-west-1:IDENTITY_POOL_ID_PLACEHOLDER";
        public string AWSIdentityPoolId
        {
            get
            {
                return this._AWSIdentityPoolId;
            }
        }

        [SerializeField]
        private AWSRegionEnum _region = AWSRegionEnum.EUWest1;
        /// <summary>
        /// Converts the serialized enum to the SDK's RegionEndpoint, with unlisted values falling
        /// back to USEast1. This region serves only Cognito; the config download uses
        /// GGNeuronConfig's own region.
        /// </summary>
        public RegionEndpoint CognitoIdentityRegion
        {
            get
            {
                switch (_region)
                {
                    case AWSRegionEnum.APNortheast1:
                        return RegionEndpoint.APNortheast1;
                    case AWSRegionEnum.APNortheast2:
                        return RegionEndpoint.APNortheast2;
                    case AWSRegionEnum.APSouth1:
                        return RegionEndpoint.APSouth1;
                    case AWSRegionEnum.APSoutheast1:
                        return RegionEndpoint.APSoutheast1;
                    case AWSRegionEnum.APSoutheast2:
                        return RegionEndpoint.APSoutheast2;
                    case AWSRegionEnum.CACentral1:
                        return RegionEndpoint.CACentral1;
                    case AWSRegionEnum.CNNorth1:
                        return RegionEndpoint.CNNorth1;
                    case AWSRegionEnum.CNNorthWest1:
                        return RegionEndpoint.CNNorthWest1;
                    case AWSRegionEnum.EUCentral1:
                        return RegionEndpoint.EUCentral1;
                    case AWSRegionEnum.EUWest1:
                        return RegionEndpoint.EUWest1;
                    case AWSRegionEnum.EUWest2:
                        return RegionEndpoint.EUWest2;
                    case AWSRegionEnum.EUWest3:
                        return RegionEndpoint.EUWest3;
                    case AWSRegionEnum.SAEast1:
                        return RegionEndpoint.SAEast1;
                    case AWSRegionEnum.USEast1:
                        return RegionEndpoint.USEast1;
                    case AWSRegionEnum.USEast2:
                        return RegionEndpoint.USEast2;
                    case AWSRegionEnum.USGovCloudWest1:
                        return RegionEndpoint.USGovCloudWest1;
                    case AWSRegionEnum.USWest1:
                        return RegionEndpoint.USWest1;
                    case AWSRegionEnum.USWest2:
                        return RegionEndpoint.USWest2;
                    default:
                        return RegionEndpoint.USEast1;
                }
            }
        }

		/// <summary>
		/// GGNeuronCredentials appends login or signup straight onto this value, so it needs a
		/// trailing slash.
		/// </summary>
		[SerializeField]
		private string _loginServiceUrl = "https://login.example/dev/players/";
		public string LoginServiceUrl{
			get{ return _loginServiceUrl;}
		}

		/// <summary>
		/// The JSON key is _logsEnabled, exposed as DebugEnabled, which GGNeuron.IsDebugEnable also
		/// requires availability for.
		/// </summary>
		[SerializeField]
		private bool _logsEnabled;
		public bool DebugEnabled
        {
            get
            {
                return _logsEnabled;
            }
        }

        [SerializeField]
        private int _cacheExpiredTimeInMinutes = 30;
        public int CacheExpiredTimeInMinutes
        {
            get
            {
                return _cacheExpiredTimeInMinutes;
            }
        }

        [SerializeField]
        private string _ddbTableName = "neuron-dev";
        public string DDBTableName
        {
            get
            {
                return this._ddbTableName;
            }
        }
    }
}
