// Stands in for the outside library cape, which no registry serves: Log and LoggingContext,
// messages on the console.
namespace cape
{
	/// <summary>
	/// Shows messages on the console: info and status on standard output, warnings and errors on
	/// standard error, debug messages only when switched on.
	/// </summary>
	public class LoggingContext
	{
		bool debugEnabled;

		public bool getDebugEnabled() {
			return debugEnabled;
		}

		public LoggingContext setDebugEnabled(bool v) {
			debugEnabled = v;
			return this;
		}

		public void print(string prefix, string message, bool isError)
		{
			(isError ? System.Console.Error : System.Console.Out).WriteLine(prefix+message);
		}
	}

	/// <summary>
	/// Every message goes through the given context; without one it is dropped.
	/// </summary>
	public static class Log
	{
		public static void debug(LoggingContext ctx, string message)
		{
			if(ctx != null && ctx.getDebugEnabled()) {
				ctx.print("[DEBUG] ", message, false);
			}
		}

		public static void info(LoggingContext ctx, string message)
		{
			ctx?.print("", message, false);
		}

		public static void warning(LoggingContext ctx, string message)
		{
			ctx?.print("[WARNING] ", message, true);
		}

		public static void error(LoggingContext ctx, string message)
		{
			ctx?.print("[ERROR] ", message, true);
		}

		/// <summary>
		/// Shows what is going on now; null clears it and shows nothing.
		/// </summary>
		public static void status(LoggingContext ctx, string message)
		{
			if(message != null) {
				ctx?.print("", message, false);
			}
		}
	}
}
