/*
 * Runs setup, game start and disc jobs through Controller as the window does, against the programs
 * under stubs/. The constructor puts stubs/bin first on PATH and makes stubs the current folder,
 * and Dispose puts both back. Iso writes 100 MiB disc images whose SYSTEM.CNF text names a product
 * code, and CopyTree copies stubs/game into the game folder for tests that skip the download. The
 * last test calls Controller's private line handler through reflection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Xunit;

namespace Rac1Launcher.Tests {
  // The game's setup, its discs and the game, through the stand-ins of stubs/ as the window runs them.
  public class SetupJobTests : Sandbox {
    readonly RecordingView view = new RecordingView();
    readonly Controller ctl;
    readonly string oldDir = Environment.CurrentDirectory;
    /// <summary>
    /// Kept so that Dispose can restore PATH; the test PATH is joined with :, the Unix separator.
    /// </summary>
    readonly string oldPath = Environment.GetEnvironmentVariable("PATH");

    public SetupJobTests() {
      Environment.CurrentDirectory = Repo.Stub();           // where powershell.exe is looked up
      Environment.SetEnvironmentVariable("PATH", Repo.Stub("bin") + ":" + oldPath);
      ctl = new Controller(view, P("launcher", "rac1-launcher.exe"));
    }

    public override void Dispose() {
      Environment.CurrentDirectory = oldDir;
      Environment.SetEnvironmentVariable("PATH", oldPath);
      Environment.SetEnvironmentVariable("RAC1_GAME_EXIT", null);
      base.Dispose();
    }

    // A disc image of 100 MiB whose SYSTEM.CNF names the product code.
    string Iso(string name, string code) {
      // The file is empty apart from the SYSTEM.CNF text, and the code is written as it appears
      // there, for example SCUS_971.99, which Controller reports as SCUS-97199.
      string path = P("discs", name);
      using (FileStream f = File.Create(path)) {
        f.SetLength(100L * 1024 * 1024);
        f.Position = 0x8A000;
        byte[] cnf = Encoding.ASCII.GetBytes("BOOT2 = cdrom0:\\" + code + ";1\r\nVER = 1.00\r\n");
        f.Write(cnf, 0, cnf.Length);
      }
      return path;
    }

    void CopyTree() {
      foreach (string file in Directory.GetFiles(Repo.Stub("game"), "*", SearchOption.AllDirectories)) {
        // Substring drops the stubs/game root and its separator, leaving the relative path to
        // recreate under the game folder.
        string target = ctl.Game.P(file.Substring(Repo.Stub("game").Length + 1));
        Directory.CreateDirectory(Path.GetDirectoryName(target));
        File.Copy(file, target);
      }
    }

    bool Setup(string iso, string extra = "") {
      // Each call gets its own Runner, which is disposed afterwards.
      using (Runner r = new Runner()) return ctl.Setup(r, iso, extra);
    }

    [Fact]
    public void Install_end_to_end_then_play() {
      string iso = Iso("rac1.iso", "SCUS_971.99");
      ctl.Settings.MovieSubtitles = "fr";
      // The disc image is handed to the server as its launcher file; the server runs only while
      // the game is downloaded and set up.
      using (new GitHubStandIn("v1.1.0", "0123456789abcdef0123456789abcdef01234567", iso)) {
        Assert.True(ctl.Download(new Runner(), CancellationToken.None));
        Assert.True(Setup(iso), ctl.Failure);
      }
      Assert.Contains("Preparing the tools: Making the toolchain folder", view.Steps);
      Assert.Contains("Step 1 of 5: Checking the disc image", view.Steps);
      Assert.Contains("Step 5 of 5: Making the movie subtitles", view.Steps);
      Assert.Equal(100, view.Percents.Last());
      // The MovieSubtitles choice of fr set above yields intro.fr.srt in the subtitle folder.
      Assert.True(File.Exists(Path.Combine(SubtitlePack.Dir(ctl.Game), "intro.fr.srt")));
      Assert.Equal(iso, ctl.Game.KnownIso());

      string due;
      GameState state = ctl.ComputeState(out due);
      Assert.Equal(GameState.Ready, state);
      Assert.Equal("Ready to play", ctl.Describe(state, due).Item1);
      Assert.StartsWith("Version 1.1.0, in ", ctl.Describe(state, due).Item2);

      // DebugTools is turned on after the setup; the test expects the game log to show it and the
      // renderer fallback to be reported.
      ctl.Settings.DebugTools = true;
      using (Process game = ctl.StartGame()) game.WaitForExit();
      Assert.Contains("Debug tools: on (the debug menu and overlays)", File.ReadAllText(ctl.Game.P("build", "game.log")));
      Assert.Equal("The game ran with the OpenGL renderer, as this driver has no Vulkan.", ctl.RendererFallback());
    }

    [Fact]
    public void Set_up_says_why_and_a_wrong_image_ends_in_the_setups_error() {
      CopyTree();
      string due;
      Assert.Equal(GameState.NeedsSetup, ctl.ComputeState(out due));
      Assert.StartsWith("The game is downloaded but not built yet.", ctl.Describe(GameState.NeedsSetup, due).Item2);

      // SLUS_123.45 shows as SLUS-12345 in the setup's error, which Failure carries together with
      // the discs the setup accepts.
      string wrong = Iso("other.iso", "SLUS_123.45");
      Assert.False(Setup(wrong));
      Assert.Equal(wrong + " is not the game's disc: not a disc of the game (SLUS-12345).\n" +
                   "The setup needs the North American (SCUS-97199) or the European (SCES-50916) disc.", ctl.Failure);

      Assert.True(Setup(Iso("rac1.iso", "SCES_509.16")), ctl.Failure);
      Assert.Equal(GameState.Ready, ctl.ComputeState(out due));
      // A setup-unfinished file in build turns a ready game back into NeedsSetup, with that reason
      // in the description.
      File.WriteAllText(ctl.Game.P("build", "setup-unfinished"), "");
      Assert.Equal(GameState.NeedsSetup, ctl.ComputeState(out due));
      Assert.Equal("A new version was downloaded, or the last setup did not finish.\nThe last setup did not finish.\nThe setup builds only what changed.",
                   ctl.Describe(GameState.NeedsSetup, due).Item2);
    }

    [Fact]
    public void Cancel_stops_the_setup() {
      CopyTree();
      string iso = Iso("rac1.iso", "SCUS_971.99");
      using (Runner r = new Runner()) {
        ThreadPool.QueueUserWorkItem(_ => {
          while (!view.Steps.ToArray().Any(s => s.StartsWith("Step 2"))) Thread.Sleep(20);
          r.Cancel();
        });
        Assert.False(ctl.Setup(r, iso, ""));
        Assert.True(r.Cancelled);
      }
      // The cancelled setup leaves setup-unfinished behind, and the game does not count as built.
      Assert.True(File.Exists(ctl.Game.P("build", "setup-unfinished")));
      Assert.False(ctl.Game.Built);
    }

    [Fact]
    public void Update_repair_and_the_early_exit_message() {
      CopyTree();
      string iso = Iso("rac1.iso", "SCUS_971.99");
      const string sha = "fedcba9876543210fedcba9876543210fedcba98";
      Channel.Development = true;
      using (new GitHubStandIn("v1.2.0", sha, iso))
        Assert.True(Setup(iso, "--update --channel " + Channel.Name), ctl.Failure);
      Assert.Equal(sha, ctl.Game.InstalledCommit);
      Assert.Equal(new Version(1, 2, 0), ctl.Game.SourceVersion);
      // --force starts from scratch, as the log line shows.
      Assert.True(Setup(iso, "--force"));
      Assert.Contains("Starting again from scratch (--force)", view.Lines);

      // The test expects the game to end with this code, and GameClosedMessage to explain the
      // early exit by the missing OpenGL 4.6.
      Environment.SetEnvironmentVariable("RAC1_GAME_EXIT", "3");
      using (Process game = ctl.StartGame()) { game.WaitForExit(); Assert.Equal(3, game.ExitCode); }
      string message = ctl.GameClosedMessage(3);
      Assert.StartsWith("The game closed right after starting (exit code 3). The graphics driver does not offer OpenGL 4.6", message);
      Assert.EndsWith("the game needs OpenGL 4.6", message);
    }

    [Fact]
    public void Disc_images_are_listed_added_and_the_data_disc_removed() {
      CopyTree();
      Assert.Null(ctl.Discs());                              // the setup's tools are not there yet
      string game = Iso("rac1.iso", "SCUS_971.99");
      string japan = Iso("japan.iso", "SCPS_150.37");
      // Adding the same data disc twice succeeds both times, yet the disc is listed only once in
      // more-discs.txt, as checked below.
      Assert.Null(ctl.AddDisc(japan));
      Assert.Null(ctl.AddDisc(japan));
      // A .bin file is refused before anything is added.
      Assert.Contains("This is a .bin file", ctl.AddDisc(Write("x", "discs", "rac1.bin")));
      Assert.True(Setup(game), ctl.Failure);

      List<DiscEntry> discs = ctl.Discs();
      // After the setup, the game disc is listed first and the added Japanese disc as a data disc.
      Assert.Equal(new[] { "game", "data" }, discs.Select(d => d.Role));
      Assert.Equal(game, discs[0].Path);
      Assert.Equal("the game's disc (Japan, SCPS-15037)", discs[1].What);
      Assert.Single(File.ReadAllLines(ctl.Game.P("assets", "iso", "more-discs.txt")), l => l == japan);

      using (Runner r = new Runner()) {
        // The game disc cannot be removed, and Failure says why.
        Assert.False(ctl.RemoveDataDisc(r, discs[0]));
        Assert.Equal("SCUS-97199 is a game disc: only a data disc can be removed.", ctl.Failure);
        // Removing the data disc drops its line from more-discs.txt and its folder under
        // assets/data-discs.
        Assert.True(ctl.RemoveDataDisc(r, discs[1]));
      }
      Assert.DoesNotContain(japan, File.ReadAllLines(ctl.Game.P("assets", "iso", "more-discs.txt")));
      Assert.False(Directory.Exists(ctl.Game.P("assets", "data-discs", "SCPS-15037")));
      Assert.Equal(new[] { "game" }, ctl.Discs().Select(d => d.Role));
    }

    [Fact]
    public void Setup_lines_give_steps_progress_and_errors() {
      // OnSetupLine and LastError are private, so they are reached through reflection.
      MethodInfo onLine = typeof(Controller).GetMethod("OnSetupLine", BindingFlags.NonPublic | BindingFlags.Instance);
      MethodInfo lastError = typeof(Controller).GetMethod("LastError", BindingFlags.NonPublic | BindingFlags.Instance);
      Action<string> line = l => onLine.Invoke(ctl, new object[] { l });
      // [1/9] becomes "Step 1 of 9"; after @step 2 5, the later [3/9] line adds no step, and
      // @progress soon is ignored, leaving 40 as the only percent.
      line("[1/9] Compiling main.c");
      line("@step 2 5 Generating the code");
      line("[3/9] Compiling more.c");
      line("@progress 40");
      line("@progress soon");
      line("ERROR  The first problem");
      // LastError keeps the last ERROR line together with the more deeply indented lines that
      // follow it; the line indented by two spaces ends it.
      line("ERROR  The disc cannot be read.");
      line("         Copy it again.");
      line("          And check the drive.");
      line("  not a continuation");
      Assert.Equal(new[] { "Step 1 of 9: Compiling main.c", "Step 2 of 5: Generating the code" }, view.Steps);
      Assert.Equal(new[] { 40 }, view.Percents);
      Assert.Equal("The disc cannot be read.\nCopy it again.\nAnd check the drive.", lastError.Invoke(ctl, null));
      // Lines starting with @ are kept out of the log.
      Assert.DoesNotContain(view.Lines, l => l.StartsWith("@"));
    }
  }
}
