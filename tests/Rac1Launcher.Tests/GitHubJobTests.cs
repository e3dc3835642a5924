/*
 * Drives Controller's update check, game download and launcher swap against GitHubStandIn, a local
 * server that RAC1_GITHUB points at while each test runs. Each test gets a fresh sandbox, a
 * recording view and a Controller whose launcher path lies under the sandbox, and InstallTree
 * writes just enough of a game folder for a version to be read from it. GitHubReplyTests serves
 * exact reply bodies through FixedReplies instead, to pin how GitHub.Latest and GitHub.DevCommit
 * read tag, notes, assets and digests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace Rac1Launcher.Tests {
  // Update checks, the game's download and the launcher's own update, through the GitHub stand-in.
  public class GitHubJobTests : Sandbox {
    const string Sha = "0123456789abcdef0123456789abcdef01234567";
    readonly RecordingView view = new RecordingView();
    readonly Controller ctl;
    readonly GitHubStandIn github;
    readonly string launcher;

    public GitHubJobTests() {
      // The test assembly's own rac1-launcher.exe is the file the server offers as the new
      // launcher, so the swap test can compare bytes with it.
      launcher = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "rac1-launcher.exe");
      github = new GitHubStandIn("v1.1.0", Sha, launcher);
      ctl = new Controller(view, P("launcher", "rac1-launcher.exe"));
    }

    /// <summary>
    /// Stops the server and clears RAC1_GITHUB before the sandbox folder is deleted.
    /// </summary>
    public override void Dispose() { github.Dispose(); base.Dispose(); }

    /// <summary>
    /// CMakeLists.txt gives the version and tools/setup.py marks the tree as downloaded;
    /// GameDir_reads_version_commit_and_downloaded shows that both are needed.
    /// </summary>
    void InstallTree(string version) {
      Write("project(rac1-native VERSION " + version + ")", "data", "rac1-native", "CMakeLists.txt");
      Write("", "data", "rac1-native", "tools", "setup.py");
    }

    [Fact]
    public void Stable_channel_check_says_a_new_version_is_out() {
      InstallTree("1.0.0");
      ctl.FetchUpdates();
      Assert.Equal("Version 1.1.0 is out (you have 1.0.0).", ctl.UpdateMessage());
      Assert.Equal("Version 1.1.0 is out (you have 1.0.0). Use Update on the Play page.", ctl.UpdateSummary());
      // Rewriting the tree without fetching again changes the answer, so the message compares the
      // fetched release with the installed version as it is read now.
      InstallTree("1.1.0");
      Assert.Null(ctl.UpdateMessage());
      Assert.Equal("You have the latest version (1.1.0).", ctl.UpdateSummary());
    }

    [Fact]
    public void Development_channel_check_compares_the_dev_commit() {
      Channel.Development = true;
      InstallTree("1.0.0");
      // The installed commit abcdef0123 shows as its first seven characters, abcdef0, and the
      // fetched dev commit Sha as 0123456.
      Write("commit abcdef0123\nbranch dev\n", "data", "rac1-native", "assets", "update-version.txt");
      ctl.FetchUpdates();
      Assert.Equal("There are new changes on the dev branch (0123456; you have abcdef0).", ctl.UpdateMessage());
      Write("commit " + Sha + "\nbranch dev\n", "data", "rac1-native", "assets", "update-version.txt");
      Assert.Null(ctl.UpdateMessage());
      Assert.Equal("You have the newest changes on the dev branch (0123456).", ctl.UpdateSummary());
    }

    [Fact]
    public void Install_downloads_and_unpacks_the_release() {
      Assert.True(ctl.Download(new Runner(), CancellationToken.None), ctl.Failure);
      Assert.True(ctl.Game.Downloaded);
      Assert.Equal(new Version(1, 1, 0), ctl.Game.SourceVersion);
      // On the stable channel the record holds the tag, with empty commit and branch values.
      Assert.Equal("describe v1.1.0\ncommit \nbranch \n", File.ReadAllText(ctl.Game.P("assets", "update-version.txt")));
      Assert.True(File.Exists(ctl.Game.P("assets", "setup-state.json")));
      Assert.Equal(100, view.Percents.Last());
      Assert.Contains("Downloading the game (v1.1.0)", view.Steps);
    }

    [Fact]
    public void Install_on_the_development_channel_gets_the_dev_commit() {
      Channel.Development = true;
      Assert.True(ctl.Download(new Runner(), CancellationToken.None));
      Assert.Equal(Sha, ctl.Game.InstalledCommit);
    }

    [Fact]
    public void A_failed_download_says_so_and_leaves_no_zip() {
      // A tag the server does not offer makes the download itself fail, and the temp zip named
      // after that tag must be gone afterwards.
      ctl.Latest = new GitHub.Release { Tag = "v9.9.9" };
      Assert.False(ctl.Download(new Runner(), CancellationToken.None));
      Assert.StartsWith("The download failed", ctl.Failure);
      Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "rac1-native-v9.9.9.zip")));
      Assert.False(ctl.Game.Downloaded);

      // An address where nothing is expected to answer; clearing Latest makes Download ask GitHub
      // again, so it fails at that first request.
      Environment.SetEnvironmentVariable("RAC1_GITHUB", "http://127.0.0.1:9");
      ctl.Latest = null;
      Assert.False(ctl.Download(new Runner(), CancellationToken.None));
      Assert.StartsWith("GitHub could not be reached", ctl.Failure);
    }

    [Fact]
    public void Launcher_update_is_checked_and_swapped_in() {
      string exe = Write("the old launcher", "launcher", "rac1-launcher.exe");
      ctl.FetchUpdates();
      Assert.Equal(new Version(1, 1, 0), ctl.NewLauncherVersion());
      string fresh = ctl.DownloadNewLauncher(exe);
      Assert.Equal(exe + ".new", fresh);
      // ReplaceLauncher puts the .new file in place of the launcher and keeps the replaced one as
      // .old.
      Platform.ReplaceLauncher(exe, fresh);
      Assert.Equal(File.ReadAllBytes(launcher), File.ReadAllBytes(exe));
      Assert.Equal("the old launcher", File.ReadAllText(exe + ".old"));

      // With a digest the downloaded file does not have, the download is thrown away, no .new file
      // is left and the reason goes to the view's log.
      ctl.Latest.LauncherSha256 = new string('0', 64);
      Assert.Null(ctl.DownloadNewLauncher(exe));
      Assert.False(File.Exists(exe + ".new"));
      Assert.Contains(view.Lines, l => l.StartsWith("The new launcher could not be downloaded: its SHA-256 is "));
    }
  }

  // GitHub's replies, read as GitHub gives them.
  public class GitHubReplyTests : Sandbox {
    static byte[] Text(string s) { return Encoding.UTF8.GetBytes(s); }

    [Fact]
    public void Release_reading_takes_the_assets_own_digest() {
      // The release lists three assets: an older launcher with a digest, the launcher exe with
      // none, and a zip with its own digest; the test expects the exe URL to be taken and
      // LauncherSha256 to stay null rather than borrow another asset's digest.
      string next = new string('b', 64);
      var replies = new Dictionary<string, byte[]> {
        { "/repos/SybeRel/rac1-native-game/releases/latest", Text("{\"tag_name\": \"release-2.3.4-rc\", \"body\": \"line\\nnext \\\"q\\\"\", \"assets\": [" +
          "{\"digest\": \"sha256:" + new string('a', 64) + "\", \"browser_download_url\": \"http://x/old-rac1-launcher.exe\"}, " +
          "{\"browser_download_url\": \"http://x/d/rac1-launcher.exe\"}, " +
          "{\"digest\": \"sha256:" + next + "\", \"browser_download_url\": \"http://x/d/rac1-launcher.zip\"}]}") },
        { "/repos/SybeRel/rac1-native-game/commits/dev", Text("{\"commit\": {\"message\": \"no sha\"}}") } };
      using (new FixedReplies(replies)) {
        GitHub.Release r = GitHub.Latest();
        // The tag release-2.3.4-rc reads as 2.3.4, and the notes come from body with the JSON
        // escapes undone.
        Assert.Equal(new Version(2, 3, 4), r.Version);
        Assert.Equal("line\nnext \"q\"", r.Notes);
        Assert.Equal("http://x/d/rac1-launcher.exe", r.LauncherUrl);
        Assert.Null(r.LauncherSha256);
        // A dev commit reply without a sha is refused.
        Assert.Throws<InvalidDataException>(() => GitHub.DevCommit());

        // A reply with only name and no tag_name is refused; FixedReplies looks the dictionary up
        // on each request, so this replacement takes effect at once.
        replies["/repos/SybeRel/rac1-native-game/releases/latest"] = Text("{\"name\": \"v1.0.0\", \"assets\": []}");
        Assert.Throws<InvalidDataException>(() => GitHub.Latest());
      }
    }
  }
}
