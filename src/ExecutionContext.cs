/*
 * Runs scripts of named functions and manages the packages they depend on. Settings for
 * repositories, forced package versions and custom package paths can be set directly or
 * round-tripped through query-string and comma-separated text. executeScript seeds a property map
 * from default properties and custom paths. It then resolves the script's package uses into
 * install directories, merges the script's properties and repeats `${...}` substitution until
 * values stop changing. After that it runs the chosen function statement by statement. A statement
 * can exec a program, set properties, call another function, use a package, log, or run a package
 * command, which becomes a .qx script run or a launched process.
 */
using System.Collections.Generic;
using cape;

namespace zalnelia
{
	public class ExecutionContext
	{
		/// <summary>
		/// Seeds the "date" property once, at construction, so every script run by this instance
		/// sees the same date. getDateString, by contrast, reads the clock on each call.
		/// setPlatform(null) builds the default platform search list.
		/// </summary>
		public ExecutionContext()
		{
			setDefaultProperty("date", DateTime.forNow().toStringDate('\0'));
			setPlatform(null);
		}
		
		/// <summary>
		/// Logging context handed to every Log call and to repositories and the installer; may be
		/// null unless set through setCtx.
		/// </summary>
		LoggingContext ctx;
		/// <summary>
		/// Root of the package cache; installed packages live under vendor/name/version inside it.
		/// While it is null nothing counts as installed and installs fail.
		/// </summary>
		File cacheDirectory;
		/// <summary>
		/// Searched front to back by installPackage. addToRepositories prepends, so the repository
		/// added last is tried first.
		/// </summary>
		List<PackageRepository> repositories;
		/// <summary>
		/// Maps a package short name to a local directory. doExecuteScript puts these paths into
		/// the property map before package uses are resolved, so usePackage skips installing those
		/// names.
		/// </summary>
		Dictionary<string,File> customPackagePaths;
		/// <summary>
		/// Platform names tried in order for each repository when looking for an installer.
		/// </summary>
		List<string> platforms;
		/// <summary>
		/// Maps a package short name to the version string that overrides what a script asks for;
		/// see getPackageDescriptionToUse.
		/// </summary>
		Dictionary<string,string> forcedPackages;
		/// <summary>
		/// Properties copied into every script run before anything else, so script properties and
		/// custom paths can override them.
		/// </summary>
		Dictionary<string,string> defaultProperties;

		/// <summary>
		/// Rebuilds the list each time, so earlier platforms are dropped. Example:
		/// setPlatform("linux") gives ["linux", "netcore21", "all"], and setPlatform(null) gives
		/// ["netcore21", "all"].
		/// </summary>
		public void setPlatform(string platform)
		{
			platforms = new List<string>();
			if(platform!=null) {
				platforms.Add(platform);
			}
			platforms.Add("netcore21");
			platforms.Add("all");
		}

		public void setForcedPackagesAsString(string v)
		{
			// Clearing first means a null or unparsable string leaves no forced packages rather
			// than keeping the old ones.
			forcedPackages = null;
			var p = QueryString.parse(v);
			if(p==null) {
				return;
			}
			var l = Map.getKeys(p);
			if(l!=null) {
				int n = 0, nn = l.Count;
				for(n=0; n<nn; n++) {
					var k = l[n];
					if(k!=null) {
						// Entries whose value is null are dropped by addToForcedPackages.
						addToForcedPackages(k, Map.get(p, k));
					}
				}
			}
		}
		
		public string getForcedPackagesAsString()
		{
			// Returns null, not "", when nothing was ever set, so callers can tell "unset" from
			// "set but empty".
			if(forcedPackages==null) {
				return null;
			}
			// Builds "k1=v1&k2=v2" with both sides URL-encoded, the form setForcedPackagesAsString
			// parses back. Order follows the dictionary's key order.
			var sb = new StringBuilder();
			var l = Map.getKeys(forcedPackages);
			if(l!=null) {
				int n = 0, nn = l.Count;
				for(n=0; n<nn; n++) {
					var k = l[n];
					if(k!=null) {
						var v = Map.get(forcedPackages, k);
						if(v==null) {
							v = "";
						}
						if(sb.count()>0) {
							sb.append('&');
						}
						sb.append(URLEncoder.encode(k, false, true));
						sb.append('=');
						sb.append(URLEncoder.encode(v, false, true));
					}
				}
			}
			return sb.toString();
		}

		public void setCustomPackagePathsAsString(string v)
		{
			// Same reset-then-fill pattern as setForcedPackagesAsString; each value becomes a File
			// through File.forPath.
			customPackagePaths = null;
			var p = QueryString.parse(v);
			if(p==null) {
				return;
			}
			var l = Map.getKeys(p);
			if(l!=null) {
				int n = 0, nn = l.Count;
				for(n=0; n<nn; n++) {
					string k = l[n];
					if(k!=null) {
						addToCustomPackagePaths(k, File.forPath(Map.get(p, k)));
					}
				}
			}
		}
		
		public string getCustomPackagePathsAsString()
		{
			if(customPackagePaths==null) {
				return null;
			}
			var sb = new StringBuilder();
			var l = Map.getKeys(customPackagePaths);
			if(l!=null) {
				int n = 0, nn = l.Count;
				for(n=0; n<nn; n++) {
					string k = l[n];
					if(k!=null) {
						var v = Map.get(customPackagePaths, k);
						// Entries with a null File are left out of the output entirely, unlike
						// forced packages where a null value is written as an empty string.
						if(v!=null) {
							string vp = v.getPath();
							if(vp==null) {
								vp = "";
							}
							if(sb.count()>0) {
								sb.append('&');
							}
							sb.append(URLEncoder.encode(k, false, true));
							sb.append('=');
							sb.append(URLEncoder.encode(vp, false, true));
						}
					}
				}
			}
			return sb.toString();
		}

