/*
 * Tests the installer and uninstaller from the setup assembly, reached through the extern alias,
 * and checks the launcher's own Safety helpers against the setup copies. Some tests install the
 * real embedded payload by calling the private SetupProgram.Install through reflection, and read
 * the FileManifest resource to learn each file's expected hash. Others drive InstallEngine
 * directly with small in-memory zips in which every entry holds its own name, so Listed can
 * compute each manifest row. Each test works in its own folder from NewFolder, so tests share
 * nothing on disk.
 */
extern alias setup;
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;
using Setup = setup::PelbeTec;

namespace PelbeTec.Tests
{
    public class InstallTests
    {
        /// <summary>
        /// A GUID in "N" form (32 hex digits, no dashes) makes each name unique. The folder is only
        /// named, not created, so tests can also install into a folder that does not exist yet.
        /// </summary>
        internal static string NewFolder() { return Path.Combine(Path.GetTempPath(), "norneren-test-" + Guid.NewGuid().ToString("N")); }

        internal static Setup.InstalledFile[] Manifest()
        {
            // Reads the manifest embedded in the setup assembly under the resource name
            // FileManifest and deserializes it into InstalledFile rows, which supply each file's
            // path and expected sha256.
            using (Stream m = typeof(Setup.InstalledFile).Assembly.GetManifestResourceStream("FileManifest"))
                return new JavaScriptSerializer().Deserialize<Setup.InstalledFile[]>(new StreamReader(m).ReadToEnd());
        }

        internal static string Installed()
        {
            string root = NewFolder();
            // Install is private and static, so it is looked up with NonPublic binding and invoked
            // with a null target. It takes the root and a second argument, which is passed as null
            // here.
            typeof(Setup.InstalledFile).Assembly.GetType("PelbeTec.SetupProgram").GetMethod("Install", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { root, null });
            return root;
        }

        [Fact]
        public void SetupInstallsThePayloadAndItsRecord()
        {
            string root = Installed();
            Setup.InstalledFile[] files = Manifest();
            // The payload must list exactly these two files, in this order.
            Assert.Equal(new[] { "NORNEREN CS.exe", "Uninstall.exe" }, Array.ConvertAll(files, f => f.path));
            foreach (Setup.InstalledFile f in files)
                Assert.Equal(f.sha256, Setup.Safety.FileHash(Path.Combine(root, f.path)));
            // Besides the payload, install writes a record at norneren/installed.json, which
            // ValidateInstallation and Uninstall read later.
            Assert.True(File.Exists(Path.Combine(root, "norneren/installed.json")));
            Directory.Delete(root, true);
        }

        [Fact]
        public void UninstallKeepsTheChangedFileAndRemovesTheRest()
        {
            string root = Installed();
            // Appending text makes this file's hash differ from the recorded one, so the
            // uninstaller must treat it as changed and keep it.
            File.AppendAllText(Path.Combine(root, "NORNEREN CS.exe"), "changed");
            // The uninstaller runs as its own process with stdout redirected so its one-line
            // summary can be checked. The root is quoted because a temp path may contain spaces.
            var start = new ProcessStartInfo(Path.Combine(root, "Uninstall.exe"), "--remove \"" + root + "\"") { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = root };
            using (Process process = Process.Start(start))
            {
                // Output is read to the end before WaitForExit, so a child that fills the
                // redirected pipe cannot block while the test waits for it to exit.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal("UNINSTALL=PASS MODIFIED_FILES_PRESERVED=1", output.Trim());
                Assert.Equal(0, process.ExitCode);
            }
            Assert.True(File.Exists(Path.Combine(root, "NORNEREN CS.exe")));
            // After it exits, the uninstaller's own file is gone while the changed executable
            // stays.
            Assert.False(File.Exists(Path.Combine(root, "Uninstall.exe")));
            Directory.Delete(root, true);
        }

