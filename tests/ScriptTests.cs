/*
 * Tests the script language: properties and ${...} references, built-in ${=...} calls, positional
 * and named arguments, the set commands, message levels, and the call and exec commands. Every
 * test writes scripts into a fresh Zalnelia fixture and runs one. It then checks the exit code,
 * and checks the output for results or for errors of the form file:line: message.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace zalnelia.Tests
{
	public class ScriptTests
	{
		/// <summary>
		/// This uses the same yyyyMMdd form that ${date} and getDateString() are expected to print.
		/// </summary>
		static string today = DateTime.Now.ToString("yyyyMMdd");

		[Fact]
		public void propertiesReferToOtherValuesAndTheDate()
		{
			var z = new Zalnelia();
			// c refers to b, and b refers to a, which is defined last. The result "xy!" shows that
			// references are resolved when they are used, not in file order.
			z.write("a.qx", "c = ${b}!\nb = ${a}y\na = x\nmain {\ninfo ${c} ${date}\n}\n");
			Assert.Equal(0, z.run("a.qx"));
			Assert.Contains("xy! "+today, z.output);
		}

		[Fact]
		public void aReferenceCycleFails()
		{
			var z = new Zalnelia();
			// a and b refer to each other, and the error is reported at a's line.
			z.write("a.qx", "a = x${b}\nb = ${a}\nmain {\ninfo ${a}\n}\n");
			Assert.Equal(1, z.run("a.qx"));
			Assert.Contains("a.qx:1: Too many recursions", z.output);
		}

		[Fact]
		public void builtInCallsAndACallInAnArgument()
		{
			var z = new Zalnelia();
			// Writing a file inside pkg.d makes pkg.d an existing folder. getIdNameForPath keeps
			// "pkg.d" whole, but it gives "c" for /a/c.txt.
			z.write("pkg.d/x", "");
			// getEnvironmentVariable(ZT) reads this setting.
			z.settings["ZT"] = "/var/z.txt";
			z.write("a.qx", "main {\n"
				+"info ${=getBasename(/a/b.txt)} ${=getBasenameWithoutExtension(/a/b.txt)} ${=getIdNameForPath(pkg.d)} ${=getIdNameForPath(/a/c.txt)}\n"
				+"info date ${=getDateString()} env ${=getEnvironmentVariable(ZT)} inner ${=getBasename(${=getEnvironmentVariable(ZT)})} ${=getBasename(${=getBasename(/x/a,b)})}\n"
				+"info sh ${=getSystemCommandPath(sh)}\n"
				+"info self ${=getZalneliaRuntimePath()}\n"
				+"info ${=unknown(x)}\n}\n");
			Assert.Equal(1, z.run("a.qx"));
			Assert.Contains("b.txt b pkg.d c\n", z.output);
			// The last call gives "a" and not "a,b", which shows that the comma separates
			// arguments in ${=...} calls.
			Assert.Contains("date "+today+" env /var/z.txt inner z.txt a\n", z.output);
			Assert.Matches("sh /.*/sh\n", z.output);
			// The runtime path is the dotnet executable followed by the path of the zalnelia
			// assembly.
			Assert.Matches("self /\\S*dotnet "+Regex.Escape(typeof(ExecutionContext).Assembly.Location)+"\n", z.output);
			// The earlier lines are still printed before this failure sets the exit code to 1.
			Assert.Contains("a.qx:6: Call to unsupported function: `unknown'", z.output);
		}

		[Fact]
		public void argumentsArePositionalOrDeclaredParameters()
		{
			var z = new Zalnelia();
			z.write("a.qx", "main name {\ninfo all $(*)\ninfo from2 $(2..)\ninfo second $(2)\ninfo first ${1} name ${name}\n}\n");
			Assert.Equal(0, z.run("a.qx", "a", "b", "c", "name=zed", "other=1"));
			// name=zed binds the declared parameter and leaves the positional list. other=1 is not
			// declared, so it stays as a positional argument.
			Assert.Contains("all a b c other=1\nfrom2 b c other=1\nsecond b\nfirst a name zed\n", z.output);
		}

		[Fact]
		public void setSetDefaultAndRequireValue()
		{
			var z = new Zalnelia();
			// set replaces a. setDefault leaves a alone because a already has a value, but it
			// gives the unset b its value.
			z.write("a.qx", "a = 0\nmain {\nset a 1\nsetDefault a 2\nsetDefault b 3\nrequireValue b\ninfo ${a} ${b}\n}\n");
			Assert.Equal(0, z.run("a.qx"));
			Assert.Contains("1 3\n", z.output);
			z.write("nokey.qx", "main {\nset\n}\n");
			Assert.Equal(1, z.run("nokey.qx"));
			Assert.Contains("nokey.qx:2: `set' statement without a key", z.output);
			z.write("missing.qx", "main {\nsetDefault c\nrequireValue c\n}\n");
			Assert.Equal(1, z.run("missing.qx"));
			Assert.Contains("missing.qx:3: Required value not supplied: `c'", z.output);
		}

		[Fact]
		public void messagesAndDebugOnlyWhenSwitchedOn()
		{
			var z = new Zalnelia();
			z.write("a.qx", "main {\ninfo i \"two  words\"\nwarning w\nerror e\ndebug d\n}\n");
			// The error command only prints; the run still exits with 0.
			Assert.Equal(0, z.run("a.qx"));
			// The quoted argument keeps its double space, and info adds no prefix.
			Assert.Contains("i two  words\n", z.output);
			Assert.Contains("[WARNING] w\n", z.output);
			Assert.Contains("[ERROR] e\n", z.output);
			Assert.DoesNotContain("[DEBUG] d", z.output);
			z.settings["ZALNELIA_DEBUG"] = "1";
			z.run("a.qx");
			Assert.Contains("[DEBUG] d\n", z.output);
		}

		[Fact]
		public void callRunsAnotherFunctionWithArguments()
		{
			var z = new Zalnelia();
			// ${1} is expanded in main before the call, so greet receives "a b".
			z.write("a.qx", "main {\ncall greet a ${1}\n}\ngreet {\ninfo greet $(*)\n}\n");
			Assert.Equal(0, z.run("a.qx", "b"));
			Assert.Contains("greet a b\n", z.output);
		}

		[Fact]
		public void callFailsOnAMissingFunctionAndLogsTheCallChain()
		{
			var z = new Zalnelia();
			z.write("a.qx", "main {\ncall nothing\n}\n");
			Assert.Equal(1, z.run("a.qx"));
			Assert.Contains("a.qx:2: Function not found: `nothing'", z.output);
			z.write("b.qx", "main {\ncall inner\n}\ninner {\nrequireValue x\n}\n");
			Assert.Equal(1, z.run("b.qx"));
			Assert.Contains("b.qx:5: Required value not supplied: `x'\n[ERROR] b.qx:2: Called from here\n[ERROR] b.qx:1: Called from here\n", z.output);
		}

		[Fact]
		public void execRunsProgramsAndScriptsInTheExecutionDirectory()
		{
			var z = new Zalnelia();
			z.write("tool.sh", "#!/bin/sh\necho tool \"$@\" in \"$PWD\"\n", true);
			z.write("other.qx", "o {\ninfo other $(*)\n}\n");
			// exec on a .qx file runs that script's first function with the given arguments.
			z.write("a.qx", "main {\nexec tool.sh \"a b\"\nexec other.qx c\n}\n");
			Assert.Equal(0, z.run("a.qx"));
			// $PWD equals the fixture folder, which is where the scripts lie.
			Assert.Contains("tool a b in "+z.dir+"\n", z.output);
			Assert.Contains("other c\n", z.output);
		}

		[Fact]
		public void execFailsOnAnEmptyCommandAMissingProgramOrAnErrorStatus()
		{
			var z = new Zalnelia();
			z.write("fail.sh", "#!/bin/sh\nexit 3\n", true);
			z.write("a.qx", "main {\nexec\n}\n");
			Assert.Equal(1, z.run("a.qx"));
			Assert.Contains("a.qx:2: Empty command", z.output);
			z.write("b.qx", "main {\nexec ./missing\n}\n");
			Assert.Equal(1, z.run("b.qx"));
			Assert.Contains("b.qx:2: Command executable was not found: `./missing'", z.output);
			z.write("c.qx", "main {\nexec fail.sh\ninfo not reached\n}\n");
			Assert.Equal(1, z.run("c.qx"));
			Assert.Contains("returned with error status `3'", z.output);
			// The error status ends the function, so the line after it never runs.
			Assert.DoesNotContain("not reached", z.output);
		}
	}
}
