// Stand-in for ElmeNex.LitJson, the maker's copy of the LitJson library: hands on to Newtonsoft.Json.
using Newtonsoft.Json;

namespace ElmeNex.LitJson {
	public static class JsonMapper {
		public static T ToObject<T> (string json) {
			return JsonConvert.DeserializeObject<T> (json);
		}
	}
}