		public void setRepositoriesAsString(string v)
		{
			// The list is replaced rather than extended, so a null or empty string leaves no
			// repositories at all.
			repositories = null;
			if(!String.isNotEmpty(v)) {
				return;
			}
			// Entries are comma-separated and each is URL-decoded before use, matching what
			// getRepositoriesAsString writes. Entries that decode to empty or yield no repository
			// are skipped.
			var l = String.split(v, ',', 0);
			if(l!=null) {
				int n = 0, nn = l.Count;
				for(n=0; n<nn; n++) {
					string es = l[n];
					if(es!=null) {
						string s = URLDecoder.decode(es);
						if(!String.isEmpty(s)) {
							var repo = PackageRepository.forUrl(s);
							if(repo!=null) {
								addToRepositories(repo);
							}
						}
					}
				}
			}
		}
		
		/// <summary>
		/// Each URL is URL-encoded so commas inside a URL cannot be confused with the separator.
		/// Written from the end of the list, so setRepositoriesAsString loads the same order back.
		/// </summary>
		public string getRepositoriesAsString()
		{
			var sb = new StringBuilder();
			if(repositories!=null) {
				int n = 0, nn = repositories.Count;
				// Example: with repositories [A, B] this writes "B,A". Reading that back prepends
				// B and then A, which gives [A, B] again.
				for(n=nn-1; n>=0; n--) {
					var repo = repositories[n];
					if(repo!=null) {
						string u = repo.toUrl();
						if(!String.isEmpty(u)) {
							if(sb.count()>0) {
								sb.append(',');
							}
							sb.append(URLEncoder.encode(u, false, true));
						}
					}
				}
			}
			return sb.toString();
		}
		
		public void addToForcedPackages(string key, string value)
		{
			// A null key or value is ignored silently. A repeated key replaces the earlier value.
			if(key==null || value==null) {
				return;
			}
			if(forcedPackages==null) {
				forcedPackages = new Dictionary<string,string>();
			}
			forcedPackages[key] = value;
		}

		public void addToCustomPackagePaths(string id, File file)
		{
			if(id==null || file==null) {
				return;
			}
			if(customPackagePaths==null) {
				customPackagePaths = new Dictionary<string,File>();
			}
			// Later calls with the same id replace the earlier directory.
			customPackagePaths[id] = file;
		}
		
		/// <summary>
		/// A null key is ignored, but a null value is stored as is and later copied into the
		/// property map.
		/// </summary>
		void setDefaultProperty(string key, string value)
		{
			if(key==null) {
				return;
			}
			if(defaultProperties==null) {
				defaultProperties = new Dictionary<string,string>();
			}
			defaultProperties[key] = value;
		}
		
		/// <summary>
		/// Example: vendor "v", name "n" and version "1.2" give &lt;cache&gt;/v/n/1.2. Returns null
		/// when either the cache or the description is missing, which isInstalled reads as "not
		/// installed".
		/// </summary>
		File getInstallationDirectory(PackageDescription desc)
		{
			if(cacheDirectory==null) {
				return null;
			}
			if(desc==null) {
				return null;
			}
			return cacheDirectory.entry(desc.getVendor()).entry(desc.getName()).entry(desc.getVersion());
		}
		
		/// <summary>
		/// A package counts as installed purely by its directory existing; the contents are not
		/// checked.
		/// </summary>
		public bool isInstalled(PackageDescription desc)
		{
			var dir = getInstallationDirectory(desc);
			if(dir==null) {
				return false;
			}
			if(dir.isDirectory()==false) {
				return false;
			}
			return true;
		}
		
		public void addToRepositories(PackageRepository repo)
		{
			if(repo==null) {
				return;
			}
			if(repositories==null) {
				repositories = new List<PackageRepository>();
			}
			// Prepending gives newer repositories priority in installPackage's front-to-back
			// search.
			Vector.prepend(repositories, repo);
		}
		
		/// <summary>
		/// Returns the live list, not a copy, so changes by the caller affect later installs.
		/// </summary>
		public List<PackageRepository> getRepositories()
		{
			return repositories;
		}
		
		public void uninstallPackage(PackageDescription desc)
		{
			// A null description gives a null directory. It then reaches desc.toString() in the
			// message, so callers are expected to pass a real description.
			var dir = getInstallationDirectory(desc);
			if(dir==null || dir.isDirectory()==false) {
				throw ExceptionWithString.forString("Uninstall: Failed to get the installation directory for package: `"+desc.toString()+"'");
			}
			if(dir.removeRecursive() == false) {
				throw ExceptionWithString.forString("Failed to remove directory: `"+dir.getPath()+"'");
			}
		}
		
		/// <summary>
		/// The file name without extension must split on '_' into exactly four parts. Example:
		/// "v_n_1.2_x" gives vendor "v", name "n" and version "1.2". The fourth part is checked for
		/// presence only and is not stored.
		/// </summary>
		public PackageDescription getPackageDescriptionForFile(File package)
		{
			if(package==null) {
				throw ExceptionWithString.forString("Null package");
			}
			string basename = package.getBasenameWithoutExtension();
			if(basename == null) {
				throw ExceptionWithString.forString("No basename for package file");
			}
			var l = String.split(basename, '_', 0);
			if(Vector.getSize(l)!=4) {
				throw ExceptionWithString.forString("Invalid package file name: `"+basename+"'");
			}
			PackageDescription desc = new PackageDescription();
			desc.setVendor(l[0]);
			desc.setName(l[1]);
			desc.setVersion(l[2]);
			return desc;
		}
		
