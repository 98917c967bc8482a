/*
 * Reads the installed version and build, detects a running game, starts the game and dispatches
 * the launcher's command-line modes. Main first handles the telemetry-settings request and then
 * takes a per-install mutex. With no arguments it recovers and verifies core files, tries an
 * update whose failure is only logged, and opens the window. Every path here that starts the game
 * or applies an update first refuses while the game runs.
 */
using System;
using System.IO;
using System.Threading;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Diagnostics;

namespace PelbeTec
{
    internal static class Program
    {
        internal const string ClientVersion = "1.0.2";
        internal const int ClientBuild = 124;
        /// <summary>
        /// BaseDirectory normally ends with a separator; trimming it keeps Root in one form for
        /// Path.Combine and for the hashed mutex name.
        /// </summary>
        internal static readonly string Root = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);

        internal static UpdateEngine Engine()
        {
            return new UpdateEngine(Root, BuildPolicy.Core, BuildPolicy.Owned, BuildPolicy.PublicKey);
        }
        /// <summary>
        /// Build and Version read the release file on every call, so they reflect an update applied
        /// during this run; without the file they fall back to 124 and 1.0.2.
        /// </summary>
        internal static int Build() { string p = Safety.Under(Root, ".norneren/release.json"); return File.Exists(p) ? new JavaScriptSerializer().Deserialize<ReleaseManifest>(File.ReadAllText(p)).build : ClientBuild; }
        internal static string Version() { string p = Safety.Under(Root, ".norneren/release.json"); return File.Exists(p) ? new JavaScriptSerializer().Deserialize<ReleaseManifest>(File.ReadAllText(p)).version : ClientVersion; }
        /// <summary>
        /// Only hl processes whose executable is this install's hl.exe count, compared
        /// case-insensitively; a process whose module cannot be read counts as running, so the
        /// check leans towards refusing.
        /// </summary>
        internal static bool Running()
        { foreach (Process p in Process.GetProcessesByName("hl")) { try { if (string.Equals(p.MainModule.FileName, Path.Combine(Root, "hl.exe"), StringComparison.OrdinalIgnoreCase)) return true; } catch { return true; } finally { p.Dispose(); } } return false; }
        internal static Process Play(string rewardsArguments = "")
        {
            // Order matters: refuse a second game, run recovery, verify core files, and only then
            // start; a verification exception stops the launch.
            if (Running()) throw new IOException("NORNEREN CS уже запущен.");
            Engine().Recover();
            Safety.VerifyCore(Root, BuildPolicy.Core);
            // rewardsArguments is appended as is, so a non-empty value must begin with a space.
            return Process.Start(new ProcessStartInfo(Path.Combine(Root, "hl.exe"), "-game cstrike -beta -noupdate -console" + rewardsArguments) { WorkingDirectory = Root, UseShellExecute = false });
        }
        internal static void PlayObserved()
        {
            TelemetryStore telemetry = TelemetryStore.ForRoot(Root);
            bool enabled = false;
            // A failure while asking for consent leaves telemetry off instead of blocking the
            // launch.
            try { enabled = TelemetryConsent.Ensure(telemetry, false); } catch { }
            using (PlaytimeSession session = PlaytimeSession.Begin(Root))
            using (Process process = Play(session.Arguments))
            {
                if (process == null) return;
                session.Observe(process, Root);
                if (enabled) GameSessionObserver.Observe(process, telemetry, Version(), Build());
                // Leaving the using block disposes the session, so when it must outlive startup
                // the method waits here for the game to exit.
                if (PlaytimeSession.NeedsLifetime(session.Enabled, process.HasExited)) process.WaitForExit();
            }
        }

        internal static bool WantsTelemetrySettings(string[] args, Keys modifiers)
        {
            // Example: no arguments with Shift held gives true, and so does a lone
            // --telemetry-settings; that flag plus any other argument gives false.
            return (args.Length == 1 && args[0] == "--telemetry-settings") || (args.Length == 0 && (modifiers & Keys.Shift) == Keys.Shift);
        }
        [STAThread]
        private static void Main(string[] args)
        {
            if (WantsTelemetrySettings(args, Control.ModifierKeys))
            {
                try { TelemetryConsent.Ensure(TelemetryStore.ForRoot(Root), true); }
                catch { MessageBox.Show("Не удалось открыть настройки статистики.", "NORNEREN CS"); }
                return;
            }
            // Session-scoped and derived from the lower-cased root, so separate install
            // directories get separate launchers while a second start from the same one is
            // refused.
            string name = "Local\\NORNEREN-CS-" + Safety.Hash(Encoding.UTF8.GetBytes(Root.ToLowerInvariant())).Substring(0, 24);
            using (Mutex gate = new Mutex(false, name))
            {
                bool owns = false;
                try
                {
                    try { owns = gate.WaitOne(0, false); }
                    catch (AbandonedMutexException) { owns = true; }
                    if (!owns) throw new IOException("NORNEREN CS Launcher уже открыт.");
                    // The JSON report is written only after recovery and verification succeed;
                    // otherwise the error goes to the log below.
                    if (args.Length == 2 && args[0] == "--verify-json") { Engine().Recover(); Safety.VerifyCore(Root, BuildPolicy.Core); File.WriteAllText(args[1], new JavaScriptSerializer().Serialize(new { status = "PASS", version = Version(), build = Build(), channel = "ms.cs-updates.example:27104", progress_bar = false, cli_escape = false })); return; }
                    if (args.Length == 2 && args[0] == "--apply-update") { if (Running()) throw new IOException("Закройте игру перед обновлением."); Engine().ApplyLocal(Path.GetFullPath(args[1]), Build()); return; }
                    if (args.Length == 2 && args[0] == "--update-test-url") { if (Running()) throw new IOException("Закройте игру перед обновлением."); Uri origin = new Uri(args[1]); if (origin.Scheme != "http" || origin.Host != "127.0.0.1") throw new IOException("Internal test accepts loopback only"); UpdateTransport.Apply(origin, true); return; }
                    if (args.Length == 1 && args[0] == "--play") { PlayObserved(); return; }
                    if (args.Length != 0) throw new IOException("Неизвестный параметр запуска.");
                    if (Running()) throw new IOException("NORNEREN CS уже запущен.");
                    Engine().Recover();
                    Safety.VerifyCore(Root, BuildPolicy.Core);
                    try { UpdateTransport.Apply(new Uri(UpdateTransport.Channel), false); }
                    catch (Exception ex) { try { File.AppendAllText(Safety.Under(Root, "norneren-update.log"), DateTime.UtcNow.ToString("o") + " " + ex.Message + Environment.NewLine); } catch { } }
                    Application.EnableVisualStyles();
                    Application.Run(new LauncherForm());
                }
                catch (Exception ex)
                {
                    // Any failure sets exit code 1; runs with arguments log to a file, while the
                    // interactive run shows a message box.
                    Environment.ExitCode = 1;
                    if (args.Length > 0) File.AppendAllText(Path.Combine(Root, "norneren-launcher-error.log"), DateTime.UtcNow.ToString("o") + " " + ex.Message + Environment.NewLine);
                    else MessageBox.Show(ex.Message, "NORNEREN CS", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                finally { if (owns) gate.ReleaseMutex(); }
            }
        }
    }
}
