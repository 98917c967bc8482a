/*
 * Keeps the statistics consent and identifiers for one install folder in a small JSON file under
 * local application data, named by a hash of the lower-cased folder path. Every read and write
 * goes through Locked, which holds a named mutex in the session-local namespace, derived from the
 * file path, so processes using the same file take turns. Load and Allowed turn any error into an
 * undecided, disabled state; Decision reports failure as false; AcknowledgeFirst and Remove ignore
 * errors.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace PelbeTec
{
    /// <summary>
    /// The lower-case field names become the JSON keys; a new instance (all false or null) means
    /// undecided and disabled.
    /// </summary>
    internal sealed class TelemetryPreferences
    {
        public bool decided;
        public bool enabled;
        public string norneren_id;
        public string first_event_id;
        public bool first_launch_sent;
    }

    internal sealed class TelemetryStore
    {
        private readonly string file;
        private readonly string mutexName;
        /// <summary>
        /// The 4096 limit on JSON length matches the file-size check in Read.
        /// </summary>
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 4096 };
        internal TelemetryStore(string stateFile)
        {
            file = Path.GetFullPath(stateFile);
            // Lower-casing the path before hashing makes paths that differ only by case share one
            // mutex; the first 24 characters of the hash name it.
            mutexName = "Local\\NORNEREN-CS-STATS-" + Safety.Hash(Encoding.UTF8.GetBytes(file.ToLowerInvariant())).Substring(0, 24);
        }

        internal static TelemetryStore ForRoot(string root)
        {
            // Normalizing, trimming and lower-casing make "C:\Games\X\" and "c:\games\x" map to
            // the same settings file.
            byte[] bytes = Encoding.UTF8.GetBytes(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar).ToLowerInvariant());
            string name = Safety.Hash(bytes);
            return new TelemetryStore(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NORNEREN", "CS", "telemetry", name + ".json"));
        }

        internal static bool Uuid(string value)
        {
            Guid parsed;
            // Accepts only the 36-character hyphenated form with a version nibble of 4 at index 14
            // and a variant of 8, 9, a or b at index 19. For
            // "3f2504e0-4f89-41d3-9a0c-0305e82c3301", index 14 is '4' and index 19 is '9', so it
            // passes; upper-case input passes because only the lower-cased form is compared.
            return value != null && value.Length == 36 && Guid.TryParse(value, out parsed) && parsed.ToString("D") == value.ToLowerInvariant() && value[14] == '4' && "89abAB".IndexOf(value[19]) >= 0;
        }

        /// <summary>
        /// A missing file gives a fresh undecided record. A file over 4096 bytes, a null result, or
        /// an enabled record lacking a decision or valid IDs throws; disabled records are not
        /// checked for IDs.
        /// </summary>
        private TelemetryPreferences Read()
        {
            if (!File.Exists(file))
                return new TelemetryPreferences();
            FileInfo info = new FileInfo(file);
            if (info.Length > 4096)
                throw new IOException("Invalid statistics settings");
            TelemetryPreferences value = json.Deserialize<TelemetryPreferences>(File.ReadAllText(file, Encoding.UTF8));
            if (value == null || value.enabled && (!value.decided || !Uuid(value.norneren_id) || !Uuid(value.first_event_id)))
                throw new IOException("Invalid statistics settings");
            return value;
        }

        private T Locked<T>(Func<T> action)
        {
            using (Mutex mutex = new Mutex(false, mutexName))
            {
                bool owned = false;
                try
                {
                    // An abandoned mutex is now owned by this thread, so it counts as acquired;
                    // after 1 second without it, the call throws instead of waiting.
                    try { owned = mutex.WaitOne(1000); }
                    catch (AbandonedMutexException) { owned = true; }
                    if (!owned)
                        throw new IOException("Statistics settings are busy");
                    return action();
                }
                finally { if (owned) mutex.ReleaseMutex(); }
            }
        }

        internal TelemetryPreferences Load()
        {
            try { return Locked(delegate { return Read(); }); }
            catch { return new TelemetryPreferences(); }
        }

        /// <summary>
        /// A corrupt file is replaced with a fresh record instead of failing. Valid IDs are kept,
        /// so switching off and on again reuses the installation ID; new IDs also reset
        /// first_launch_sent, so the first-launch event is due again.
        /// </summary>
        internal bool Decision(bool enabled)
        {
            try
            {
                return Locked(delegate
                {
                    TelemetryPreferences value;
                    try { value = Read(); }
                    catch { value = new TelemetryPreferences(); }
                    value.decided = true;
                    value.enabled = enabled;
                    if (enabled && (!Uuid(value.norneren_id) || !Uuid(value.first_event_id)))
                    {
                        value.norneren_id = Guid.NewGuid().ToString("D");
                        value.first_event_id = Guid.NewGuid().ToString("D");
                        value.first_launch_sent = false;
                    }
                    Safety.WriteAtomic(file, Encoding.UTF8.GetBytes(json.Serialize(value)));
                    return true;
                });
            }
            catch { return false; }
        }

        internal bool Allowed(string installation)
        {
            TelemetryPreferences value = Load();
            // Requiring a match with the stored ID makes events built under an older ID be refused
            // once the IDs change.
            return value.decided && value.enabled && Uuid(value.norneren_id) && value.norneren_id == installation;
        }

        internal void AcknowledgeFirst(string installation, string eventId)
        {
            try
            {
                Locked(delegate
                {
                    TelemetryPreferences value = Read();
                    // The flag is set only if the stored installation and first-event IDs still
                    // match the event that was sent, so a late acknowledgement for replaced IDs
                    // changes nothing.
                    if (value.enabled && value.norneren_id == installation && value.first_event_id == eventId)
                    {
                        value.first_launch_sent = true;
                        Safety.WriteAtomic(file, Encoding.UTF8.GetBytes(json.Serialize(value)));
                    }
                    return true;
                });
            }
            catch { }
        }

        internal void Remove()
        {
            try
            {
                Locked(delegate
                {
                    if (File.Exists(file))
                        File.Delete(file);
                    return true;
                });
            }
            catch { }
        }
    }
}
