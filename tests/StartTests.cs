/*
 * Tests how a script starts. The first function runs with the command-line arguments, a script
 * with no function or with bad syntax fails with a located error, and the assembly itself can be
 * started as a script runner.
 */
using Xunit;

namespace zalnelia.Tests
{
	public class StartTests
	{
		[Fact]
		public void runsTheFirstFunctionWithTheArguments()
		{
			var z = new Zalnelia();
			// The # line is skipped, and only main, the first function, runs.
			z.write("a.qx", "# greets\nmain {\ninfo hello ${1}\n}\nother {\nerror not the first\n}\n");
			Assert.Equal(0, z.run("a.qx", "world"));
			Assert.Contains("hello world", z.output);
			Assert.DoesNotContain("not the first", z.output);
		}

		[Fact]
		public void failsWithoutAFunctionOrOnASyntaxError()
		{
			var z = new Zalnelia();
			z.write("none.qx", "x = 1\n");
			Assert.Equal(1, z.run("none.qx"));
			Assert.Contains("none.qx:1: No default function", z.output);
			z.write("bad.qx", "main {\ninfo x\n}\nnot valid\n");
			Assert.Equal(1, z.run("bad.qx"));
			Assert.Contains("bad.qx:4: Syntax error", z.output);
			// A function with no closing brace is reported at its opening line.
			z.write("open.qx", "main {\ninfo x\n");
			Assert.Equal(1, z.run("open.qx"));
			Assert.Contains("open.qx:1: Function `main' is not closed", z.output);
		}

		[Fact]
		public void runsADotnetAssemblyWithTheArguments()
		{
			// zalnelia.dll is a console assembly too: its Main runs the script it is given.
			var z = new Zalnelia();
			z.write("a.qx", "main {\ninfo hello ${1}\n}\n");
			Assert.Equal(0, z.run(typeof(ExecutionContext).Assembly.Location, "a.qx", "world"));
			Assert.Contains("hello world", z.output);
		}
	}
}
