/*
 * Tests the statistics pipeline: TelemetryStore keeping consent and ids in a JSON file,
 * TelemetryEvent validation and serialization, TelemetryReporter's bounded queue and retries, and
 * the event sequence from GameSessionObserver. RecordingTransport takes the place of the network:
 * it counts each call, can hold senders on its Open event and can refuse. The observer test passes
 * in the alive check, the clock and the wait as delegates, so a session of several minutes runs in
 * under a second.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace PelbeTec.Tests
{
    /// <summary>Records what it is given; each send waits while Open is reset and fails while Refuse is set.</summary>
    internal sealed class RecordingTransport : ITelemetryTransport
    {
        internal readonly List<TelemetryEvent> Sent = new List<TelemetryEvent>();
        /// <summary>
        /// The event starts signalled, so sends go straight through until a test resets it.
        /// </summary>
        internal readonly ManualResetEvent Open = new ManualResetEvent(true);
        internal int Calls;
        internal bool Refuse;
        /// <summary>
        /// A call is counted before it waits on Open, so a test can see that a send has started
        /// while it is still held. Both the counter and the list are guarded by the Sent lock.
        /// </summary>
        public bool Send(TelemetryEvent value) { lock (Sent) Calls++; Open.WaitOne(); lock (Sent) { if (!Refuse) Sent.Add(value); return !Refuse; } }
    }

    public class TelemetryTests
    {
        /// <summary>A store in a new temp file, with statistics turned on.</summary>
        static TelemetryStore Store()
        {
            // The store file lives in the temp folder and is not created until Decision writes it.
            var store = new TelemetryStore(InstallTests.NewFolder() + ".json");
            Assert.True(store.Decision(true));
            return store;
        }

        [Fact]
        public void ObserverSendsTheGameSessionWithTheStoredIds()
        {
            TelemetryStore store = Store();
            TelemetryPreferences stored = store.Load();
            var transport = new RecordingTransport();
            int checks = 0;
            long clock = 0;
            // Alive for the confirmation and three loop passes; each wait moves the clock past a minute.
            GameSessionObserver.Run(store, transport, "1.0.2", 124, () => ++checks <= 5, () => clock, delegate { Thread.Sleep(100); clock += 61000; });
            // first_launch and client_launch come before the three heartbeats, and game_exit comes
            // last.
            Assert.Equal(new[] { "first_launch", "client_launch", "heartbeat", "heartbeat", "heartbeat", "game_exit" }, transport.Sent.Select(e => e.Kind));
            Assert.All(transport.Sent, e => Assert.Equal(stored.norneren_id, e.Installation));
            Assert.Equal(stored.first_event_id, transport.Sent[0].EventId);
            // Every event after first_launch shares a single session id.
            Assert.Single(transport.Sent.Skip(1).Select(e => e.Session).Distinct());
            Assert.True(store.Load().first_launch_sent);
        }

        static TelemetryEvent Event(TelemetryStore store, string kind, string session = null)
        {
            // Each event gets a random event id and, unless one is given, a random session.
            return new TelemetryEvent(kind, store.Load().norneren_id, Guid.NewGuid().ToString("D"), session ?? Guid.NewGuid().ToString("D"), "1.0.2", 124);
        }

        [Fact]
        public void TurningStatisticsOffAndOnKeepsTheIds()
        {
            TelemetryStore store = Store();
            TelemetryPreferences before = store.Load();
            Assert.True(store.Decision(false));
            // While statistics are off, even the stored id is not allowed.
            Assert.False(store.Allowed(before.norneren_id));
            Assert.True(store.Decision(true));
            TelemetryPreferences after = store.Load();
            Assert.Equal(before.norneren_id, after.norneren_id);
            Assert.Equal(before.first_event_id, after.first_event_id);
            Assert.True(store.Allowed(after.norneren_id));
            // An id other than the stored one is refused even with statistics on.
            Assert.False(store.Allowed(Guid.NewGuid().ToString("D")));
        }

        [Theory]
        [InlineData("{\"decided\":true,\"enabled\":tru")]
        [InlineData("{\"decided\":true,\"enabled\":true}")]
        [InlineData(null)]
        public void ACorruptOrOversizedStoreReadsAsUndecided(string content)
        {
            string file = InstallTests.NewFolder() + ".json";
            // The first case is truncated JSON, the second is well-formed but lacks the ids, and
            // the null case pads a valid start past 4096 bytes. Each one must load as undecided
            // and disabled.
            File.WriteAllText(file, content ?? "{\"decided\":true" + new string(' ', 4096) + "}");
            TelemetryPreferences value = new TelemetryStore(file).Load();
            Assert.False(value.decided || value.enabled);
        }

        [Fact]
        public void FirstLaunchIsAcknowledgedOnlyForTheCurrentIdAndEvent()
        {
            TelemetryStore store = Store();
            TelemetryPreferences value = store.Load();
            // A wrong installation id here, and a wrong event id on the next line, must each leave
            // first_launch_sent unset.
            store.AcknowledgeFirst(Guid.NewGuid().ToString("D"), value.first_event_id);
            store.AcknowledgeFirst(value.norneren_id, Guid.NewGuid().ToString("D"));
            Assert.False(store.Load().first_launch_sent);
            store.AcknowledgeFirst(value.norneren_id, value.first_event_id);
            Assert.True(store.Load().first_launch_sent);
        }

        [Fact]
        public void AFailingSendIsTriedThreeTimes()
        {
            TelemetryStore store = Store();
            var transport = new RecordingTransport { Refuse = true };
            var delays = new List<int>();
            // The third argument receives each retry delay instead of sleeping, so delays adds up
            // the pauses.
            using (var reporter = new TelemetryReporter(store, transport, delays.Add))
            {
                Assert.True(reporter.Enqueue(Event(store, "client_launch")));
                Assert.True(reporter.Flush(5000));
            }
            Assert.Equal(3, transport.Calls);
            // Three attempts need two pauses between them: 250 ms, then 1000 ms.
            Assert.Equal(new[] { 250, 1000 }, delays);
        }

        [Fact]
        public void WithdrawnConsentStopsSendingAndQueueing()
        {
            TelemetryStore store = Store();
            var transport = new RecordingTransport { Refuse = true };
            TelemetryEvent value = Event(store, "client_launch");
            // The delay callback withdraws consent after the first failure. No retry follows, and
            // later Enqueue calls are refused.
            using (var reporter = new TelemetryReporter(store, transport, delegate { store.Decision(false); }))
            {
                Assert.True(reporter.Enqueue(value));
                Assert.True(reporter.Flush(5000));
                Assert.False(reporter.Enqueue(value));
            }
            Assert.Equal(1, transport.Calls);
        }

        [Fact]
        public void TheQueueHoldsEightAndOneHeartbeatASession()
        {
            TelemetryStore store = Store();
            var transport = new RecordingTransport();
            // Resetting Open holds the first send, so later events stay in the queue.
            transport.Open.Reset();
            using (var reporter = new TelemetryReporter(store, transport, delegate { }))
            {
                string session = Guid.NewGuid().ToString("D");
                Assert.True(reporter.Enqueue(Event(store, "client_launch")));
                while (transport.Calls == 0) Thread.Sleep(10);
                Assert.True(reporter.Enqueue(Event(store, "heartbeat", session)));
                // A second heartbeat for the same session is refused, while a heartbeat for
                // another session is accepted.
                Assert.False(reporter.Enqueue(Event(store, "heartbeat", session)));
                Assert.True(reporter.Enqueue(Event(store, "heartbeat")));
                // Two heartbeats plus six game_exit events fill the eight places, so the ninth
                // event is refused.
                for (int i = 0; i < 6; i++) Assert.True(reporter.Enqueue(Event(store, "game_exit")));
                Assert.False(reporter.Enqueue(Event(store, "game_exit")));
                transport.Open.Set();
                Assert.True(reporter.Flush(5000));
            }
            // One held send plus eight queued events gives 9 sent.
            Assert.Equal(9, transport.Sent.Count);
        }

        [Fact]
        public void FirstLaunchCarriesNoSessionId()
        {
            TelemetryStore store = Store();
            TelemetryPreferences value = store.Load();
            // A first_launch event with a null session serializes without any session_id field,
            // while a client_launch event includes one.
            Assert.DoesNotContain("session_id", new TelemetryEvent("first_launch", value.norneren_id, value.first_event_id, null, "1.0.2", 124).Serialize());
            Assert.Contains("\"session_id\"", Event(store, "client_launch").Serialize());
        }

        /// <summary>
        /// An unknown kind, a session id whose third group starts with 1 rather than 4, and a
        /// heartbeat without a session each throw ArgumentException.
        /// </summary>
        [Theory]
        [InlineData("crash", "4b9a3f1e-2c7d-4e8a-9b1c-0d2e3f4a5b6c")]
        [InlineData("client_launch", "4b9a3f1e-2c7d-1e8a-9b1c-0d2e3f4a5b6c")]
        [InlineData("heartbeat", null)]
        public void AnUnknownKindOrABadIdIsRefused(string kind, string session)
        {
            string id = Guid.NewGuid().ToString("D");
            Assert.Throws<ArgumentException>(() => new TelemetryEvent(kind, id, id, session, "1.0.2", 124));
        }
    }
}
