/*
 * Reads and writes a single setting, update_channel, in a line-based options file. The file's path
 * comes from RAC1_ADVANCED_FILE when that is set, and otherwise lies in the launcher's config
 * directory. Reading gives false when the file is missing or unreadable. Writing keeps every other
 * line and replaces the first update_channel line, or appends one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Rac1Launcher {
  // The stable/development update channel, kept in the advanced options file.
  static class Channel {
    static string FilePath {
      get {
        string fromEnv = Environment.GetEnvironmentVariable("RAC1_ADVANCED_FILE");
        return string.IsNullOrEmpty(fromEnv)
                 ? Path.Combine(Settings.ConfigDir, "advanced_options.txt")
                 : fromEnv;
      }
    }

    public static bool Development {
      get {
        try {
          foreach (string line in File.ReadAllLines(FilePath)) {
            // A null separator splits on any whitespace, and lines that do not have exactly two
            // fields are passed over, so the first well-formed update_channel line decides.
            string[] f = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (f.Length == 2 && f[0] == "update_channel") return f[1] == "1";
          }
        } catch (IOException) {
        } catch (UnauthorizedAccessException) { }
        return false;                        // nowhere, or nothing written yet
      }
      set {
        List<string> lines = new List<string>();
        try {
          lines.AddRange(File.ReadAllLines(FilePath));
        } catch (IOException) { }
        string wanted = "update_channel " + (value ? "1" : "0");
        // Only the first field is compared, so an existing update_channel line with a stray or
        // missing value is still the one that gets overwritten.
        int i = lines.FindIndex(l => l.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)
                                       .FirstOrDefault() == "update_channel");
        if (i >= 0) lines[i] = wanted; else lines.Add(wanted);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath)));
        File.WriteAllText(FilePath, string.Join("\n", lines) + "\n",
                          new System.Text.UTF8Encoding(false));
      }
    }

    public static string Name { get { return Development ? "development" : "stable"; } }
  }
}
