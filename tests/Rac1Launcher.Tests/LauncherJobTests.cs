/*
 * Runs the launcher's own jobs, namely game state, saves, settings, disc image checks and subtitle
 * packs, inside the sandbox folder. Controller is built with a launcher path under the sandbox,
 * while saves and subtitle packs are called directly through their static classes. Every path
 * comes from Sandbox, so settings, saves and the game folder all start empty in each test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Rac1Launcher.Tests {
  // The launcher's own jobs, through Controller and the classes the window calls.
  public class LauncherJobTests : Sandbox {
    Controller NewController(RecordingView view) {
      // P also creates the launcher folder, though no launcher file is written there.
      return new Controller(view, P("launcher", "rac1-launcher.exe"));
    }

    [Fact]
    public void A_new_game_folder_shows_not_installed() {
      Controller ctl = NewController(new RecordingView());
      // With XDG_DATA_HOME set by Sandbox, the default game folder is data/rac1-native under the
      // sandbox root.
      Assert.Equal(Path.Combine(Root, "data", "rac1-native"), ctl.Game.Dir);
      string due;
      GameState state = ctl.ComputeState(out due);
      Assert.Equal(GameState.NotInstalled, state);
      // The first item is the status title and the third the action offered; the second item is
      // checked in SetupJobTests.
      Assert.Equal("Not installed yet", ctl.Describe(state, due).Item1);
      Assert.Equal("Install", ctl.Describe(state, due).Item3);
    }

    [Fact]
    public void Saves_are_listed_backed_up_restored_and_deleted() {
      Assert.Empty(Saves.List());
      // Slot 2 is written first, yet List gives 1 then 2, since it sorts by disc and then by slot
      // number.
      Write("first", "config", "rac1-native", "saves", "SCUS-97199", "2.sav");
      Write("slot one", "config", "rac1-native", "saves", "SCUS-97199", "1.sav");
      List<SaveSlot> slots = Saves.List();
      Assert.Equal(new[] { 1, 2 }, slots.Select(s => s.Slot));
      Assert.Equal("SCUS-97199", slots[0].Region);
      // Size is the file's length: "slot one" is 8 bytes.
      Assert.Equal(8, slots[0].Size);

      string backup = P("backup.zip");
      Saves.Backup(backup);
      // After the backup, slot 2 is changed and slot 1 goes to the trash, so the restore has work
      // to do on both.
      File.WriteAllText(slots[1].File, "second");
      Saves.Delete(slots[0]);
      Assert.Single(Saves.List());

      // Restore brings both slots back from the zip, overwriting the changed slot 2 with "first".
      Saves.Restore(backup);
      Assert.Equal(new[] { "slot one", "first" }, Saves.List().Select(s => File.ReadAllText(s.File)));
      // The saves as they were before the restore are in a backup of their own.
      string before = Directory.GetFiles(Saves.BackupDir).Single();
      string restoredBefore = P("again");
      // The backup made by Restore holds the state just before it: slot 2 as "second" and no slot
      // 1.
      System.IO.Compression.ZipFile.ExtractToDirectory(before, restoredBefore);
      Assert.Equal("second", File.ReadAllText(Path.Combine(restoredBefore, "SCUS-97199", "2.sav")));
      Assert.False(File.Exists(Path.Combine(restoredBefore, "SCUS-97199", "1.sav")));
    }

    [Fact]
    public void Settings_page_choices_are_kept_for_the_next_start() {
      Controller ctl = NewController(new RecordingView());
      ctl.Settings.Jobs = 4;
      ctl.Settings.DebugTools = true;
      // {false, true, true} picks Languages[1] and Languages[2], so the stored choice is "fr,de".
      ctl.Settings.MovieSubtitles = SubtitlePack.Choice(true, new[] { false, true, true });
      ctl.Settings.Save();
      Channel.Development = true;

      string subfolder;
      Write("x", "games", "notes.txt");
      // The test expects GameFolderFor to return games itself, which already holds a file, and to
      // offer games/rac1-native as the subfolder.
      Assert.Equal(P("games"), Controller.GameFolderFor(P("games"), out subfolder));
      Assert.Equal(Path.Combine(P("games"), "rac1-native"), subfolder);
      ctl.UseGameDir(subfolder);

      // A second Controller reads every choice back from the config folder.
      Settings again = NewController(new RecordingView()).Settings;
      Assert.Equal(4, again.Jobs);
      Assert.True(again.DebugTools);
      Assert.Equal("fr,de", again.MovieSubtitles);
      Assert.Equal(subfolder, again.GameDir);
      Assert.True(Channel.Development);
      Assert.Equal("update_channel 1\n", File.ReadAllText(P("config", "rac1-native", "advanced_options.txt")));
    }

    [Fact]
    public void Disc_image_change_refuses_what_is_not_a_plain_iso() {
      Assert.Contains("This is a .bin file", Controller.IsoProblem(Write("x", "game.bin")));
      Assert.Contains(".cue file", Controller.IsoProblem(Write("x", "game.CUE")));
      Assert.Equal("This file is too small to be the game's disc image.", Controller.IsoProblem(Write("x", "game.iso")));
      string iso = P("big.iso");
      // SetLength makes a 100 MiB file without writing its bytes, which is big enough to pass the
      // size check.
      using (FileStream f = File.Create(iso)) f.SetLength(100L * 1024 * 1024);
      Assert.Null(Controller.IsoProblem(iso));
    }

    [Fact]
    public void Subtitle_pack_installs_its_subtitle_files() {
      GameDir game = new GameDir(P("game"));
      string zip = Zip("pack.zip", new Dictionary<string, string> {
        { "pack/intro.en.srt", "1\n00:00:01,000 --> 00:00:02,000\nHello\n" },
        { "pack/intro.fr.srt", "1\n00:00:01,000 --> 00:00:02,000\nBonjour\n" },
        { "pack/readme.txt", "about" } });
      // The zip has three named entries, and readme.txt fails the name pattern, giving 2 installed
      // and 1 skipped; the pack/ folder is dropped, since files are extracted by name alone.
      var (files, skipped) = SubtitlePack.Install(game, zip);
      Assert.Equal(2, files);
      Assert.Equal(1, skipped);
      Assert.Equal(new[] { "intro.en.srt", "intro.fr.srt" },
                   Directory.GetFiles(SubtitlePack.Dir(game)).Select(Path.GetFileName).OrderBy(n => n));
      Assert.StartsWith(game.P("assets"), SubtitlePack.Dir(game));
    }
  }
}
