// Stands in for the outside library cape, which no registry serves: QueryString, URLEncoder and
// URLDecoder, on top of .NET.
using System.Collections.Generic;

namespace cape
{
	public static class QueryString
	{
		/// <summary>
		/// "a=1&amp;b=x%3Ay" gives a map of the decoded keys and values; a part without '=' gives
		/// a null value.
		/// </summary>
		public static Dictionary<string,string> parse(string queryString)
		{
			if(String.isEmpty(queryString)) {
				return null;
			}
			var v = new Dictionary<string,string>();
			foreach(var part in queryString.Split('&')) {
				if(part.Length < 1) {
					continue;
				}
				var kv = part.Split('=', 2);
				v[URLDecoder.decode(kv[0])] = kv.Length > 1 ? URLDecoder.decode(kv[1]) : null;
			}
			return v;
		}
	}

	public static class URLEncoder
	{
		/// <summary>
		/// Percent-encodes the UTF-8 bytes of all but letters, digits and "-_.~".
		/// </summary>
		public static string encode(string str, bool spaceAsPlus, bool upperCaseHex)
		{
			if(str == null) {
				return null;
			}
			var sb = new System.Text.StringBuilder();
			foreach(var b in System.Text.Encoding.UTF8.GetBytes(str)) {
				char c = (char)b;
				if(char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_' || c == '.' || c == '~') {
					sb.Append(c);
				}
				else if(c == ' ' && spaceAsPlus) {
					sb.Append('+');
				}
				else {
					sb.Append('%').Append(b.ToString(upperCaseHex ? "X2" : "x2"));
				}
			}
			return sb.ToString();
		}
	}

	public static class URLDecoder
	{
		public static string decode(string str)
		{
			if(str == null) {
				return null;
			}
			return System.Uri.UnescapeDataString(str.Replace('+', ' '));
		}
	}
}
