// Stands in for the outside library cape, which no registry serves: Environment, the process's
// environment variables and the search for a command in PATH.
namespace cape
{
	public static class Environment
	{
		public static string getVariable(string name)
		{
			if(name == null) {
				return null;
			}
			return System.Environment.GetEnvironmentVariable(name);
		}

		/// <summary>
		/// Gives the first file of that name in a directory of PATH, or null.
		/// </summary>
		public static File findCommand(string name)
		{
			var path = getVariable("PATH");
			if(String.isEmpty(name) || path == null) {
				return null;
			}
			foreach(var dir in path.Split(System.IO.Path.PathSeparator)) {
				if(dir.Length > 0) {
					var f = File.forPath(dir).entry(name).asExecutable();
					if(f.isFile()) {
						return f;
					}
				}
			}
			return null;
		}
	}
}
