using System;
using System.IO;
using System.Security.Cryptography;

namespace Rac1Launcher {
  // Hashed from a stream: the disc image is too large to read whole.
  static class Hash {
    public static string Sha256(string file) {
      using (SHA256 sha = SHA256.Create())
      using (FileStream input = File.OpenRead(file))
        return BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "").ToLowerInvariant();
    }
  }
}
