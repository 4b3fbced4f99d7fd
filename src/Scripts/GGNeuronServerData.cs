/*
 * Holds server-side player fields parsed from a record's serverJson.
 */
namespace ElmeNex.Neuron.Internal {
	public class GGNeuronServerData {
		public int numPayments;
	}
}
