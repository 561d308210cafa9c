using cape;

namespace zalnelia
{
	/// <summary>
	/// A folder of package archives named "VENDOR_NAME_VERSION_PLATFORM.zip", given as
	/// "file:///path" or as a plain path.
	/// </summary>
	public class PackageRepository
	{
		string url;
		File directory;

		public static PackageRepository forUrl(string url)
		{
			if(String.isEmpty(url)) {
				return null;
			}
			var v = new PackageRepository();
			v.url = url;
			v.directory = File.forPath(String.startsWith(url, "file://", 0) ? String.getSubString(url, 7) : url);
			return v;
		}

		public string toUrl()
		{
			return url;
		}

		public string getRepositoryName()
		{
			return url;
		}

		/// <summary>
		/// Gives the archive file for the package and platform, or null when the folder has none.
		/// </summary>
		public object findInstaller(LoggingContext ctx, PackageDescription desc, string platform)
		{
			var f = directory.entry(desc.getVendor()+"_"+desc.getName()+"_"+desc.getVersion()+"_"+platform+".zip");
			Log.debug(ctx, "Looking for package archive: `"+f.getPath()+"'");
			if(f.isFile() == false) {
				return null;
			}
			return f;
		}

		/// <summary>
		/// The archive that findInstaller found is already a local file, so it is handed out as it
		/// is.
		/// </summary>
		public File getInstaller(LoggingContext ctx, PackageDescription desc, object installer, object listener)
		{
			return installer as File;
		}

		/// <summary>
		/// A local archive has nothing to free.
		/// </summary>
		public void releaseInstaller(LoggingContext ctx, File installer)
		{
		}
	}
}
