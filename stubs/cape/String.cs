// Stands in for the outside library cape, which no registry serves: String, its character
// iterator and StringBuilder, on top of .NET strings.
using System.Collections.Generic;

namespace cape
{
	public static class String
	{
		public static bool isEmpty(string str)
		{
			return string.IsNullOrEmpty(str);
		}

		public static bool isNotEmpty(string str)
		{
			return !string.IsNullOrEmpty(str);
		}

		public static bool equals(string a, string b)
		{
			return string.Equals(a, b, System.StringComparison.Ordinal);
		}

		/// <summary>
		/// A max of 0 splits without limit; otherwise the last part keeps the rest of the string.
		/// </summary>
		public static List<string> split(string str, char delim, int max)
		{
			if(str == null) {
				return new List<string>();
			}
			return new List<string>(max > 0 ? str.Split(delim, max) : str.Split(delim));
		}

		public static string combine(List<string> strings, char delim, bool unique)
		{
			var sb = new System.Text.StringBuilder();
			var done = new HashSet<string>();
			if(strings != null) {
				foreach(var s in strings) {
					if(s == null || (unique && done.Add(s) == false)) {
						continue;
					}
					if(sb.Length > 0) {
						sb.Append(delim);
					}
					sb.Append(s);
				}
			}
			return sb.ToString();
		}

		public static string asString(object o)
		{
			if(o is System.Exception e) {
				return e.Message;
			}
			return o?.ToString();
		}

		public static string forInteger(int value)
		{
			return value.ToString(System.Globalization.CultureInfo.InvariantCulture);
		}

		public static int toInteger(string str)
		{
			int.TryParse(str, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int v);
			return v;
		}

		public static bool startsWith(string str, string prefix, int offset)
		{
			if(str == null || prefix == null || offset < 0 || offset > str.Length) {
				return false;
			}
			return str.Substring(offset).StartsWith(prefix, System.StringComparison.Ordinal);
		}

		public static bool endsWith(string str, string suffix)
		{
			return str != null && suffix != null && str.EndsWith(suffix, System.StringComparison.Ordinal);
		}

		public static bool contains(string str, string sub)
		{
			return str != null && sub != null && str.Contains(sub, System.StringComparison.Ordinal);
		}

		public static int indexOf(string str, string sub, int start)
		{
			if(str == null || sub == null || start < 0 || start > str.Length) {
				return -1;
			}
			return str.IndexOf(sub, start, System.StringComparison.Ordinal);
		}

		/// <summary>
		/// A negative or too long length takes the rest of the string.
		/// </summary>
		public static string getSubString(string str, int start, int length = -1)
		{
			if(str == null || start < 0 || start > str.Length) {
				return null;
			}
			if(length < 0 || start + length > str.Length) {
				length = str.Length - start;
			}
			return str.Substring(start, length);
		}

		public static int getLength(string str)
		{
			return str == null ? 0 : str.Length;
		}

		public static CharacterIterator iterate(string str)
		{
			if(str == null) {
				return null;
			}
			return new CharacterIterator(str);
		}
	}

	public class CharacterIterator
	{
		string str;
		int position;

		public CharacterIterator(string str)
		{
			this.str = str;
		}

		/// <summary>
		/// Gives '\0' once the string is done.
		/// </summary>
		public char getNextChar()
		{
			if(position >= str.Length) {
				return '\0';
			}
			return str[position++];
		}
	}

	public class StringBuilder
	{
		System.Text.StringBuilder sb = new System.Text.StringBuilder();

		public StringBuilder append(char c)
		{
			sb.Append(c);
			return this;
		}

		public StringBuilder append(string str)
		{
			sb.Append(str);
			return this;
		}

		public int count()
		{
			return sb.Length;
		}

		public void clear()
		{
			sb.Clear();
		}

		public string toString()
		{
			return sb.ToString();
		}
	}
}