		/// <summary>
		/// When no description is given, it is derived from the file name by
		/// getPackageDescriptionForFile, so the name must follow the four-part form.
		/// </summary>
		public void installPackageToCacheDirectory(File package, PackageDescription pdesc=null)
		{
			var desc = pdesc;
			if(desc == null) {
				desc = getPackageDescriptionForFile(package);
			}
			var dir = getInstallationDirectory(desc);
			if(dir == null) {
				throw ExceptionWithString.forString("Failed to determine installation directory for package: `"+package.getPath()+"'");
			}
			Log.status(ctx, "Installing package: `"+package.getPath()+"' ..");
			bool r = PackageInstaller.installPackageToDirectory(ctx, package, dir);
			Log.status(ctx, null);
			if(!r) {
				throw ExceptionWithString.forString("Failed to install package: `"+package.getPath()+"'");
			}
		}
		
		public void installPackage(PackageDescription desc, bool force=false)
		{
			// Runs before the null check on desc, which is fine because isInstalled(null) returns
			// false. With force set, an existing install is overwritten instead of skipped.
			if(!force && isInstalled(desc)) {
				Log.debug(ctx, "Package already installed: `"+desc.toString()+"'.");
				return;
			}
			if(desc == null) {
				throw ExceptionWithString.forString("null description");
			}
			Log.debug(ctx, "Trying to install package : `"+desc.toString()+"'");
			var l = getRepositories();
			// This only warns. With no repositories the loop below is skipped and the final
			// "Package not found" exception is thrown.
			if(Vector.getSize(l)<1) {
				Log.warning(ctx, "No package repositories defined.");
			}
			if(l!=null) {
				int n = 0, nn = l.Count;
				for(n=0; n<nn; n++) {
					var repo = l[n];
					if(repo!=null) {
						object installer = null;
						if(platforms != null) {
							int pn = 0, pnn = platforms.Count;
							// Platforms are tried in list order within one repository before
							// moving to the next repository. Example: with ["linux", "netcore21",
							// "all"], repository A is asked for all three before repository B is
							// asked at all.
							for(pn=0; pn<pnn; pn++) {
								string p = platforms[pn];
								if(p!=null) {
									installer = repo.findInstaller(ctx, desc, p);
									if(installer!=null) {
										break;
									}
								}
							}
						}
						if(installer == null) {
							Log.debug(ctx, "Repository `"+repo.getRepositoryName()+"' does not have package: `"+desc.toString()+"'");
							continue;
						}
						var dir = getInstallationDirectory(desc);
						if(dir == null) {
							throw ExceptionWithString.forString("Failed to determine directory for package: `"+desc.toString()+"'");
						}
						// Once an installer is found, the first repository that has the package
						// wins. Any failure from here on throws instead of falling back to later
						// repositories.
						var package = repo.getInstaller(ctx, desc, installer, null);
						if(package == null) {
							throw ExceptionWithString.forString("Retrieval of package failed: `"+desc.toString()+"'");
						}
						Log.status(ctx, "Installing package: `"+desc.toString()+"' ..");
						bool result = PackageInstaller.installPackageToDirectory(ctx, package, dir);
						// The fetched package is released before the result is checked, so it is
						// released whether or not the install succeeded.
						repo.releaseInstaller(ctx, package);
						Log.status(ctx, null);
						if(!result) {
							throw ExceptionWithString.forString("Failed to install package: `"+package.getPath()+"'");
						}
						return;
					}
				}
			}
			throw ExceptionWithString.forString("Package not found: `"+desc.toString()+"'");
		}
		
		/// <summary>
		/// Reads the file into a fresh Script and runs it with the given cwd as execution
		/// directory. Errors are logged and reported as false rather than thrown.
		/// </summary>
		public bool executeScriptFileFunction(File cwd, File file, string function, List<string> args)
		{
			var script = new Script();
			script.setSourceFile(file);
			script.setExecutionDirectory(cwd);
			ScriptReader.tryReadFile(file, script);
			return executeScript(script, function, args);
		}
		
		public ParsedCommand parseCommand(SourceReference source, string command)
		{
			if(String.isEmpty(command)) {
				throw ScriptException.forError(source, "Empty command for parseCommand");
			}
			// The command has the form "package/command". Example: "tools/build" gives package
			// "tools" and command "build".
			var l = String.split(command, '/', 2);
			var package = Vector.get(l, 0);
			var scommand = Vector.get(l, 1);
			if(String.isEmpty(package)) {
				throw ScriptException.forError(source, "Command has no package");
			}
			if(String.isEmpty(scommand)) {
				// Without a '/', the command is taken from the second ':' part of the package
				// text, and the package keeps the full text. Example: "tools:build" gives package
				// "tools:build" and command "build".
				scommand = Vector.get(String.split(package, ':', 0), 1);
			}
			if(String.isEmpty(scommand)) {
				throw ScriptException.forError(source, "Unable to determine the package-relative command");
			}
			var pc = new ParsedCommand();
			pc.setCstr(command);
			pc.setPackage(package);
			pc.setCommand(scommand);
			return pc;
		}
		
