using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;

namespace Rac1Launcher {
  // The movies' subtitles: SubRip files named <movie>.<language code>.srt in the game folder's
  // assets/movie-subtitles, made by the setup or installed from a pack.
  static class SubtitlePack {
    public static readonly string[] Languages = { "en", "fr", "de", "es", "it" };
    public static readonly string[] LanguageNames = { "English", "French", "German", "Spanish", "Italian" };

    static readonly Regex FileName =
      new Regex(@"^[A-Za-z0-9_-]+\.(" + string.Join("|", Languages) + @")\.srt$", RegexOptions.IgnoreCase);

    // choice: "off", "all", or codes joined with commas, as the setup's --movie-subtitles takes them.
    public static bool Has(string choice, string code) {
      return choice == "all" || (choice ?? "").Split(',').Contains(code);
    }

    public static string Choice(bool on, bool[] picked) {
      string[] codes = Languages.Where((code, i) => i < picked.Length && picked[i]).ToArray();
      return !on || codes.Length == 0 ? "off" : string.Join(",", codes);
    }

    public static string Dir(GameDir game) { return game.P("assets", "movie-subtitles"); }

    // How many subtitle files went in, and how many other files of the zip were left out.
    public static (int, int) Install(GameDir game, string zip) {
      using (ZipArchive archive = ZipFile.OpenRead(zip)) {
        ZipArchiveEntry[] files = archive.Entries.Where(e => e.Name != "").ToArray();
        ZipArchiveEntry[] subtitles = files.Where(e => FileName.IsMatch(e.Name)).ToArray();
        if (subtitles.Length == 0)
          throw new InvalidDataException("the zip has no movie subtitle file (named like movie.en.srt)");
        Directory.CreateDirectory(Dir(game));
        foreach (ZipArchiveEntry entry in subtitles)
          entry.ExtractToFile(Path.Combine(Dir(game), entry.Name), true);
        return (subtitles.Length, files.Length - subtitles.Length);
      }
    }
  }
}
