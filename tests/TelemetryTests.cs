using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Xunit;

namespace PelbeTec.Tests
{
    /// <summary>Records what it is given; fails every send while Refuse is set.</summary>
    internal sealed class RecordingTransport : ITelemetryTransport
    {
        internal readonly List<TelemetryEvent> Sent = new List<TelemetryEvent>();
        internal int Calls;
        internal bool Refuse;
        public bool Send(TelemetryEvent value) { lock (Sent) { Calls++; if (!Refuse) Sent.Add(value); return !Refuse; } }
    }

    public class TelemetryTests
    {
        internal static TelemetryStore Store(bool? decision)
        {
            var store = new TelemetryStore(InstallTests.NewFolder() + ".json");
            if (decision.HasValue) Assert.True(store.Decision(decision.Value));
            return store;
        }

        [Fact]
        public void ObserverSendsTheGameSessionWithTheStoredIds()
        {
            TelemetryStore store = Store(true);
            TelemetryPreferences stored = store.Load();
            var transport = new RecordingTransport();
            int checks = 0;
            long clock = 0;
            // Alive for the confirmation and three loop passes; each wait moves the clock past a minute.
            GameSessionObserver.Run(store, transport, "1.0.2", 124, () => ++checks <= 5, () => clock, delegate { Thread.Sleep(100); clock += 61000; });
            Assert.Equal(new[] { "first_launch", "client_launch", "heartbeat", "heartbeat", "heartbeat", "game_exit" }, transport.Sent.Select(e => e.Kind));
            Assert.All(transport.Sent, e => Assert.Equal(stored.norneren_id, e.Installation));
            Assert.Equal(stored.first_event_id, transport.Sent[0].EventId);
            Assert.Single(transport.Sent.Skip(1).Select(e => e.Session).Distinct());
            Assert.True(store.Load().first_launch_sent);
        }
    }
}
