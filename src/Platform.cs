/*
 * Gathers the launcher's operating-system dependent choices. These cover file names, config and
 * data directories, and the default game directory. They also cover finding and running Python,
 * command-line quoting, opening folders and links, and the Recycle Bin. Start menu and desktop
 * shortcuts, immutable-system detection and container commands are here too. Windows is a constant
 * true, so every test of it takes the Windows branch.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace Rac1Launcher {
  // .NET Framework on Windows, .NET on Linux.
  static class Platform {
    public static readonly bool Windows = true;
    public const string ExeName = "rac1-native.exe";
    public const string LauncherAsset = "rac1-launcher.exe";   // the autoupdate target
    public const string LauncherFile = "rac1-launcher.exe";   // sits in the game dir
    public const string ContainerName = "rac1-native";    // distrobox/toolbox name and the data/config dir leaf
    public const string ContainerImage = "registry.fedoraproject.org/fedora-toolbox:44";
    public const string ContainerPackages =
      "cmake gcc-c++ pkgconf-pkg-config " +
      "mesa-libGL-devel libX11-devel libXrandr-devel libXinerama-devel libXcursor-devel " +
      "libXi-devel libXext-devel wayland-devel libxkbcommon-devel ffmpeg-free-devel glslc " +
      "python3 " +
      "mesa-dri-drivers mesa-vulkan-drivers pulseaudio-libs alsa-lib";
    public const string TrashName = "the Recycle Bin";
    public const string SetupCommand = "setup.cmd";
    public const int ExitUseContainer = 20;

    // os-release IDs of immutable systems, and the names to show for them.
    static readonly Dictionary<string, string> ImmutableIds = new Dictionary<string, string> {
      {"steamos", "SteamOS"}, {"bazzite", "Bazzite"}, {"bluefin", "Bluefin"},
      {"aurora", "Aurora"}, {"silverblue", "Fedora Silverblue"},
      {"kinoite", "Fedora Kinoite"}, {"sericea", "Fedora Sway Atomic"},
      {"onyx", "Fedora Budgie Atomic"}, {"cosmic-atomic", "Fedora COSMIC Atomic"},
      {"endless", "Endless OS"}, {"chimeraos", "ChimeraOS"},
      {"opensuse-microos", "openSUSE MicroOS"}, {"opensuse-aeon", "openSUSE Aeon"},
      {"opensuse-kalpa", "openSUSE Kalpa"}, {"vanilla", "Vanilla OS"}
    };

    static string Home { get { return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile); } }
    /// <summary>
    /// An unset, empty or relative value falls back under the home directory, so
    /// XDG_CONFIG_HOME=cfg gives ~/.config.
    /// </summary>
    static string Xdg(string variable, string fallback) {
      string value = Environment.GetEnvironmentVariable(variable);
      return !String.IsNullOrEmpty(value) && Path.IsPathRooted(value) ? value
                                                                      : Path.Combine(Home, fallback);
    }
    public static string ConfigDir {
      get {
        return Windows
          ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ContainerName)
          : Path.Combine(Xdg("XDG_CONFIG_HOME", ".config"), ContainerName);
      }
    }
    public static string DataDir {
      get {
        return Windows ? ConfigDir : Path.Combine(Xdg("XDG_DATA_HOME", ".local/share"), ContainerName);
      }
    }

    // LocalApplicationData first, unless its path is not plain; then the
    // root of the system drive.
    public static string DefaultGameDir() {
      if (!Windows) return Path.Combine(DataDir, "game");
      // A profile path containing a space, a non-ASCII letter or a cmd metacharacter fails Plain
      // and sends the default to the system drive root instead.
      string first = Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), ContainerName);
      if (GameDir.Plain(first)) return first;
      string drive = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
      // GetPathRoot of the Windows folder gives the system drive, such as C:\; the literal is used
      // only when that comes back null.
      return Path.Combine(drive ?? @"C:\", ContainerName);
    }

    // Where the game runs Python off, and whether the tree can do it at all.
    public static string Python(GameDir g) {
      return Windows ? g.P(".toolchain", "msys64", "clang64", "bin", "python.exe") : "python3";
    }

    public static bool CanRunSetup(GameDir g) {
      // Setup can run when the toolchain's own Python exists or any python3 is on PATH.
      return !Windows || File.Exists(Python(g)) || Which("python3") != null;
    }

    public static Dictionary<string, string> PythonEnv(GameDir g) {
      Dictionary<string, string> variables = new Dictionary<string, string> {
        {"RAC1_LAUNCHER", "1"},
        {"PYTHONUNBUFFERED", "1"},
        {"PYTHONIOENCODING", "utf-8"},
        {"PYTHONUTF8", "1"}
      };
      if (Windows) {
        // The toolchain's clang64 bin goes first, so programs there are found before others of the
        // same name on PATH.
        variables["PATH"] = g.P(".toolchain", "msys64", "clang64", "bin") + ";" +
                            Environment.GetEnvironmentVariable("PATH");
        variables["MSYSTEM"] = null;
      }
      return variables;
    }

    public static string Which(string name) {
      // Non-empty PATH entries are tried in order; within each one the bare name is checked before
      // name.exe, so an extensionless file of that name wins.
      foreach (string dir in (Environment.GetEnvironmentVariable("PATH") ?? "")
                               .Split(Path.PathSeparator)) {
        if (dir == "") continue;
        string candidate = Path.Combine(dir, name);
        if (File.Exists(candidate)) return candidate;
        if (Windows && File.Exists(candidate + ".exe")) return candidate + ".exe";
      }
      return null;
    }

    public static void ReplaceLauncher(string exe, string fresh) {
      // Any earlier .old file is removed first, because File.Move fails when the destination
      // exists; the replaced launcher then stays beside the new one as exe.old.
      File.Delete(exe + ".old");
      File.Move(exe, exe + ".old");                        // running exe: moveable, not deletable
      File.Move(fresh, exe);
    }

    public static void OpenFolder(string dir) {
      Directory.CreateDirectory(dir);
      if (Windows) Process.Start(new ProcessStartInfo("explorer.exe", Quote(dir)));
      else Process.Start(new ProcessStartInfo("xdg-open", Quote(dir))
                         { UseShellExecute = false });
    }
    public static void OpenUrl(string url) {
      if (Windows) Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
      else Process.Start(new ProcessStartInfo("xdg-open", Quote(url)) { UseShellExecute = false });
    }
    public static void Trash(string file) {
      // The file goes to the Recycle Bin instead of being deleted, and a dialog appears only on
      // error.
      Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(
        file, Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
        Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
    }

    // One command-line argument, quoted by the Windows rules: backslashes
    // double only before a quote or the closing quote.
    public static string Quote(string s) {
      // A non-empty string without these characters passes as is; an empty string is quoted and
      // becomes two quote characters.
      if (s.Length > 0 && s.IndexOfAny(new[] { ' ', '\t', '"', '&', '(', ')', '\'' }) < 0)
        return s;
      StringBuilder sb = new StringBuilder("\"");
      int slashes = 0;
      foreach (char c in s) {
        // Backslashes are held back until the next character shows whether they precede a quote:
        // say "hi" becomes "say \"hi\"", and C:\a b\ becomes "C:\a b\\".
        if (c == '\\') { slashes++; continue; }
        if (c == '"') sb.Append('\\', slashes * 2 + 1);
        else          sb.Append('\\', slashes);
        slashes = 0;
        sb.Append(c);
      }
      sb.Append('\\', slashes * 2).Append('"');
      return sb.ToString();
    }

    public static string InstallLauncher(GameDir g, string runningExe, bool desktop) {
      string target = g.P(LauncherFile);
      // Full paths are compared case-insensitively, so a launcher already started from the game
      // directory is not copied onto itself.
      if (!String.Equals(Path.GetFullPath(target), Path.GetFullPath(runningExe),
                         StringComparison.OrdinalIgnoreCase)) {
        Directory.CreateDirectory(g.Dir);
        File.Copy(runningExe, target, true);
      }
      const string SHORTCUT_NAME = "Ratchet & Clank (rac1-native).lnk";
      // A Start menu shortcut is always written, and a desktop one only on request; both share the
      // name, target and working directory.
      WindowsShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),   SHORTCUT_NAME), target, g.Dir);
      if (desktop) WindowsShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), SHORTCUT_NAME), target, g.Dir);
      return target;
    }
    static void WindowsShortcut(string lnk, string target, string workDir) {
      BindingFlags invoke = BindingFlags.InvokeMethod;
      BindingFlags set = BindingFlags.SetProperty;
      // WScript.Shell is reached by late binding through its ProgID. Each shortcut property is set
      // by name, "target,0" picks the exe's first icon, and Save writes the .lnk file.
      Type shellType = Type.GetTypeFromProgID("WScript.Shell");
      object shell = Activator.CreateInstance(shellType);
      object link = shellType.InvokeMember("CreateShortcut", invoke, null, shell, new object[] { lnk });
      Type lt = link.GetType();
      lt.InvokeMember("TargetPath", set, null, link, new object[] { target });
      lt.InvokeMember("WorkingDirectory", set, null, link, new object[] { workDir });
      lt.InvokeMember("Description", set, null, link, new object[] { "Ratchet & Clank, the PC port (rac1-native)" });
      lt.InvokeMember("IconLocation", set, null, link, new object[] { target + ",0" });
      lt.InvokeMember("Save", invoke, null, link, null);
    }

    public static bool InContainer {
      get {
        return !Windows && (File.Exists("/run/.containerenv") ||
                            File.Exists("/.dockerenv") ||
                            !String.IsNullOrEmpty(Environment.GetEnvironmentVariable("CONTAINER_ID")));
      }
    }

    public static string ImmutableSystem() {
      if (Windows || InContainer) return null;
      Dictionary<string, string> data = new Dictionary<string, string>();
      try {
        // Lines are KEY=value with surrounding quotes stripped; a failed read leaves the map
        // empty, so every lookup gives an empty string.
        foreach (string line in File.ReadAllLines("/etc/os-release")) {
          int eq = line.IndexOf('=');
          if (eq > 0) data[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim().Trim('"', '\'');
        }
      } catch (Exception) {}
      string Get(string v) {
        return data.TryGetValue(v, out string x) ? (x ?? "") : "";
      }

      // ID and VARIANT_ID are checked first, then each ID_LIKE word, and the first id that matches
      // a table key returns that key's display name.
      List<string> ids = new List<string> { Get("ID").ToLowerInvariant(), Get("VARIANT_ID").ToLowerInvariant() };
      ids.AddRange(Get("ID_LIKE").ToLowerInvariant().Split(new[] { ' ' },
                                                           StringSplitOptions.RemoveEmptyEntries));
      foreach (string i in ids) {
        foreach (KeyValuePair<string, string> pair in ImmutableIds)
          if (i == pair.Key || i.StartsWith(pair.Key + "-")) return pair.Value;
      }
      string name = Get("NAME");
      // Without a known id, an ostree boot marker or a read-only /usr still counts, named by NAME
      // when it is set.
      if (File.Exists("/run/ostree-booted")) return String.IsNullOrEmpty(name) ? "an ostree system" : name;
      if (UsrReadOnly()) return String.IsNullOrEmpty(name) ? "a system with a read-only /usr" : name;
      return null;
    }
    // The longest mount entry covering /usr decides.
    static bool UsrReadOnly() {
      try {
        string anchor = null, options = null;
        foreach (string line in File.ReadAllLines("/proc/self/mounts")) {
          string[] f = line.Split(' ');
          if (f.Length < 4) continue;
          string mp = f[1];
          // Only /, /usr and ancestors of /usr are kept; ">=" lets a later entry for the same
          // mount point override an earlier one.
          if (mp == "/" || mp == "/usr" || "/usr".StartsWith(mp + "/")) {
            if (anchor == null || mp.Length >= anchor.Length) { anchor = mp; options = f[3]; }
          }
        }
        // ro must be a whole comma-separated option, so "errors=remount-ro" does not count.
        return options != null && options.Split(',').Contains("ro");
      } catch (Exception) { return false; }
    }

    public static string ContainerTool() {
      if (Windows) return null;
      // distrobox is chosen when both tools are on PATH.
      if (Which("distrobox") != null) return "distrobox";
      return Which("toolbox") != null ? "toolbox" : null;
    }

    public static ValueTuple<string, string> InContainerCommand(string tool, IEnumerable<string> argv) {
      // Each argument is quoted by Quote's rules and joined with spaces into the one argument
      // string passed to the tool.
      string command = string.Join(" ", argv.Select(Platform.Quote));
      return tool == "toolbox"
        ? new ValueTuple<string, string>("toolbox", "run -c rac1-native " + command)
        : new ValueTuple<string, string>("distrobox", "enter rac1-native -- " + command);
    }

    public static string ContainerPlayScript(GameDir g) {
      return g.P("play-in-container.sh");
    }
    public static void WriteContainerPlayScript(GameDir g, string tool) {
    }

    public static string PackageInstallCommand(string setupLine) {
      // Accepts only a whole line naming one of three sudo install commands, with package names
      // made of letters, digits, spaces and . + _ -; anything else gives null. For example, "sudo
      // dnf install cmake python3" becomes "dnf install -y cmake python3".
      Match m = Regex.Match(setupLine.Trim(), @"^sudo (apt install|dnf install|pacman -S --needed) ([a-zA-Z0-9.+_ -]+)$");
      if (!m.Success) return null;
      string packages = m.Groups[2].Value.Trim();
      switch (m.Groups[1].Value) {
        case "apt install": return "apt-get update && apt-get install -y " + packages;
        case "dnf install": return "dnf install -y " + packages;
        default:            return "pacman -S --needed --noconfirm " + packages;
      }
    }
  }
}
