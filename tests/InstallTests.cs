extern alias setup;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Web.Script.Serialization;
using Xunit;
using Setup = setup::PelbeTec;

namespace PelbeTec.Tests
{
    public class InstallTests
    {
        internal static string NewFolder() { return Path.Combine(Path.GetTempPath(), "norneren-test-" + Guid.NewGuid().ToString("N")); }

        internal static Setup.InstalledFile[] Manifest()
        {
            using (Stream m = typeof(Setup.InstalledFile).Assembly.GetManifestResourceStream("FileManifest"))
                return new JavaScriptSerializer().Deserialize<Setup.InstalledFile[]>(new StreamReader(m).ReadToEnd());
        }

        internal static string Installed()
        {
            string root = NewFolder();
            typeof(Setup.InstalledFile).Assembly.GetType("PelbeTec.SetupProgram").GetMethod("Install", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { root, null });
            return root;
        }

        [Fact]
        public void SetupInstallsThePayloadAndItsRecord()
        {
            string root = Installed();
            Setup.InstalledFile[] files = Manifest();
            Assert.Equal(new[] { "NORNEREN CS.exe", "Uninstall.exe" }, Array.ConvertAll(files, f => f.path));
            foreach (Setup.InstalledFile f in files)
                Assert.Equal(f.sha256, Setup.Safety.FileHash(Path.Combine(root, f.path)));
            Assert.True(File.Exists(Path.Combine(root, "norneren/installed.json")));
            Directory.Delete(root, true);
        }

        [Fact]
        public void UninstallKeepsTheChangedFileAndRemovesTheRest()
        {
            string root = Installed();
            File.AppendAllText(Path.Combine(root, "NORNEREN CS.exe"), "changed");
            var start = new ProcessStartInfo(Path.Combine(root, "Uninstall.exe"), "--remove \"" + root + "\"") { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = root };
            using (Process process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal("UNINSTALL=PASS MODIFIED_FILES_PRESERVED=1", output.Trim());
                Assert.Equal(0, process.ExitCode);
            }
            Assert.True(File.Exists(Path.Combine(root, "NORNEREN CS.exe")));
            Assert.False(File.Exists(Path.Combine(root, "Uninstall.exe")));
            Directory.Delete(root, true);
        }
    }
}
