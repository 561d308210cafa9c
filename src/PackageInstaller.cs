using cape;

namespace zalnelia
{
	/// <summary>
	/// Installs a package archive, a zip file whose "data" folder the scripts use.
	/// </summary>
	public class PackageInstaller
	{
		/// <summary>
		/// Extracts the archive into dir, creating it, replacing what is there and keeping the
		/// files' permissions; on failure the error is logged and false given.
		/// </summary>
		public static bool installPackageToDirectory(LoggingContext ctx, File archive, File dir)
		{
			try {
				System.IO.Compression.ZipFile.ExtractToDirectory(archive.getPath(), dir.getPath(), true);
			}
			catch(Exception e) {
				Log.error(ctx, "Failed to extract `"+archive.getPath()+"': "+String.asString(e));
				return false;
			}
			return true;
		}
	}
}
