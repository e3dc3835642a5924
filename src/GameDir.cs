/*
 * Wraps one game directory path and answers questions about it from the files on disk. It tells
 * whether the source is present, whether the executable is built, which version and commit the
 * tree came from, and where a disc image is. Every property reads the filesystem when it is called
 * and nothing is cached, so the answers follow the tree as the scripts change it.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Rac1Launcher {
  // One copy of the tree.
  class GameDir {
    public readonly string Dir;
    public GameDir(string dir) { Dir = dir; }

    /// <summary>
    /// Joins the parts under Dir, so P("assets", "iso") gives Dir\assets\iso; as with Path.Combine,
    /// a rooted part discards everything before it.
    /// </summary>
    public string P(params string[] parts) {
      return Path.Combine(new[] { Dir }.Concat(parts).ToArray());
    }

    public bool Downloaded {
      get { return File.Exists(P("tools", "setup.py")) &&
                  File.Exists(P("CMakeLists.txt")); }
    }
    public string Exe         { get { return P("build", Platform.ExeName); } }
    public bool   Built       { get { return File.Exists(Exe); } }
    public string ToolchainScript {
      get { return P("tools", "windows", "toolchain.ps1"); }
    }

    public bool IsGitClone {
      get { return Directory.Exists(P(".git")); }
    }

    // What the tree claims to be, read from CMakeLists.
    public Version SourceVersion {
      get {
        try {
          Match m = Regex.Match(File.ReadAllText(P("CMakeLists.txt")),
                                @"project\(\s*rac1-native\s+VERSION\s+(\d+\.\d+\.\d+)");
          return m.Success ? new Version(m.Groups[1].Value) : null;
        } catch (IOException) { return null; }
      }
    }

    // The commit recorded in assets/update-version.txt, but only when that
    // file also names a dev or main branch.
    public string InstalledCommit {
      get {
        try {
          string path = P("assets", "update-version.txt");
          if (!File.Exists(path)) return null;
          bool ours = false;
          string pin = null;
          // Every line is scanned, so the branch line may come before or after the commit line,
          // and the last commit line wins.
          foreach (string line in File.ReadAllLines(path)) {
            if (line == "branch dev" || line == "branch main") ours = true;
            else if (line.StartsWith("commit ") && line.Length > 7)
              pin = line.Substring(7).Trim();
          }
          return (ours && !string.IsNullOrEmpty(pin)) ? pin : null;
        } catch (IOException) { return null; }
      }
    }

    public string KnownIso() {
      try {                                            // the path the scripts recorded
        string file = P("assets", "iso", "disc-path.txt");
        // A recorded path is used only if that file still exists; otherwise the two standard names
        // under assets/iso are tried in order.
        if (File.Exists(file)) {
          string first = File.ReadAllLines(file, System.Text.Encoding.UTF8)
                             .FirstOrDefault()?.Trim();
          if (!string.IsNullOrEmpty(first) && File.Exists(first)) return first;
        }
        foreach (string name in new[] { "rac1-ntsc-u.iso", "rac1-pal.iso" })
          if (File.Exists(P("assets", "iso", name))) return P("assets", "iso", name);
      } catch (Exception) { }
      return null;
    }

    // ASCII only, with no space and none of cmd's metacharacters.
    public static bool Plain(string path) {
      return path.All(c => c < 128 && c != ' ' && c != '&' && c != '%' && c != '!');
    }
  }
}
