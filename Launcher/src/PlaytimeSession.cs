/*
 * Runs an optional playtime-reward session alongside a game launch. Begin reads a pairing JSON
 * from the install root, validates it strictly, and posts a "start" request to the paired HTTPS
 * endpoint. On a well-formed reply, SavedTicket writes the returned ticket as a setinfo line into
 * the game's cstrike/config.cfg. Observe starts a background thread that posts "pulse" while the
 * game process runs and "stop" when it ends, and Dispose signals that thread, posts "stop" itself
 * if no thread was started, and restores the config. Every network call first resolves the host
 * and refuses non-public addresses, and any failure in Begin leaves a session whose Enabled is
 * false.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace PelbeTec {
    internal sealed class PlaytimeSession : IDisposable {
        /// <summary>
        /// Sent in every request and required, as an int, in the pairing file and in every reply. A
        /// mismatch on either side rejects the pairing or the response.
        /// </summary>
        internal const int ProtocolVersion = 4;
        /// <summary>
        /// Only ParsePairing fills these fields, and only after each one has passed its format
        /// check.
        /// </summary>
        internal sealed class Pairing {
            internal string SiteId, ServerId, Endpoint, Key;
        }
        /// <summary>
        /// Dispose sets this event. The worker waits on it between pulses, so setting it ends the
        /// loop without waiting out the full 10 seconds.
        /// </summary>
        private readonly ManualResetEvent stop = new ManualResetEvent(false);
        private Pairing pairing;
        private SavedTicket savedTicket;
        /// <summary>
        /// Both values are 64-character hex strings from the start reply. A null ticket means
        /// rewards are off, and Enabled, Arguments and Observe all test this.
        /// </summary>
        private string ticket, pulse;
        private Thread worker;
        internal bool Enabled { get { return ticket != null; } }
        /// <summary>
        /// True only while rewards are on and the game is still running. For example, (true, false)
        /// gives true and (true, true) gives false.
        /// </summary>
        internal static bool NeedsLifetime(bool rewardsEnabled, bool gameExited) {
            return rewardsEnabled && !gameExited;
        }
        /// <summary>
        /// The leading space lets the result be appended straight onto an existing command line.
        /// When rewards are off, the result is empty.
        /// </summary>
        internal string Arguments { get {
            return ticket == null ? "" : " +setinfo _arx " + ticket;
        } }
        /// <summary>
        /// Keeps three things: clean, the config with every _arx line removed; written, the exact
        /// bytes that were saved; and existed, whether a config was there before. Dispose uses them
        /// to undo its own write only.
        /// </summary>
        internal sealed class SavedTicket : IDisposable {
            /// <summary>
            /// This 256 KiB cap applies both to the config as read and to the replacement built by
            /// TryPrepare.
            /// </summary>
            internal const int MaxConfigBytes = 262144;
            private readonly string root;
            private readonly byte[] clean, written;
            private readonly bool existed;
            private bool disposed;
            private SavedTicket(string root, byte[] clean, byte[] written, bool existed) {
                this.root = root; this.clean = clean; this.written = written; this.existed = existed;
            }
            /// <summary>
            /// Returns null when there is no config. It throws if the path is a directory, is
            /// read-only or a reparse point, or is larger than the cap. The size is checked before
            /// reading and again while reading, because the file can grow between the two.
            /// </summary>
            private static byte[] Read(string root) {
                string conFile = Safety.Under(root, "cstrike/config.cfg");
                if (Directory.Exists(conFile)) throw new IOException("Config is not a file");
                if (!File.Exists(conFile)) return null;
                if ((File.GetAttributes(conFile) & (FileAttributes.ReadOnly | FileAttributes.ReparsePoint)) != 0)
                    throw new IOException("Config is not writable");
                using (FileStream input = new FileStream(conFile, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                    if (input.Length > MaxConfigBytes) throw new IOException("Config is too large");
                    using (MemoryStream stream = new MemoryStream()) {
                        byte[] buffer = new byte[4096];
                        int read;
                        while ((read = input.Read(buffer, 0, buffer.Length)) > 0) {
                            if (stream.Length + read > MaxConfigBytes) throw new IOException("Config is too large");
                            stream.Write(buffer, 0, read);
                        }
                        return stream.ToArray();
                    }
                }
            }
            /// <summary>
            /// Two nulls count as equal, so an absent file matches an expected null, which is how
            /// Replace recognises the "no config yet" case.
            /// </summary>
            private static bool Equal(byte[] a, byte[] b) {
                if (a == null || b == null) return a == b;
                if (a.Length != b.Length) return false;
                for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
                return true;
            }
            /// <summary>
            /// Removes every setinfo _arx line and copies all other bytes unchanged, including
            /// their line endings and a leading UTF-8 BOM. Any zero byte, as in a UTF-16 file, is
            /// refused. Latin-1 (code page 28591) maps each byte to one char, so the regexes see
            /// the raw bytes.
            /// </summary>
            private static byte[] Clean(byte[] original) {
                if (original == null) return new byte[0];
                foreach (byte value in original) if (value == 0) throw new IOException("Unsupported config encoding");
                int index = original.Length >= 3 && original[0] == 239 && original[1] == 187 && original[2] == 191 ? 3 : 0;
                Encoding byteText = Encoding.GetEncoding(28591);
                using (MemoryStream output = new MemoryStream()) {
                    output.Write(original, 0, index);
                    while (index < original.Length) {
                        int start = index;
                        while (index < original.Length && original[index] != 10 && original[index] != 13) index++;
                        string line = byteText.GetString(original, start, index - start);
                        if (index < original.Length && original[index] == 13) index++;
                        if (index < original.Length && original[index] == 10) index++;
                        // Matches setinfo in any case, followed by _arx, quoted or bare, and then
                        // whitespace or end of line. For example, "setinfo _arxx 1" does not match
                        // and is kept.
                        bool command = Regex.IsMatch(line, @"\A[ \t]*(?i:setinfo)[ \t]+(?:""_arx""|_arx)(?=[ \t]|$)");
                        if (command) {
                            // A matched line may hold only one value, quoted or bare, plus an
                            // optional // comment. A line such as "setinfo _arx a; exec b" throws
                            // instead of being silently dropped.
                            if (!Regex.IsMatch(line, @"\A[ \t]*(?i:setinfo)[ \t]+(?:""_arx""|_arx)[ \t]+(?:""[^""\r\n]*""|[^ \t"";]+)[ \t]*(?://.*)?\z"))
                                throw new IOException("Ambiguous saved reward command");
                        } else output.Write(original, start, index - start);
                    }
                    return output.ToArray();
                }
            }
            /// <summary>
            /// Works as a compare-and-swap. The config must still equal expected both before and
            /// after the temporary file is written. The temp name is unique and opened with
            /// CreateNew, and Flush(true) pushes it to disk.
            /// </summary>
            private static void Replace(string root, byte[] expected, byte[] replacement) {
                if (!Equal(Read(root), expected)) throw new IOException("Config changed during reward setup");
                string conFile = Safety.Under(root, "cstrike/config.cfg");
                string directory = Path.GetDirectoryName(conFile);
                if (!Directory.Exists(directory)) throw new IOException("Game config directory is missing");
                string temp = conFile + ".norneren-ticket-" + Guid.NewGuid().ToString("N");
                try {
                    using (FileStream output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                        output.Write(replacement, 0, replacement.Length);
                        output.Flush(true);
                    }
                    if (!Equal(Read(root), expected)) throw new IOException("Config changed during reward setup");
                    // Move is used when no config existed before, and Replace when one did. The
                    // finally block removes the temp file if either step did not consume it.
                    if (expected == null) File.Move(temp, conFile); else File.Replace(temp, conFile, null);
                } finally { if (File.Exists(temp)) File.Delete(temp); }
            }
            /// <summary>
            /// The new config is clean, plus CRLF if the last byte is not a line break, plus the
            /// quoted setinfo line. For example, clean "bind x y" becomes "bind x y\r\nsetinfo
            /// "_arx" "&lt;ticket&gt;"\r\n". Any exception, including a concurrent change, gives
            /// false with saved null.
            /// </summary>
            internal static bool TryPrepare(string root, string ticket, out SavedTicket saved) {
                saved = null;
                try {
                    if (!Hex(ticket)) return false;
                    byte[] original = Read(root), clean = Clean(original), replacement;
                    using (MemoryStream output = new MemoryStream()) {
                        output.Write(clean, 0, clean.Length);
                        // A config that is only a BOM needs no separator, because the ticket line
                        // can follow it directly.
                        bool bom = clean.Length == 3 && clean[0] == 239 && clean[1] == 187 && clean[2] == 191;
                        if (clean.Length > 0 && !bom && clean[clean.Length - 1] != 10 && clean[clean.Length - 1] != 13) {
                            output.WriteByte(13); output.WriteByte(10);
                        }
                        byte[] line = Encoding.ASCII.GetBytes("setinfo \"_arx\" \"" + ticket + "\"\r\n");
                        output.Write(line, 0, line.Length);
                        replacement = output.ToArray();
                    }
                    if (replacement.Length > MaxConfigBytes) return false;
                    Replace(root, original, replacement);
                    // Records whether a config existed, so Dispose knows whether to restore clean
                    // or delete the file.
                    saved = new SavedTicket(root, clean, replacement, original != null);
                    return true;
                } catch { return false; }
            }
            /// <summary>
            /// Runs once. If the config no longer equals what was written, it is left as it is.
            /// Otherwise clean is restored, so any earlier _arx lines stay removed, or the created
            /// file is deleted. Errors are swallowed.
            /// </summary>
            public void Dispose() {
                if (disposed) return;
                disposed = true;
                try {
                    if (!Equal(Read(root), written)) return;
                    if (existed) Replace(root, written, clean);
                    else File.Delete(Safety.Under(root, "cstrike/config.cfg"));
                } catch { }
            }
        }
        /// <summary>
        /// Requires exactly 64 lowercase hex digits, so uppercase input or a length of 63 fails.
        /// </summary>
        internal static bool Hex(string value) {
            return value != null && Regex.IsMatch(value, @"\A[a-f0-9]{64}\z");
        }
        /// <summary>
        /// Returns null for a missing key, a null dictionary or a non-string value, and every
        /// validator downstream then rejects it.
        /// </summary>
        private static string Field(Dictionary<string, object> data, string name) {
            object value; return data != null && data.TryGetValue(name, out value) ? value as string : null;
        }
        internal static bool ValidEndpoint(string value) {
            Uri uri;
            if (string.IsNullOrEmpty(value) || value.Length > 1024 ||
                !Regex.IsMatch(value, @"\A[\x21-\x7e]+\z") || value.IndexOf('%') >= 0 || value.IndexOf('\\') >= 0 ||
                !Uri.TryCreate(value, UriKind.Absolute, out uri)) return false;
            if (uri.Scheme != Uri.UriSchemeHttps || uri.UserInfo != "" || uri.Query != "" ||
                uri.Fragment != "" || uri.HostNameType != UriHostNameType.Dns || value != uri.AbsoluteUri) return false;
            string host = uri.DnsSafeHost;
            // The host needs a dot after its first character, so single-label hosts fail, as do
            // trailing dots and uppercase.
            if (host.Length > 253 || host.IndexOf('.') < 1 || host.EndsWith(".", StringComparison.Ordinal) || host != host.ToLowerInvariant()) return false;
            foreach (string label in host.Split('.'))
                if (!Regex.IsMatch(label, @"\A[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?\z")) return false;
            // Hosts under local or reserved suffixes are refused. A bare name such as "local" has
            // already failed the dot rule above.
            foreach (string suffix in new[] { ".localhost", ".local", ".internal", ".lan", ".home", ".test", ".invalid", ".example", ".onion" })
                if (host.EndsWith(suffix, StringComparison.Ordinal)) return false;
            string path = uri.AbsolutePath;
            if (!path.EndsWith("/modules_extra/norneren_playtime/session.php", StringComparison.Ordinal)) return false;
            // The leading slash is dropped first. A doubled or trailing slash produces an empty
            // segment, which then fails the regex.
            foreach (string segment in path.Substring(1).Split('/'))
                if (segment == "." || segment == ".." || !Regex.IsMatch(segment, @"\A[a-zA-Z0-9_.-]+\z")) return false;
            return true;
        }
        /// <summary>
        /// The JSON is limited to 4096 bytes and must have exactly five keys: version plus the four
        /// fields, since all four are required. It also needs site_id as 32 hex, key as 64 hex, a
        /// matching server_id and a valid endpoint. Any failure throws FormatException.
        /// </summary>
        internal static Pairing ParsePairing(string json) {
            if (json == null || Encoding.UTF8.GetByteCount(json) > 4096) throw new FormatException("Reward pairing is too large");
            JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = 4096, RecursionLimit = 4 };
            Dictionary<string, object> data = serializer.Deserialize<Dictionary<string, object>>(json);
            object version;
            if (data == null || data.Count != 5 || !data.TryGetValue("version", out version) ||
                !(version is int) || (int)version != ProtocolVersion) throw new FormatException("Reward pairing version rejected");
            Pairing pairing = new Pairing { SiteId = Field(data, "site_id"), ServerId = Field(data, "server_id"),
                                            Endpoint = Field(data, "endpoint"), Key = Field(data, "key") };
            if (pairing.SiteId == null || !Regex.IsMatch(pairing.SiteId, @"\A[a-f0-9]{32}\z") ||
                pairing.ServerId == null || !Regex.IsMatch(pairing.ServerId, @"\A[a-z0-9][a-z0-9_-]{0,79}\z") ||
                !Hex(pairing.Key) || !ValidEndpoint(pairing.Endpoint))
                throw new FormatException("Reward pairing rejected");
            return pairing;
        }
        /// <summary>
        /// An IPv6 address must be global unicast (2000::/3) and outside 6to4 (2002::/16),
        /// 2001:0000::/23 and 2001:db8::/32. An IPv4-mapped address is judged as its IPv4 form.
        /// </summary>
        internal static bool PublicAddress(IPAddress address) {
            if (address == null) return false;
            byte[] value = address.GetAddressBytes();
            if (value.Length == 16) {
                bool mapped = true;
                // Ten zero bytes followed by ff ff is the ::ffff:a.b.c.d mapped form.
                for (int i = 0; i < 10; i++) if (value[i] != 0) mapped = false;
                if (mapped && value[10] == 255 && value[11] == 255)
                    return PublicAddress(new IPAddress(new[] { value[12], value[13], value[14], value[15] }));
                if ((value[0] & 0xe0) != 0x20) return false;
                if (value[0] == 0x20 && value[1] == 0x02) return false;
                if (value[0] == 0x20 && value[1] == 0x01 && (value[2] < 2 || (value[2] == 13 && value[3] == 184))) return false;
                return true;
            }
            if (value.Length != 4) return false;
            // Blocks IPv4 this-network, private, loopback, shared (100.64/10), link-local,
            // 192.0.0/24 and the 6to4 relay, benchmarking (198.18/15), documentation ranges, and
            // everything from 224 upward.
            bool blocked = value[0] == 0 || value[0] == 10 || value[0] == 127 || value[0] >= 224 ||
                (value[0] == 100 && value[1] >= 64 && value[1] <= 127) || (value[0] == 169 && value[1] == 254) ||
                (value[0] == 172 && value[1] >= 16 && value[1] <= 31) || (value[0] == 192 && value[1] == 168) ||
                (value[0] == 192 && value[1] == 0 && (value[2] == 0 || value[2] == 2)) || (value[0] == 192 && value[1] == 88 && value[2] == 99) ||
                (value[0] == 198 && (value[1] == 18 || value[1] == 19)) || (value[0] == 198 && value[1] == 51 && value[2] == 100) ||
                (value[0] == 203 && value[1] == 0 && value[2] == 113);
            return !blocked;
        }
        /// <summary>
        /// Gives the DNS lookup 750 ms. On timeout, a one-shot callback finishes the lookup and
        /// closes its handle later, and the method throws. Every returned address must be public,
        /// so a single private record rejects the host.
        /// </summary>
        private static void CheckPublicHost(string endpoint) {
            IAsyncResult lookup = Dns.BeginGetHostAddresses(new Uri(endpoint).DnsSafeHost, null, null);
            if (!lookup.AsyncWaitHandle.WaitOne(750)) {
                ThreadPool.RegisterWaitForSingleObject(lookup.AsyncWaitHandle, delegate(object state, bool timedOut) {
                    try { Dns.EndGetHostAddresses(lookup); } catch { } finally { lookup.AsyncWaitHandle.Close(); }
                }, null, Timeout.Infinite, true);
                throw new IOException("Reward DNS deadline exceeded");
            }
            IPAddress[] addresses;
            try { addresses = Dns.EndGetHostAddresses(lookup); }
            finally { lookup.AsyncWaitHandle.Close(); }
            if (addresses.Length == 0) throw new IOException("Reward host not found");
            foreach (IPAddress address in addresses) if (!PublicAddress(address)) throw new IOException("Reward host is not public");
        }
        /// <summary>
        /// "start" carries the key and build. "pulse" and "stop" need a valid ticket and pulse.
        /// Anything else throws, so Request(p, "pulse", null, null) fails before any network call.
        /// </summary>
        internal static Dictionary<string, object> Request(Pairing p, string action, string sessionTicket = null,
                                                           string sessionPulse = null) {
            Dictionary<string, object> data = new Dictionary<string, object> {
                { "action", action }, { "version", ProtocolVersion },
                { "site_id", p.SiteId }, { "server_id", p.ServerId } };
            if (action == "start") {
                data.Add("key", p.Key);
                data.Add("build", Program.Build());
            } else if ((action == "pulse" || action == "stop") && Hex(sessionTicket) && Hex(sessionPulse)) {
                data.Add("ticket", sessionTicket);
                data.Add("pulse", sessionPulse);
            } else throw new FormatException("Reward action rejected");
            return data;
        }
        internal static bool MatchesPairing(Pairing p, Dictionary<string, object> reply) {
            object version;
            return reply != null && reply.TryGetValue("version", out version) && version is int && (int)version == ProtocolVersion &&
                Field(reply, "site_id") == p.SiteId && Field(reply, "server_id") == p.ServerId;
        }
        /// <summary>
        /// The out values are set even when the method returns false, so callers must test the
        /// result.
        /// </summary>
        internal static bool SessionReply(Pairing p, Dictionary<string, object> reply, out string sessionTicket,
                                          out string sessionPulse) {
            sessionTicket = Field(reply, "ticket");
            sessionPulse = Field(reply, "pulse");
            return MatchesPairing(p, reply) && Hex(sessionTicket) && Hex(sessionPulse);
        }
        /// <summary>
        /// Always returns a session. A missing or oversized pairing file, or any failure, returns
        /// one with Enabled false.
        /// </summary>
        internal static PlaytimeSession Begin(string root) {
            PlaytimeSession session = new PlaytimeSession();
            try {
                string pairingFile = Safety.Under(root, ".norneren/rewards.json");
                if (!File.Exists(pairingFile) || new FileInfo(pairingFile).Length > 4096) return session;
                Pairing p = ParsePairing(File.ReadAllText(pairingFile));
                // Core files are fail-closed only when playtime is actually turned on.
                Safety.VerifyCore(root, BuildPolicy.Core);
                Dictionary<string, object> reply = Post(p, Request(p, "start", null, null));
                string ticket, pulse;
                if (SessionReply(p, reply, out ticket, out pulse)) {
                    SavedTicket saved;
                    if (SavedTicket.TryPrepare(root, ticket, out saved)) {
                        session.savedTicket = saved;
                        session.pairing = p; session.ticket = ticket; session.pulse = pulse;
                    } else {
                        // The ticket could not be saved, so the session just started on the server
                        // is ended at once.
                        try { Post(p, Request(p, "stop", ticket, pulse)); } catch { }
                    }
                }
            } catch { }
            return session;
        }
        /// <summary>
        /// Checks that the host is public, then posts JSON over TLS 1.2 with no redirects and no
        /// proxy. The reply must be 200, at most 2048 bytes and parseable within the same limits,
        /// and it must echo this pairing.
        /// </summary>
        private static Dictionary<string, object> Post(Pairing pairing, object data) {
            CheckPublicHost(pairing.Endpoint);
            // This assignment is process-wide and affects every later request.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(pairing.Endpoint);
            request.Method = "POST"; request.AllowAutoRedirect = false; request.Proxy = null;
            request.Timeout = 2500; request.ReadWriteTimeout = 2500; request.ContentType = "application/json";
            request.UserAgent = "NORNEREN-CS-Playtime/0.4";
            byte[] body = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(data));
            request.ContentLength = body.Length;
            // Timeout and ReadWriteTimeout apply to single operations. This timer aborts the whole
            // exchange after 3 seconds.
            using (Timer abort = new Timer(delegate(object unused) { request.Abort(); }, null, 3000, Timeout.Infinite)) {
                using (Stream input = request.GetRequestStream()) input.Write(body, 0, body.Length);
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) {
                    // An unknown length (-1) passes here, and the read loop below still enforces
                    // the 2048-byte cap.
                    if (response.StatusCode != HttpStatusCode.OK || response.ContentLength > 2048)
                        throw new IOException("Reward response rejected");
                    using (Stream input = response.GetResponseStream())
                    using (MemoryStream output = new MemoryStream()) {
                        byte[] buffer = new byte[512]; int read;
                        while ((read = input.Read(buffer, 0, buffer.Length)) > 0) {
                            if (output.Length + read > 2048) throw new IOException("Reward response too large");
                            output.Write(buffer, 0, read);
                        }
                        Dictionary<string, object> value = new JavaScriptSerializer { MaxJsonLength = 2048, RecursionLimit = 4 }
                            .Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(output.ToArray()));
                        // Reject a stale response instead of reporting its ticket as active.
                        if (!MatchesPairing(pairing, value)) throw new IOException("Reward response belongs to another pairing");
                        return value;
                    }
                }
            }
        }
        /// <summary>
        /// Does nothing unless rewards are on and a process is given. The worker is a background
        /// thread, so it does not keep the launcher alive.
        /// </summary>
        internal void Observe(Process process, string root) {
            if (ticket == null || process == null) return;
            worker = new Thread(delegate() {
                int cycle = 0;
                try {
                    // WaitOne returns true once stop is set, which ends the loop. Otherwise a
                    // pulse goes out about every 10 seconds while the game runs.
                    while (!stop.WaitOne(10000) && !process.HasExited) {
                        // Every sixth cycle, about once a minute, the core files are checked
                        // again. A failure throws and ends the loop.
                        if (++cycle % 6 == 0) Safety.VerifyCore(root, BuildPolicy.Core);
                        Post(pairing, Request(pairing, "pulse", ticket, pulse));
                    }
                } catch { } finally {
                    // Whatever ends the loop, exit, stop or an error, one stop request is
                    // attempted.
                    try { Post(pairing, Request(pairing, "stop", ticket, pulse)); } catch { }
                }
            });
            worker.IsBackground = true; worker.Name = "NORNEREN playtime"; worker.Start();
        }
        /// <summary>
        /// Waits up to 3 s for the worker, which sends stop on its own. Without a worker, an active
        /// ticket is stopped here. The finally block restores the config even if these steps throw.
        /// </summary>
        public void Dispose() {
            try {
                stop.Set();
                if (worker != null) worker.Join(3000);
                else if (ticket != null) {
                    try { Post(pairing, Request(pairing, "stop", ticket, pulse)); } catch { }
                }
            } finally { if (savedTicket != null) savedTicket.Dispose(); }
        }
    }
}
