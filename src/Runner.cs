using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace Rac1Launcher {
  // Runs one program at a time, with no shell and no window, its output handed on line by line.
  sealed class Runner : IDisposable {
    readonly object gate = new object();
    readonly object lines = new object();       // one onLine call at a time
    Process process;

    public bool Cancelled { get; private set; }
    public Action OnCancel;

    /// <summary>
    /// The exit code once the program has ended and all its output is read; -1 when cancelled
    /// before it started. An env entry with a null value removes that variable.
    /// </summary>
    public int Run(string file, string arguments, string workingDir, IDictionary<string, string> env,
                   Action<string> onLine, Encoding encoding) {
      ProcessStartInfo psi = new ProcessStartInfo(file, arguments) {
        WorkingDirectory = workingDir, UseShellExecute = false, CreateNoWindow = true,
        RedirectStandardOutput = true, RedirectStandardError = true
      };
      if (encoding != null) { psi.StandardOutputEncoding = encoding; psi.StandardErrorEncoding = encoding; }
      if (env != null)
        foreach (KeyValuePair<string, string> pair in env) {
          if (pair.Value == null) psi.EnvironmentVariables.Remove(pair.Key);
          else psi.EnvironmentVariables[pair.Key] = pair.Value;
        }
      Process p;
      lock (gate) {
        if (Cancelled) return -1;
        p = process = Process.Start(psi);
      }
      try {
        Thread error = new Thread(() => Pump(p.StandardError, onLine)) { IsBackground = true };
        error.Start();
        Pump(p.StandardOutput, onLine);
        error.Join();
        p.WaitForExit();
        return p.ExitCode;
      } finally {
        lock (gate) process = null;
        p.Dispose();
      }
    }

    void Pump(StreamReader reader, Action<string> onLine) {
      string line;
      while ((line = reader.ReadLine()) != null)
        lock (lines) onLine(line);
    }

    public void Cancel() {
      lock (gate) Cancelled = true;
      OnCancel?.Invoke();
      Kill();
    }

    void Kill() {
      lock (gate) {
        try { if (process != null && !process.HasExited) process.Kill(); }
        catch (Exception) { }
      }
    }

    public void Dispose() { Kill(); }
  }
}
