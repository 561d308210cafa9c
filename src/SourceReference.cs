namespace zalnelia
{
	/// <summary>
	/// A line of a script file, shown as "PATH:LINE" in messages.
	/// </summary>
	public class SourceReference
	{
		string path;
		int line;

		public static SourceReference forLine(string path, int line)
		{
			var v = new SourceReference();
			v.path = path;
			v.line = line;
			return v;
		}

		public override string ToString()
		{
			return path+":"+line;
		}
	}
}
