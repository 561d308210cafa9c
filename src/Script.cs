using System.Collections.Generic;
using cape;

namespace zalnelia
{
	/// <summary>
	/// A script as read from its file: the packages it uses, its properties and its functions in
	/// file order, and the directory it is executed in.
	/// </summary>
	public class Script
	{
		File sourceFile;
		File executionDirectory;
		List<PackageDescription> uses = new List<PackageDescription>();
		Dictionary<string,string> properties = new Dictionary<string,string>();
		List<ScriptFunction> functions = new List<ScriptFunction>();

		public Script setSourceFile(File v) {
			sourceFile = v;
			return this;
		}

		public File getExecutionDirectory() {
			return executionDirectory;
		}

		public Script setExecutionDirectory(File v) {
			executionDirectory = v;
			return this;
		}

		public List<PackageDescription> getUses() {
			return uses;
		}

		public Dictionary<string,string> getProperties() {
			return properties;
		}

		public List<ScriptFunction> getFunctions() {
			return functions;
		}

		public string getSourcePath()
		{
			if(sourceFile == null) {
				return null;
			}
			return sourceFile.getPath();
		}

		/// <summary>
		/// The script as a whole, named by its first line.
		/// </summary>
		public SourceReference getSourceReference()
		{
			return SourceReference.forLine(getSourcePath(), 1);
		}

		public ScriptFunction getFunction(string name)
		{
			foreach(var f in functions) {
				if(String.equals(f.getName(), name)) {
					return f;
				}
			}
			return null;
		}

		public void addToFunctions(ScriptFunction f)
		{
			if(f != null) {
				functions.Add(f);
			}
		}
	}
}
