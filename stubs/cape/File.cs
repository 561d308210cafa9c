// Stands in for the outside library cape, which no registry serves: File, a path in the file
// system, on top of System.IO.
namespace cape
{
	public class File
	{
		string path;

		/// <summary>
		/// A null path gives a File that is neither a file nor a directory.
		/// </summary>
		public static File forPath(string path)
		{
			var v = new File();
			v.path = path;
			return v;
		}

		/// <summary>
		/// An absolute path is kept; any other is taken relative to dir, or to the current
		/// directory when dir is null.
		/// </summary>
		public static File forRelativePath(string path, File dir, bool backslashIsSeparator)
		{
			if(path != null && backslashIsSeparator) {
				path = path.Replace('\\', '/');
			}
			if(path == null || System.IO.Path.IsPathRooted(path) || dir == null) {
				return forPath(path);
			}
			return dir.entry(path);
		}

		public File entry(string name)
		{
			if(path == null || name == null) {
				return forPath(null);
			}
			return forPath(System.IO.Path.Combine(path, name));
		}

		public string getPath()
		{
			return path;
		}

		public bool isFile()
		{
			return path != null && System.IO.File.Exists(path);
		}

		public bool isDirectory()
		{
			return path != null && System.IO.Directory.Exists(path);
		}

		public bool exists()
		{
			return isFile() || isDirectory();
		}

		public bool removeRecursive()
		{
			try {
				if(isDirectory()) {
					System.IO.Directory.Delete(path, true);
				}
				else if(isFile()) {
					System.IO.File.Delete(path);
				}
			}
			catch(System.Exception) {
				return false;
			}
			return true;
		}

		public string getBasename()
		{
			if(path == null) {
				return null;
			}
			return System.IO.Path.GetFileName(System.IO.Path.TrimEndingDirectorySeparator(path));
		}

		public string getBasenameWithoutExtension()
		{
			if(path == null) {
				return null;
			}
			return System.IO.Path.GetFileNameWithoutExtension(getBasename());
		}

		public bool hasExtension(string ext)
		{
			return String.equals(System.IO.Path.GetExtension(path), "."+ext);
		}

		/// <summary>
		/// On Linux an executable is the file itself.
		/// </summary>
		public File asExecutable()
		{
			return this;
		}
	}
}