		public File expandCommandFile(SourceReference source, ParsedCommand pc, Dictionary<string,string> props)
		{
			if(pc == null) {
				throw ScriptException.forError(source, "Null ParsedCommand!");
			}
			string package = pc.getPackage();
			string scommand = pc.getCommand();
			if(String.isEmpty(package)) {
				throw ScriptException.forError(source, "Command has no package");
			}
			if(String.isEmpty(scommand)) {
				throw ScriptException.forError(source, "Unable to determine the package-relative command");
			}
			Log.debug(ctx, "For command `"+pc.getCstr()+"', looking for package-relative command `"+scommand+"' in package `"+package+"'");
			// The package directory comes from the property map, keyed by package name; usePackage
			// and custom package paths put it there.
			var dir = File.forPath(Map.get(props, package));
			if(!dir.isDirectory()) {
				throw ScriptException.forError(source, "Package directory does not exist: `"+dir.getPath()+"'");
			}
			// Candidates are tried in a fixed order: <cmd>.dll, then <cmd>.qx, then bin/<cmd>,
			// then <cmd>. The last two are adjusted by asExecutable. The first existing file wins,
			// so a .dll hides a same-named executable.
			var f = dir.entry(scommand+".dll");
			Log.debug(ctx, "Checking dll: `"+f.getPath()+"'");
			if(f.isFile()) {
				return f;
			}
			f = dir.entry(scommand+".qx");
			Log.debug(ctx, "Checking qx: `"+f.getPath()+"'");
			if(f.isFile()) {
				return f;
			}
			f = dir.entry("bin").entry(scommand).asExecutable();
			Log.debug(ctx, "Checking executable: `"+f.getPath()+"'");
			if(f.isFile()) {
				return f;
			}
			f = dir.entry(scommand).asExecutable();
			Log.debug(ctx, "Checking executable: `"+f.getPath()+"'");
			if(f.isFile()) {
				return f;
			}
			throw ScriptException.forError(source, "No such command: `"+pc.getCstr()+"'");
		}

		public ProcessLauncher getProcessLauncherForFile(File file)
		{
			if(file == null) {
				return null;
			}
			// .dll and .qx files are not started directly. They run through the current runtime,
			// with the file path as its first parameter.
			if(file.hasExtension("dll") || file.hasExtension("qx")) {
				var runtime = ProcessLauncher.forSelf();
				if(runtime == null) {
					return null;
				}
				runtime.addToParams(file.getPath());
				return runtime;
			}
			return ProcessLauncher.forFile(file, null);
		}
		
		public ProcessLauncher expandCommand(SourceReference source, ParsedCommand pc, Dictionary<string,string> props)
		{
			// expandCommandFile throws rather than returning null in every failing case shown, so
			// the null check is only a guard.
			var f = expandCommandFile(source, pc, props);
			if(f == null) {
				return null;
			}
			var l = getProcessLauncherForFile(f);
			if(l == null) {
				throw ScriptException.forError(source, "Failed to create process launcher for file: `"+f.getPath()+"'");
			}
			return l;
		}
		
		/// <summary>
		/// Dispatches a fixed set of function names used inside "${=name(...)}". Arguments are read
		/// by position with Vector.get, and any unknown name throws a ScriptException.
		/// </summary>
		public string executeFunctionCallExpression(SourceReference source, string function, Dictionary<string,string> props, List<string> args)
		{
			if(String.equals(function, "getBasename")) {
				return File.forPath(Vector.get(args, 0)).getBasename();
			}
			if(String.equals(function, "getBasenameWithoutExtension")) {
				return File.forPath(Vector.get(args, 0)).getBasenameWithoutExtension();
			}
			if(String.equals(function, "getIdNameForPath")) {
				// Directories keep their full name while files lose their extension. Example:
				// "a/pkg.zip" gives "pkg", and a directory "a/pkg.d" gives "pkg.d".
				var f = File.forPath(Vector.get(args, 0));
				if(f.isDirectory()) {
					return f.getBasename();
				}
				return f.getBasenameWithoutExtension();
			}
			if(String.equals(function, "expandCommand")) {
				var pc = parseCommand(source, Vector.get(args, 0));
				if(pc == null) {
					return null;
				}
				var r = expandCommand(source, pc, props);
				if(r == null) {
					return null;
				}
				// Returns the full command line, runtime included for .dll and .qx, instead of
				// just a path.
				return r.getFullCommandString(false);
			}
			if(String.equals(function, "expandCommandFile")) {
				var pc = parseCommand(source, Vector.get(args, 0));
				if(pc == null) {
					return null;
				}
				var r = expandCommandFile(source, pc, props);
				if(r == null) {
					return null;
				}
				return r.getPath();
			}
			if(String.equals(function, "getDateString")) {
				return DateTime.forNow().toStringDate('\0');
			}
			if(String.equals(function, "getSystemCommandPath")) {
				string command = Vector.get(args, 0);
				if(command == null) {
					return null;
				}
				var r = Environment.findCommand(command);
				if(r==null) {
					return null;
				}
				return r.getPath();
			}
			if(String.equals(function, "getZalneliaRuntimePath")) {
				var runtime = ProcessLauncher.forSelf();
				if(runtime == null) {
					return null;
				}
				return runtime.getFullCommandString(false);
			}
			if(String.equals(function, "getEnvironmentVariable")) {
				string name = Vector.get(args, 0);
				if(name == null) {
					return null;
				}
				return Environment.getVariable(name);
			}
			throw ScriptException.forError(source, "Call to unsupported function: `"+function+"'");
		}
		
