using System.Collections.Generic;
using cape;

namespace zalnelia
{
	/// <summary>
	/// Reads the .qx syntax. Outside a function a line is a comment ("#"), a property
	/// "KEY = VALUE", "use VENDOR:NAME:VERSION" or a function header "NAME [PARAMETER ...] {";
	/// inside, each line is a statement until a line holding only "}". Blank lines are skipped.
	/// </summary>
	public class ScriptReader
	{
		/// <summary>
		/// Gives false when the file cannot be read; a syntax error throws a ScriptException that
		/// names the file and line.
		/// </summary>
		public static bool tryReadFile(File file, Script script)
		{
			if(file == null || script == null || file.isFile() == false) {
				return false;
			}
			string[] lines;
			try {
				lines = System.IO.File.ReadAllLines(file.getPath());
			}
			catch(Exception) {
				return false;
			}
			ScriptFunction function = null;
			for(int n = 0; n < lines.Length; n++) {
				var source = SourceReference.forLine(file.getPath(), n+1);
				string line = lines[n].Trim();
				if(line.Length < 1 || line.StartsWith('#')) {
					continue;
				}
				if(function != null) {
					if(line == "}") {
						function = null;
						continue;
					}
					var words = splitWords(line);
					var statement = new ScriptStatement();
					statement.setSource(source);
					statement.setCommand(words[0]);
					statement.setArguments(words.GetRange(1, words.Count-1));
					function.getStatements().Add(statement);
					continue;
				}
				if(line.Contains('=')) {
					var kv = String.split(line, '=', 2);
					string key = kv[0].Trim();
					if(key.Length < 1) {
						throw ScriptException.forError(source, "Property without a key");
					}
					script.getProperties()[key] = kv[1].Trim();
					continue;
				}
				if(line.EndsWith('{')) {
					var words = splitWords(line.Substring(0, line.Length-1));
					if(words.Count < 1) {
						throw ScriptException.forError(source, "Function without a name");
					}
					function = new ScriptFunction();
					function.setName(words[0]);
					function.setSource(source);
					function.getParameters().AddRange(words.GetRange(1, words.Count-1));
					script.addToFunctions(function);
					continue;
				}
				var uw = splitWords(line);
				if(uw.Count != 2 || uw[0] != "use") {
					throw ScriptException.forError(source, "Syntax error: `"+line+"'");
				}
				var desc = PackageDescription.forString(uw[1]);
				if(desc == null) {
					throw ScriptException.forError(source, "Invalid package: `"+uw[1]+"'");
				}
				desc.setSource(source);
				script.getUses().Add(desc);
			}
			if(function != null) {
				throw ScriptException.forError(function.getSource(), "Function `"+function.getName()+"' is not closed");
			}
			return true;
		}

		/// <summary>
		/// Words are split at spaces and tabs; a word in double quotes keeps its spaces.
		/// </summary>
		static List<string> splitWords(string line)
		{
			var v = new List<string>();
			System.Text.StringBuilder word = null;
			bool quoted = false;
			foreach(char c in line) {
				if(c == '"') {
					quoted = !quoted;
				}
				else if(!quoted && (c == ' ' || c == '\t')) {
					if(word != null) {
						v.Add(word.ToString());
					}
					word = null;
					continue;
				}
				word ??= new System.Text.StringBuilder();
				if(c != '"') {
					word.Append(c);
				}
			}
			if(word != null) {
				v.Add(word.ToString());
			}
			return v;
		}
	}
}
