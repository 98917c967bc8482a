/*
 * Downloads a release from an update directory and hands it to the update engine. Apply fetches
 * the manifest and signature into a per-attempt folder and lets the engine read them. It stops if
 * the build is not newer, else downloads and checks each listed blob and applies the folder. All
 * Fetch calls of one Apply share one stopwatch, giving the attempt a five-second budget.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;

namespace PelbeTec
{
    internal static class UpdateTransport
    {
        internal const string Channel = "https://files.cs-updates.example/client/updates/gsclient/stable/";

        private static byte[] Fetch(Uri uri, int limit, bool local, Stopwatch budget)
        {
            bool safe = local
                ? uri.Scheme == "http" && uri.Host == "127.0.0.1"
                : uri.Scheme == "https" && uri.Host == "files.cs-updates.example" && uri.Port == 443;
            if (uri.UserInfo != "" || !safe) throw new IOException("Untrusted update URL");
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            request.AllowAutoRedirect = false;
            request.Timeout = 3000;
            request.ReadWriteTimeout = 3000;
            request.UserAgent = "NORNEREN-CS-Updater/1.1";
            // The budget spans the attempt: with 4200 ms spent, the timer aborts this request
            // after 800 ms, which surfaces as a WebException.
            int remaining = 5000 - (int)budget.ElapsedMilliseconds;
            if (remaining <= 0) throw new WebException("Startup update deadline reached");
            using (Timer timeout = new Timer(delegate { request.Abort(); }, null, remaining, Timeout.Infinite))
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                // A missing length reads as -1 and passes here; the loop below enforces the limit
                // on the bytes actually read.
                if (response.StatusCode != HttpStatusCode.OK || response.ContentLength > limit) throw new IOException("Update response rejected");
                using (Stream input = response.GetResponseStream()) using (MemoryStream output = new MemoryStream())
                {
                    byte[] buffer = new byte[32768];
                    int count;
                    while ((count = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        // Checked before writing: with limit 2048, a read bringing the total to
                        // 2049 throws.
                        if (output.Length + count > limit) throw new IOException("Update download exceeds limit");
                        output.Write(buffer, 0, count);
                    }
                    return output.ToArray();
                }
            }
        }

        internal static bool Apply(Uri origin, bool local)
        {
            Stopwatch budget = Stopwatch.StartNew();
            // Names resolve relative to origin, which keeps its last segment only with a trailing
            // slash: /a/b/ plus manifest.json gives /a/b/manifest.json, while /a/b gives
            // /a/manifest.json.
            if (!origin.AbsolutePath.EndsWith("/")) throw new IOException("Invalid update directory");
            // Each attempt gets its own GUID-named directory, so a failed or partial download
            // cannot mix with another attempt's files. It is removed when the attempt ends.
            string transaction = Safety.Under(Program.Root, ".norneren/downloads/" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(transaction);
            try
            {
                File.WriteAllBytes(Path.Combine(transaction, "manifest.json"), Fetch(new Uri(origin, "manifest.json"), 131072, local, budget));
                File.WriteAllBytes(Path.Combine(transaction, "manifest.sig"), Fetch(new Uri(origin, "manifest.sig"), 2048, local, budget));
                UpdateEngine engine = Program.Engine();
                ReleaseManifest manifest = engine.ReadManifest(transaction);
                // Equal builds count as current: with 124 installed, a manifest of build 124
                // returns false before any blob is fetched.
                if (manifest.build <= Program.Build()) return false;
                foreach (ReleaseFile file in manifest.files)
                {
                    byte[] blob = Fetch(new Uri(origin, file.blob), (int)file.size, local, budget);
                    // The declared size caps the download, and both size and hash must match
                    // before the blob is written.
                    if (blob.LongLength != file.size || Safety.Hash(blob) != file.sha256) throw new IOException("Update hash mismatch");
                    File.WriteAllBytes(Safety.Under(transaction, file.blob), blob);
                }
                engine.ApplyLocal(transaction, Program.Build());
                return true;
            }
            finally { try { Directory.Delete(transaction, true); } catch { } }
        }
    }
}