		/// <summary>
		/// Parses "name(arg1,arg2)". The name is everything before the first '('. Arguments are
		/// split on ',' outside inner parentheses and each is itself expanded with processExpression.
		/// </summary>
		public string executeFunctionCallExpressionString(SourceReference source, string str, Dictionary<string,string> props)
		{
			string function = null;
			var args = new List<string>();
			var sb = new StringBuilder();
			// First loop: every character up to the first '(' or end of input becomes the function
			// name. Example: "f(g(x),y)" gives the name "f".
			var i = String.iterate(str);
			while(i != null) {
				char c = i.getNextChar();
				if(c < 1 || c == '(') {
					break;
				}
				sb.append(c);
			}
			function = sb.toString();
			sb.clear();
			// plv starts at 1 for the opening '(' already consumed; only a ')' that brings it to 0
			// ends the argument list and only a ',' at level 1 splits it, so an inner call stays
			// whole in its argument.
			int plv = 1;
			while(i != null) {
				char c = i.getNextChar();
				if(c == '(') {
					plv++;
				}
				if(c == ')') {
					plv--;
				}
				// Each argument ends at a top-level ',' or the closing ')'. Example: "f(g(x),y)"
				// yields the arguments "g(x)" and "y". End of input also closes the current
				// argument, so "f(a" still passes "a".
				if(c < 1 || (c == ')' && plv == 0) || (c == ',' && plv == 1)) {
					string si = sb.toString();
					sb.clear();
					if(si != null) {
						si = processExpression(source, si, props);
					}
					else {
						si = "";
					}
					args.Add(si);
					if(c < 1 || c == ')') {
						break;
					}
					continue;
				}
				sb.append(c);
			}
			return executeFunctionCallExpression(source, function, props, args);
		}
		
		/// <summary>
		/// Replaces each "${key}" with props[key]. It also replaces each "${=name(args)}" with the
		/// result of that function call. A missing key becomes "", and a '$' not followed by '{' is
		/// copied as is.
		/// </summary>
		string processExpression(SourceReference source, string orig, Dictionary<string,string> props)
		{
			if(orig==null) {
				return null;
			}
			// A fast path that avoids rebuilding strings with no "${" in them.
			if(String.indexOf(orig, "${", 0)<0) {
				return orig;
			}
			var sb = new StringBuilder();
			StringBuilder dsb = null;
			bool dollar = false;
			var i = String.iterate(orig);
			int plv = 0;
			while(i != null) {
				char c = i.getNextChar();
				if(c <= 0) {
					break;
				}
				if(dsb != null) {
					// plv counts open braces inside the current "${". Only the '}' that matches
					// the opening one ends the key, so "${=f(${x})}" keeps "${x}" inside the
					// function text, where its argument expansion resolves it.
					if(c == '}' && plv == 1) {
						var key = dsb.toString();
						// Only keys that start with '=', contain '(' and end with ')' are calls.
						// Example: "${=getBasename(a/b.txt)}" gives "b.txt".
						if(String.startsWith(key, "=", 0) && String.contains(key, "(") && String.endsWith(key, ")")) {
							string skey = String.getSubString(key, 1);
							sb.append(executeFunctionCallExpressionString(source, skey, props));
						}
						else {
							if(props != null) {
								var vv = Map.get(props, key);
								if(vv != null) {
									sb.append(vv);
								}
							}
						}
						dsb = null;
					}
					else {
						dsb.append(c);
					}
					if(c == '}') {
						plv--;
					}
					if(c == '{') {
						plv++;
					}
					continue;
				}
				if(dollar) {
					dollar = false;
					if(c == '{') {
						dsb = new StringBuilder();
						plv++;
						continue;
					}
					sb.append('$');
					sb.append(c);
					continue;
				}
				if(c == '$') {
					dollar = true;
					continue;
				}
				sb.append(c);
			}
			return sb.toString();
		}
		
		/// <summary>
		/// Returns a new statement with the command and every argument expanded, leaving the
		/// original untouched. Null arguments are dropped.
		/// </summary>
		public ScriptStatement processStatement(ScriptStatement statement, Dictionary<string,string> props, List<string> oargs)
		{
			if(statement == null) {
				return null;
			}
			var r = new ScriptStatement();
			r.setSource(statement.getSource());
			r.setCommand(processExpression(statement.getSource(), statement.getCommand(), props));
			var l = new List<string>();
			var args = statement.getArguments();
			if(args != null) {
				int n = 0, nn = args.Count;
				for(n=0; n<nn; n++) {
					string o = args[n];
					if(o != null) {
						string v = processExpression(statement.getSource(), o, props);
						// An argument that expands to "$(...)" is replaced by positional arguments
						// of the enclosing call. "$(*)" gives all of them, "$(2)" gives the
						// second, and "$(2..)" gives the second onward.
						if(String.startsWith(v, "$(", 0) && String.endsWith(v, ")")) {
							// Strips the leading "$(" and the trailing ")". Example: "$(3..)" has
							// length 6, so it takes 3 characters from index 2, which is "3..".
							string lv = String.getSubString(v, 2, String.getLength(v)-3);
							if(String.equals(lv, "*")) {
								if(oargs != null) {
									int n1 = 0, nn1 = oargs.Count;
									for(n1=0; n1<nn1; n1++) {
										string oa = oargs[n1];
										if(oa != null) {
											l.Add(oa);
										}
									}
								}
							}
							else if(String.endsWith(lv, "..")) {
								// Example: "3.." gives index 2, so positional arguments from the
								// third onward are added. A count below 1 gives a negative index
								// and adds nothing.
								int no = String.toInteger(String.getSubString(lv, 0, String.getLength(lv)-2))-1;
								if(no >= 0) {
									for(int max = Vector.getSize(oargs), i = no; i < max; i++) {
										l.Add(Vector.get(oargs, i));
									}
								}
							}
							else {
								// Positions are 1-based. An out-of-range position gives null from
								// Vector.get and adds nothing.
								string parg = Vector.get(oargs, String.toInteger(lv)-1);
								if(parg != null) {
									l.Add(parg);
								}
							}
						}
						else {
							l.Add(v);
						}
					}
				}
			}
			r.setArguments(l);
			return r;
		}

		ScriptFunction getScriptFunction(Script script, string functionName)
		{
			if(script == null) {
				return null;
			}
			var l = script.getFunctions();
			if(Vector.getSize(l)<=0) {
				return null;
			}
			if(String.isEmpty(functionName)) {
				// If no function was specified, use the first one.
				return Vector.get(l, 0);
			}
			return script.getFunction(functionName);
		}

