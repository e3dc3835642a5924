using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;

namespace Rac1Launcher {
  // One saved slot: CardDir/<disc>/<slot>.sav, the disc being its product code (SCUS-97199).
  class SaveSlot {
    public string Region;
    public int Slot;
    public DateTime Saved;
    public long Size;
    public string File;
  }

  // The game's memory card, kept with the settings, out of the game folder.
  static class Saves {
    public static string CardDir { get { return Path.Combine(Platform.ConfigDir, "saves"); } }
    public static string BackupDir { get { return Path.Combine(Platform.ConfigDir, "save-backups"); } }

    static readonly Regex SlotName = new Regex(@"^(\d+)\.sav$", RegexOptions.IgnoreCase);

    public static List<SaveSlot> List() {
      List<SaveSlot> list = new List<SaveSlot>();
      if (!Directory.Exists(CardDir)) return list;
      foreach (string disc in Directory.GetDirectories(CardDir))
        foreach (string file in Directory.GetFiles(disc)) {
          Match m = SlotName.Match(Path.GetFileName(file));
          if (!m.Success) continue;
          FileInfo info = new FileInfo(file);
          list.Add(new SaveSlot { Region = Path.GetFileName(disc), Slot = int.Parse(m.Groups[1].Value),
                                  Saved = info.LastWriteTime, Size = info.Length, File = file });
        }
      return list.OrderBy(s => s.Region, StringComparer.Ordinal).ThenBy(s => s.Slot).ToList();
    }

    public static void Backup(string zip) {
      File.Delete(zip);                         // the save dialog has asked before replacing it
      ZipFile.CreateFromDirectory(CardDir, zip);
    }

    // The saves as they are go into a new backup first; then each slot of the zip replaces its own.
    public static void Restore(string zip) {
      using (ZipArchive archive = ZipFile.OpenRead(zip)) {
        List<ZipArchiveEntry> slots = archive.Entries.Where(e => SlotPath(e.FullName) != null).ToList();
        if (slots.Count == 0) throw new InvalidDataException("the zip holds no saves");
        if (Directory.Exists(CardDir) && Directory.EnumerateFileSystemEntries(CardDir).Any()) {
          Directory.CreateDirectory(BackupDir);
          Backup(Path.Combine(BackupDir, "rac1-saves-" + DateTime.Now.ToString("yyyy-MM-dd-HHmmss") + ".zip"));
        }
        foreach (ZipArchiveEntry entry in slots) {
          string target = Path.Combine(CardDir, SlotPath(entry.FullName));
          Directory.CreateDirectory(Path.GetDirectoryName(target));
          entry.ExtractToFile(target, true);
        }
      }
    }

    // "<disc>/<slot>.sav" as a path under CardDir, or null for any other entry.
    static string SlotPath(string name) {
      string[] parts = name.Replace('\\', '/').Split('/');
      if (parts.Length != 2 || parts[0].Trim('.') == "" || !SlotName.IsMatch(parts[1])) return null;
      return Path.Combine(parts[0], parts[1]);
    }

    public static void Delete(SaveSlot slot) { Platform.Trash(slot.File); }
  }
}
