using cape;

namespace zalnelia
{
	/// <summary>
	/// A package as "VENDOR:NAME:VERSION"; its short name "VENDOR:NAME" names it regardless of
	/// version.
	/// </summary>
	public class PackageDescription
	{
		string vendor;
		string name;
		string version;
		SourceReference source;

		/// <summary>
		/// Gives null unless the string has three non-empty parts.
		/// </summary>
		public static PackageDescription forString(string str)
		{
			var l = String.split(str, ':', 0);
			if(l.Count != 3 || l.Exists(String.isEmpty)) {
				return null;
			}
			var v = new PackageDescription();
			v.setVendor(l[0]);
			v.setName(l[1]);
			v.setVersion(l[2]);
			return v;
		}

		public string getVendor() {
			return vendor;
		}

		public PackageDescription setVendor(string v) {
			vendor = v;
			return this;
		}

		public string getName() {
			return name;
		}

		public PackageDescription setName(string v) {
			name = v;
			return this;
		}

		public string getVersion() {
			return version;
		}

		public PackageDescription setVersion(string v) {
			version = v;
			return this;
		}

		public SourceReference getSource() {
			return source;
		}

		public PackageDescription setSource(SourceReference v) {
			source = v;
			return this;
		}

		public string getShortName()
		{
			return vendor+":"+name;
		}

		public string toString()
		{
			return getShortName()+":"+version;
		}
	}
}
