/*
 * Holds one parsed statement: the command, its argument list and the source location it came from.
 * Each setter returns the same object, so calls can be chained.
 */
using System.Collections.Generic;

namespace zalnelia
{
	/// <summary>
	/// One line of a function: a command and its arguments.
	/// </summary>
	public class ScriptStatement
	{
		SourceReference source;
		string command;
		List<string> arguments;

		public SourceReference getSource() {
			return source;
		}

		public ScriptStatement setSource(SourceReference v) {
			source = v;
			return this;
		}

		public string getCommand() {
			return command;
		}

		public ScriptStatement setCommand(string v) {
			command = v;
			return this;
		}

		/// <summary>
		/// Returns the stored list itself, so changes made by a caller show up in this statement.
		/// </summary>
		public List<string> getArguments() {
			return arguments;
		}

		public ScriptStatement setArguments(List<string> v) {
			arguments = v;
			return this;
		}
	}
}
