/*
 * Builds statistics events, posts them over HTTPS and sends them on a background thread.
 * TelemetryEvent checks identity and kind when it is built and serializes to a JSON object;
 * HttpsTelemetryTransport posts one event and reports success only on a 2xx reply.
 * TelemetryReporter accepts events through Enqueue after a consent check, and a single worker
 * sends them in order with up to three attempts, checking consent again before each one and
 * recording a delivered first_launch in the store. Flush and Pending let callers wait for or count
 * outstanding work, and Dispose stops the worker and drops what is still queued.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace PelbeTec
{
    internal sealed class TelemetryEvent
    {
        internal readonly string Kind;
        internal readonly string Installation;
        internal readonly string EventId;
        internal readonly string Session;
        internal readonly string Version;
        internal readonly int Build;
        internal TelemetryEvent(string kind, string installation, string eventId, string session, string version, int build)
        {
            // first_launch needs no session, so Session may be null for it; every other kind needs
            // a UUID session. Version is not validated.
            if (!TelemetryStore.Uuid(installation) || !TelemetryStore.Uuid(eventId) || (kind != "first_launch" && !TelemetryStore.Uuid(session)))
                throw new ArgumentException("Invalid event identity");
            if (kind != "first_launch" && kind != "client_launch" && kind != "heartbeat" && kind != "game_exit")
                throw new ArgumentException("Invalid event type");
            Kind = kind; Installation = installation; EventId = eventId; Session = session; Version = version; Build = build;
        }
        internal string Serialize()
        {
            Dictionary<string, object> value = new Dictionary<string, object>
            {
                { "product", "NornerenCS" },
                { "norneren_id", Installation },
                { "event", Kind },
                { "event_id", EventId },
                { "version", Version },
                { "build", Build }
            };
            // session_id is left out of first_launch payloads, matching the constructor, which
            // does not require one.
            if (Kind != "first_launch")
                value.Add("session_id", Session);
            return new JavaScriptSerializer().Serialize(value);
        }
    }

    internal sealed class HttpsTelemetryTransport : ITelemetryTransport
    {
        internal const string Endpoint = "https://stats.example/api/v1/events";
        public bool Send(TelemetryEvent value)
        {
            HttpWebRequest request = null;
            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(value.Serialize());
                // A payload over 2048 UTF-8 bytes is rejected before any connection is made, which
                // also bounds the unvalidated Version string.
                if (bytes.Length > 2048)
                    return false;
                // SecurityProtocol is process-wide, so this also restricts every other
                // ServicePointManager-based request in the process to TLS 1.2.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                request = (HttpWebRequest)WebRequest.Create(Endpoint);
                request.Method = "POST";
                // Redirects are not followed, so a 3xx reply falls outside the 2xx check and
                // counts as failure.
                request.AllowAutoRedirect = false;
                request.Timeout = 2000;
                request.ReadWriteTimeout = 2000;
                request.ContentType = "application/json";
                request.UserAgent = "NORNEREN-CS-Statistics/1.0.2";
                request.ContentLength = bytes.Length;
                // The watchdog aborts the request 2 seconds after it starts, whichever step is in
                // progress; the pending call then throws and the catch returns false, which bounds
                // the whole exchange.
                using (Timer watchdog = new Timer(delegate(object ignored) { try { request.Abort(); } catch { } }, null, 2000, Timeout.Infinite))
                {
                    using (Stream stream = request.GetRequestStream())
                        stream.Write(bytes, 0, bytes.Length);
                    using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                        return (int)response.StatusCode >= 200 && (int)response.StatusCode < 300;
                }
            }
            catch
            {
                return false;
            }
            finally
            {
                if (request != null)
                {
                    // Abort in finally runs on every path, including the early return and a
                    // success, and any exception it raises is ignored.
                    try { request.Abort(); } catch { }
                }
            }
        }
    }

    internal sealed class TelemetryReporter : IDisposable
    {
        /// <summary>
        /// At most 8 events wait in the queue; the one being sent is not counted.
        /// </summary>
        internal const int QueueLimit = 8;
        private readonly TelemetryStore store;
        private readonly ITelemetryTransport transport;
        /// <summary>
        /// The retry pause is injectable; the default constructor sleeps the worker thread.
        /// </summary>
        private readonly Action<int> retryDelay;
        private readonly Queue<TelemetryEvent> queue = new Queue<TelemetryEvent>();
        private readonly object gate = new object();
        private readonly AutoResetEvent wake = new AutoResetEvent(false);
        /// <summary>
        /// Signalled when nothing is queued and nothing is being sent; it starts signalled, and
        /// Flush waits on it.
        /// </summary>
        private readonly ManualResetEvent idle = new ManualResetEvent(true);
        private readonly Thread worker;
        private volatile bool stopped;
        /// <summary>
        /// Guarded by gate and true while the worker holds a dequeued event, so Pending and the
        /// idle signal count it.
        /// </summary>
        private bool sending;

        internal TelemetryReporter(TelemetryStore state, ITelemetryTransport sender)
            : this(state, sender, delegate(int value) { Thread.Sleep(value); }) { }

        internal TelemetryReporter(TelemetryStore state, ITelemetryTransport sender, Action<int> delay)
        {
            store = state;
            transport = sender;
            retryDelay = delay;
            // A background thread does not keep the process alive if Dispose is never called.
            worker = new Thread(Work) { IsBackground = true, Name = "NORNEREN statistics" };
            worker.Start();
        }

        /// <summary>
        /// Consent is checked before taking the lock. A heartbeat is dropped when one for the same
        /// session is already waiting; for example, a second heartbeat for session S arriving while
        /// the first is still queued returns false. idle is reset inside the lock, so Flush cannot
        /// see an idle state between this enqueue and the worker picking the event up.
        /// </summary>
        internal bool Enqueue(TelemetryEvent value)
        {
            if (!store.Allowed(value.Installation))
                return false;
            lock (gate)
            {
                if (stopped || queue.Count >= QueueLimit)
                    return false;
                if (value.Kind == "heartbeat")
                {
                    foreach (TelemetryEvent existing in queue)
                    {
                        if (existing.Kind == "heartbeat" && existing.Session == value.Session)
                            return false;
                    }
                }
                queue.Enqueue(value);
                idle.Reset();
            }
            wake.Set();
            return true;
        }

        private void Work()
        {
            try
            {
                while (!stopped)
                {
                    TelemetryEvent current = null;
                    lock (gate)
                    {
                        if (queue.Count > 0)
                        {
                            current = queue.Dequeue();
                            sending = true;
                        }
                        else if (!sending)
                            idle.Set();
                    }
                    if (current == null)
                    {
                        // Waking at least once a second lets the loop notice stopped even when no
                        // Set arrives.
                        wake.WaitOne(1000);
                        continue;
                    }
                    // Up to 3 attempts, with a 250 ms pause after the first failure, 1000 ms after
                    // the second and none after the third; an event that fails all three is
                    // dropped, not requeued.
                    for (int attempt = 0; attempt < 3 && !stopped; attempt++)
                    {
                        // Recheck consent immediately before every send and retry.
                        if (!store.Allowed(current.Installation))
                            break;
                        bool success = false;
                        try { success = transport.Send(current); }
                        catch { }
                        if (success)
                        {
                            // Only first_launch is acknowledged, so the store records that this
                            // installation's first event was delivered.
                            if (current.Kind == "first_launch")
                                store.AcknowledgeFirst(current.Installation, current.EventId);
                            break;
                        }
                        if (attempt < 2 && !stopped)
                            retryDelay(attempt == 0 ? 250 : 1000);
                    }
                    lock (gate)
                    {
                        sending = false;
                        // idle is set only if nothing was queued during the send, otherwise the
                        // next loop handles it.
                        if (queue.Count == 0)
                            idle.Set();
                    }
                }
            }
            finally
            {
                // On any exit, through stop or an exception, the queue is cleared and idle set, so
                // Flush returns and Pending reports 0.
                lock (gate)
                {
                    queue.Clear();
                    sending = false;
                    idle.Set();
                }
            }
        }

        /// <summary>
        /// Returns true if the reporter became idle within the given time.
        /// </summary>
        internal bool Flush(int milliseconds) { return idle.WaitOne(milliseconds); }
        /// <summary>
        /// An event in flight counts as one, so this is queued events plus at most one.
        /// </summary>
        internal int Pending() { lock (gate) { return queue.Count + (sending ? 1 : 0); } }
        /// <summary>
        /// stopped is set first so the loop and its retry checks end; the 2500 ms join is a little
        /// longer than the transport's 2000 ms watchdog, and returns early if the worker ends
        /// sooner.
        /// </summary>
        public void Dispose()
        {
            stopped = true;
            lock (gate) { queue.Clear(); }
            wake.Set();
            worker.Join(2500);
        }
    }
}