        static MemoryStream Zip(params string[] names)
        {
            var stream = new MemoryStream();
            // leaveOpen is true, so the MemoryStream stays usable after the archive is disposed;
            // disposing the archive is what writes the zip's central directory.
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
                foreach (string name in names)
                    using (var writer = new StreamWriter(zip.CreateEntry(name).Open())) writer.Write(name);
            // The stream is rewound so the installer reads the archive from its start.
            stream.Position = 0;
            return stream;
        }

        /// <summary>A manifest row for an entry written by Zip, whose content is its own name.</summary>
        static Setup.InstalledFile Listed(string name)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(name);
            // The size is the UTF-8 byte count of the name; for example, "a.txt" gives 5.
            return new Setup.InstalledFile { path = name, sha256 = Setup.Safety.Hash(bytes), size = bytes.Length };
        }

        /// <summary>
        /// Returns an empty array for a missing folder, so a test can assert that a refused install
        /// created nothing at all, not even the root.
        /// </summary>
        static string[] Files(string root) { return Directory.Exists(root) ? Directory.GetFiles(root, "*", SearchOption.AllDirectories) : new string[0]; }

        [Theory]
        [InlineData("/nrn-q", "Выберите отдельную папку NORNEREN CS.")]
        [InlineData(null, "Папка не пуста.")]
        public void InstallRefusesAShortOrUsedFolderBeforeWriting(string root, string error)
        {
            string kept = null;
            // The null case makes an existing folder that holds one user file. Refusal must then
            // leave keep.txt as the only file. The "/nrn-q" case instead expects refusal of a path
            // too short to be a dedicated folder.
            if (root == null) { root = NewFolder(); Directory.CreateDirectory(root); File.WriteAllText(kept = Path.Combine(root, "keep.txt"), "mine"); }
            var e = Assert.Throws<IOException>(() => Setup.InstallEngine.Install(Zip("a.txt"), root, new[] { Listed("a.txt") }, null));
            Assert.StartsWith(error, e.Message);
            // Expects no files for the short path and exactly keep.txt for the used folder, which
            // shows the refusal comes before any write.
            Assert.Equal(kept == null ? new string[0] : new[] { kept }, Files(root));
        }

        [Theory]
        [InlineData("hash", "Ошибка проверки: b.txt")]
        [InlineData("unlisted", "Неверный файл установщика.")]
        [InlineData("size", "Неверный файл установщика.")]
        public void InstallRefusesABadPayloadAndLeavesNoFile(string fault, string error)
        {
            string root = NewFolder();
            Setup.InstalledFile[] listed = { Listed("a.txt"), Listed("b.txt") };
            // "a.txt" and "b.txt" are both 5 bytes. Giving b the hash of a leaves the sizes equal,
            // so only the hash check can catch it, and the message names b.txt.
            if (fault == "hash") listed[1].sha256 = listed[0].sha256;
            // Changes b's listed size from 5 to 6 while its hash still matches.
            if (fault == "size") listed[1].size++;
            // In the "unlisted" case the zip carries c.txt where the manifest lists b.txt.
            var e = Assert.Throws<IOException>(() => Setup.InstallEngine.Install(Zip("a.txt", fault == "unlisted" ? "c.txt" : "b.txt"), root, listed, null));
            Assert.Equal(error, e.Message);
            // Even the root folder must not exist, because Files returns empty both for an empty
            // folder and for a missing one.
            Assert.Empty(Files(root));
        }

        [Fact]
        public void InstallRecordOfAnotherFolderIsRefused()
        {
            string root = NewFolder();
            Setup.InstallEngine.Install(Zip("a.txt"), root, new[] { Listed("a.txt") }, null);
            string record = Path.Combine(root, "norneren/installed.json");
            // Rewrites the record so that it claims the folder root+"2". Validation of the real
            // root must then refuse it.
            File.WriteAllText(record, File.ReadAllText(record).Replace(root, root + "2"));
            Assert.Equal("Неверная запись установки.", Assert.Throws<IOException>(() => Setup.InstallEngine.ValidateInstallation(root)).Message);
        }

