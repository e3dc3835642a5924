/*
 * Gives each test a fresh temporary root and points XDG_CONFIG_HOME and XDG_DATA_HOME into it, so
 * settings, saves and the default game folder land there. P, Write and Zip build files under that
 * root, each creating parent folders first. RecordingView keeps what Controller reports so that
 * tests can assert on it. These environment variables are process-wide, which is why parallel test
 * runs are turned off.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Rac1Launcher.Tests {
  // A temporary folder that stands for the home folder: the launcher's settings and saves go there.
  public class Sandbox : IDisposable {
    /// <summary>
    /// A new GUID for each instance, so no two tests share a root.
    /// </summary>
    public readonly string Root = Path.Combine(Path.GetTempPath(), "rac1-test-" + Guid.NewGuid().ToString("N"));

    public Sandbox() {
      Directory.CreateDirectory(Root);
      Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
      Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
      // Clears a channel file override that a test may have set, so Channel falls back to the
      // config folder.
      Environment.SetEnvironmentVariable("RAC1_ADVANCED_FILE", null);
    }

    public string P(params string[] parts) {
      string path = Path.Combine(Root, Path.Combine(parts));
      // Creating the parent folder here means any path from P can be written at once.
      Directory.CreateDirectory(Path.GetDirectoryName(path));
      return path;
    }

    public string Write(string text, params string[] parts) {
      string path = P(parts);
      File.WriteAllText(path, text);
      return path;
    }

    public string Zip(string name, IDictionary<string, string> entries) {
      string zip = P(name);
      using (ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        foreach (KeyValuePair<string, string> entry in entries)
          using (StreamWriter writer = new StreamWriter(archive.CreateEntry(entry.Key).Open()))
            writer.Write(entry.Value);
      return zip;
    }

    public virtual void Dispose() {
      // An IOException while deleting is ignored, and the folder is then left in the temp folder.
      try { Directory.Delete(Root, true); } catch (IOException) { }
    }
  }

  // Controller's view, recording what it is told.
  class RecordingView : IView {
    /// <summary>
    /// StepDetail text also lands in Steps; the locks are needed because Runner hands lines over on
    /// its own threads.
    /// </summary>
    public readonly List<string> Steps = new List<string>();
    public readonly List<int> Percents = new List<int>();
    public readonly List<string> Lines = new List<string>();
    /// <summary>
    /// Every Ask is answered with this value, which is yes by default.
    /// </summary>
    public bool Answer = true;

    public void Step(string text) { lock (Steps) Steps.Add(text); }
    public void StepDetail(string text) { lock (Steps) Steps.Add(text); }
    public void Progress(int percent) { lock (Percents) Percents.Add(percent); }
    public void Log(string line) { lock (Lines) Lines.Add(line); }
    public bool Ask(string title, string text) { return Answer; }
  }
}
