/*
 * Starts the servers that the GitHub tests talk to and finds the checkout's stubs folder.
 * GitHubStandIn runs stubs/github/server.py as a child process, while FixedReplies answers from a
 * dictionary inside this process. Each one puts its address into RAC1_GITHUB on start and clears
 * it on Dispose, so only one of them should be live at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Rac1Launcher.Tests {
  static class Repo {
    // The checkout, found above the test assembly.
    public static string Root {
      get {
        // Walks up from the test assembly's folder until a folder holds stubs; TrimEnd drops the
        // trailing /, so GetDirectoryName goes up a level instead of only removing the slash.
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
        return dir;
      }
    }
    public static string Stub(params string[] parts) { return Path.Combine(Root, "stubs", Path.Combine(parts)); }
  }

  // stubs/github/server.py on a free port, with RAC1_GITHUB pointing at it.
  sealed class GitHubStandIn : IDisposable {
    readonly Process server;

    public GitHubStandIn(string tag, string devSha, string launcher) {
      var psi = new ProcessStartInfo("python3", string.Format(
        "\"{0}\" --port 0 --tag {1} --dev-sha {2} --tree \"{3}\" --launcher \"{4}\"",
        Repo.Stub("github", "server.py"), tag, devSha, Repo.Stub("game"), launcher)) {
        UseShellExecute = false, RedirectStandardOutput = true };
      server = Process.Start(psi);
      string first = server.StandardOutput.ReadLine();
      Environment.SetEnvironmentVariable("RAC1_GITHUB", first.Substring(first.IndexOf("http://")));
    }

    public void Dispose() {
      Environment.SetEnvironmentVariable("RAC1_GITHUB", null);
      // An InvalidOperationException from a process that has already exited is ignored.
      try { server.Kill(); server.WaitForExit(); } catch (InvalidOperationException) { }
    }
  }

  // A server that answers every path it is given with that body, for replies GitHub might give.
  sealed class FixedReplies : IDisposable {
    readonly HttpListener listener = new HttpListener();
    public readonly string Address;

    public FixedReplies(Dictionary<string, byte[]> replies) {
      // Binding port 0 on a throwaway TcpListener yields a free port, which is then released for
      // HttpListener to take.
      var probe = new TcpListener(IPAddress.Loopback, 0);
      probe.Start();
      Address = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
      probe.Stop();
      listener.Prefixes.Add(Address + "/");
      listener.Start();
      new Thread(() => {
        try {
          while (true) {
            HttpListenerContext c = listener.GetContext();
            byte[] body;
            // Unknown paths get 404 with an empty JSON object as the body; replies is looked up on
            // each request, so a test may change it while the server runs.
            c.Response.StatusCode = replies.TryGetValue(c.Request.Url.AbsolutePath, out body) ? 200 : 404;
            body = body ?? Encoding.UTF8.GetBytes("{}");
            c.Response.ContentLength64 = body.Length;
            c.Response.OutputStream.Write(body, 0, body.Length);
            c.Response.Close();
          }
        } catch (Exception) { }
      }) { IsBackground = true }.Start();
      Environment.SetEnvironmentVariable("RAC1_GITHUB", Address);
    }

    public void Dispose() {
      Environment.SetEnvironmentVariable("RAC1_GITHUB", null);
      listener.Close();
    }
  }
}
