/*
 * Tests package handling from start to finish. Scripts `use` packages that are found through the
 * repository, cache, forced-version and custom-path settings. Each test builds a fresh Zalnelia
 * fixture, writes scripts and archives into its folder, runs a script, and then checks the exit
 * code and output. The last two tests call the ExecutionContext API directly, without running a
 * script.
 */
using Xunit;

namespace zalnelia.Tests
{
	public class PackageTests
	{
		/// <summary>
		/// A folder with a repository, given as a URL-encoded file URL with a comma in its path,
		/// and a cache.
		/// </summary>
		static Zalnelia withRepository()
		{
			var z = new Zalnelia();
			// The settings are given as strings, the same way the scripts receive their
			// environment.
			z.settings["ZALNELIA_CACHE"] = Path.Combine(z.dir, "cache");
			// The whole URL is escaped, so the comma in "re,po" becomes %2C. Repositories are a
			// comma-separated list of escaped entries (see the round-trip test), so an unescaped
			// comma would split this path into two repositories.
			z.settings["ZALNELIA_REPOSITORIES"] = Uri.EscapeDataString("file://"+Path.Combine(z.dir, "re,po"));
			return z;
		}

		[Fact]
		public void usedPackagesAreInstalledOnceForTheFirstPlatformFound()
		{
			var z = withRepository();
			// kit comes in both an "all" archive and a "linux" archive. With ZALNELIA_PLATFORM set
			// to linux, the expected "pfun linux" output shows that the linux archive is the one
			// that gets used.
			z.archive("re,po", "acme_kit_1.0_all.zip", "all");
			z.archive("re,po", "acme_kit_1.0_linux.zip", "linux");
			z.archive("re,po", "acme_box_2.0_all.zip", "box");
			z.settings["ZALNELIA_PLATFORM"] = "linux";
			z.write("a.qx", "use acme:kit:1.0\nuse acme:box:2.0\nmain {\ninfo kit ${acme:kit}\ncall pfun\n}\n");
			Assert.Equal(0, z.run("a.qx"));
			Assert.Contains("Installing package: `acme:kit:1.0'", z.output);
			Assert.Contains("Installing package: `acme:box:2.0'", z.output);
			// ${acme:kit} expands to the package's data folder under the cache, laid out as
			// group/name/version/data.
			Assert.Contains("kit "+Path.Combine(z.dir, "cache", "acme", "kit", "1.0", "data")+"\npfun linux\n", z.output);
			// The second run finds both packages already in the cache, so its output has no
			// install messages.
			Assert.Equal(0, z.run("a.qx"));
			Assert.DoesNotContain("Installing", z.output);
		}

		[Fact]
		public void aPackageThatNoRepositoryHasIsNotFound()
		{
			var z = withRepository();
			z.write("a.qx", "use acme:none:1.0\nmain {\n}\n");
			Assert.Equal(1, z.run("a.qx"));
			Assert.Contains("a.qx:1: Package not found: `acme:none:1.0'", z.output);
			z.settings.Remove("ZALNELIA_REPOSITORIES");
			// With no repositories set at all, the run fails earlier and with a different message.
			Assert.Equal(1, z.run("a.qx"));
			Assert.Contains("No package repositories defined.", z.output);
		}

		[Fact]
		public void packageFunctionsAreAddedButTheScriptsOwnWin()
		{
			var z = withRepository();
			z.archive("re,po", "acme_kit_1.0_all.zip", "all");
			z.write("a.qx", "use acme:kit:1.0\nmain {\ncall pfun\ncall other\n}\npfun {\ninfo own pfun\n}\n");
			Assert.Equal(0, z.run("a.qx"));
			// The script's own pfun runs in place of the package's pfun. The function `other`,
			// which only the package has, can still be called.
			Assert.Contains("own pfun\npackage other\n", z.output);
		}

		[Fact]
		public void packageCommandsRunScriptsAndPrograms()
		{
			var z = withRepository();
			z.archive("re,po", "acme_kit_1.0_all.zip", "all");
			// A command written as package/name runs a file from that package. hello is a script
			// (hello.qx in the data folder), and tool is a program. expandCommandFile gives that
			// file's path, so its base name is "hello".
			z.write("a.qx", "use acme:kit:1.0\nmain {\nacme:kit/hello x y\nacme:kit/tool z\n"
				+"info ${=getBasenameWithoutExtension(${=expandCommandFile(acme:kit/hello)})}\n}\n");
			Assert.Equal(0, z.run("a.qx"));
			Assert.Contains("hello x y\ntool z\nhello\n", z.output);
		}