		void executeScriptFunction(Script script, ScriptFunction function, Dictionary<string,string> oprops, List<string> args)
		{
			// Works on a copy, so set and setDefault statements in this call never change the
			// caller's map.
			var props = new Dictionary<string,string>();
			if(oprops != null) {
				var l = Map.getKeys(oprops);
				if(l != null) {
					int n = 0, nn = l.Count;
					for(n=0; n<nn; n++) {
						string k = l[n];
						if(k != null) {
							props[k] = oprops[k];
						}
					}
				}
			}
			var sargs = new List<string>();
			if(args != null) {
				int pn = 1;
				int n = 0, nn = args.Count;
				for(n=0; n<nn; n++) {
					string arg = args[n];
					if(arg != null) {
						// "key=value" binds a named parameter only when the function declares that
						// key. Any other argument, even one containing '=', is positional.
						if(String.contains(arg, "=")) {
							var p = String.split(arg, '=', 2);
							string pk = Vector.get(p, 0);
							if(String.isNotEmpty(pk) && function.hasParameter(pk)) {
								props[pk] = Vector.get(p, 1);
								continue;
							}
						}
						// Positional arguments are also stored as properties "1", "2" and so on,
						// counting only positional ones. Example: ["a", "p=x", "b"] with a
						// declared parameter p stores "1"="a", p="x" and "2"="b".
						props[String.forInteger(pn++)] = arg;
						sargs.Add(arg);
					}
				}
			}
			Log.debug(ctx, "Executing function `"+function.getName()+"' from script: `"+script.getSourcePath()+"'");
			var cwd = script.getExecutionDirectory();
			var sl = function.getStatements();
			if(sl != null) {
				int n = 0, nn = sl.Count;
				for(n=0; n<nn; n++) {
					ScriptStatement ss = sl[n];
					if(ss != null) {
						// Statements are expanded one at a time against the current props, so a
						// set statement affects the statements after it.
						var s = processStatement(ss, props, sargs);
						string command = s.getCommand();
						List<string> statementArgs = s.getArguments();
						if(String.equals(command, "exec")) {
							string progpath = null;
							var progargs = new List<string>();
							if(statementArgs != null) {
								int n2 = 0, nn2 = statementArgs.Count;
								for(n2=0; n2<nn2; n2++) {
									string x = statementArgs[n2];
									if(x != null) {
										// The first non-null argument is the program and the rest
										// are its parameters. The program path is resolved against
										// the script's execution directory.
										if(progpath == null) {
											progpath = x;
										}
										else {
											progargs.Add(x);
										}
									}
								}
							}
							if(String.isEmpty(progpath)) {
								throw ScriptException.forError(s.getSource(), "Empty command");
							}
							var f = File.forRelativePath(progpath, cwd, false).asExecutable();
							if(f.exists() == false) {
								throw ScriptException.forError(s.getSource(), "Command executable was not found: `"+progpath+"'");
							}
							var pl = getProcessLauncherForFile(f);
							if(pl == null) {
								throw ScriptException.forError(s.getSource(), "Failed to create process launcher for command: `"+progpath+"'");
							}
							pl.setCwd(cwd);
							if(progargs != null) {
								int n1 = 0, nn1 = progargs.Count;
								for(n1=0; n1<nn1; n1++) {
									string x = progargs[n1];
									if(x != null) {
										pl.addToParams(x);
									}
								}
							}
							Log.debug(ctx, "Executing command: `"+String.asString(pl)+"'");
							// Output is not captured here, unlike package commands below. Any
							// non-zero exit status aborts the function.
							int r = pl.execute();
							if(r != 0) {
								throw ExceptionWithString.forString("Command `"+command+"' returned with error status `"+String.forInteger(r)+"'");
							}
						}
						else if(String.equals(command, "set")) {
							string argName = Vector.get(statementArgs, 0);
							string value = Vector.get(statementArgs, 1);
							if(String.isEmpty(argName)) {
								throw ScriptException.forError(s.getSource(), "`set' statement without a key");
							}
							props[argName] = value;
							// The continue has no effect here since nothing follows this if-else chain;
							// set always overwrites, unlike setDefault which only fills empty
							// values.
							continue;
						}
						else if(String.equals(command, "setDefault")) {
							string argName = Vector.get(statementArgs, 0);
							string value = Vector.get(statementArgs, 1);
							if(String.isEmpty(argName)) {
								throw ScriptException.forError(s.getSource(), "`setDefault' statement without a key");
							}
							// Fills the value only when it is missing or empty; an existing
							// non-empty value is kept.
							if(String.isEmpty(Map.get(props, argName))) {
								props[argName] = value;
							}
						}
						else if(String.equals(command, "requireValue")) {
							string argName = Vector.get(statementArgs, 0);
							if(String.isEmpty(Map.get(props, argName))) {
								throw ScriptException.forError(s.getSource(), "Required value not supplied: `"+argName+"'");
							}
						}
						else if(String.equals(command, "use")) {
							// Makes a package available mid-function by installing it if needed
							// and adding its directory and functions.
							usePackage(script, PackageDescription.forString(Vector.get(statementArgs, 0)), props);
						}
						else if(String.equals(command, "call")) {
							string argName = Vector.get(statementArgs, 0);
							if(String.isEmpty(argName)) {
								throw ScriptException.forError(s.getSource(), "`call' statement without parameter");
							}
							var callArgs = new List<string>();
							for(int i = 1; i < Vector.getSize(statementArgs); i++) {
								callArgs.Add(Vector.get(statementArgs, i));
							}
							var sf = getScriptFunction(script, argName);
							if(sf == null) {
								throw ScriptException.forError(s.getSource(), "Function not found: `"+argName+"'");
							}
							try {
								// The callee gets the original incoming properties oprops, not
								// this call's props, so values set earlier in this function do not
								// reach it. Arguments after the function name become its
								// positional arguments.
								executeScriptFunction(script, sf, oprops, callArgs);
							}
							catch(ScriptException e) {
								// Chains a "Called from here" entry onto the error so the log
								// shows the call path.
								e.append(ScriptException.forError(s.getSource(), "Called from here"));
								throw e;
							}
						}
						else if(String.equals(command, "info")) {
							Log.info(ctx, String.combine(statementArgs, ' ', false));
						}
						else if(String.equals(command, "warning")) {
							Log.warning(ctx, String.combine(statementArgs, ' ', false));
						}
						else if(String.equals(command, "error")) {
							Log.error(ctx, String.combine(statementArgs, ' ', false));
						}
						else if(String.equals(command, "debug")) {
							Log.debug(ctx, String.combine(statementArgs, ' ', false));
						}
						else {
							var pc = parseCommand(s.getSource(), command);
							if(pc == null) {
								throw ScriptException.forError(s.getSource(), "Unable to parse command: `"+command+"'");
							}
							var package = pc.getPackage();
							var scommand = pc.getCommand();
							Log.debug(ctx, "Executing command `"+scommand+"' from package `"+package+"'");
							// A package command that exists as <command>.qx in the package
							// directory is run as a script function, with the statement's
							// arguments as positional arguments. Otherwise it is launched as a
							// process.
							var scriptFile = File.forPath(Map.get(props, package)).entry(scommand+".qx");
							if(scriptFile.isFile()) {
								if(!executeScriptFileFunction(cwd, scriptFile, null, statementArgs)) {
									throw ScriptException.forError(s.getSource(), "Execution of external script function failed");
								}
							}
							else {
								var l = expandCommand(s.getSource(), pc, props);
								if(l != null) {
									l.setCwd(cwd);
									if(statementArgs != null) {
										int n1 = 0, nn1 = statementArgs.Count;
										for(n1=0; n1<nn1; n1++) {
											string arg = statementArgs[n1];
											if(arg != null) {
												l.addToParams(arg);
											}
										}
									}
									Log.debug(ctx, "Executing command: `"+String.asString(l)+"'");
									var sb = new StringBuilder();
									// stderr is collected so a failing command's message can be
									// included in the exception.
									l.setErrorBuffer(sb);
									var rr = l.execute();
									Log.debug(ctx, "Command executed: Return value = "+String.forInteger(rr));
									if(rr != 0) {
										throw ExceptionWithString.forString("Command `"+command+"' returned with error status `"+String.forInteger(rr)+"': "+sb.toString());
									}
								}
								else {
									throw ScriptException.forError(s.getSource(), "Command not found: `"+command+"'");
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Merges the functions from &lt;dir&gt;/functions.qx into the script. Names that already
		/// exist are skipped, so the script's own functions and earlier merges take precedence.
		/// </summary>
		public void processExternalPackageScripts(Script script, File dir)
		{
			if(dir == null) {
				return;
			}
			var f = dir.entry("functions.qx");
			if(!f.isFile()) {
				return;
			}
			var fs = new Script();
			fs.setSourceFile(f);
			ScriptReader.tryReadFile(f, fs);
			var l = fs.getFunctions();
			if(l != null) {
				int n = 0, nn = l.Count;
				for(n=0; n<nn; n++) {
					ScriptFunction xf = l[n];
					if(xf != null) {
						string name = xf.getName();
						if(String.isEmpty(name)) {
							continue;
						}
						if(script.getFunction(name) != null) {
							continue;
						}
						script.addToFunctions(xf);
					}
				}
			}
		}
		
		/// <summary>
		/// A forced entry replaces the version by rebuilding the description from
		/// "shortName:version". Example: a use of "tools" with a forced entry "tools" → "2.0"
		/// becomes "tools:2.0".
		/// </summary>
		public PackageDescription getPackageDescriptionToUse(PackageDescription pkg)
		{
			if(pkg == null) {
				return null;
			}
			if(forcedPackages == null) {
				return pkg;
			}
			string s = pkg.getShortName();
			if(s == null) {
				return pkg;
			}
			var force = Map.get(forcedPackages, s);
			if(force == null) {
				return pkg;
			}
			return PackageDescription.forString(s+":"+force);
		}
		
		public void usePackage(Script script, PackageDescription apkg, Dictionary<string,string> props)
		{
			var pkg = getPackageDescriptionToUse(apkg);
			if(pkg == null) {
				return;
			}
			string shortName = pkg.getShortName();
			if(String.isEmpty(shortName)) {
				throw ScriptException.forError(pkg.getSource(), "Package has no short name");
			}
			// A name already present in props, for example from a custom package path or an
			// earlier use, is neither installed nor given its functions again.
			var exists = Map.get(props, shortName);
			if(exists != null) {
				return;
			}
			try {
				installPackage(pkg, false);
			}
			catch(Exception e) {
				// Install failures are rethrown as ScriptExceptions tied to the use site in the
				// script.
				throw ScriptException.forError(pkg.getSource(), String.asString(e));
			}
			var dir = getInstallationDirectory(pkg);
			if(dir==null) {
				throw ScriptException.forError(pkg.getSource(), "Failed to find cached directory even after installation");
			}
			// Scripts see the package's "data" subdirectory, not the install root. Its
			// functions.qx is merged into the script.
			string path = dir.getPath()+"/data";
			props[shortName] = path;
			processExternalPackageScripts(script, File.forPath(path));
		}
		
		public void processScript(Script script, Dictionary<string,string> props)
		{
			// Package uses are resolved before the script's properties are merged, so the property
			// loop below can overwrite a package path that has the same key.
			var l = script.getUses();
			if(l != null) {
				int n = 0, nn = l.Count;
				for(n=0; n<nn; n++) {
					PackageDescription pkg = l[n];
					if(pkg != null) {
						usePackage(script, pkg, props);
					}
				}
			}
			var e = script.getProperties();
			if(e != null) {
				var l2 = Map.getKeys(e);
				if(l2 != null) {
					int n = 0, nn = l2.Count;
					for(n=0; n<nn; n++) {
						string k = l2[n];
						if(k != null) {
							props[k] = Map.get(e, k);
						}
					}
				}
			}
		}
		
		void doExecuteScript(Script script, string function, List<string> args)
		{
			// Property precedence, lowest first: default properties, custom package paths, package
			// uses, then script properties.
			var props = new Dictionary<string,string>();
			if(defaultProperties != null) {
				var l = Map.getKeys(defaultProperties);
				if(l != null) {
					int n = 0, nn = l.Count;
					for(n=0; n<nn; n++) {
						string k = l[n];
						if(k != null) {
							props[k] = Map.get(defaultProperties, k);
						}
					}
				}
			}
			if(customPackagePaths != null) {
				var l = Map.getKeys(customPackagePaths);
				if(l != null) {
					int n = 0, nn = l.Count;
					for(n=0; n<nn; n++) {
						string k = l[n];
						if(k != null) {
							var v = Map.get(customPackagePaths, k);
							if(v != null) {
								props[k] = v.getPath();
								processExternalPackageScripts(script, v);
							}
						}
					}
				}
			}
			processScript(script, props);
			// Repeats substitution over all properties until a pass changes nothing. This handles
			// chains such as a="${b}/x", b="${c}", c="y": each pass expands one more level, until
			// a becomes "y/x". More than 10 passes throws, which also stops self-referencing
			// values from looping.
			int passes = 0;
			bool pass = true;
			while(pass) {
				passes++;
				if(passes > 10) {
					throw ScriptException.forError(script.getSourceReference(), "Too many recursions in substituting script variables");
				}
				int pcount = 0;
				var l = Map.getKeys(props);
				if(l != null) {
					int n = 0, nn = l.Count;
					for(n=0; n<nn; n++) {
						string k = l[n];
						if(k != null) {
							string ov = Map.get(props, k);
							string nv = processExpression(script.getSourceReference(), ov, props);
							if(String.equals(ov, nv) == false) {
								props[k] = nv;
								pcount++;
							}
						}
					}
				}
				if(pcount == 0) {
					pass = false;
				}
			}
			// A null or empty function name selects the script's first function.
			var fn = getScriptFunction(script, function);
			if(fn == null) {
				if(String.isEmpty(function)) {
					throw ScriptException.forError(script.getSourceReference(), "No default function");
				}
				throw ScriptException.forError(script.getSourceReference(), "Function not found: `"+function+"'");
			}
			try {
				executeScriptFunction(script, fn, props, args);
			}
			catch(ScriptException e) {
				e.append(ScriptException.forError(fn.getSource(), "Called from here"));
				throw e;
			}
		}

		/// <summary>
		/// Turns every failure into a false result plus log output. A ScriptException chain is
		/// logged one entry per line, innermost first.
		/// </summary>
		public bool executeScript(Script script, string function, List<string> args)
		{
			bool ret = true;
			try {
				if(script == null) {
					throw ExceptionWithString.forString("No script given to executeScript");
				}
				doExecuteScript(script, function, args);
			}
			catch(Exception e) {
				if(e is ScriptException) {
					for(var error = (ScriptException)e; error != null; error = error.getNext()) {
						Log.error(ctx, String.asString(error));
					}
				}
				else {
					Log.error(ctx, String.asString(e));
				}
				ret = false;
			}
			return ret;
		}

		public LoggingContext getCtx()
		{
			return ctx;
		}

		public ExecutionContext setCtx(LoggingContext v)
		{
			ctx = v;
			return this;
		}

		public File getCacheDirectory()
		{
			return cacheDirectory;
		}

		public ExecutionContext setCacheDirectory(File v)
		{
			cacheDirectory = v;
			return this;
		}

		public ExecutionContext setRepositories(List<PackageRepository> v)
		{
			repositories = v;
			return this;
		}

		public Dictionary<string,File> getCustomPackagePaths()
		{
			return customPackagePaths;
		}

		public ExecutionContext setCustomPackagePaths(Dictionary<string,File> v)
		{
			customPackagePaths = v;
			return this;
		}

		public List<string> getPlatforms()
		{
			return platforms;
		}

		public ExecutionContext setPlatforms(List<string> v)
		{
			platforms = v;
			return this;
		}

		public Dictionary<string,string> getForcedPackages()
		{
			return forcedPackages;
		}

		public ExecutionContext setForcedPackages(Dictionary<string,string> v)
		{
			forcedPackages = v;
			return this;
		}

		/// <summary>
		/// Holds the pieces of a split command: the original text, the package name, and the
		/// command relative to that package.
		/// </summary>
		public class ParsedCommand
		{
			string cstr;
			string package;
			string command;

			public string getCstr() {
				return cstr;
			}
			
			public ParsedCommand setCstr(string v) {
				cstr = v;
				return this;
			}

			public string getPackage() {
				return package;
			}
			
			public ParsedCommand setPackage(string v) {
				package = v;
				return this;
			}

			public string getCommand() {
				return command;
			}
			
			public ParsedCommand setCommand(string v) {
				command = v;
				return this;
			}
		}
	}
}
