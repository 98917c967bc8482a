/*
 * Checks PlaytimeSession's offline logic: parsing the pairing JSON, the endpoint URL and address
 * filters, the ticket line it writes into cstrike/config.cfg and removes afterwards, and which
 * fields each request carries. Game builds a temp game folder and writes the config in code page
 * 28591 (ISO-8859-1), which maps each byte to one char. Config reads the file back the same way,
 * so a byte order mark and the line endings compare exactly.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using Xunit;

namespace PelbeTec.Tests
{
    public class PlaytimeTests
    {
        const string Endpoint = "https://rewards.norneren-cs.net/modules_extra/norneren_playtime/session.php";
        /// <summary>
        /// Both are 64-character strings, the length the pairing key and session ticket take here.
        /// </summary>
        static readonly string Key = new string('a', 64), Ticket = new string('b', 64);

        /// <summary>
        /// Only the unmodified JSON parses. An extra field, version 3, a server id with a capital
        /// letter and a space, or a key starting with an upper-case letter each throw
        /// FormatException.
        /// </summary>
        [Theory]
        [InlineData(null, true)]
        [InlineData(",\"extra\":1", false)]
        [InlineData("", false, "\"version\":4", "\"version\":3")]
        [InlineData("", false, "\"server_id\":\"srv-1\"", "\"server_id\":\"Srv 1\"")]
        [InlineData("", false, "\"key\":\"a", "\"key\":\"A")]
        public void PairingNeedsExactlyTheFiveKnownFields(string extra, bool valid, string from = "", string to = "")
        {
            // The base JSON holds exactly the five fields. The extra text is appended before the
            // closing brace.
            string json = "{\"version\":4,\"site_id\":\"" + new string('c', 32) + "\",\"server_id\":\"srv-1\",\"endpoint\":\"" + Endpoint + "\",\"key\":\"" + Key + "\"" + extra + "}";
            // Swaps a single value (version, server id or the first key character) to test one
            // rule at a time.
            if (from != "") json = json.Replace(from, to);
            if (valid) Assert.Equal(Endpoint, PlaytimeSession.ParsePairing(json).Endpoint);
            else Assert.Throws<FormatException>(() => PlaytimeSession.ParsePairing(json));
        }

        /// <summary>
        /// Only the exact canonical form passes. Plain http, userinfo, a query, an explicit port,
        /// an upper-case host, a single-label host, .lan or .test names, and a different path are
        /// all refused.
        /// </summary>
        [Theory]
        [InlineData(Endpoint, true)]
        [InlineData("http://rewards.norneren-cs.net/modules_extra/norneren_playtime/session.php", false)]
        [InlineData("https://user@rewards.norneren-cs.net/modules_extra/norneren_playtime/session.php", false)]
        [InlineData("https://rewards.norneren-cs.net/modules_extra/norneren_playtime/session.php?a=1", false)]
        [InlineData("https://rewards.norneren-cs.net:443/modules_extra/norneren_playtime/session.php", false)]
        [InlineData("https://Rewards.norneren-cs.net/modules_extra/norneren_playtime/session.php", false)]
        [InlineData("https://rewards/modules_extra/norneren_playtime/session.php", false)]
        [InlineData("https://rewards.lan/modules_extra/norneren_playtime/session.php", false)]
        [InlineData("https://rewards.test/modules_extra/norneren_playtime/session.php", false)]
        [InlineData("https://rewards.norneren-cs.net/modules_extra/other/session.php", false)]
        public void EndpointMustBeACanonicalPublicHttpsSessionUrl(string endpoint, bool valid)
        {
            Assert.Equal(valid, PlaytimeSession.ValidEndpoint(endpoint));
        }

        /// <summary>
        /// Private, loopback, shared, link-local, documentation and multicast ranges are refused,
        /// in both IPv4 and IPv6. An IPv4-mapped IPv6 address is judged by the IPv4 address it
        /// carries.
        /// </summary>
        [Theory]
        [InlineData("8.8.8.8", true)]
        [InlineData("2a00:1450:4001::1", true)]
        [InlineData("::ffff:8.8.8.8", true)]
        [InlineData("::ffff:10.1.2.3", false)]
        [InlineData("10.1.2.3", false)]
        [InlineData("172.20.0.1", false)]
        [InlineData("192.168.1.1", false)]
        [InlineData("127.0.0.1", false)]
        [InlineData("100.64.0.1", false)]
        [InlineData("169.254.1.1", false)]
        [InlineData("192.0.2.1", false)]
        [InlineData("198.51.100.1", false)]
        [InlineData("203.0.113.1", false)]
        [InlineData("224.0.0.1", false)]
        [InlineData("::1", false)]
        [InlineData("fe80::1", false)]
        [InlineData("2001:db8::1", false)]
        public void OnlyPublicAddressesPass(string address, bool expected)
        {
            Assert.Equal(expected, PlaytimeSession.PublicAddress(IPAddress.Parse(address)));
        }

        static string Game(string config)
        {
            string root = InstallTests.NewFolder();
            Directory.CreateDirectory(Path.Combine(root, "cstrike"));
            // A null config writes no file, so the ticket code must also cope with a config that
            // does not exist.
            if (config != null) File.WriteAllBytes(Path.Combine(root, "cstrike/config.cfg"), Encoding.GetEncoding(28591).GetBytes(config));
            return root;
        }

        static string Config(string root) { string file = Path.Combine(root, "cstrike/config.cfg"); return File.Exists(file) ? Encoding.GetEncoding(28591).GetString(File.ReadAllBytes(file)) : null; }

        [Theory]
        [InlineData("\u00EF\u00BB\u00BFbind x y\r\nsetinfo _arx old\r\nname z", "\u00EF\u00BB\u00BFbind x y\r\nname z")]
        [InlineData(null, null)]
        public void TicketReplacesTheOldLineAndIsRemovedAfterwards(string before, string after)
        {
            string root = Game(before);
            PlaytimeSession.SavedTicket saved;
            Assert.True(PlaytimeSession.SavedTicket.TryPrepare(root, Ticket, out saved));
            // For a missing config, the file holds only the ticket line. After Dispose the file is
            // gone, so Config returns null.
            Assert.Equal((after == null ? "" : after + "\r\n") + "setinfo \"_arx\" \"" + Ticket + "\"\r\n", Config(root));
            saved.Dispose();
            Assert.Equal(after, Config(root));
        }

        [Fact]
        public void AConfigChangedMeanwhileIsLeftAlone()
        {
            string root = Game("name z\n");
            PlaytimeSession.SavedTicket saved;
            Assert.True(PlaytimeSession.SavedTicket.TryPrepare(root, Ticket, out saved));
            // Appending a line after TryPrepare changes the file, so Dispose leaves it exactly as
            // it is, ticket line included.
            File.AppendAllText(Path.Combine(root, "cstrike/config.cfg"), "bind y z\n");
            saved.Dispose();
            Assert.Equal("name z\nsetinfo \"_arx\" \"" + Ticket + "\"\r\nbind y z\n", Config(root));
        }

        [Fact]
        public void AnAmbiguousOldLineIsRefusedAndKept()
        {
            // The old line carries a second command after a semicolon. It is not a plain setinfo
            // line, so TryPrepare returns false and leaves the file byte for byte.
            string root = Game("setinfo _arx old; quit\n");
            PlaytimeSession.SavedTicket saved;
            Assert.False(PlaytimeSession.SavedTicket.TryPrepare(root, Ticket, out saved));
            Assert.Equal("setinfo _arx old; quit\n", Config(root));
        }

        [Fact]
        public void WithoutPairingTheSessionIsOff()
        {
            // A fresh game folder has no pairing, so the session is disabled and adds no arguments
            // to the command line.
            using (PlaytimeSession session = PlaytimeSession.Begin(Game(null)))
            {
                Assert.False(session.Enabled);
                Assert.Equal("", session.Arguments);
            }
        }

        [Fact]
        public void OnlyStartSendsThePairingKey()
        {
            var pairing = new PlaytimeSession.Pairing { SiteId = new string('c', 32), ServerId = "srv-1", Endpoint = Endpoint, Key = Key };
            Assert.Equal(Key, PlaytimeSession.Request(pairing, "start")["key"]);
            // Pulse takes a ticket for both of its extra arguments and gets a ticket field but no
            // key. The ill-formed "bad" ticket makes a stop request throw FormatException.
            var pulse = PlaytimeSession.Request(pairing, "pulse", Ticket, Ticket);
            Assert.False(pulse.ContainsKey("key"));
            Assert.Equal(Ticket, pulse["ticket"]);
            Assert.Throws<FormatException>(() => PlaytimeSession.Request(pairing, "stop", "bad", Ticket));
        }
    }
}