		[Fact]
		public void packageCommandsFailWhenMissingOrFailing()
		{
			var z = withRepository();
			z.archive("re,po", "acme_kit_1.0_all.zip", "all");
			z.write("a.qx", "use acme:kit:1.0\nmain {\nacme:kit/nothing\n}\n");
			Assert.Equal(1, z.run("a.qx"));
			Assert.Contains("a.qx:3: No such command: `acme:kit/nothing'", z.output);
			z.write("b.qx", "use acme:kit:1.0\nmain {\nacme:kit/fail\n}\n");
			Assert.Equal(1, z.run("b.qx"));
			// A failing package command reports its exit status and the text "broken" that it
			// printed.
			Assert.Contains("Command `acme:kit/fail' returned with error status `4': broken", z.output);
		}

		[Fact]
		public void aForcedVersionReplacesTheUsedOne()
		{
			var z = withRepository();
			z.archive("re,po", "acme_kit_2.0_all.zip", "two");
			// The key escapes its colon as %3A, which is the same form the round-trip test uses.
			z.settings["ZALNELIA_FORCED_PACKAGES"] = "acme%3Akit=2.0";
			// Only the 2.0 archive exists, so the run can succeed only if 1.0 is never looked up.
			z.write("a.qx", "use acme:kit:1.0\nmain {\ninfo ${acme:kit}\ncall pfun\n}\n");
			Assert.Equal(0, z.run("a.qx"));
			Assert.Contains(Path.Combine("acme", "kit", "2.0", "data")+"\npfun two\n", z.output);
		}

		[Fact]
		public void aCustomPackagePathIsUsedWithoutInstalling()
		{
			var z = new Zalnelia();
			var data = Path.GetDirectoryName(z.write("local/data/functions.qx", "pfun {\ninfo local pfun\n}\n"));
			// No repository or cache is set. The package maps straight to the folder that holds
			// functions.qx.
			z.settings["ZALNELIA_PACKAGE_PATHS"] = "acme%3Akit="+Uri.EscapeDataString(data);
			z.write("a.qx", "use acme:kit:1.0\nmain {\ninfo ${acme:kit}\ncall pfun\n}\n");
			Assert.Equal(0, z.run("a.qx"));
			// ${acme:kit} is the custom folder itself, and pfun comes from that folder's
			// functions.qx.
			Assert.Contains(data+"\nlocal pfun\n", z.output);
		}

		[Fact]
		public void settingsRoundTripThroughTheirStrings()
		{
			var ec = new ExecutionContext();
			// Forced packages are name=version pairs joined by &, with the names escaped.
			ec.setForcedPackagesAsString("acme%3Akit=2.0&acme%3Abox=1.0");
			Assert.Equal("acme%3Akit=2.0&acme%3Abox=1.0", ec.getForcedPackagesAsString());
			ec.setCustomPackagePathsAsString("acme%3Akit=%2Fa%20b%2Cc");
			// The value decodes to "/a b,c", and it is escaped again when converted back to a
			// string.
			Assert.Equal("/a b,c", ec.getCustomPackagePaths()["acme:kit"].getPath());
			Assert.Equal("acme%3Akit=%2Fa%20b%2Cc", ec.getCustomPackagePathsAsString());
			ec.setRepositoriesAsString("file%3A%2F%2F%2Fr%2C1,%2Fr2");
			Assert.Equal("/r2", ec.getRepositories()[0].toUrl());
			Assert.Equal("file%3A%2F%2F%2Fr%2C1,%2Fr2", ec.getRepositoriesAsString());
		}

		[Fact]
		public void localArchivesAreInstalledCheckedAndUninstalled()
		{
			var z = new Zalnelia();
			var ec = new ExecutionContext().setCacheDirectory(cape.File.forPath(Path.Combine(z.dir, "cache")));
			var desc = PackageDescription.forString("acme:kit:1.0");
			// The package id comes from the archive's file name, acme_kit_1.0_all.zip, which lines
			// up with desc.
			ec.installPackageToCacheDirectory(cape.File.forPath(z.archive("repo", "acme_kit_1.0_all.zip", "all")));
			Assert.True(ec.isInstalled(desc));
			Assert.True(File.Exists(Path.Combine(z.dir, "cache", "acme", "kit", "1.0", "data", "hello.qx")));
			ec.addToRepositories(PackageRepository.forUrl(Path.Combine(z.dir, "repo")));
			// This runs after the package is already in the cache. It has a repository to use, and
			// the test expects it not to throw.
			ec.installPackage(desc, true);
			ec.uninstallPackage(desc);
			Assert.False(ec.isInstalled(desc));
			// Uninstalling a package that is not installed throws.
			Assert.Throws<cape.ExceptionWithString>(() => ec.uninstallPackage(desc));
			var e = Assert.Throws<cape.ExceptionWithString>(() => ec.installPackageToCacheDirectory(cape.File.forPath("/x/acme_kit.zip")));
			// A name without a version fails, and the message quotes the name without .zip.
			Assert.Equal("Invalid package file name: `acme_kit'", e.Message);
		}
	}
}
