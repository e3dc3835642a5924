/*
 * Talks to the GitHub REST API for the project's repository. It fetches the latest release, with
 * its tag, version, notes, launcher asset URL and digest, and it fetches the dev branch head
 * commit. It also streams a download with progress reports and cancellation. Answers are not
 * parsed as JSON documents; regular expressions pull out single string fields. Every request is
 * built by Request, so all requests share headers and timeouts, and RAC1_GITHUB can redirect both
 * hosts.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Rac1Launcher {
  static class GitHub {
    public const string Repo = "SybeRel/rac1-native-game";
    public static string Api  { get { return Address("https://api.github.com") + "/repos/" + Repo; } }
    public static string Page { get { return Address("https://github.com") + "/" + Repo; } }
    public const string DevBranch = "dev";

    static GitHub() {
      // .NET 4.8 on 7 offers TLS 1.0 alone until someone says otherwise.
      ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
    }

    // A non-empty RAC1_GITHUB (scheme, host and port) stands in for GitHub's own address.
    static string Address(string github) {
      string fromEnv = Environment.GetEnvironmentVariable("RAC1_GITHUB");
      return string.IsNullOrEmpty(fromEnv) ? github : fromEnv.TrimEnd('/');
    }

    static HttpWebRequest Request(string url) {
      HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
      request.UserAgent = "rac1-native-launcher";
      request.Accept = "application/vnd.github+json";
      // Timeout bounds getting the response, while ReadWriteTimeout bounds each read of the body,
      // so a long download continues as long as data keeps arriving.
      request.Timeout = 20000;
      request.ReadWriteTimeout = 30000;
      request.AutomaticDecompression = DecompressionMethods.GZip |
                                       DecompressionMethods.Deflate;
      return request;
    }

    public class Release {
      public string Tag = "";
      public Version Version;
      public string Notes = "";
      public string LauncherUrl;                // the rac1-launcher.exe asset
      public string LauncherSha256;             // GitHub's own digest, when it has one
    }

    public static Release Latest() {
      string body;
      using (WebResponse response = Request(Api + "/releases/latest").GetResponse())
      using (StreamReader reader = new StreamReader(response.GetResponseStream(),
                                                    Encoding.UTF8))
        body = reader.ReadToEnd();

      Release release = new Release();
      release.Tag = JsonString(body, "tag_name") ?? "";
      // The first three-part number anywhere in the tag is taken, so "v1.4.2-beta" gives 1.4.2; a
      // tag without one leaves Version null.
      Match version = Regex.Match(release.Tag, @"(\d+)\.(\d+)\.(\d+)");
      if (version.Success) release.Version = new Version(version.Value);
      release.Notes = JsonString(body, "body") ?? "";

      // The match is the first download URL in the body that ends in "/" plus the launcher asset
      // name.
      Match asset = Regex.Match(body, "\"browser_download_url\"\\s*:\\s*\"([^\"]*/" +
        Regex.Escape(Platform.LauncherAsset) + ")\"");
      if (asset.Success) {
        release.LauncherUrl = asset.Groups[1].Value;
        // Not "the last digest before the URL": a release's next asset's
        // digest would match as well. This object's own, where there is one.
        int start = body.LastIndexOf("\"browser_download_url\"",
                                     Math.Max(0, asset.Index - 1), StringComparison.Ordinal);
        Match digest = Regex.Match(
          body.Substring(start < 0 ? 0 : start + 1, asset.Index - (start < 0 ? 0 : start + 1)),
          "\"digest\"\\s*:\\s*\"sha256:([0-9a-fA-F]{64})\"");
        if (digest.Success) release.LauncherSha256 = digest.Groups[1].Value.ToLowerInvariant();
      }
      if (release.Tag == "") throw new InvalidDataException("GitHub's answer has no release tag");
      return release;
    }

    // The dev branch head, compared against what the tree was installed from.
    public static string DevCommit() {
      string body;
      using (WebResponse response = Request(Api + "/commits/" + DevBranch).GetResponse())
      using (StreamReader reader = new StreamReader(response.GetResponseStream(),
                                                    Encoding.UTF8))
        body = reader.ReadToEnd();
      string sha = JsonString(body, "sha");
      if (String.IsNullOrEmpty(sha))
        throw new InvalidDataException("GitHub's answer has no commit");
      return sha;
    }

    // Just the strings: everything the launcher reads above is one.
    static string JsonString(string json, string key) {
      // The value may hold any character except a quote or a backslash, or a backslash followed by
      // any one character, so escaped quotes stay inside it; only the key's first occurrence in
      // the body counts.
      Match m = Regex.Match(json, "\"" + Regex.Escape(key) + "\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
      if (!m.Success) return null;
      return Regex.Replace(m.Groups[1].Value, @"\\(u[0-9a-fA-F]{4}|.)", e => {
        string c = e.Groups[1].Value;
        switch (c[0]) {
          case 'n': return "\n";
          case 'r': return "\r";
          case 't': return "\t";
          case 'u': return ((char)Convert.ToInt32(c.Substring(1), 16)).ToString();
          default: return c;
        }
      });
    }

    public static void Download(string url, string file, Action<long, long> progress,
                                CancellationToken cancel) {
      HttpWebRequest request = Request(url);
      request.Accept = "*/*";
      using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
      using (Stream source = response.GetResponseStream())
      using (FileStream target = File.Create(file)) {
        long total = response.ContentLength;
        long done = 0;
        byte[] buffer = new byte[64 * 1024];
        int n;
        while ((n = source.Read(buffer, 0, buffer.Length)) > 0) {
          // Cancellation is checked after each read and before writing, so it takes effect within
          // one 64 KiB block, and the bytes already written stay in the file.
          cancel.ThrowIfCancellationRequested();
          target.Write(buffer, 0, n);
          done += n;
          progress(done, total);
        }
      }
    }
  }
}
