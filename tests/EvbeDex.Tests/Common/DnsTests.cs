/*
 * Runs the DNS lookup classes against a real local name server that is started once for the test
 * class. DnsServer starts the server process on a free loopback port with only the given records
 * and exports its address through an environment variable while it lives. All DNS tests sit in one
 * collection, so xUnit runs them one after another and two servers never change that variable at
 * once.
 */
using System;
using System.Collections;
using System.Linq;
using System.Net;
using EvbeDex.Common.DNS;
using EvbeDex.DNS;
using Xunit;

namespace EvbeDex.Tests.Common
{
    /// <summary>
    /// dnsmasq on 127.0.0.1 at a free port, answering for one local domain; the DNS replacement
    /// is pointed at it through EVBEDEX_DNS_SERVER while it runs.
    /// </summary>
    public class DnsServer : IDisposable
    {
        private readonly ServerProcess server = new ServerProcess();

        public DnsServer(string domain, params string[] records)
        {
            int port = ServerProcess.FreePort();
            // -k keeps the process in the foreground. An empty config file, no resolv.conf and no
            // hosts file mean only the given records are served, and --local makes it answer for
            // the domain instead of forwarding. Each record is quoted so that values containing
            // spaces stay one argument.
            string arguments = "-k --conf-file=/dev/null --no-resolv --no-hosts --user=root --pid-file= --port=" + port
                + " --listen-address=127.0.0.1 --bind-interfaces --local=/" + domain + "/ " + string.Join(" ", records.Select(r => "\"" + r + "\""));
            server.Start("/usr/sbin/dnsmasq", arguments, port);
            Environment.SetEnvironmentVariable("EVBEDEX_DNS_SERVER", "127.0.0.1:" + port);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("EVBEDEX_DNS_SERVER", null);
            server.Dispose();
        }
    }

    [CollectionDefinition("dns")]
    public class DnsCollection { }

    public class DnsTestServer : DnsServer
    {
        /// <summary>
        /// This is 300 characters, more than one 255-byte TXT character-string can hold, so the
        /// record is served as several strings.
        /// </summary>
        public static readonly string LongText = string.Concat(Enumerable.Repeat("0123456789", 30));

        public DnsTestServer() : base("example.test",
            "--mx-host=example.test,mail.example.test,10", "--mx-host=example.test,backup.example.test,20",
            "--host-record=mail.example.test,127.0.0.2", "--host-record=backup.example.test,127.0.0.3",
            "--txt-record=example.test,v=spf1 -all", "--txt-record=long.example.test," + LongText)
        {
        }
    }

    /// <summary>
    /// The class fixture starts one server for all tests in this class.
    /// </summary>
    [Collection("dns")]
    public class DnsTests : IClassFixture<DnsTestServer>
    {
        [Fact]
        public void LookupsReturnTheServedRecords()
        {
            EvbeDex.Common.DNS.DNS dns = new EvbeDex.Common.DNS.DNS();
            ArrayList a = dns.LookupA("mail.example.test");
            // Exactly one A record comes back, wrapped in DNS_WRAPPER with the raw type number and
            // the data struct.
            DNS_WRAPPER record = Assert.IsType<DNS_WRAPPER>(Assert.Single(a));
            Assert.Equal((ushort)DNS_TYPE.DNS_TYPE_A, record.dnsType);
            Assert.Equal("127.0.0.2", new IPAddress(((DNS_A_DATA)record.dnsData).IpAddress).ToString());

            // The answer order is not fixed, so the MX data is sorted by preference before
            // comparing.
            DNS_MX_DATA[] mx = dns.LookupMX("example.test").Cast<DNS_WRAPPER>().Select(w => (DNS_MX_DATA)w.dnsData).OrderBy(m => m.wPreference).ToArray();
            Assert.Equal(new ushort[] { 10, 20 }, mx.Select(m => m.wPreference));
            Assert.Equal(new[] { "mail.example.test", "backup.example.test" }, mx.Select(m => m.pNameExchange));

            ArrayList all = dns.LookupAll("example.test");
            Assert.Contains(all.Cast<DNS_WRAPPER>(), w => w.dnsType == (ushort)DNS_TYPE.DNS_TYPE_MX);
            ArrayList txt = dns.Lookup("example.test", (ushort)DNS_TYPE.DNS_TYPE_TEXT, 0);
            Assert.Equal(new[] { "v=spf1 -all" }, ((DNS_TXT_DATA)((DNS_WRAPPER)Assert.Single(txt)).dnsData).Strings);

            // An unknown name, or a name that has only an A record, gives an empty list rather
            // than an exception.
            Assert.Empty(dns.LookupA("nothing.example.test"));
            Assert.Empty(dns.LookupMX("mail.example.test"));
        }

        [Fact]
        public void TxtLookupJoinsTheStringsOfALongRecord()
        {
            string[] records = TXTLookup.Lookup("long.example.test");
            // The parts of the long record come back joined into one string.
            Assert.Equal(new[] { DnsTestServer.LongText }, records);
            Assert.Empty(TXTLookup.Lookup("missing.example.test"));
        }

        [Fact]
        public void MxRecordsResolveAndSortByPreference()
        {
            Assert.False(string.IsNullOrEmpty(LocalEnvironment.DnsName));
            MXRecord local = new MXRecord("localhost", 20);
            Assert.Contains("127.0.0.1", local.IPs);
            Assert.Equal("127.0.0.1", local.IP);
            // Setting IP replaces the resolved list with that single address.
            MXRecord backup = new MXRecord("backup", 30) { IP = "192.0.2.1" };
            Assert.Equal(new[] { "192.0.2.1" }, backup.IPs);
            MXRecord[] sorted = { backup, local, new MXRecord("primary", 10) };
            // MXRecord sorts by preference, lowest first, whatever order the records were created
            // in.
            Array.Sort(sorted);
            Assert.Equal(new[] { "primary", "localhost", "backup" }, sorted.Select(m => m.exchange));
            // A name that does not resolve gives an empty list instead of throwing.
            Assert.Empty(new MXRecord("no-such-host.invalid", 1).IPs);
        }
    }
}
