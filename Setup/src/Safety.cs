/*
 * Computes lowercase SHA-256 hex digests, resolves slash-separated relative paths under a root,
 * checks pinned core files, and writes files atomically. Under rejects bad segment names, any
 * result outside the root, and reparse points on the root, its ancestors and every component of
 * the relative path. VerifyCore resolves each pin through Under and compares it with FileHash
 * output, so pins must use the same 64-character lowercase hex form.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace PelbeTec
{
    public static class Safety
    {
        /// <summary>
        /// BitConverter yields "AB-CD-…", so the dashes are stripped and the result lowercased to
        /// give 64 hex characters.
        /// </summary>
        public static string Hash(byte[] b) { using (var s = SHA256.Create()) return BitConverter.ToString(s.ComputeHash(b)).Replace("-", "").ToLowerInvariant(); }
        /// <summary>
        /// Hashes from a stream, so the file is never loaded into memory whole.
        /// </summary>
        public static string FileHash(string p) { using (var fs = File.OpenRead(p)) using (var s = SHA256.Create()) return BitConverter.ToString(s.ComputeHash(fs)).Replace("-", "").ToLowerInvariant(); }
        public static string Under(string root, string relative)
        {
            // Only forward slashes are accepted as separators, and the whole path is capped at 220
            // characters.
            if (string.IsNullOrWhiteSpace(relative) || relative.Length > 220 || relative.Contains("\\") || Path.IsPathRooted(relative)) throw new IOException("Invalid relative path");
            // Rejects empty segments (as in "a//b"), dot segments, trailing dots or spaces,
            // invalid characters and device names such as "nul" or "COM1.txt".
            foreach (var p in relative.Split('/'))
                if (p == "." || p == ".." || p.Length == 0 || p.EndsWith(".") || p.EndsWith(" ") || p.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || Regex.IsMatch(p, "^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])($|\\.)", RegexOptions.IgnoreCase)) throw new IOException("Unsafe path");
            // Normalises the root to exactly one trailing separator, so the prefix test below
            // rejects a sibling such as "C:\app2\x" for root "C:\app".
            var r = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var f = Path.GetFullPath(Path.Combine(r, relative.Replace('/', Path.DirectorySeparatorChar)));
            if (!f.StartsWith(r, StringComparison.OrdinalIgnoreCase)) throw new IOException("Path escapes installation");
            var current = Path.GetFullPath(root); string ancestor = current;
            // Reject links anywhere in the root's ancestry, not only the install root.
            while (!string.IsNullOrEmpty(ancestor)) {
                // Walks upward through GetDirectoryName until it returns null above the drive
                // root.
                if ((Directory.Exists(ancestor) || File.Exists(ancestor)) && (File.GetAttributes(ancestor) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Reparse installation ancestor");
                ancestor = Path.GetDirectoryName(ancestor);
            }
            if ((Directory.Exists(current) || File.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new IOException("Reparse installation root");
            foreach (var p in relative.Split('/'))
            {
                // Checks each cumulative prefix, so a link at "a" in "a/b.txt" is caught even when
                // "b.txt" does not exist yet.
                current = Path.Combine(current, p);
                if ((Directory.Exists(current) || File.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Reparse path denied");
            }
            return f;
        }
        /// <summary>
        /// A missing file or any hash difference throws; an empty pin set passes.
        /// </summary>
        public static void VerifyCore(string root, IDictionary<string,string> pins) { foreach (var kv in pins) { var p = Under(root, kv.Key); if (!File.Exists(p) || FileHash(p) != kv.Value) throw new IOException("Повреждён файл ядра: " + kv.Key + ". Установите проверенную версию NORNEREN CS."); } }
        public static void WriteAtomic(string path, byte[] data)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The temporary file sits beside the target with a GUID suffix, so Replace or Move
            // stays in one directory.
            var t=path+".norneren-new-"+Guid.NewGuid().ToString("N"); File.WriteAllBytes(t,data);
            // File.Replace needs an existing destination; a new target is moved into place.
            if (File.Exists(path)) File.Replace(t,path,null); else File.Move(t,path);
        }
    }
}
