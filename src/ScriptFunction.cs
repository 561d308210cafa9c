using System.Collections.Generic;

namespace zalnelia
{
	/// <summary>
	/// A named function of a script: its declared parameters and its statements in file order.
	/// </summary>
	public class ScriptFunction
	{
		string name;
		SourceReference source;
		List<string> parameters = new List<string>();
		List<ScriptStatement> statements = new List<ScriptStatement>();

		public string getName() {
			return name;
		}

		public ScriptFunction setName(string v) {
			name = v;
			return this;
		}

		public SourceReference getSource() {
			return source;
		}

		public ScriptFunction setSource(SourceReference v) {
			source = v;
			return this;
		}

		public List<string> getParameters() {
			return parameters;
		}

		public List<ScriptStatement> getStatements() {
			return statements;
		}

		public bool hasParameter(string name)
		{
			return parameters.Contains(name);
		}
	}
}
