/*
 * Exercises the launcher inside the test process: its window through real button clicks, Main
 * through reflection, and the executable as a child process. The hl.exe in Program.Root writes the
 * command line it receives to hl-args.txt. Parallel runs are disabled for the assembly because
 * these tests share Program.Root, the BuildPolicy.Core table and the stored statistics choice.
 * Pinned narrows the core check to hl.exe. Game stores a statistics choice, plays, waits for the
 * argument file and then removes the stored choice.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PelbeTec.Tests
{
    public class LauncherTests
    {
        /// <summary>
        /// This is the exact command line the launcher must pass to the game.
        /// </summary>
        const string GameArguments = "-game cstrike -beta -noupdate -console";

        /// <summary>Shows a LauncherForm, clicks one of its buttons and pumps messages until the status settles.</summary>
        internal static string Click(string button)
        {
            SynchronizationContext previous = SynchronizationContext.Current;
            // A WindowsFormsSynchronizationContext lets the form's asynchronous work resume on
            // this thread while the loop below pumps messages. The previous context is restored in
            // finally.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            try
            {
                using (var form = new LauncherForm())
                {
                    form.Show();
                    // The status label and the buttons are private fields, so they are read by
                    // reflection.
                    var status = (Label)Field(form, "status");
                    ((Button)Field(form, button)).PerformClick();
                    Stopwatch watch = Stopwatch.StartNew();
                    // Pumps messages every 20 ms while the status still shows the checking text or
                    // the clicked button is disabled. It gives up after 30 s and returns whatever
                    // the status holds then.
                    while ((status.Text == "Проверяем файлы…" || !((Button)Field(form, button)).Enabled) && watch.Elapsed.TotalSeconds < 30) { Application.DoEvents(); Thread.Sleep(20); }
                    return status.Text;
                }
            }
            finally { SynchronizationContext.SetSynchronizationContext(previous); }
        }

        static object Field(object owner, string name) { return owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner); }

        /// <summary>Runs the action with BuildPolicy.Core pinning only the stand-in hl.exe, then puts the table back.</summary>
        internal static void Pinned(Action action)
        {
            // The table is copied before it is cleared, so the finally block can restore every pin
            // even if the action throws.
            var saved = new Dictionary<string, string>(BuildPolicy.Core);
            BuildPolicy.Core.Clear();
            BuildPolicy.Core.Add("hl.exe", Safety.FileHash(Path.Combine(Program.Root, "hl.exe")));
            try { action(); }
            finally { BuildPolicy.Core.Clear(); foreach (var pin in saved) BuildPolicy.Core.Add(pin.Key, pin.Value); }
        }

        /// <summary>Plays with the statistics choice stored and returns the command line the stand-in game received.</summary>
        static string Game(Action play, bool statistics)
        {
            string received = Path.Combine(Program.Root, "hl-args.txt");
            // Deleting the previous output first means the wait loop below only sees a file
            // written by this run.
            File.Delete(received);
            TelemetryStore store = TelemetryStore.ForRoot(Program.Root);
            // Decision returns true when the choice was stored. The store is removed in finally so
            // later tests start without a choice.
            Assert.True(store.Decision(statistics));
            try
            {
                Pinned(play);
                Stopwatch watch = Stopwatch.StartNew();
                while (!File.Exists(received) && watch.Elapsed.TotalSeconds < 20) Thread.Sleep(50);
                // A short pause after the file appears gives the game process time to finish
                // writing before the file is read.
                Thread.Sleep(200);
                return File.ReadAllText(received);
            }
            finally { store.Remove(); }
        }

        [Fact]
        public void ObservedPlayStartsTheGame()
        {
            // Statistics are off here, so observed play starts the game without reporting.
            Assert.Equal(GameArguments, Game(Program.PlayObserved, false));
        }

        [Fact]
        public void WindowPlayStartsTheGame()
        {
            // With statistics on, observed play reports only after the game (alive 3 s) has exited.
            string status = null;
            Stopwatch watch = Stopwatch.StartNew();
            Assert.Equal(GameArguments, Game(() => status = Click("play"), true));
            Assert.Equal("Игра запущена. Приятного матча!", status);
            // The lower bound of 2500 ms reflects that, with statistics on, the status appears
            // only after the game has exited, which takes about 3 s.
            Assert.InRange(watch.ElapsedMilliseconds, 2500, 60000);
        }

        [Fact]
        public void WindowUpdateReportsTheUnreachableChannel()
        {
            // No update channel is reachable in the test run, so the window shows the fallback
            // status.
            Assert.Equal("Канал обновлений пока недоступен. Можно играть в установленную версию.", Click("update"));
        }

        [Fact]
        public void VerifyJsonWritesPassVersionAndBuild()
        {
            string file = InstallTests.NewFolder() + ".json";
            // Main is private and static. It is invoked with the --verify-json switch and an
            // output path, while only hl.exe is pinned.
            Pinned(() => typeof(Program).GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { new[] { "--verify-json", file } }));
            var result = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(file));
            Assert.Equal("PASS", result["status"]);
            Assert.Equal("1.0.2", result["version"]);
            // JavaScriptSerializer yields small JSON numbers as int, so the build compares equal
            // to the int 124.
            Assert.Equal(124, result["build"]);
            File.Delete(file);
        }

        [Fact]
        public void VerifyJsonWithoutTheGameLogsTheCoreFileAndFails()
        {
            string root = InstallTests.NewFolder();
            Directory.CreateDirectory(root);
            // Only the launcher executable is copied, so its core check finds a3dapi.dll missing.
            File.Copy(Path.Combine(Program.Root, "NORNEREN CS.exe"), Path.Combine(root, "NORNEREN CS.exe"));
            using (Process process = Process.Start(new ProcessStartInfo(Path.Combine(root, "NORNEREN CS.exe"), "--verify-json out.json") { UseShellExecute = false, WorkingDirectory = root }))
            {
                process.WaitForExit();
                Assert.Equal(1, process.ExitCode);
            }
            // On failure the launcher exits with 1, logs the missing core file in its working
            // folder, and writes no JSON.
            Assert.Contains("Повреждён файл ядра: a3dapi.dll", File.ReadAllText(Path.Combine(root, "norneren-launcher-error.log")));
            Assert.False(File.Exists(Path.Combine(root, "out.json")));
            Directory.Delete(root, true);
        }

        /// <summary>
        /// Settings open for the exact lower-case switch as the only argument, or for no arguments
        /// with Shift held (with or without Control). Control alone, Shift with another argument,
        /// an extra argument and an upper-case switch all return false.
        /// </summary>
        [Theory]
        [InlineData(new[] { "--telemetry-settings" }, Keys.None, true)]
        [InlineData(new string[0], Keys.Shift | Keys.Control, true)]
        [InlineData(new string[0], Keys.Control, false)]
        [InlineData(new[] { "--play" }, Keys.Shift, false)]
        [InlineData(new[] { "--telemetry-settings", "x" }, Keys.None, false)]
        [InlineData(new[] { "--TELEMETRY-SETTINGS" }, Keys.None, false)]
        public void TelemetrySettingsOpenForTheSwitchOrShiftAlone(string[] args, Keys modifiers, bool expected)
        {
            Assert.Equal(expected, Program.WantsTelemetrySettings(args, modifiers));
        }
    }
}
