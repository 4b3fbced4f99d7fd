// Stand-in for ElmeNex.LitJson, the maker's copy of the LitJson library: hands on to Newtonsoft.Json.
using System;

namespace ElmeNex.LitJson {
	public class JsonException : ApplicationException {
		public JsonException (string message, Exception inner) : base (message, inner) {
		}
	}

	public static class JsonMapper {
		// Like LitJson, text that does not map to T throws JsonException.
		public static T ToObject<T> (string json) {
			try {
				return Newtonsoft.Json.JsonConvert.DeserializeObject<T> (json);
			} catch (Newtonsoft.Json.JsonException e) {
				throw new JsonException (e.Message, e);
			}
		}
	}
}
