// Stands in for the outside library cape, which no registry serves: ExceptionWithString.
namespace cape
{
	public class ExceptionWithString : System.Exception
	{
		public ExceptionWithString(string message) : base(message)
		{
		}

		public static ExceptionWithString forString(string message)
		{
			return new ExceptionWithString(message);
		}
	}
}
