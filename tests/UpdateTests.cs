/*
 * Tests UpdateEngine and UpdateTransport with packages signed by a 2048-bit RSA key created once
 * per test run. Engine hands that key's public XML to UpdateEngine. Package writes manifest.json,
 * a base64 signature of its exact bytes in manifest.sig, and one blob file per row. Engine makes
 * an install folder whose only file, hl.exe, is pinned as core. The tests cover applying a
 * release, signature and ownership checks on the manifest, refused lower or repeated builds, files
 * changed by the user, and rollback after an interrupted apply.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

namespace PelbeTec.Tests
{
    public class UpdateTests
    {
        internal static readonly RSACryptoServiceProvider Key = new RSACryptoServiceProvider(2048);
        internal static readonly byte[] Version = Encoding.UTF8.GetBytes("{\"version\":\"1.0.3\"}");

        /// <summary>A manifest row whose blob holds Version.</summary>
        internal static ReleaseFile Row(string path = "norneren/version.json", string fromSha256 = null)
        {
            // Size is the byte length of Version, which is 19 bytes for {"version":"1.0.3"}.
            return new ReleaseFile { path = path, sha256 = Safety.Hash(Version), fromSha256 = fromSha256, size = Version.Length };
        }

        /// <summary>A package signed with the test's own key; each row's blob defaults to f{index}.bin holding Version.</summary>
        internal static string Package(int build, params ReleaseFile[] files)
        {
            if (files.Length == 0) files = new[] { Row() };
            string package = InstallTests.NewFolder();
            Directory.CreateDirectory(package);
            for (int i = 0; i < files.Length; i++)
            {
                // A blob name is filled in only when the row has none. The file written is always
                // f{i}.bin, so a row given another blob name points at a file that is not in the
                // package.
                files[i].blob = files[i].blob ?? "f" + i + ".bin";
                File.WriteAllBytes(Path.Combine(package, "f" + i + ".bin"), Version);
            }
            byte[] bytes = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new ReleaseManifest { build = build, version = "1.0.3", files = files }));
            File.WriteAllBytes(Path.Combine(package, "manifest.json"), bytes);
            // SignData with "SHA256" signs the manifest bytes exactly as written, so any later
            // change to manifest.json breaks the signature.
            File.WriteAllText(Path.Combine(package, "manifest.sig"), Convert.ToBase64String(Key.SignData(bytes, "SHA256")));
            return package;
        }

        /// <summary>An install folder with one file of its own, "hl.exe", pinned as core.</summary>
        internal static UpdateEngine Engine(out string root)
        {
            root = InstallTests.NewFolder();
            Directory.CreateDirectory(root);
            File.WriteAllText(Path.Combine(root, "hl.exe"), "game");
            // Pins are compared without regard to case.
            var pins = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { { "hl.exe", Safety.FileHash(Path.Combine(root, "hl.exe")) } };
            return new UpdateEngine(root, pins, BuildPolicy.Owned, Key.ToXmlString(false));
        }

        [Fact]
        public void ApplyUpdateInstallsTheFileAndRecordsTheRelease()
        {
            string root;
            // Build 125 is above Program.ClientBuild, which the launcher tests show is 124, so the
            // release is applied.
            Engine(out root).ApplyLocal(Package(125), Program.ClientBuild);
            Assert.Equal(Version, File.ReadAllBytes(Path.Combine(root, "norneren/version.json")));
            var release = new JavaScriptSerializer().Deserialize<ReleaseManifest>(File.ReadAllText(Path.Combine(root, ".norneren/release.json")));
            Assert.Equal(125, release.build);
            Assert.Equal("1.0.3", release.version);
        }

        [Theory]
        [InlineData("http://127.0.0.1:{0}/", "Подпись обновления неверна.", 2)]
        [InlineData("http://localhost:{0}/", "Untrusted update URL", 0)]
        [InlineData("https://127.0.0.1:{0}/", "Untrusted update URL", 0)]
        [InlineData("http://user@127.0.0.1:{0}/", "Untrusted update URL", 0)]
        public void UpdateFromLoopbackStopsAtTheMakersSignature(string origin, string error, int requests)
        {
            // Binding to port 0 and stopping at once yields a port that was free a moment ago,
            // which the HTTP listener then takes.
            var socket = new TcpListener(IPAddress.Loopback, 0);
            socket.Start();
            int port = ((IPEndPoint)socket.LocalEndpoint).Port;
            socket.Stop();
            string package = Package(125);
            var served = new List<string>();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            // A background thread serves each requested path from the package folder and records
            // it. When the listener is closed, GetContext throws and the empty catch ends the
            // loop.
            new Thread(delegate()
            {
                try
                {
                    while (true)
                    {
                        HttpListenerContext context = listener.GetContext();
                        lock (served) served.Add(context.Request.Url.AbsolutePath);
                        byte[] body = File.ReadAllBytes(Path.Combine(package, context.Request.Url.AbsolutePath.TrimStart('/')));
                        context.Response.ContentLength64 = body.Length;
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                }
                catch { }
            }) { IsBackground = true }.Start();
            // UpdateTransport.Apply is given no key by the test, so a package signed with the test
            // key passes the URL check but is refused at the signature.
            try { Assert.Equal(error, Assert.Throws<IOException>(() => UpdateTransport.Apply(new Uri(string.Format(origin, port)), true)).Message); }
            finally { listener.Close(); }
            // The loopback IP literal is served two requests before the signature refusal. The
            // localhost name, https and userinfo forms are refused as untrusted before any request
            // is made.
            lock (served) Assert.Equal(requests, served.Count);
        }

        [Theory]
        [InlineData("signature", "Подпись обновления неверна.")]
        [InlineData("owned", "Update file is not NORNEREN-owned")]
        [InlineData("blob", "Invalid payload descriptor")]
        [InlineData("sha256", "Invalid payload descriptor")]
        public void ReadManifestRefusesWhatTheMakerDidNotSignOrOwn(string fault, string error)
        {
            // An "owned" case lists a path that BuildPolicy.Owned does not accept.
            ReleaseFile row = Row(fault == "owned" ? "norneren/other.txt" : "norneren/version.json");
            if (fault == "blob") row.blob = "version.txt";
            // An upper-case hex hash is refused as an invalid descriptor, so hashes must be
            // lower-case.
            if (fault == "sha256") row.sha256 = row.sha256.ToUpperInvariant();
            string package = Package(125, row);
            if (fault == "signature") File.AppendAllText(Path.Combine(package, "manifest.json"), " ");
            string root;
            Assert.Equal(error, Assert.Throws<IOException>(() => Engine(out root).ReadManifest(package)).Message);
        }

        [Theory]
        [InlineData(124, 0)]
        [InlineData(126, 130)]
        public void ApplyRefusesABuildNotAboveTheCurrentOrRecordedOne(int build, int recorded)
        {
            string root;
            UpdateEngine engine = Engine(out root);
            // The recorded build 130 is above the package's 126, so the package is refused even
            // though 126 is above the client's 124.
            if (recorded > 0) Safety.WriteAtomic(Path.Combine(root, ".norneren/release.json"), Encoding.UTF8.GetBytes("{\"build\":" + recorded + ",\"version\":\"9\"}"));
            // Build 124 equals the current build, so it counts as a replay and nothing is written.
            Assert.Equal("Update downgrade or replay rejected", Assert.Throws<IOException>(() => engine.ApplyLocal(Package(build), 124)).Message);
            Assert.False(File.Exists(Path.Combine(root, "norneren/version.json")));
        }

        [Fact]
        public void ApplyRefusesATargetThatIsNotAtItsFromHash()
        {
            string root;
            UpdateEngine engine = Engine(out root);
            Safety.WriteAtomic(Path.Combine(root, "norneren/version.json"), Encoding.UTF8.GetBytes("edited"));
            // The target's hash is not the row's fromSha256, so the apply is refused and the
            // message names the file, which keeps its edited content.
            Assert.Equal("Файл изменён пользователем: norneren/version.json", Assert.Throws<IOException>(() => engine.ApplyLocal(Package(125, Row(fromSha256: Safety.Hash(Encoding.UTF8.GetBytes("old")))), 124)).Message);
            Assert.Equal("edited", File.ReadAllText(Path.Combine(root, "norneren/version.json")));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void InterruptedApplyRollsBackButLeavesANewerWriteAlone(bool newerWrite)
        {
            string root;
            UpdateEngine engine = Engine(out root);
            string replaced = Path.Combine(root, "norneren/version.json"), created = Path.Combine(root, "norneren/NOTICE.txt");
            Safety.WriteAtomic(replaced, Encoding.UTF8.GetBytes("old"));
            // AfterApply receives the index of each applied file and throws after the second one.
            // In the newerWrite case the replaced file is rewritten first, and rollback must then
            // leave that newer content.
            engine.AfterApply = i => { if (i == 1) { if (newerWrite) File.WriteAllText(replaced, "third"); throw new IOException("interrupted"); } };
            Assert.Equal("interrupted", Assert.Throws<IOException>(() => engine.ApplyLocal(Package(125, Row(fromSha256: Safety.FileHash(replaced)), Row("norneren/NOTICE.txt")), 124)).Message);
            // Rollback restores "old" unless a newer write happened, deletes the newly created
            // file, and leaves no release record.
            Assert.Equal(newerWrite ? "third" : "old", File.ReadAllText(replaced));
            Assert.False(File.Exists(created));
            Assert.False(File.Exists(Path.Combine(root, ".norneren/release.json")));
        }
    }
}