        [Fact]
        public void UninstallKeepsChangedSkipsMissingAndRemovesEmptiedFolders()
        {
            string root = NewFolder();
            string[] names = { "a/b/one.txt", "a/two.txt", "three.txt" };
            Setup.InstallEngine.Install(Zip(names), root, names.Select(Listed).ToArray(), null);
            File.Delete(Path.Combine(root, "a/two.txt"));
            File.AppendAllText(Path.Combine(root, "three.txt"), "changed");
            // The missing a/two.txt is skipped without error. The returned 1 matches the single
            // changed file that was kept, three.txt.
            Assert.Equal(1, Setup.InstallEngine.Uninstall(root));
            Assert.Equal(new[] { Path.Combine(root, "three.txt") }, Files(root));
            // Removing a/b/one.txt empties a/b, and a/two.txt is already gone, so both a/b and a
            // are removed.
            Assert.False(Directory.Exists(Path.Combine(root, "a")));
        }

        /// <summary>
        /// Both Under implementations must refuse each of these paths: parent steps, dot segments,
        /// a backslash, an absolute path, an empty segment, a trailing dot or space, reserved
        /// device names (also with an extension), and a sibling of the root.
        /// </summary>
        [Theory]
        [InlineData("..")]
        [InlineData("a/../b")]
        [InlineData(".")]
        [InlineData("a\\b")]
        [InlineData("/etc/passwd")]
        [InlineData("a//b")]
        [InlineData("name.")]
        [InlineData("name ")]
        [InlineData("CON")]
        [InlineData("com1.txt")]
        [InlineData("../app2/file")]
        public void UnderRefusesPathsThatLeaveOrBendTheRoot(string relative)
        {
            // The root ends in "app", so "../app2/file" reaches a sibling whose full path begins
            // with the root's own text.
            string root = Path.Combine(NewFolder(), "app");
            // The unqualified Safety is the launcher's copy; Setup.Safety on the next line is the
            // setup assembly's copy.
            Assert.Throws<IOException>(() => Safety.Under(root, relative));
            Assert.Throws<IOException>(() => Setup.Safety.Under(root, relative));
        }

        [Fact]
        public void UnderMapsAPlainPathBelowTheRoot()
        {
            string root = NewFolder();
            Assert.Equal(Path.Combine(root, "a", "b.txt"), Safety.Under(root, "a/b.txt"));
            // A trailing slash on the root gives the same mapped path, so the setup copy
            // normalizes the root.
            Assert.Equal(Path.Combine(root, "a", "b.txt"), Setup.Safety.Under(root + "/", "a/b.txt"));
        }

        [Theory]
        [InlineData("one")]
        [InlineData("two")]
        public void VerifyCoreStopsAtTheFirstMissingOrChangedFile(string broken)
        {
            string root = NewFolder();
            Directory.CreateDirectory(root);
            var pins = new Dictionary<string, string>();
            // Each file holds its own name, and pins maps each name to the hash of that content.
            foreach (string name in new[] { "one", "two", "three" }) { File.WriteAllText(Path.Combine(root, name), name); pins.Add(name, Safety.FileHash(Path.Combine(root, name))); }
            File.Delete(Path.Combine(root, "three")); // missing too, but after the broken one
            if (broken == "one") File.Delete(Path.Combine(root, "one")); else File.AppendAllText(Path.Combine(root, "two"), "changed");
            string expected = "Повреждён файл ядра: " + broken + ".";
            // The message must name the broken file and not three, so both copies stop at the
            // first missing or changed file they reach.
            Assert.StartsWith(expected, Assert.Throws<IOException>(() => Safety.VerifyCore(root, pins)).Message);
            Assert.StartsWith(expected, Assert.Throws<IOException>(() => Setup.Safety.VerifyCore(root, pins)).Message);
        }
    }
}
