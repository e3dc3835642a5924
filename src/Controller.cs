/*
 * Drives the launcher's work on one game folder and shows it only through the IView it is given.
 * It decides the folder's state by running the folder's tools/setup.py with --check, and fetches
 * release and dev-branch information from GitHub. It downloads and unpacks the game, runs the
 * setup, and starts the game with its output going to build/game.log. Setup loops over attempts
 * and repairs what it can between them: a build container on immutable systems, distribution
 * packages through pkexec, or one job at a time after a Python crash. The errors list, the saw*
 * flags and Failure are shared by the task methods, so BeginTask goes before a task and EndTask
 * after it, opening and closing build/launcher.log. Log writes each line to that file when it is
 * open, to FullLog and to the view.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;

namespace Rac1Launcher
{
	/// <summary>Launcher logic, rendered through an IView. No UI toolkit code here (that is the IView's side).</summary>
	internal sealed class Controller
	{
		public const string DevelopmentWarning = "The development channel gets the newest changes from the dev branch, where they land before main and the releases: new fixes sooner, but also new bugs. The game's own Update Channel option changes too.\n\nSwitch to the development channel?";
		/// <summary>
		/// Loaded once per controller; SetUpContainer and UseGameDir change fields of it and save
		/// it.
		/// </summary>
		public readonly Settings Settings = Settings.Load();
		/// <summary>
		/// Replaced only by UseGameDir; several methods copy it into a local first, so one call
		/// keeps working on one folder.
		/// </summary>
		public GameDir Game;
		/// <summary>
		/// Set by FetchUpdates and by a release-channel Download, and read by the update texts and
		/// the launcher self-update.
		/// </summary>
		public GitHub.Release Latest;
		/// <summary>
		/// FetchUpdates leaves the last value in place when GitHub gives none.
		/// </summary>
		public string DevCommit;
		/// <summary>
		/// Kept in memory for the view's details; Log trims it so it does not grow without bound.
		/// </summary>
		public readonly StringBuilder FullLog = new StringBuilder();
		/// <summary>
		/// The message of the last failed step, set by Fail; BeginTask clears it.
		/// </summary>
		public string Failure;
		/// <summary>
		/// The running assembly's version; NewLauncherVersion treats 0.0.0 as a build with no
		/// version.
		/// </summary>
		public static readonly System.Version LauncherVersion = Assembly.GetExecutingAssembly().GetName().Version;
		private readonly IView view;
		/// <summary>
		/// ERROR lines from the setup or the tool bootstrap, with their continuation lines;
		/// LastError reports the newest one.
		/// </summary>
		private readonly List<string> errors = new List<string>();
		/// <summary>
		/// Guards logFile and FullLog together, so a line reaches the file and the memory log in
		/// the same order.
		/// </summary>
		private readonly object logLock = new object();
		private StreamWriter logFile;
		/// <summary>
		/// Reset at the start of each setup attempt and set by OnSetupLine while the setup's output
		/// is read.
		/// </summary>
		private bool sawPythonCrash, sawStepMarks, sawMissing, sawContainer;
		/// <summary>
		/// An install command made from a "Missing: " line; when it is set after a failed setup,
		/// Setup offers to install packages or to use a container.
		/// </summary>
		private string packagesCommand;

		// Toolchain files that MSYS2's packages hold as hard links: the name that may be missing, and the file of
		// the pair it is copied from when the drive could not hold the link.
		private static readonly string[,] LinkedFiles = {
			{ "clang.exe", "clang++.exe" },
			{ "clang-cpp.exe", "clang++.exe" },
			{ "x86_64-w64-mingw32-clang.exe", "clang++.exe" },
			{ "x86_64-w64-mingw32-clang++.exe", "clang++.exe" },
			{ "lld.exe", "ld.exe" },
			{ "llvm-cov.exe", "gcov.exe" },
			{ "unzip.exe", "bsdunzip.exe" },
			{ "libdeflate-gzip.exe", "libdeflate-gunzip.exe" } };

		/// <summary>
		/// The running exe's own folder is used when it already holds a downloaded game; otherwise
		/// the saved folder, or else the platform's default.
		/// </summary>
		public Controller(IView view, string runningExe)
		{
			this.view = view;
			var exeDir = Path.GetDirectoryName(runningExe);
			Game = new GameDir(new GameDir(exeDir).Downloaded ? exeDir
				: (!String.IsNullOrEmpty(Settings.GameDir) ? Settings.GameDir : Platform.DefaultGameDir()));
		}

		public static string VersionText(Version v) {
			return v == null ? "?" : String.Format("{0}.{1}.{2}", v.Major, v.Minor, v.Build);
		}

		/// <summary>
		/// The first seven characters of a commit id; a shorter string comes back whole.
		/// </summary>
		private static string Short(string sha) {
			return sha.Substring(0, Math.Min(7, sha.Length));
		}

		/// <summary>What the game folder needs, decided with `setup.py --check` (exit code 10 = the setup needs to run).</summary>
		public GameState ComputeState(out string due)
		{
			// Set first, so the early returns hand back an empty text.
			due = "";
			var g = Game;
			if (!g.Downloaded) return GameState.NotInstalled;
			if (!g.Built) return GameState.NeedsSetup;
			// When the setup cannot be run here, a built folder counts as ready without checking.
			if (!Platform.CanRunSetup(g)) return GameState.Ready;
			var lines = new List<string>();
			int code;
			// The setup's output lines are collected; the first four become the text saying what
			// is due.
			using (var r = new Runner())
				code = r.Run(Platform.Python(g), Platform.Quote(g.P("tools", "setup.py")) + " --check",
					g.Dir, Platform.PythonEnv(g), l => { lines.Add(l); }, Encoding.UTF8);
			due = String.Join("\n", lines.Take(4));
			// Any exit code other than 10, failures included, counts as ready.
			return code == 10 ? GameState.NeedsSetup : GameState.Ready;
		}

		/// <summary>A heading, a text and the main button's caption for a state of the game folder.</summary>
		public (string, string, string) Describe(GameState st, string due)
		{
			// The tuple is heading, body text and button caption, in that order.
			switch (st) {
				case GameState.NotInstalled:
					return ("Not installed yet",
						"Install downloads the game's latest version from GitHub and builds it on this computer from your own Ratchet & Clank disc image: " +
						"the North American disc (SCUS-97199) or the European one (SCES-50916), as a plain .iso file.\n\n" +
						"The first time takes a while (often 20 to 40 minutes) and needs an internet connection and about 10 GB of free space. It goes into:\n" + Game.Dir,
						"Install");
				case GameState.NeedsSetup:
					return ("The setup needs to run",
						(Game.Built ? "A new version was downloaded, or the last setup did not finish." : "The game is downloaded but not built yet.") +
						(String.IsNullOrWhiteSpace(due) ? "" : "\n" + due) + "\nThe setup builds only what changed.",
						"Set up");
				case GameState.Ready:
					// A recorded commit means a development install; it is shown by its short id.
					var commit = Game.InstalledCommit;
					return ("Ready to play",
						"Version " + VersionText(Game.SourceVersion) + (commit != null ? " (development: dev at " + Short(commit) + ")" : "") +
						(Game.IsGitClone ? " (a git clone)" : "") + ", in " + Game.Dir,
						"Play");
				// Any other state, such as the one shown while the folder is still being checked.
				default:
					return ("Looking at the game folder...", "", "...");
			}
		}

		public void FetchUpdates()
		{
			// Both lookups finish before either field is set, so an exception from the dev lookup
			// leaves Latest as it was.
			var latest = GitHub.Latest();
			var dev = Channel.Development ? GitHub.DevCommit() : null;
			Latest = latest;
			if (dev != null) DevCommit = dev;
		}

		public string UpdateMessage()
		{
			var cur = Game.SourceVersion;
			// On the development channel, commits are compared, not version numbers.
			if (Channel.Development) {
				// A git clone with no recorded commit cannot be compared, so no message is given.
				if (DevCommit == null || (Game.IsGitClone && Game.InstalledCommit == null))
					return null;
				var installed = Game.InstalledCommit;
				if (installed == DevCommit) return null;
				// No recorded commit means a release is installed, so any dev commit counts as
				// newer.
				return installed == null
					? "You are on the development channel: the dev branch (" + Short(DevCommit) + ") has the newest changes."
					: "There are new changes on the dev branch (" + Short(DevCommit) + "; you have " + Short(installed) + ").";
			}
			// On the release channel only a strictly newer version counts, and any unknown version
			// gives no message: release 1.3.0 against installed 1.2.5 gives a message.
			return Latest != null && Latest.Version != null && cur != null && Latest.Version > cur
				? "Version " + VersionText(Latest.Version) + " is out (you have " + VersionText(cur) + ")."
				: null;
		}

		public string UpdateSummary()
		{
			var cur = Game.SourceVersion;
			var msg = UpdateMessage();
			var dev = Channel.Development ? DevCommit : null;
			// Before anything is installed, it says what Install would get.
			if (!Game.Downloaded)
				return dev != null
					? "Install gets the dev branch (" + Short(dev) + ")."
					: "The latest version is " + Latest?.Tag + ": Install gets it.";
			if (msg != null) return msg + " Use Update on the Play page.";
			// The git clone case that UpdateMessage leaves silent on the development channel.
			if (dev != null && Game.IsGitClone && Game.InstalledCommit == null)
				return "This folder is a git clone: Update brings it to the dev branch's newest changes (" + Short(dev) + ").";
			return dev != null
				? "You have the newest changes on the dev branch (" + Short(dev) + ")."
				: "You have the latest version (" + VersionText(cur) + ").";
		}

		public Version NewLauncherVersion()
		{
			var l = Latest;
			// An update needs a release that has both a launcher download and a parsed version.
			if (l == null || l.LauncherUrl == null || l.Version == null) return null;
			var cur = LauncherVersion;
			// Version 0.0.0 is a build with no version, which is never offered an update.
			if (cur.Major == 0 && cur.Minor == 0 && cur.Build == 0) return null;
			return l.Version > new Version(cur.Major, cur.Minor, cur.Build) ? l.Version : null;
		}

		/// <summary>Downloads the release's launcher exe to runningExe + ".new", checked against the release's SHA-256 when it lists one. Path, or null.</summary>
		public string DownloadNewLauncher(string runningExe)
		{
			// A local copy, so the checks and the download use one and the same release.
			var latest = Latest;
			if (NewLauncherVersion() == null) return null;
			var newExe = runningExe + ".new";
			try {
				Log("Downloading the new launcher (" + latest.Tag + "): " + latest.LauncherUrl);
				// Downloaded without progress reports and without a way to cancel.
				GitHub.Download(latest.LauncherUrl, newExe, (d, t) => {}, CancellationToken.None);
				// A file under 32 KiB is not taken as the launcher.
				if (new FileInfo(newExe).Length < 32768) throw new InvalidDataException("the download is too small");
				if (latest.LauncherSha256 != null) {
					var got = Hash.Sha256(newExe);
					// The hashes are compared as exact strings, so both must use the same letter
					// case.
					if (got != latest.LauncherSha256)
						throw new InvalidDataException("its SHA-256 is " + got + ", the release lists " + latest.LauncherSha256);
					Log("The new launcher's SHA-256 matches the release's (" + got + ").");
				}
				return newExe;
			} catch (Exception ex) {
				Log("The new launcher could not be downloaded: " + ex.Message);
				// A partial or rejected file is removed; an error while deleting it is ignored.
				try { File.Delete(newExe); } catch (Exception) {}
				return null;
			}
		}

		public string NewLauncherQuestion(Version v)
		{
			return "A new launcher is out (" + VersionText(v) + "; this one is " + VersionText(LauncherVersion) + ")." +
				"\n\nDownload it from GitHub and restart the launcher with it now?";
		}

		// ---- downloading and installing the game ----------------------------------------------------------------

		/// <summary>Downloads the game (development channel: the newest commit of dev; otherwise the latest release's tag) and unpacks it. True on success.</summary>
		public bool Download(Runner r, CancellationToken cancel)
		{
			view.Step("Finding the latest version");
			string label, url;
			string[] versionLines;
			try {
				// The development channel downloads the archive of dev's newest commit and records
				// describe, commit and branch lines for Install.Unpack.
				if (Channel.Development) {
					var commit = GitHub.DevCommit();
					DevCommit = commit;
					label = "dev " + Short(commit);
					url = GitHub.Page + "/archive/" + commit + ".zip";
					versionLines = new[] { "describe " + Short(commit), "commit " + commit, "branch dev" };
				} else {
					// Reuses the release FetchUpdates found, and fetches it only when there is
					// none.
					var release = Latest ?? GitHub.Latest();
					Latest = release;
					label = release.Tag;
					url = GitHub.Page + "/archive/refs/tags/" + release.Tag + ".zip";
					// For a release, the commit and branch lines are left empty after their keys.
					versionLines = new[] { "describe " + release.Tag, "commit ", "branch " };
				}
			} catch (Exception ex) {
				Fail("GitHub could not be reached (" + ex.Message + "). Check the internet connection, then try again.");
				return false;
			}
			// Spaces in the label become dashes: "dev abc1234" gives rac1-native-dev-abc1234.zip
			// in the temp folder.
			var zip = Path.Combine(Path.GetTempPath(), "rac1-native-" + label.Replace(' ', '-') + ".zip");
			view.Step("Downloading the game (" + label + ")");
			Log("Downloading " + url);
			try {
				GitHub.Download(url, zip, (done, total) => {
					// Percent only when the total size is known: 50 MB of 200 MB gives 25.
					if (total > 0) view.Progress((int)(done * 100 / total));
					// Shifting by 20 bits gives whole megabytes, rounded down.
					view.StepDetail(String.Format("Downloading the game ({0}): {1} MB", label, done >> 20));
				}, cancel);
				view.Step("Unpacking");
				Install.Unpack(zip, Game.Dir, versionLines, Log);
			} catch (OperationCanceledException) {
				return false;
			} catch (Exception ex) {
				Fail("The download failed (" + ex.Message + "). Check the internet connection, then try again.");
				return false;
			} finally {
				// The zip is removed whether the download succeeded, failed or was cancelled.
				try { File.Delete(zip); } catch (Exception) {}
			}
			return true;
		}

		/// <summary>Runs the setup. On Linux, it proposes the used distribution's install command when a program is missing. True on success.</summary>
		public bool Setup(Runner r, string iso, string extra)
		{
			var g = Game;
			// On Windows, the toolchain is bootstrapped before the setup can run.
			if (Platform.Windows && !PrepareWindowsTools(r, g)) return false;
			// An extra starting with --update means an update run; several choices below depend on
			// it.
			view.Step(extra.StartsWith("--update") ? "Downloading the update" : "Starting the setup");
			// Zero jobs passes no -j, leaving the choice to the setup.
			int jobs = Settings.Jobs;
			// The movie subtitles: the launcher does not ask, it passes the choice of the Settings card.
			if (!extra.Contains("movie-subtitles") && !extra.StartsWith("--update")) {
				var sub = MovieSubtitlesArg();
				if (sub != "") extra = (extra + " " + sub).Trim();
			}
			bool retriedWithPackages = false, triedContainer = false;
			// The container and package retries undo the increment, so the one-job retry, which
			// only happens at attempt 0, stays possible after them.
			for (int attempt = 0; ; attempt++) {
				// Everything OnSetupLine learns belongs to one attempt.
				sawPythonCrash = false; sawStepMarks = false; sawMissing = false; sawContainer = false; packagesCommand = null;
				errors.Clear();
				int code;
				// Checked on every attempt: after SetUpContainer sets Settings.Container, the next
				// attempt runs inside the container.
				if (UsesContainer) {
					// Passed as a list of separate arguments rather than a quoted command line.
					var argv = new List<string> { "python3", g.P("tools", "setup.py"), "--no-play" };
					if (iso != "") argv.AddRange(new[] { "--iso", iso });
					if (jobs > 0) argv.AddRange(new[] { "-j", jobs.ToString() });
					// Extra is split on spaces into separate arguments.
					if (extra != "") argv.AddRange(extra.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
					code = RunInContainer(r, argv, OnSetupLine);
				} else {
					var args = Platform.Quote(g.P("tools", "setup.py")) + " --no-play" +
						(iso != "" ? " --iso " + Platform.Quote(iso) : "") +
						(jobs > 0 ? " -j " + jobs : "") +
						(extra != "" ? " " + extra : "");
					Log("> python " + args);
					code = r.Run(Platform.Python(g), args, g.Dir, Platform.PythonEnv(g), OnSetupLine, Encoding.UTF8);
				}
				// Cancelling ends the task quietly, before the exit code is looked at.
				if (r.Cancelled) return false;
				if (code == 0) break;
				// A missing build environment, on a system that cannot be changed that way (an immutable system): build the game in a container instead.
				if (!Platform.Windows && !UsesContainer && !triedContainer &&
					(code == Platform.ExitUseContainer || sawContainer || (packagesCommand != null && Platform.ImmutableSystem() != null))) {
					triedContainer = true;
					if (SetUpContainer(r)) { attempt--; continue; }
					return false;
				}
				// Packages are offered once; a second failure falls through to the other cases.
				if (packagesCommand != null && !retriedWithPackages) {
					retriedWithPackages = true;
					if (InstallPackages(r, packagesCommand)) { attempt--; continue; }
					return false;
				}
				// The one-job retry happens only on the first attempt, when jobs is not already 1,
				// and not for an update.
				if (attempt == 0 && sawPythonCrash && jobs != 1 && !extra.StartsWith("--update")) {
					Log("Python crashed while generating the code: trying again with one job at a time.");
					jobs = 1;
					continue;
				}
				Fail(LastError() ?? "The setup failed.");
				return false;
			}
			// The build already succeeded, so a failure to write the play script is only logged.
			if (UsesContainer) {
				try { Platform.WriteContainerPlayScript(g, Settings.Container); }
				catch (Exception ex) { Log("The container's play script could not be written: " + ex.Message); }
			}
			view.Step("Done");
			view.Progress(100);
			Log("The game is ready.");
			return true;
		}

		/// <summary>
		/// Never true on Windows; an empty Container setting means building on the host.
		/// </summary>
		public bool UsesContainer { get { return !Platform.Windows && !String.IsNullOrEmpty(Settings.Container); } }

		// Runs a command in the build container. setsid gives it a process group of its own, whose id goes to a file,
		// so that cancelling ends the whole group inside the container.
		private int RunInContainer(Runner r, List<string> argv, Action<string> onLine)
		{
			// The setting holds the container tool's name, so it must be set before this is
			// called.
			var tool = Settings.Container;
			var pidFile = Game.P("build", "container-setup.pid");
			Directory.CreateDirectory(Game.P("build"));
			// In the shell script, $0 is the pid file; $$ is the shell's pid, which setsid made a
			// group leader, and exec keeps that pid for env and then python, so the file holds the
			// group's id.
			var wrapped = new List<string> { "setsid", "-w", "sh", "-c", "echo $$ > \"$0\"; exec \"$@\"", pidFile,
				"env", "RAC1_LAUNCHER=1", "PYTHONUNBUFFERED=1", "PYTHONIOENCODING=utf-8", "PYTHONUTF8=1" };
			wrapped.AddRange(argv);
			var run = Platform.InContainerCommand(tool, wrapped);
			// The logged form leaves out the wrapper, so it can be run by hand.
			var shown = Platform.InContainerCommand(tool, argv);
			Log("> " + shown.Item1 + " " + shown.Item2);
			r.OnCancel = () => {
				var pid = File.Exists(pidFile) ? File.ReadAllText(pidFile).Trim() : "";
				// Nothing is killed unless the file holds only digits.
				if (!Regex.IsMatch(pid, @"^\d+$")) return;
				// A negative pid after "--" sends the signal to the whole process group.
				var kill = Platform.InContainerCommand(tool, new[] { "kill", "-TERM", "--", "-" + pid });
				var psi = new ProcessStartInfo(kill.Item1, kill.Item2);
				psi.UseShellExecute = false;
				psi.CreateNoWindow = true;
				psi.WorkingDirectory = Game.Dir;
				using (var p = Process.Start(psi)) {
					if (p == null) return;
					// Waits at most 15 seconds for the kill command.
					p.WaitForExit(15000);
				}
			};
			try {
				return r.Run(run.Item1, run.Item2, Game.Dir, null, onLine, Encoding.UTF8);
			} finally {
				// Cleared, so a later Run on the same runner does not signal this group.
				r.OnCancel = null;
				try { File.Delete(pidFile); } catch (Exception) {}
			}
		}

		// On an immutable system: makes the "rac1-native" build container (distrobox or toolbox), if it is not there yet,
		// and installs the programs the game needs in it. True on success.
		private bool SetUpContainer(Runner r)
		{
			// The system's name, or a general wording when it is not known.
			var system = Platform.ImmutableSystem() ?? "This system";
			var tool = Platform.ContainerTool();
			if (tool == null) {
				Fail(system + " is an immutable system: the programs the game needs cannot be installed on it, so the launcher builds the game in a container, with distrobox (or toolbox). Neither is installed. SteamOS (3.5 and newer) and Bazzite come with distrobox; elsewhere install it (https://distrobox.it), then click Set up.");
				return false;
			}
			// The image and the packages, as the game's setup names them (`setup.py --container-info`), else these.
			var image = Platform.ContainerImage;
			var packages = Platform.ContainerPackages;
			// The setup is asked for its image and packages only when it can run here; a nonzero
			// exit keeps the defaults.
			if (Platform.CanRunSetup(Game)) {
				var info = new List<string>();
				using (var q = new Runner()) {
					if (q.Run(Platform.Python(Game), Platform.Quote(Game.P("tools", "setup.py")) + " --container-info",
						Game.Dir, Platform.PythonEnv(Game), l => { info.Add(l); }, Encoding.UTF8) == 0) {
						foreach (var line in info) {
							// A line such as "image X" replaces the image, and "packages A B"
							// replaces the package list.
							if (line.StartsWith("image ") && line.Length > 6) image = line.Substring(6).Trim();
							else if (line.StartsWith("packages ") && line.Length > 9) packages = line.Substring(9).Trim();
						}
					}
				}
			}
			// Both values go unquoted into command lines, so only letters, digits and a few
			// punctuation characters are accepted.
			if (!Regex.IsMatch(packages, @"^[a-zA-Z0-9.+_ -]+$") || !Regex.IsMatch(image, @"^[a-zA-Z0-9./:_@-]+$")) {
				Fail("The setup's container information is not readable.");
				return false;
			}
			// toolbox and distrobox take their create options in different forms.
			var create = tool == "toolbox" ? "create -y -i " + image + " rac1-native" : "create -n rac1-native -i " + image + " --yes";
			var shownCreate = tool + " " + create;
			if (!view.Ask("Set up a build container", system + " is an immutable system: its system folders are read-only, so the programs that build the game cannot be installed on it. " +
			              "The launcher can build and run the game in a container instead (" + tool + ", named \"rac1-native\"): it shares your home folder, display, graphics card and sound, " +
			              "and leaves the system as it is. It downloads about 1 GB the first time.\n\nSet up a build container?")) {
				Fail("The programs the game needs are not installed. On an immutable system, build it in a container: click Set up again and say yes, or see docs/setup.md (\"Steam Deck, Bazzite and other immutable systems\").");
				return false;
			}
			view.Step("Setting up the build container");
			view.StepDetail("Setting up the build container (" + tool + ", " + image + "): the first time, it downloads the image");
			var existing = new List<string>();
			using (var q = new Runner())
				q.Run(tool, tool == "toolbox" ? "list -c" : "list --no-color", Game.Dir, null, l => { existing.Add(l); }, null);
			// The name must stand alone between whitespace, a bar or the line's ends: "x |
			// rac1-native | y" matches, "rac1-native-old" does not.
			if (existing.Any(l => Regex.IsMatch(l, @"(^|[\s|])" + Regex.Escape(Platform.ContainerName) + @"($|[\s|])"))) {
				Log("The container rac1-native is there already: using it.");
			} else {
				// --nvidia is added for distrobox when /proc/driver/nvidia/version exists.
				var args = create + (tool != "toolbox" && File.Exists("/proc/driver/nvidia/version") ? " --nvidia" : "");
				Log("> " + tool + " " + args);
				var made = r.Run(tool, args, Game.Dir, null, Log, null);
				if (r.Cancelled) return false;
				if (made != 0) {
					Fail(String.Format("The build container could not be made (exit code {0}; see Show the details). In a terminal: {1}, ", made, shownCreate) + "then click Set up.");
					return false;
				}
			}
			view.Step("Installing the programs the game needs in the container");
			view.StepDetail("Installing the programs the game needs in the container (the first time, several minutes)");
			// Set before the install, because RunInContainer reads the tool from this setting.
			Settings.Container = tool;
			var install = new[] { "sudo", "dnf", "install", "-y" }.Concat(packages.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)).ToList();
			var code = RunInContainer(r, install, Log);
			if (r.Cancelled || code != 0) {
				// Cleared on failure or cancel, so UsesContainer is false again and the host is
				// used.
				Settings.Container = "";
				var shown = Platform.InContainerCommand(tool, install);
				if (!r.Cancelled)
					Fail(String.Format("The programs could not be installed in the container (exit code {0}). In a terminal: {1} {2}, ", code, shown.Item1, shown.Item2) + "then click Set up.");
				return false;
			}
			// Saved only once the container works.
			Settings.Save();
			Log("The build container is ready (" + tool + ", rac1-native); the setup runs in it from now on. Running the setup again.");
			return true;
		}

		// Runs the toolchain's bootstrap script (with MSYSTEM unset), repairing before and after what the drive may have left out.
		private bool PrepareWindowsTools(Runner r, GameDir g)
		{
			RepairLinkedFiles(g);
			view.Step("Preparing the tools that build the game");
			view.StepDetail("Preparing the tools that build the game (the first time: about 1 GB to download, several minutes)");
			// The full path to the system's own Windows PowerShell, so that no other
			// powershell.exe on PATH is run.
			var powershell = Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe");
			var code = r.Run(powershell, "-NoProfile -ExecutionPolicy Bypass -File " + Platform.Quote(g.ToolchainScript), g.Dir,
				new Dictionary<string, string> { { "MSYSTEM", null } },
				line => {
					Log(line);
					// ERROR lines are kept for LastError, as in the setup's output.
					if (line.TrimStart().StartsWith("ERROR")) errors.Add(line.Trim());
					// A line indented by two spaces that starts with a capital letter and holds 4
					// to 81 characters with no colon counts as a progress heading: "  Downloading
					// packages." shows "Preparing the tools: Downloading packages".
					var m = Regex.Match(line, @"^  ([A-Z][^:]{3,80})$");
					if (m.Success && !line.Contains("ERROR")) view.StepDetail("Preparing the tools: " + m.Groups[1].Value.TrimEnd('.'));
				}, null);
			if (r.Cancelled) return false;
			if (code != 0) { Fail(LastError() ?? "Preparing the tools failed."); return false; }
			// The bootstrap may have unpacked new packages: repair again, and make sure the certificates are there.
			RepairLinkedFiles(g);
			RepairCertificates(g);
			return true;
		}

		// MSYS2's packages hold some toolchain files as hard links, which a drive that cannot hold them leaves out:
		// each missing one is copied from its pair.
		private void RepairLinkedFiles(GameDir g)
		{
			var bin = g.P(".toolchain", "msys64", "clang64", "bin");
			for (int i = 0; i < LinkedFiles.GetLength(0); i++) {
				var wanted = Path.Combine(bin, LinkedFiles[i, 0]);
				var have = Path.Combine(bin, LinkedFiles[i, 1]);
				// Skipped when the file is already there, or when its pair is missing too.
				if (File.Exists(wanted) || !File.Exists(have)) continue;
				try { File.Copy(have, wanted); Log("Copied " + LinkedFiles[i, 1] + " to " + LinkedFiles[i, 0] + " (MSYS2's package has it as a hard link, which this drive cannot hold)"); }
				catch (Exception ex) { Log("Could not copy " + LinkedFiles[i, 1] + " to " + LinkedFiles[i, 0] + ": " + ex.Message); }
			}
		}

		// The toolchain's downloads need clang64/etc/ssl/cert.pem: when it is missing or smaller than 1 KB, copy MSYS2's
		// CA bundle there (and to clang64/etc/ssl/certs/ca-bundle.crt).
		private void RepairCertificates(GameDir g)
		{
			var cert = g.P(".toolchain", "msys64", "clang64", "etc", "ssl", "cert.pem");
			// A file under 1 KiB is treated as empty or broken.
			if (File.Exists(cert) && new FileInfo(cert).Length >= 1024) return;
			Log("Making the certificates for the downloads");
			// MSYS2's own CA bundle.
			var bundle = g.P(".toolchain", "msys64", "usr", "ssl", "certs", "ca-bundle.crt");
			// Without MSYS2's bundle there is nothing to copy from.
			if (!File.Exists(bundle)) return;
			foreach (var target in new[] { cert, g.P(".toolchain", "msys64", "clang64", "etc", "ssl", "certs", "ca-bundle.crt") }) {
				Directory.CreateDirectory(Path.GetDirectoryName(target));
				// Overwrites whatever was there before.
				File.Copy(bundle, target, true);
			}
		}

		private bool InstallPackages(Runner r, string command)
		{
			// The form shown to the user, for running in a terminal by hand.
			var shown = "sudo sh -c '" + command + "'";
			if (!view.Ask("Programs to install", "To build the game, a few programs from your Linux distribution are needed (they are listed under \"Show the details\"). " +
			              "Install them now? Your password is asked for.\n\n" + command)) {
				Fail("The programs the game needs are not installed. Install them (in a terminal: " + shown + "), then click Set up.");
				return false;
			}
			// Without pkexec there is no way to ask for the password from here.
			if (Platform.Which("pkexec") == null) {
				Fail("This system has no pkexec to install programs from here. In a terminal, run:\n" + shown + "\nthen click Set up.");
				return false;
			}
			view.Step("Installing the programs the game needs");
			Log("> pkexec sh -c '" + command + "'");
			// --disable-internal-agent leaves the password prompt to the desktop's agent rather
			// than a text prompt.
			var code = r.Run("pkexec", "--disable-internal-agent sh -c " + Platform.Quote(command), Game.Dir, null, Log, null);
			if (r.Cancelled) return false;
			if (code != 0) {
				// pkexec exits with 126 or 127 when authorization was dismissed or refused.
				Fail("The programs could not be installed" + (code == 126 || code == 127 ? " (no password was given)" : " (exit code " + code + ")") + ". In a terminal, run:\n" + shown + "\nthen click Set up.");
				return false;
			}
			Log("Installed. Running the setup again.");
			return true;
		}

		// One line of the setup's output.
		private void OnSetupLine(string line)
		{
			// Marks lines are handled here and never logged.
			if (line.StartsWith("@step ")) {
				// "@step 3 7 Building" shows "Step 3 of 7: Building"; a malformed mark still turns
				// off the fallback below.
				var m = Regex.Match(line, @"^@step (\d+) (\d+) (.*)$");
				if (m.Success) view.Step("Step " + m.Groups[1].Value + " of " + m.Groups[2].Value + ": " + m.Groups[3].Value);
				sawStepMarks = true;
				return;
			}
			if (line.StartsWith("@container ")) {
				sawContainer = true;
				return;
			}
			if (line.StartsWith("@progress ")) {
				int percent;
				// The text after "@progress ", which is 10 characters long; a value that does not
				// parse is ignored.
				if (Int32.TryParse(line.Substring(10), out percent)) view.Progress(percent);
				return;
			}
			// Without @step marks, the build's own "[n/m] ..." lines give the step.
			if (!sawStepMarks) {
				// "[12/340] Compiling x" shows "Step 12 of 340: Compiling x".
				var m = Regex.Match(line, @"^\[(\d+)/(\d+)\] (.+)$");
				if (m.Success) view.Step("Step " + m.Groups[1].Value + " of " + m.Groups[2].Value + ": " + m.Groups[3].Value);
			}
			if (line.Contains("Fatal Python error")) sawPythonCrash = true;
			if (line.TrimStart().StartsWith("Missing: ")) sawMissing = true;
			// Tried on each line once a "Missing: " line has been seen, until one of them yields a
			// command.
			if (!Platform.Windows && sawMissing && packagesCommand == null) packagesCommand = Platform.PackageInstallCommand(line);
			// The setup lists the problems it found, one line a problem: the launcher says those, not the last tool's error paths.
			if (line.TrimStart().StartsWith("ERROR")) errors.Add(line.Trim());
			else if (errors.Count > 0 && line.StartsWith("         ")) errors[errors.Count - 1] += "\n" + line.Trim(); // Continuation lines.
			Log(line);
		}

		private string LastError()
		{
			// Strips the prefix: "ERROR  no disc image found" gives "no disc image found".
			return errors.Count == 0 ? null : Regex.Replace(errors[errors.Count - 1], @"^ERROR\s+", "");
		}

		public void Fail(string msg)
		{
			// Only the newest message is kept; each one is also logged.
			Failure = msg;
			Log("ERROR  " + msg);
		}

		// ---- the log --------------------------------------------------------------------------------------------

		public void Log(string line)
		{
			lock (logLock) {
				try { if (logFile != null) logFile.WriteLine(line); } catch (Exception) {}
				FullLog.Append(line).Append('\n');
				// Past 4 MiB the start is dropped, keeping only the last 2 MiB, so trimming
				// happens rarely rather than on every line.
				if (FullLog.Length > 4 * 1024 * 1024) FullLog.Remove(0, FullLog.Length - 2 * 1024 * 1024);
			}
			// The view is told outside the lock.
			view.Log(line);
		}

		public void BeginTask(string what)
		{
			errors.Clear();
			Failure = null;
			lock (logLock) {
				try {
					Directory.CreateDirectory(Game.P("build"));
					// Appends to build/launcher.log in UTF-8 without a BOM and flushes each line;
					// if it cannot be opened, the log goes to memory and the view only.
					logFile = new StreamWriter(Game.P("build", "launcher.log"), true, new UTF8Encoding(false)) { AutoFlush = true };
				} catch (Exception) { logFile = null; }
			}
			Log(String.Format("=== {0}: {1:yyyy-MM-dd HH:mm:ss}, launcher {2}, {3}, folder {4}",
				what, DateTime.Now, VersionText(LauncherVersion), Environment.OSVersion, Game.Dir));
		}

		public void EndTask()
		{
			// The writer is disposed and cleared under the lock, so a Log call after this writes
			// to memory and the view only.
			lock (logLock) { if (logFile != null) logFile.Dispose(); logFile = null; }
		}

		// ---- the game -------------------------------------------------------------------------------------------

		private string GameLog { get { return Game.P("build", "game.log"); } }

		public Process StartGame()
		{
			// The folder must exist before the output is redirected into game.log.
			Directory.CreateDirectory(Game.P("build"));
			var launch = Game.Exe;
			if (UsesContainer) {
				// Rewritten on every start, so that changes to the environment reach the game.
				Platform.WriteContainerPlayScript(Game, Settings.Container); // In case the environment changed.
				launch = Platform.ContainerPlayScript(Game);
			}
			var debug = Settings.DebugTools ? " --debug-tools" : "";
			// On Windows, cmd /s takes the outer quotes off the command. Elsewhere, the launch
			// path and the log path arrive as $0 and $1, so the script needs no escaping, and exec
			// makes the returned process the game itself.
			var psi = Platform.Windows
				? new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "cmd.exe"),
					"/d /s /c \"" + Platform.Quote(Game.Exe) + debug + " > " + Platform.Quote(GameLog) + " 2>&1\"")
				: new ProcessStartInfo("/bin/sh", "-c " + Platform.Quote("exec \"$0\"" + debug + " > \"$1\" 2>&1") + " " +
					Platform.Quote(launch) + " " + Platform.Quote(GameLog));
			psi.WorkingDirectory = Game.Dir;
			psi.UseShellExecute = false;
			psi.CreateNoWindow = true;
			return Process.Start(psi);
		}

		// The setup's movie subtitles option for the Settings card's choice: none when unset, --no-movie-subtitles
		// for off, else --movie-subtitles with the choice.
		public string MovieSubtitlesArg()
		{
			var v = Settings.MovieSubtitles;
			return String.IsNullOrEmpty(v) ? "" : (v == "off" ? "--no-movie-subtitles" : "--movie-subtitles " + v);
		}

		// What the game's last launch logged about its renderer ("[renderer] ..."), or null when the log is not there or none.
		public string RendererFallback()
		{
			try {
				// The newest matching line of the last run is used.
				var line = File.ReadLines(GameLog).LastOrDefault(l => l.StartsWith("[renderer] ", StringComparison.Ordinal));
				if (line == null) return null;
				// "[renderer] a fallback path." gives "The game ran with a fallback path.".
				var message = line.Substring("[renderer] ".Length).Trim().TrimEnd('.');
				return "The game ran with " + message + ".";
			} catch (Exception) { return null; }
		}

		public string GameClosedMessage(int code)
		{
			var tail = "";
			string[] lines;
			// The last ten lines; if the log cannot be read, the tail stays empty.
			try { lines = File.ReadAllLines(GameLog); lines = lines.Skip(Math.Max(0, lines.Length - 10)).ToArray();
				tail = String.Join("\n", lines); } catch (Exception) {}
			// The advice is chosen by whether "OpenGL 4.6" appears in those lines.
			var advice = tail.Contains("OpenGL 4.6")
				? "The graphics driver does not offer OpenGL 4.6, which the game needs. Update the graphics driver " +
				  "(on a laptop with two graphics chips, make sure the game uses the dedicated one)."
				: "If it keeps happening, try Settings > Set up again from scratch, or report it (Settings > Report a problem).";
			return String.Format("The game closed right after starting (exit code {0}). {1}", code, advice) +
				(tail != "" ? "\n\nIts last messages:\n" + tail : "");
		}

		// ---- the disc image -------------------------------------------------------------------------------------

		// assets/iso/more-discs.txt: more disc images for the setup, one path a line; the launcher adds to it.

		private string MoreDiscsFile { get { return Game.P("assets", "iso", "more-discs.txt"); } }

		// Every disc image the setup knows of, from `setup.py --discs`, with what it holds: game discs first, then data
		// discs, then unused ones; null if the list can not be read.
		public List<DiscEntry> Discs()
		{
			var g = Game;
			// Null when the game is not downloaded or its setup cannot run here.
			if (!g.Downloaded || !Platform.CanRunSetup(g)) return null;
			var lines = new List<string>();
			// The configured image is passed only when the file exists.
			var iso = File.Exists(Settings.Iso) ? " --iso " + Platform.Quote(Settings.Iso) : "";
			int code;
			// A failure to start the setup also gives null.
			try { using (var r = new Runner())
				code = r.Run(Platform.Python(g), Platform.Quote(g.P("tools", "setup.py")) + " --discs" + iso,
					g.Dir, Platform.PythonEnv(g), l => { lines.Add(l); }, Encoding.UTF8);
			} catch (Exception) { return null; }
			if (code != 0) return null;
			var list = new List<DiscEntry>();
			foreach (var l in lines) {
				// Each line is tab-separated into role, path, description and reason; any other
				// line is ignored.
				var f = l.Split('\t');
				if (f.Length >= 4 && (f[0] == "game" || f[0] == "data" || f[0] == "unused"))
					list.Add(new DiscEntry { Role = f[0], Path = f[1], What = f[2], Why = f[3] });
			}
			// OrderBy is stable, so the setup's own order is kept within each role.
			return list.OrderBy(d => d.Role == "game" ? 0 : d.Role == "data" ? 1 : 2).ToList();
		}

		public string AddDisc(string file)
		{
			if (!Game.Downloaded) return "Install the game first.";
			// The same checks as for the main disc image.
			var problem = IsoProblem(file);
			if (problem != null) return problem;
			try {
				var full = Path.GetFullPath(file);
				var lines = File.Exists(MoreDiscsFile) ? File.ReadAllLines(MoreDiscsFile, Encoding.UTF8).ToList() : new List<string>();
				// Paths compare without case on Windows and with case elsewhere; a path that is
				// already listed is not added twice.
				if (lines.Any(l => String.Equals(l.Trim(), full, Platform.Windows ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)))
					return null; // Already added.
				Directory.CreateDirectory(Path.GetDirectoryName(MoreDiscsFile));
				// A new file starts with a comment line.
				if (lines.Count == 0) lines.Add("# disc images the setup also looks at, one path a line (added by the launcher)");
				lines.Add(full);
				File.WriteAllLines(MoreDiscsFile, lines, new UTF8Encoding(false));
				Log("Disc image added: " + full);
				return null;
			} catch (Exception ex) { return "The disc image could not be added: " + ex.Message; }
		}

		// Removes a data disc from this computer's game: the setup's own `setup.py --remove-data-disc` (it checks the file
		// and says no to a game disc), then its line out of more-discs.txt here.
		public bool RemoveDataDisc(Runner r, DiscEntry d)
		{
			var g = Game;
			// The disc's product code, when its description holds one, else its path.
			var m = Regex.Match(d.What, @"\b([A-Z]{4}-\d{5})\b");
			var key = m.Success ? m.Groups[1].Value : d.Path;
			Log("Removing the data disc " + d.What);
			var code = r.Run(Platform.Python(g),
				Platform.Quote(g.P("tools", "setup.py")) + " --remove-data-disc " + Platform.Quote(key),
				g.Dir, Platform.PythonEnv(g), OnSetupLine, Encoding.UTF8);
			if (r.Cancelled) return false;
			if (code != 0) { Fail(LastError() ?? "The data disc could not be removed."); return false; }
			try {
				// An empty path has no line to remove.
				if (File.Exists(MoreDiscsFile) && d.Path != "") {
					var full = Path.GetFullPath(d.Path);
					var lines = File.ReadAllLines(MoreDiscsFile, Encoding.UTF8)
						.Where(l => !String.Equals(l.Trim(), full, Platform.Windows ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal));
					File.WriteAllLines(MoreDiscsFile, lines, new UTF8Encoding(false));
				}
			} catch (Exception ex) { Log("more-discs.txt could not be changed: " + ex.Message); }
			return true;
		}

		public static string RoleText(DiscEntry d)
		{
			// Any role other than game or data reads as not used.
			return d.Role == "game" ? "Game disc" : d.Role == "data" ? "Data disc" : "Not used";
		}

		// Why a file can not be the game's disc image, or null if it looks like one.
		public static string IsoProblem(string file)
		{
			var ext = Path.GetExtension(file).ToLowerInvariant();
			// Compressed images, archives and .bin/.cue pairs are rejected by their extension.
			if (new[] { ".bin", ".cue", ".chd", ".cso", ".zso", ".gz", ".7z", ".zip", ".rar", ".mdf", ".nrg" }.Contains(ext))
				return "This is a " + ext + " file. The setup needs a plain .iso dump of the disc (a compressed image or a .bin/.cue pair does not work): convert it to .iso first.";
			// Anything under 100 MiB is rejected.
			if (new FileInfo(file).Length < 100L * 1024 * 1024)
				return "This file is too small to be the game's disc image.";
			return null;
		}

		// Free space on the game folder's drive, in gigabytes; -1 when it can not be told.
		public long FreeGigabytes()
		{
			try {
				Directory.CreateDirectory(Game.Dir); // So that the drive of the parts not built yet is found.
				if (Platform.Windows)
					return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(Game.Dir))).AvailableFreeSpace >> 30;
				var full = Path.GetFullPath(Game.Dir);
				// The longest mount point that contains the folder wins: with "/" and "/home"
				// mounted, /home/u/game gives "/home".
				var drive = DriveInfo.GetDrives()
					.Where(d => d.IsReady && (full == d.Name || full.StartsWith(d.Name.TrimEnd('/') + "/")))
					.OrderByDescending(d => d.Name.Length).FirstOrDefault();
				return drive == null ? -1 : drive.AvailableFreeSpace >> 30;
			} catch (Exception) { return -1; }
		}


		/// <summary>
		/// The folder chosen in the folder dialog. When it is not a game folder and already holds files,
		/// subfolder is its rac1-native folder (otherwise null).
		/// </summary>
		public static string GameFolderFor(string chosen, out string subfolder)
		{
			subfolder = null;
			// A folder that holds files but is not a game folder gets a rac1-native subfolder
			// proposed; the chosen folder itself is returned unchanged.
			if (!new GameDir(chosen).Downloaded && Directory.Exists(chosen) && Directory.EnumerateFileSystemEntries(chosen).Any())
				subfolder = Path.Combine(chosen, "rac1-native");
			return chosen;
		}

		public void UseGameDir(string dir)
		{
			// The folder is used at once and kept in the saved settings.
			Game = new GameDir(dir);
			Settings.GameDir = dir;
			Settings.Save();
		}
	}
}
