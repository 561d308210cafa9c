using System.Collections.Generic;
using cape;

namespace zalnelia
{
	/// <summary>
	/// The start: "zalnelia FILE [ARG ...]", configured from the ZALNELIA_ environment variables.
	/// A .dll FILE is loaded and its entry point run; any other FILE is run as a script.
	/// </summary>
	public class Program
	{
		public static int Main(string[] args)
		{
			if(args.Length < 1) {
				System.Console.Error.WriteLine("Usage: zalnelia FILE [ARG ...]");
				return 1;
			}
			var file = args[0];
			var fargs = new List<string>(args).GetRange(1, args.Length-1);
			if(String.endsWith(file, ".dll")) {
				var main = System.Reflection.Assembly.LoadFrom(file).EntryPoint;
				var r = main.Invoke(null, main.GetParameters().Length > 0 ? new object[] { fargs.ToArray() } : null);
				return r is int ? (int)r : 0;
			}
			var ctx = new LoggingContext().setDebugEnabled(String.isNotEmpty(Environment.getVariable("ZALNELIA_DEBUG")));
			var ec = new ExecutionContext().setCtx(ctx);
			var cache = Environment.getVariable("ZALNELIA_CACHE");
			if(String.isNotEmpty(cache)) {
				ec.setCacheDirectory(File.forPath(cache));
			}
			ec.setRepositoriesAsString(Environment.getVariable("ZALNELIA_REPOSITORIES"));
			ec.setPlatform(Environment.getVariable("ZALNELIA_PLATFORM"));
			ec.setForcedPackagesAsString(Environment.getVariable("ZALNELIA_FORCED_PACKAGES"));
			ec.setCustomPackagePathsAsString(Environment.getVariable("ZALNELIA_PACKAGE_PATHS"));
			try {
				var cwd = File.forPath(System.IO.Directory.GetCurrentDirectory());
				return ec.executeScriptFileFunction(cwd, File.forPath(file), null, fargs) ? 0 : 1;
			}
			catch(Exception e) {
				Log.error(ctx, String.asString(e));
				return 1;
			}
		}
	}
}
