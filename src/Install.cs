/*
 * Extracts a release zip into a game directory. It drops each entry's top folder and skips the
 * .git, .toolchain, assets and build subtrees. It then writes assets/update-version.txt from the
 * given lines. It records a lowercase hex SHA-256 for every extracted file outside __pycache__,
 * keyed by relative path. Those digests go into assets/setup-state.json only when that file does
 * not exist yet.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Rac1Launcher {
  // One-click: a release archive, laid down whole, with the digest of every
  // file it brought recorded for the setup scripts.
  static class Install {
    public static void Unpack(string zip, string dir, string[] versionLines, Action<string> log) {
      // Ordinal sorting gives the JSON keys a fixed order for the same archive.
      SortedDictionary<string, string> published = new SortedDictionary<string, string>(StringComparer.Ordinal);
      using (ZipArchive archive = ZipFile.OpenRead(zip))
      using (SHA256 sha = SHA256.Create()) {
        foreach (ZipArchiveEntry entry in archive.Entries) {
          string name = entry.FullName.Replace('\\', '/');
          int slash = name.IndexOf('/');
          if (slash < 0) continue;                        // archive metadata
          // The first path segment is dropped whatever its name, so
          // "rac1-native-1.2.0/src/main.cpp" becomes "src/main.cpp".
          string rel = name.Substring(slash + 1);
          if (rel == "" || rel.EndsWith("/")) continue;   // wrapper dir / directory entry
          string top = rel.Split('/')[0];
          if (top == ".git" || top == ".toolchain" || top == "assets" || top == "build") continue;
          string final = Path.GetFullPath(Path.Combine(dir, rel.Replace('/', Path.DirectorySeparatorChar)));
          string trusted = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                         + Path.DirectorySeparatorChar;
          // trusted ends in a separator, so a sibling directory such as C:\game2 does not count as
          // being inside C:\game.
          if (!final.StartsWith(trusted, StringComparison.OrdinalIgnoreCase)) continue;  // zip-slip guard
          Directory.CreateDirectory(Path.GetDirectoryName(final));
          entry.ExtractToFile(final, true);
          if (!rel.Contains("__pycache__"))
            published[rel] = BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(final))).Replace("-", "").ToLowerInvariant();
        }
      }
      log("Unpacked " + published.Count + " files.");

      string assets = Path.Combine(dir, "assets");
      Directory.CreateDirectory(assets);
      File.WriteAllText(Path.Combine(assets, "update-version.txt"),
                        string.Join("\n", versionLines) + "\n", Encoding.ASCII);
      string state = Path.Combine(assets, "setup-state.json");
      if (!File.Exists(state)) {
        StringBuilder json = new StringBuilder("{\n  \"source_hashes\": {\n");
        json.Append(string.Join(",\n", published.Select(kv =>
          "    \"" + JsonEscape(kv.Key) + "\": \"" + kv.Value + "\"")));
        json.Append("\n  }\n}\n");
        File.WriteAllText(state, json.ToString(), new UTF8Encoding(false));
      }
    }

    static string JsonEscape(string s) { return s.Replace("\\", "\\\\").Replace("\"", "\\\""); }
  }
}
