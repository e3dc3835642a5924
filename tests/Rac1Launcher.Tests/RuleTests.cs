/*
 * Pins the smaller rules that the jobs rest on: settings and channel file parsing, GameDir's
 * reading of the game folder, Install.Unpack, Platform.Quote, Runner, save slot naming and
 * subtitle choices. Most tests write exact file contents into the sandbox and compare what the
 * classes read back or write. The Runner tests start real programs from /bin, so they need a
 * Unix-like system.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace Rac1Launcher.Tests {
  // The rules and error paths the jobs rest on.
  public class RuleTests : Sandbox {
    [Fact]
    public void Settings_keep_spaces_and_fall_back_to_defaults() {
      // With no launcher.txt yet, Load gives the defaults.
      Settings missing = Settings.Load();
      Assert.Equal("", missing.GameDir);
      Assert.Equal(0, missing.Jobs);
      new Settings { GameDir = "/games/my game", Jobs = 2 }.Save();
      string text = File.ReadAllText(P("config", "rac1-native", "launcher.txt"));
      // Settings left at their defaults are not written to the file.
      Assert.DoesNotContain("debug_tools", text);
      Assert.DoesNotContain("movie_subtitles", text);
      // A line without a space and a jobs line that is not a number are appended, both with CRLF
      // endings.
      File.AppendAllText(P("config", "rac1-native", "launcher.txt"), "nospace\r\njobs many\r\n");
      Settings loaded = Settings.Load();
      Assert.Equal("/games/my game", loaded.GameDir);
      Assert.Equal(0, loaded.Jobs);             // the later, unreadable jobs line
      Assert.False(loaded.DebugTools);
    }

    [Fact]
    public void Channel_keeps_the_other_lines_and_reads_only_two_fields() {
      // The first update_channel line has three fields, so it is not read and the channel starts
      // as stable.
      string file = Write("# options\nupdate_channel 1 extra\nvsync  on\nupdate_channel  0\n", "advanced.txt");
      Environment.SetEnvironmentVariable("RAC1_ADVANCED_FILE", file);
      Assert.False(Channel.Development);
      // Setting the channel rewrites only the first update_channel line, as two fields; the
      // comment, the vsync line and the later "update_channel  0" stay as they were, and the
      // channel then reads as development.
      Channel.Development = true;
      Assert.Equal("# options\nupdate_channel 1\nvsync  on\nupdate_channel  0\n", File.ReadAllText(file));
      Assert.True(Channel.Development);
      Assert.Equal("development", Channel.Name);
    }

    [Fact]
    public void GameDir_reads_version_commit_and_downloaded() {
      GameDir g = new GameDir(P("game"));
      // A two-part VERSION is not taken, and without tools/setup.py the folder does not count as
      // downloaded.
      Write("project(rac1-native VERSION 1.2 LANGUAGES C)", "game", "CMakeLists.txt");
      Assert.Null(g.SourceVersion);
      Assert.False(g.Downloaded);
      Write("project( rac1-native VERSION 2.10.3)", "game", "CMakeLists.txt");
      Write("", "game", "tools", "setup.py");
      Assert.Equal(new Version(2, 10, 3), g.SourceVersion);
      Assert.True(g.Downloaded);

      // The test expects null for a release record with an empty branch, and the last commit line
      // when the branch is dev.
      Write("describe v1\ncommit abc\nbranch \n", "game", "assets", "update-version.txt");
      Assert.Null(g.InstalledCommit);
      Write("commit abc\nbranch dev\ncommit def\n", "game", "assets", "update-version.txt");
      Assert.Equal("def", g.InstalledCommit);
    }

    [Fact]
    public void Unpack_skips_local_folders_and_records_what_it_wrote() {
      string dir = P("game");
      // The entries are laid out like a source archive: a single top folder, which Unpack strips,
      // a pax_global_header entry, and local folders (assets/iso, build, .git) that must not be
      // unpacked.
      string zip = Zip("src.zip", new Dictionary<string, string> {
        { "pax_global_header", "meta" },
        { "rac1-native-game-1.0.0/CMakeLists.txt", "cmake" },
        { "rac1-native-game-1.0.0/tools/setup.py", "print()" },
        { "rac1-native-game-1.0.0/tools/__pycache__/setup.pyc", "pyc" },
        { "rac1-native-game-1.0.0/assets/iso/disc-path.txt", "theirs" },
        { "rac1-native-game-1.0.0/build/rac1-native.exe", "theirs" },
        { "rac1-native-game-1.0.0/.git/HEAD", "theirs" } });
      var log = new List<string>();
      Install.Unpack(zip, dir, new[] { "describe v1.0.0", "commit ", "branch " }, log.Add);

      // The count and the setup-state digests cover only CMakeLists.txt and tools/setup.py; the
      // __pycache__ file is written but left out of both.
      Assert.Equal("Unpacked 2 files.", log.Single());
      Assert.True(File.Exists(Path.Combine(dir, "tools", "__pycache__", "setup.pyc")));
      Assert.False(Directory.Exists(Path.Combine(dir, "build")));
      Assert.False(Directory.Exists(Path.Combine(dir, ".git")));
      Assert.False(File.Exists(Path.Combine(dir, "pax_global_header")));
      Assert.Equal("describe v1.0.0\ncommit \nbranch \n", File.ReadAllText(Path.Combine(dir, "assets", "update-version.txt")));
      string state = File.ReadAllText(Path.Combine(dir, "assets", "setup-state.json"));
      Assert.Contains("\"CMakeLists.txt\": \"" + Hash.Sha256(Path.Combine(dir, "CMakeLists.txt")) + "\"", state);
      Assert.Contains("\"tools/setup.py\"", state);
      Assert.DoesNotContain("__pycache__", state);

      // A second unpack leaves the recorded digests alone.
      File.WriteAllText(Path.Combine(dir, "assets", "setup-state.json"), "{}");
      Install.Unpack(zip, dir, new[] { "describe v1.0.1" }, log.Add);
      Assert.Equal("{}", File.ReadAllText(Path.Combine(dir, "assets", "setup-state.json")));
    }

    [Fact]
    public void Quote_follows_the_windows_rules() {
      // A path without spaces or special characters stays bare, and an empty string becomes a pair
      // of quotes. In a\"b the backslash before the quote is doubled and the quote is escaped,
      // giving "a\\\"b"; a trailing backslash is doubled so that it does not escape the closing
      // quote; an & alone is enough to make Quote add quotes.
      Assert.Equal(@"C:\plain\path", Platform.Quote(@"C:\plain\path"));
      Assert.Equal("\"\"", Platform.Quote(""));
      Assert.Equal("\"a b\"", Platform.Quote("a b"));
      Assert.Equal("\"a\\\\\\\"b\"", Platform.Quote("a\\\"b"));
      Assert.Equal("\"C:\\my dir\\\\\"", Platform.Quote("C:\\my dir\\"));
      Assert.Equal("\"R&C\"", Platform.Quote("R&C"));
    }

    [Fact]
    public void Runner_gives_the_exit_code_and_every_line() {
      // RAC1_GONE is set in this process and then removed through the env dictionary, so the child
      // prints [] for it and [set] for RAC1_SET.
      Environment.SetEnvironmentVariable("RAC1_GONE", "here");
      var lines = new List<string>();
      int code;
      using (Runner r = new Runner())
        code = r.Run("/bin/sh", "-c \"echo out; echo err >&2; echo [$RAC1_GONE] [$RAC1_SET]; pwd; exit 3\"", Root,
                     new Dictionary<string, string> { { "RAC1_GONE", null }, { "RAC1_SET", "set" } }, lines.Add, Encoding.UTF8);
      Assert.Equal(3, code);
      // stdout and stderr are pumped on separate threads, so the lines are compared sorted: the
      // root path starts with /, which sorts before [, and err comes before out; the pwd line
      // shows that the working directory was applied.
      Assert.Equal(new[] { Root, "[] [set]", "err", "out" }, lines.OrderBy(l => l, StringComparer.Ordinal));
    }

    [Fact]
    public void Runner_cancel_ends_the_program_and_starts_no_other() {
      using (Runner r = new Runner()) {
        bool told = false;
        r.OnCancel = () => told = true;
        Stopwatch clock = Stopwatch.StartNew();
        // Cancel comes from a pool thread half a second in, while Run is blocked reading the
        // sleeping program's output.
        ThreadPool.QueueUserWorkItem(_ => { Thread.Sleep(500); r.Cancel(); });
        int code = r.Run("/bin/sleep", "30", Root, null, l => { }, null);
        Assert.True(clock.Elapsed.TotalSeconds < 20);
        // The killed program ends with a non-zero code, well before its 30 seconds are up.
        Assert.NotEqual(0, code);
        Assert.True(r.Cancelled);
        Assert.True(told);
        var lines = new List<string>();
        // Cancelled is never reset, so this Runner answers every later Run with -1 and starts
        // nothing.
        Assert.Equal(-1, r.Run("/bin/echo", "again", Root, null, lines.Add, null));
        Assert.Empty(lines);
      }
    }

    [Fact]
    public void Saves_ignore_other_files_and_refuse_a_zip_with_no_saves() {
      Write("x", "config", "rac1-native", "saves", "SCES-50916", "notes.txt");
      // notes.txt does not match the slot name pattern, so only 3.sav is listed.
      Write("x", "config", "rac1-native", "saves", "SCES-50916", "3.sav");
      Assert.Equal(3, Saves.List().Single().Slot);
      // 1.sav has no disc folder and a/b/2.sav has two, so neither is a slot; Restore throws
      // before it makes any backup.
      string zip = Zip("other.zip", new Dictionary<string, string> { { "1.sav", "top level" }, { "a/b/2.sav", "deep" } });
      Assert.Throws<InvalidDataException>(() => Saves.Restore(zip));
      Assert.False(Directory.Exists(Saves.BackupDir));
    }

    [Fact]
    public void Subtitle_choice_and_a_pack_with_no_subtitles() {
      Assert.Equal("off", SubtitlePack.Choice(false, new[] { true, true }));
      // Subtitles on with nothing picked still gives off.
      Assert.Equal("off", SubtitlePack.Choice(true, new bool[5]));
      // {true, false, false, false, true} picks en and it.
      Assert.Equal("en,it", SubtitlePack.Choice(true, new[] { true, false, false, false, true }));
      Assert.True(SubtitlePack.Has("all", "de"));
      Assert.True(SubtitlePack.Has("en,de", "de"));
      Assert.False(SubtitlePack.Has("off", "en"));
      Assert.False(SubtitlePack.Has("", "en"));

      // intro.srt has no language code and xx is not among Languages, so the pack is refused
      // before the assets folder is made.
      string zip = Zip("bad.zip", new Dictionary<string, string> { { "intro.srt", "no language" }, { "intro.xx.srt", "?" } });
      Exception e = Assert.Throws<InvalidDataException>(() => SubtitlePack.Install(new GameDir(P("game")), zip));
      Assert.Contains("no movie subtitle file", e.Message);
      Assert.False(Directory.Exists(P("game", "assets")));
    }
  }
}
