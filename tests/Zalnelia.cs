using System.Diagnostics;
using System.IO.Compression;

namespace zalnelia.Tests
{
	/// <summary>
	/// Runs the program as a user does, "dotnet zalnelia.dll FILE ARGS" with settings in the
	/// environment, in a new folder that the test fills.
	/// </summary>
	public class Zalnelia
	{
		public string dir = Directory.CreateTempSubdirectory("zalnelia").FullName;
		public Dictionary<string,string> settings = new Dictionary<string,string>();
		public string output;

		public string write(string name, string text, bool executable = false)
		{
			var path = Path.Combine(dir, name);
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllText(path, text);
			if(executable) {
				File.SetUnixFileMode(path, File.GetUnixFileMode(path) | UnixFileMode.UserExecute);
			}
			return path;
		}

		/// <summary>
		/// Makes the archive repo/VENDOR_NAME_VERSION_PLATFORM.zip of a package whose functions.qx
		/// says label, with a script command "hello", a program "bin/tool" and a failing program
		/// "fail".
		/// </summary>
		public string archive(string repo, string fileName, string label)
		{
			var data = Path.Combine("src-"+fileName, "data");
			write(Path.Combine(data, "functions.qx"), "pfun {\ninfo pfun "+label+"\n}\nother {\ninfo package other\n}\n");
			write(Path.Combine(data, "hello.qx"), "h {\ninfo hello $(*)\n}\n");
			write(Path.Combine(data, "bin", "tool"), "#!/bin/sh\necho tool \"$@\"\n", true);
			write(Path.Combine(data, "fail"), "#!/bin/sh\necho broken >&2\nexit 4\n", true);
			var path = Path.Combine(dir, repo, fileName);
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			ZipFile.CreateFromDirectory(Path.Combine(dir, "src-"+fileName), path);
			return path;
		}

		public int run(params string[] args)
		{
			var psi = new ProcessStartInfo("dotnet") {
				WorkingDirectory = dir,
				RedirectStandardOutput = true,
				RedirectStandardError = true
			};
			psi.ArgumentList.Add(typeof(ExecutionContext).Assembly.Location);
			foreach(var arg in args) {
				psi.ArgumentList.Add(arg);
			}
			foreach(var setting in settings) {
				psi.Environment[setting.Key] = setting.Value;
			}
			using(var process = Process.Start(psi)) {
				var error = process.StandardError.ReadToEndAsync();
				output = process.StandardOutput.ReadToEnd()+error.Result;
				process.WaitForExit();
				return process.ExitCode;
			}
		}
	}
}
