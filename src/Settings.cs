/*
 * Holds the launcher's saved choices and stores them in launcher.txt in the config directory, one
 * "key value" line each. Load starts from defaults and fills in only the keys it recognises, so a
 * missing or unreadable file yields all defaults. Save rewrites the whole file and gives up
 * silently on I/O or permission errors.
 */
using System;
using System.IO;
using System.Text;

namespace Rac1Launcher {
  class Settings {
    public string GameDir = "";
    public string Iso = "";
    public int Jobs;
    public string Container = "";
    public bool DebugTools;
    public string MovieSubtitles = "";
    public string Theme = "";

    public static string ConfigDir {
      get { return Platform.ConfigDir; }
    }

    static string FilePath {
      get { return Path.Combine(ConfigDir, "launcher.txt"); }
    }

    public static Settings Load() {
      Settings settings = new Settings();
      try {
        foreach (string line in File.ReadAllLines(FilePath, Encoding.UTF8)) {
          // The key ends at the first space and the value is the trimmed rest, so values may
          // contain spaces; a line with no space is skipped, and a repeated key keeps its last
          // value.
          int space = line.IndexOf(' ');
          if (space < 0) continue;
          string key = line.Substring(0, space);
          string value = line.Substring(space + 1).Trim();
          if (key == "game_dir") settings.GameDir = value;
          else if (key == "iso") settings.Iso = value;
          else if (key == "jobs") int.TryParse(value, out settings.Jobs);
          else if (key == "container") settings.Container = value;
          else if (key == "debug_tools") settings.DebugTools = value == "1";
          else if (key == "movie_subtitles") settings.MovieSubtitles = value;
          else if (key == "theme") settings.Theme = value;
        }
      } catch (IOException) {
      } catch (UnauthorizedAccessException) {
      }
      return settings;
    }

    public void Save() {
      try {
        Directory.CreateDirectory(ConfigDir);
        File.WriteAllText(FilePath,
          "game_dir " + GameDir + "\r\n" +
          "iso " + Iso + "\r\n" +
          "jobs " + Jobs + "\r\n" +
          (string.IsNullOrEmpty(Container) ? "" : "container " + Container + "\r\n") +
          (DebugTools ? "debug_tools 1\r\n" : "") +
          (string.IsNullOrEmpty(MovieSubtitles) ? "" : "movie_subtitles " + MovieSubtitles + "\r\n") +
          (string.IsNullOrEmpty(Theme) ? "" : "theme " + Theme + "\r\n"),
          new UTF8Encoding(false));
      } catch (IOException) {
      } catch (UnauthorizedAccessException) {
      }
    }
  }
}
