namespace zalnelia
{
	/// <summary>
	/// An error at a place in a script. Exceptions are chained by append, so one error can carry
	/// each call site that led to it.
	/// </summary>
	public class ScriptException : System.Exception
	{
		SourceReference source;
		string error;
		ScriptException next;

		public static ScriptException forError(SourceReference source, string error)
		{
			var v = new ScriptException();
			v.source = source;
			v.error = error;
			return v;
		}

		/// <summary>
		/// Adds e at the end of the chain.
		/// </summary>
		public void append(ScriptException e)
		{
			var last = this;
			while(last.next != null) {
				last = last.next;
			}
			last.next = e;
		}

		public ScriptException getNext() {
			return next;
		}

		public override string Message {
			get {
				return ToString();
			}
		}

		public override string ToString()
		{
			if(source == null) {
				return error;
			}
			return source+": "+error;
		}
	}
}
