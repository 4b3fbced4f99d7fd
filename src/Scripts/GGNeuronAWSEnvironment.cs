using UnityEngine;
using Amazon;

namespace ElmeNex.Neuron {
	/// <summary>
	/// Explicit values keep each region's integer fixed, so reordering or inserting members cannot
	/// shift the numbers of the members after them.
	/// </summary>
	public enum AnalyticsPlatform {
		DeltaDNA,
		GameAnalytics,
		Swrve
	}
	public enum GGNeuronEnvironment {
		dev,
		pre,
		pro,
		none
	}

	public enum AsyncOperationState {

		/// <summary>
		/// Empty state.
		/// </summary>
		NONE,

		/// <summary>
		/// The operation has started.
		/// </summary>
		IN_PROGRESS,

		/// <summary>
		/// The operation failed.
		/// </summary>
		ERROR,

		/// <summary>
		/// The operation succeeded.
		/// </summary>
		SUCCESS
	}

	public enum AWSRegionEnum {
		USEast1 = 0,
		CACentral1 = 1,
		CNNorthWest1 = 2,
		CNNorth1 = 3,
		USGovCloudWest1 = 4,
		SAEast1 = 5,
		APSoutheast1 = 6,
		APSouth1 = 7,
		APNortheast2 = 8,
		APSoutheast2 = 9,
		EUCentral1 = 10,
		EUWest3 = 11,
		EUWest2 = 12,
		EUWest1 = 13,
		USWest2 = 14,
		USWest1 = 15,
		USEast2 = 16,
		APNortheast1 = 17
	}
}
