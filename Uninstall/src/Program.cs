/*
 * Removes an installation in two stages. Started with no arguments, it asks for confirmation,
 * copies its own executable into a fresh temp folder and starts that copy with --remove and the
 * folder path, which keeps the running executable outside the folder being removed. The copy stops
 * with an error if any readable process runs from inside the folder. It then deletes the two
 * desktop shortcuts only while they still point at the game executable here, restores shortcuts
 * saved under the folder, deletes the statistics settings and passes the folder to
 * InstallEngine.Uninstall. Errors set exit code 1 and show in a message box in the first stage or
 * on standard error in the --remove stage.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace PelbeTec
{
    internal class Uninstaller
    {
        [STAThread]
        private static void Main(string[] args)
        {
            try
            {
                string root = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
                if (args.Length == 2 && args[0] == "--remove")
                {
                    // GetFullPath turns the argument into an absolute path, so the prefix test and
                    // the Path.Combine results below compare like with like.
                    root = Path.GetFullPath(args[1]);
                    InstallEngine.ValidateInstallation(root);
                    foreach (Process process in Process.GetProcesses())
                    {
                        try
                        {
                            // MainModule throws Win32Exception for processes that deny access and
                            // InvalidOperationException for processes that have exited; both are
                            // skipped, so only readable processes can block removal.
                            string path = process.MainModule.FileName;
                            // Appending the separator keeps a sibling such as "C:\Games\X2" from
                            // matching the root "C:\Games\X".
                            if (path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                                throw new IOException("Закройте игру и launcher NORNEREN CS.");
                        }
                        catch (System.ComponentModel.Win32Exception) { }
                        catch (InvalidOperationException) { }
                        finally { process.Dispose(); }
                    }
                    // The state file holds the shortcut path written at install time. The shortcut
                    // is deleted only if that path is the expected desktop path, the file exists
                    // and its target is this root's executable, so a shortcut the user has changed
                    // is kept. The state file is deleted in every case.
                    string shortcutState = Safety.Under(root, "norneren/shortcut.txt");
                    if (File.Exists(shortcutState))
                    {
                        string shortcut = File.ReadAllText(shortcutState);
                        string expected = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "NornerenCS.lnk");
                        if (string.Equals(shortcut, expected, StringComparison.OrdinalIgnoreCase) && File.Exists(shortcut))
                        {
                            // The WScript.Shell COM object is late-bound through dynamic;
                            // CreateShortcut on an existing .lnk only loads it here for reading
                            // TargetPath and is never saved.
                            dynamic sh = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
                            dynamic lnk = sh.CreateShortcut(shortcut);
                            string target = (string)lnk.TargetPath;
                            if (string.Equals(target, Path.Combine(root, "NORNEREN CS.exe"), StringComparison.OrdinalIgnoreCase))
                                File.Delete(shortcut);
                        }
                        File.Delete(shortcutState);
                    }
                    // A shortcut saved before install is put back only when the desktop slot is
                    // free; overwrite false makes File.Copy throw rather than replace a file that
                    // appears in the meantime.
                    string prior = Safety.Under(root, ".norneren/previous-shortcut.lnk");
                    string original = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "NornerenCS.lnk");
                    if (File.Exists(prior) && !File.Exists(original))
                    {
                        File.Copy(prior, original, false);
                        File.Delete(prior);
                    }
                    string statsState = Safety.Under(root, "norneren/statistics-shortcut.txt");
                    string statsShortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Статистика NornerenCS.lnk");
                    if (File.Exists(statsState))
                    {
                        string value = File.ReadAllText(statsState);
                        if (string.Equals(value, statsShortcut, StringComparison.OrdinalIgnoreCase) && File.Exists(value))
                        {
                            dynamic sh = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
                            dynamic lnk = sh.CreateShortcut(value);
                            string target = (string)lnk.TargetPath;
                            // Besides the target, the statistics shortcut must carry exactly the
                            // --telemetry-settings argument before it is deleted.
                            if (string.Equals(target, Path.Combine(root, "NORNEREN CS.exe"), StringComparison.OrdinalIgnoreCase) && (string)lnk.Arguments == "--telemetry-settings")
                                File.Delete(value);
                        }
                        File.Delete(statsState);
                    }
                    string priorStats = Safety.Under(root, ".norneren/previous-statistics-shortcut.lnk");
                    if (File.Exists(priorStats) && !File.Exists(statsShortcut))
                    {
                        File.Copy(priorStats, statsShortcut, false);
                        File.Delete(priorStats);
                    }
                    // Remove swallows its own errors, so a busy or unreadable settings file does
                    // not stop the removal that follows.
                    TelemetryStore.ForRoot(root).Remove();
                    // The returned count of modified files that were kept becomes the
                    // machine-readable result line.
                    int preserved = InstallEngine.Uninstall(root);
                    Console.WriteLine("UNINSTALL=PASS MODIFIED_FILES_PRESERVED=" + preserved);
                    return;
                }
                if (args.Length != 0)
                    throw new IOException("Unknown uninstall arguments");
                // Any answer but Yes returns with exit code 0 and changes nothing.
                if (MessageBox.Show("Удалить NornerenCS? Изменённые файлы, настройки и скачанные ресурсы будут сохранены.",
                        "NORNEREN CS", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    return;
                // The "N" format gives 32 hex digits with no hyphens, so each run gets its own
                // temp folder.
                string temp = Path.Combine(Path.GetTempPath(), "norneren-uninstall-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(temp);
                string copy = Path.Combine(temp, "Uninstall.exe");
                File.Copy(Assembly.GetExecutingAssembly().Location, copy);
                // The child is not awaited; this process ends straight after starting it, and the
                // copy does the removal on its own.
                Process.Start(new ProcessStartInfo(copy, "--remove \"" + root + "\"")
                {
                    UseShellExecute = false,
                    WorkingDirectory = temp
                });
            }
            catch (Exception error)
            {
                Environment.ExitCode = 1;
                // No arguments means the interactive stage, so errors go to a dialog; otherwise
                // they go to standard error for the caller.
                if (args.Length == 0)
                    MessageBox.Show(error.Message, "NORNEREN CS");
                else
                    Console.Error.WriteLine(error.Message);
            }
        }
    }
}
