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

        /// <summary>A package for norneren/version.json, signed with the test's own key.</summary>
        internal static string Package(int build, string fromSha256 = null, string path = "norneren/version.json", string blob = "version.bin")
        {
            var manifest = new ReleaseManifest { build = build, version = "1.0.3", files = new[] { new ReleaseFile { path = path, blob = blob, sha256 = Safety.Hash(Version), fromSha256 = fromSha256, size = Version.Length } } };
            string package = InstallTests.NewFolder();
            Directory.CreateDirectory(package);
            byte[] bytes = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(manifest));
            File.WriteAllBytes(Path.Combine(package, "manifest.json"), bytes);
            File.WriteAllText(Path.Combine(package, "manifest.sig"), Convert.ToBase64String(Key.SignData(bytes, "SHA256")));
            File.WriteAllBytes(Path.Combine(package, "version.bin"), Version);
            return package;
        }

        /// <summary>An install folder with one file of its own, "hl.exe", pinned as core.</summary>
        internal static UpdateEngine Engine(out string root)
        {
            root = InstallTests.NewFolder();
            Directory.CreateDirectory(root);
            File.WriteAllText(Path.Combine(root, "hl.exe"), "game");
            var pins = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { { "hl.exe", Safety.FileHash(Path.Combine(root, "hl.exe")) } };
            return new UpdateEngine(root, pins, BuildPolicy.Owned, Key.ToXmlString(false));
        }

        [Fact]
        public void ApplyUpdateInstallsTheFileAndRecordsTheRelease()
        {
            string root;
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
            var socket = new TcpListener(IPAddress.Loopback, 0);
            socket.Start();
            int port = ((IPEndPoint)socket.LocalEndpoint).Port;
            socket.Stop();
            string package = Package(125);
            var served = new List<string>();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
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
            try { Assert.Equal(error, Assert.Throws<IOException>(() => UpdateTransport.Apply(new Uri(string.Format(origin, port)), true)).Message); }
            finally { listener.Close(); }
            lock (served) Assert.Equal(requests, served.Count);
        }
    }
}
