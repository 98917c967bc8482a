/*
 * Keeps per-installation statistics consent and random identifiers in a small JSON file under
 * local app data, and asks the user with a Yes/No dialog. TelemetryStore derives the file path
 * from a hash of the install root and a named mutex from a hash of that path, so reads and writes
 * from several processes on one file take turns. TelemetryConsent.Ensure shows the dialog only
 * when no choice is stored or editing is asked for, and saves the answer through Decision.
 * TelemetryEvent checks ids and kind when it is built, and Serialize produces the JSON body.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace PelbeTec {
    /// <summary>
    /// The lowercase field names are the JSON keys of the state file. A missing file yields all
    /// defaults: undecided and disabled.
    /// </summary>
    internal sealed class TelemetryPreferences {
        public bool decided;
        public bool enabled;
        public string norneren_id;
        public string first_event_id;
        public bool first_launch_sent;
    }
    internal sealed class TelemetryStore {
        private readonly string file, mutexName;
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 4096 };
        internal TelemetryStore(string stateFile) {
            file = Path.GetFullPath(stateFile);
            // "Local\" keeps the mutex per user session. Hashing the lowercased path makes
            // different casings of one file share a single mutex.
            mutexName = "Local\\NORNEREN-CS-STATS-" + Safety.Hash(Encoding.UTF8.GetBytes(file.ToLowerInvariant())).Substring(0, 24);
        }
        internal static TelemetryStore ForRoot(string root) {
            // The trailing separator is trimmed and the path lowercased, so "C:\Game\" and
            // "c:\game" map to the same state file.
            string installation = Safety.Hash(Encoding.UTF8.GetBytes(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar).ToLowerInvariant()));
            return new TelemetryStore(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "NORNEREN", "CS", "telemetry", installation + ".json"));
        }
        /// <summary>
        /// Requires 36 characters in canonical hyphenated form, version digit 4 at index 14 and a
        /// variant of 8, 9, a or b at index 19. Case is ignored, so an uppercase GUID also passes.
        /// </summary>
        internal static bool Uuid(string value) {
            Guid parsed;
            return value != null && value.Length == 36 && Guid.TryParse(value, out parsed) &&
                parsed.ToString("D") == value.ToLowerInvariant() && value[14] == '4' && "89abAB".IndexOf(value[19]) >= 0;
        }
        /// <summary>
        /// Throws on a file over 4096 bytes, or on one that says enabled without being decided or
        /// without two valid ids.
        /// </summary>
        private TelemetryPreferences Read() {
            if (!File.Exists(file)) return new TelemetryPreferences();
            if (new FileInfo(file).Length > 4096) throw new IOException("Invalid statistics settings");
            TelemetryPreferences value = json.Deserialize<TelemetryPreferences>(File.ReadAllText(file, Encoding.UTF8));
            if (value == null || (value.enabled && (!value.decided || !Uuid(value.norneren_id) || !Uuid(value.first_event_id))))
                throw new IOException("Invalid statistics settings");
            return value;
        }
        /// <summary>
        /// Waits up to 1 s for the mutex. An abandoned mutex counts as acquired, and the mutex is
        /// released only when it was actually owned.
        /// </summary>
        private T Locked<T>(Func<T> action) {
            using (Mutex mutex = new Mutex(false, mutexName)) {
                bool owned = false;
                try {
                    try { owned = mutex.WaitOne(1000); }
                    catch (AbandonedMutexException) { owned = true; }
                    if (!owned) throw new IOException("Statistics settings are busy");
                    return action();
                } finally { if (owned) mutex.ReleaseMutex(); }
            }
        }
        internal TelemetryPreferences Load() {
            // Any failure, whether busy or corrupt, falls back to defaults, which callers read as
            // undecided and disabled.
            try { return Locked(() => Read()); } catch { return new TelemetryPreferences(); }
        }
        /// <summary>
        /// A corrupt file is overwritten with a fresh record. New ids are made only when enabling
        /// and the stored ids are invalid, so re-enabling keeps the same installation id. Returns
        /// false if the write fails.
        /// </summary>
        internal bool Decision(bool enabled) {
            try {
                return Locked(() => {
                    TelemetryPreferences value; try { value = Read(); } catch { value = new TelemetryPreferences(); }
                    value.decided = true; value.enabled = enabled;
                    if (enabled && (!Uuid(value.norneren_id) || !Uuid(value.first_event_id))) {
                        value.norneren_id = Guid.NewGuid().ToString("D");
                        value.first_event_id = Guid.NewGuid().ToString("D");
                        value.first_launch_sent = false;
                    }
                    Safety.WriteAtomic(file, Encoding.UTF8.GetBytes(json.Serialize(value)));
                    return true;
                });
            } catch { return false; }
        }
        internal bool Allowed(string installation) {
            TelemetryPreferences value = Load();
            // The stored id must equal the caller's, so a caller holding an old id is refused once
            // the ids change.
            return value.decided && value.enabled && Uuid(value.norneren_id) && value.norneren_id == installation;
        }
        /// <summary>
        /// Marks the first launch as sent only if statistics are still enabled and both ids still
        /// match. Errors are ignored.
        /// </summary>
        internal void AcknowledgeFirst(string installation, string eventId) {
            try {
                Locked(() => {
                    TelemetryPreferences value = Read();
                    if (value.enabled && value.norneren_id == installation && value.first_event_id == eventId) {
                        value.first_launch_sent = true;
                        Safety.WriteAtomic(file, Encoding.UTF8.GetBytes(json.Serialize(value)));
                    }
                    return true;
                });
            } catch { }
        }
        internal void Remove() { try { Locked(() => { if (File.Exists(file)) File.Delete(file); return true; }); } catch { } }
    }
    internal static class TelemetryConsent {
        internal const string Description =
            "Помочь NORNEREN статистикой запусков?\n\n" +
            "При выборе «Да» отправляются случайный ID этой установки, ID игровой сессии, версия сборки " +
            "и события: первый запуск, запуск игры, подтверждение работы игры раз в минуту и закрытие.\n\n" +
            "Ник, SteamID, HWID, MAC, имя Windows и пути файлов не передаются. IP не сохраняется в базе статистики. " +
            "Работа процесса не доказывает участие в матче.\n\n" +
            "Участие добровольное. «Нет» не мешает игре. Для изменения выбора зажмите Shift и откройте ярлык NornerenCS. " +
            "Также доступен параметр --telemetry-settings.\n\n" +
            "Разрешить отправку статистики?";
        /// <summary>
        /// Returns the stored choice without a dialog unless nothing is decided yet or edit is
        /// true. The default button is No. If saving fails, it returns false even after a Yes.
        /// </summary>
        internal static bool Ensure(TelemetryStore store, bool edit) {
            TelemetryPreferences current = store.Load();
            if (current.decided && !edit) return current.enabled;
            string text = Description;
            // In edit mode, the dialog first states whether statistics are currently on or off.
            if (edit) text = "Сейчас статистика " + (current.enabled ? "включена" : "выключена") + ". Выбор «Нет» отключает дальнейшую отправку.\n\n" + text;
            DialogResult result = MessageBox.Show(text, "NORNEREN CS · Статистика",
                MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button2);
            if (!store.Decision(result == DialogResult.Yes)) {
                MessageBox.Show("Не удалось сохранить настройку. Текущий выбор не изменён. " +
                    "Для немедленного прекращения отправки закройте NORNEREN CS. Новый наблюдатель статистики не запускается.",
                    "NORNEREN CS · Статистика", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return false;
            }
            return result == DialogResult.Yes;
        }
    }

    internal sealed class TelemetryEvent {
        internal readonly string Kind, Installation, EventId, Session, Version;
        internal readonly int Build;
        internal TelemetryEvent(string kind, string installation, string eventId, string session, string version, int build) {
            // Only "first_launch" may omit a session id. Every other kind needs all three ids to
            // be valid UUIDs.
            if (!TelemetryStore.Uuid(installation) || !TelemetryStore.Uuid(eventId) ||
                (kind != "first_launch" && !TelemetryStore.Uuid(session))) throw new ArgumentException("Invalid event identity");
            if (kind != "first_launch" && kind != "client_launch" && kind != "heartbeat" && kind != "game_exit")
                throw new ArgumentException("Invalid event type");
            Kind = kind; Installation = installation; EventId = eventId; Session = session; Version = version; Build = build;
        }
        internal string Serialize() {
            Dictionary<string, object> data = new Dictionary<string, object> {
                { "product", "NornerenCS" }, { "norneren_id", Installation }, { "event", Kind },
                { "event_id", EventId }, { "version", Version }, { "build", Build } };
            // The session_id key is left out of the JSON only for first_launch events.
            if (Kind != "first_launch") data.Add("session_id", Session);
            return new JavaScriptSerializer().Serialize(data);
        }
    }
}
