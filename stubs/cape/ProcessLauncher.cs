// Stands in for the outside library cape, which no registry serves: ProcessLauncher, a command
// line that is started with System.Diagnostics.Process and waited for.
using System.Collections.Generic;

namespace cape
{
	public class ProcessLauncher
	{
		File file;
		List<string> parameters = new List<string>();
		File cwd;
		StringBuilder errorBuffer;

		public static ProcessLauncher forFile(File file, params string[] parameters)
		{
			if(file == null || file.getPath() == null) {
				return null;
			}
			var v = new ProcessLauncher();
			v.file = file;
			if(parameters != null) {
				foreach(var p in parameters) {
					v.addToParams(p);
				}
			}
			return v;
		}

		/// <summary>
		/// The running program itself: its apphost, or the dotnet host with the program's
		/// assembly when run through dotnet.
		/// </summary>
		public static ProcessLauncher forSelf()
		{
			var host = System.Environment.ProcessPath;
			var v = forFile(File.forPath(host));
			if(v != null && String.equals(System.IO.Path.GetFileNameWithoutExtension(host), "dotnet")) {
				v.addToParams(typeof(ProcessLauncher).Assembly.Location);
			}
			return v;
		}

		public void addToParams(string parameter)
		{
			if(parameter != null) {
				parameters.Add(parameter);
			}
		}

		public void setCwd(File dir)
		{
			cwd = dir;
		}

		/// <summary>
		/// When set, the standard error of the process is collected here instead of shown.
		/// </summary>
		public void setErrorBuffer(StringBuilder buffer)
		{
			errorBuffer = buffer;
		}

		/// <summary>
		/// Runs the process to its end and gives its exit code; its output goes to the console.
		/// </summary>
		public int execute()
		{
			var psi = new System.Diagnostics.ProcessStartInfo(file.getPath());
			foreach(var p in parameters) {
				psi.ArgumentList.Add(p);
			}
			if(cwd != null) {
				psi.WorkingDirectory = cwd.getPath();
			}
			psi.RedirectStandardError = errorBuffer != null;
			using(var process = System.Diagnostics.Process.Start(psi)) {
				if(errorBuffer != null) {
					errorBuffer.append(process.StandardError.ReadToEnd());
				}
				process.WaitForExit();
				return process.ExitCode;
			}
		}

		/// <summary>
		/// The command line, each part quoted when it holds a space, or always when quoteAll is
		/// set.
		/// </summary>
		public string getFullCommandString(bool quoteAll)
		{
			var parts = new List<string>();
			parts.Add(file.getPath());
			parts.AddRange(parameters);
			for(int n = 0; n < parts.Count; n++) {
				if(quoteAll || parts[n].Contains(' ')) {
					parts[n] = "\""+parts[n]+"\"";
				}
			}
			return String.combine(parts, ' ', false);
		}

		public override string ToString()
		{
			return getFullCommandString(false);
		}
	}
}
