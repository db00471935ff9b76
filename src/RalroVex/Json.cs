/*
 * The JSON helpers every part shares, over JavaScriptSerializer: Read parses one object (malformed
 * text or any other value throws ArgumentException), Write serializes, and the getters read a key
 * with a default when it is missing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;

namespace RalroVex {
	public static class Json {
		public static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer();
		public static Dictionary<string,object> Read(string text) {
			Dictionary<string,object> value = Serializer.DeserializeObject(text) as Dictionary<string,object>;
			if (value == null) throw new ArgumentException("JSON object expected.");
			return value;
		}
		public static string Write(object value) { return Serializer.Serialize(value); }
		public static string GetString(Dictionary<string,object> value, string key) {
			object item; return value.TryGetValue(key, out item) && item != null ? Convert.ToString(item, CultureInfo.InvariantCulture) : "";
		}
		public static long GetLong(Dictionary<string,object> value, string key) {
			object item; return value.TryGetValue(key, out item) ? Convert.ToInt64(item, CultureInfo.InvariantCulture) : 0L;
		}
		public static Dictionary<string,object> Obj(params object[] pairs) {
			var value = new Dictionary<string,object>();
			for (int i = 0; i + 1 < pairs.Length; i += 2) value[(string)pairs[i]] = pairs[i + 1];
			return value;
		}
	}
}
