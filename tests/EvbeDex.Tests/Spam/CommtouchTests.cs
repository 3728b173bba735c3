/*
 * Exercises the spam and virus classification layer against the engine classes in ASAPCOMLib and,
 * separately, against a daemon program reached over TCP. EngineLicence is a class fixture, so its
 * licence sequence runs once for the class and its three results are shared. CommtouchTests sets
 * full licence details again in its own constructor, because CommtouchDaemon.LicenseDetails is
 * static and some tests replace it. Messages are written to temporary files and passed by path to
 * CommtouchClientInterface.ProcessMessage with a settings object built by reflection; Dispose
 * deletes those files. CommtouchClientTests starts SpamEngineDaemon.exe under mono on a free port
 * and checks both the CommtouchClient result and the protocol text it logs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ASAPCOMLib;
using EvbeDex.Spam;
using EvbeDex.Spam.Commtouch;
using EvbeDex.Tests.Common;
using EvbeDex.ZallaLio.Mime;
using Xunit;

namespace EvbeDex.Tests.Spam
{
    /// <summary>
    /// Takes the engine daemon through its licence states once: no licence details, a key the
    /// engine refuses, then a key that a test lets the engine stand-in accept.
    /// </summary>
    public class EngineLicence
    {
        /// <summary>
        /// Set when reading CommtouchDaemon.Instance with null licence details throws
        /// InvalidOperationException; it stays null if no exception is thrown.
        /// </summary>
        public readonly Exception WithoutDetails;
        public readonly CommtouchInitializationResult Refused;
        public readonly CommtouchInitializationResult Accepted;

        public EngineLicence()
        {
            CommtouchDaemon.LicenseDetails = null;
            try
            {
                // Only the getter's side effect matters here; the value itself is discarded.
                CommtouchDaemon unused = CommtouchDaemon.Instance;
            }
            catch (InvalidOperationException e)
            {
                WithoutDetails = e;
            }
            CommtouchDaemon.LicenseDetails = new CommtouchLicenseDetails("KEY", "1.0", "Server", CommtouchCapability.All);
            // Reinitialize returns a result instead of throwing, so the refusal is kept for
            // TheDaemonKeepsTheEnginesLicenceCheck to inspect.
            Refused = CommtouchDaemon.Instance.Reinitialize();
            // Nothing in these tests switches this back off, so every later test in the process
            // classifies with the key accepted.
            ASAPMainClass.AcceptLicenceKeysForTests(true);
            Accepted = CommtouchDaemon.Instance.Reinitialize();
        }
    }

    public class CommtouchTests : IClassFixture<EngineLicence>, IDisposable
    {
        private readonly EngineLicence licence;
        private readonly List<string> files = new List<string>();
        // The host program's settings type, as the interface names it.
        private static readonly Type SettingsType = typeof(ICommtouch).GetMethod("ProcessMessage").GetParameters()[3].ParameterType;
        /// <summary>
        /// Each test instance gets a fresh settings object, so property changes never carry over
        /// between tests.
        /// </summary>
        private readonly dynamic settings = Activator.CreateInstance(SettingsType);

        private static object Action(string name)
        {
            // All three action fields share one enum type, taken from the type of the
            // VirusAntiVirusAction field; Enum.Parse throws ArgumentException for a name that enum
            // lacks.
            return Enum.Parse(SettingsType.GetField("VirusAntiVirusAction").FieldType, name);
        }

        public CommtouchTests(EngineLicence licence)
        {
            this.licence = licence;
            // One weight per spam level; the classification test expects exactly these numbers
            // back in result.Weight, for example 15 for Bulk.
            settings.NoneWeight = 0;
            settings.UnknownWeight = 5;
            settings.SuspectWeight = 10;
            settings.BulkWeight = 15;
            settings.ConfirmedWeight = 30;
            // A non-dynamic argument binds with its compile-time type, which here is object and
            // has no conversion to the enum field; casting to dynamic makes the binder use the
            // runtime enum type instead.
            settings.MediumAntiVirusAction = (dynamic)Action("Quarantine");
            settings.MediumAntiVirusActionData = "quarantine/medium";
            settings.HighAntiVirusAction = (dynamic)Action("Quarantine");
            settings.HighAntiVirusActionData = "quarantine/high";
            settings.VirusAntiVirusAction = (dynamic)Action("Delete");
            settings.VirusAntiVirusActionData = "deleted";
            // Tests replace this static with narrower capabilities, so each test starts again from
            // All.
            CommtouchDaemon.LicenseDetails = new CommtouchLicenseDetails("KEY", "1.0", "Server", CommtouchCapability.All);
        }

        public void Dispose()
        {
            // Deletes every temporary message file created through Message or Attachment during
            // this test.
            foreach (string file in files)
                File.Delete(file);
        }

        private string Message(string headers, string body)
        {
            string path = Path.GetTempFileName();
            // Every message gets the same Received line, whose bracketed relay IP the report test
            // expects, and the same From line. headers must end in CRLF because it is joined
            // directly in front of Subject.
            File.WriteAllText(path, "Received: from relay (relay [203.0.113.9]) by mx; Mon, 1 Jan 2024 10:00:00 +0000\r\nFrom: sender@example.com\r\n" + headers + "Subject: test\r\n\r\n" + body + "\r\n");
            files.Add(path);
            return path;
        }

        private string Attachment(string name, string content)
        {
            // Builds a two-part multipart/mixed body with boundary b: a text/plain part, then an
            // application/octet-stream part that carries name as both the Content-Type name and
            // the Content-Disposition filename, with content inserted raw and not encoded.
            return Message("Content-Type: multipart/mixed; boundary=\"b\"\r\n",
                "--b\r\nContent-Type: text/plain\r\n\r\nsee attached\r\n--b\r\nContent-Type: application/octet-stream; name=\"" + name + "\"\r\n"
                + "Content-Disposition: attachment; filename=\"" + name + "\"\r\n\r\n" + content + "\r\n--b--");
        }

        private CommtouchMessageResult Process(string path, params string[] recipients)
        {
            // The third argument is null here; the capabilities test instead passes null
            // recipients as the second argument and an empty array as the third.
            return new CommtouchClientInterface().ProcessMessage(path, recipients, null, settings);
        }

        [Fact]
        public void TheDaemonKeepsTheEnginesLicenceCheck()
        {
            // Checks every state the fixture recorded, and also that ClassifyMessage on an empty
            // ASAPMessage throws InvalidOperationException.
            Assert.NotNull(licence.WithoutDetails);
            Assert.True(licence.Refused.IsErrored);
            Assert.Contains("licence key was refused", licence.Refused.ErrorText);
            Assert.False(licence.Accepted.IsErrored);
            Assert.Throws<InvalidOperationException>(() => new ASAPMainClass().ClassifyMessage(new ASAPMessage(), 1));
        }

        [Fact]
        public void ClassificationsTranslateToLevelsAndWeights()
        {
            var cases = new[]
            {
                Tuple.Create(Message("", "Lunch at noon?"), CommtouchAntiSpamLevel.Nonspam, 0),
                Tuple.Create(Message("", "Act now for lunch"), CommtouchAntiSpamLevel.Unknown, 5),
                Tuple.Create(Message("", "Act now, click here"), CommtouchAntiSpamLevel.Suspected, 10),
                Tuple.Create(Message("Precedence: bulk\r\n", "Our newsletter"), CommtouchAntiSpamLevel.Bulk, 15),
                Tuple.Create(Message("", "Free money! Act now and click here"), CommtouchAntiSpamLevel.Confirmed, 30),
            };
            // Each body adds more trigger words, and the Precedence header selects Bulk; the
            // expected weight is the one the constructor set for that level, for example Suspected
            // gives SuspectWeight 10.
            foreach (var c in cases)
            {
                CommtouchMessageResult result = Process(c.Item1, "bob@example.com");
                // ErrorText is the assertion message, so a failure shows why the engine reported
                // an error.
                Assert.False(result.Error, result.ErrorText);
                Assert.Equal(c.Item2, result.AntiSpamLevel);
                Assert.Equal(c.Item3, result.Weight);
                // Only the RefID prefix is checked here; the daemon test checks the full form.
                Assert.StartsWith("str=0001.", result.RefID);
            }
        }

        [Fact]
        public void ThreatLevelsTranslateToActions()
        {
            var cases = new[]
            {
                Tuple.Create(Message("", "no attachment"), CommtouchAntiVirusLevel.Unknown, "Accept", (string)null),
                Tuple.Create(Attachment("notes.txt", "hello"), CommtouchAntiVirusLevel.NonVirus, "Accept", (string)null),
                Tuple.Create(Attachment("files.zip", "UEsDBA=="), CommtouchAntiVirusLevel.Medium, "Quarantine", "quarantine/medium"),
                Tuple.Create(Attachment("setup.exe", "TVqQ"), CommtouchAntiVirusLevel.High, "Quarantine", "quarantine/high"),
                Tuple.Create(Attachment("eicar.com", "X5O!P%@AP[4\\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*"), CommtouchAntiVirusLevel.Virus, "Delete", "deleted"),
            };
            // Expected actions follow the constructor's settings: Medium and High both quarantine
            // but into different folders, Virus deletes, and the two lower levels Accept with null
            // data.
            foreach (var c in cases)
            {
                CommtouchMessageResult result = Process(c.Item1, "bob@example.com");
                Assert.Equal(c.Item2, result.AntiVirusLevel);
                // Compared as strings because the action's enum type is only reachable through
                // reflection.
                Assert.Equal(c.Item3, result.AntiVirusAction.ToString());
                Assert.Equal(c.Item4, result.AntiVirusActionData);
            }
        }

        [Fact]
        public void CapabilitiesGateEachHalfAndRecipientsAreRequired()
        {
            // One message that is both confirmed spam and a High-threat attachment, so each half
            // of the result shows whether its capability let it run.
            string spamWithVirus = Attachment("setup.exe", "Free money! Act now and click here");
            CommtouchDaemon.LicenseDetails = new CommtouchLicenseDetails("KEY", "1.0", "Server", CommtouchCapability.AntiSpam);
            // With only AntiSpam licensed, the virus side reports NonVirus with action None
            // instead of High.
            CommtouchMessageResult spamOnly = Process(spamWithVirus, "bob@example.com");
            Assert.Equal(CommtouchAntiSpamLevel.Confirmed, spamOnly.AntiSpamLevel);
            Assert.Equal(CommtouchAntiVirusLevel.NonVirus, spamOnly.AntiVirusLevel);
            Assert.Equal("None", spamOnly.AntiVirusAction.ToString());

            CommtouchDaemon.LicenseDetails = new CommtouchLicenseDetails("KEY", "1.0", "Server", CommtouchCapability.AntiVirus);
            CommtouchMessageResult virusOnly = Process(spamWithVirus, "bob@example.com");
            // With only AntiVirus licensed, the spam side falls back to Nonspam with weight 0,
            // while the attachment still rates High.
            Assert.Equal(CommtouchAntiSpamLevel.Nonspam, virusOnly.AntiSpamLevel);
            Assert.Equal(0, virusOnly.Weight);
            Assert.Equal(CommtouchAntiVirusLevel.High, virusOnly.AntiVirusLevel);

            // Null recipients with an empty third argument give level Unknown and the literal
            // RefID "Unknown", not the str=0001. form of a classified message.
            CommtouchMessageResult none = new CommtouchClientInterface().ProcessMessage(spamWithVirus, null, new string[0], settings);
            Assert.Equal(CommtouchAntiSpamLevel.Unknown, none.AntiSpamLevel);
            Assert.Equal("Unknown", none.RefID);
        }

        [Fact]
        public void ReportsReachTheEngineWithSenderAndRecipient()
        {
            // Reports is static and shared, so it is emptied first, under a lock on the list, to
            // keep entries from earlier calls out of the expected sequence.
            lock (ASAPMainClass.Reports)
                ASAPMainClass.Reports.Clear();
            CommtouchClientInterface.ReportFalseNegative(Message("Return-Path: <bounce@example.org>\r\n", "missed spam"), "bob@example.com");
            CommtouchClientInterface.ReportFalsePositive(Message("", "good mail"), "carol@example.com");
            // Each entry reads type, sender, relay IP, recipient: the false negative takes its
            // sender from Return-Path, while the false positive has no Return-Path and uses the
            // From address; the IP is the one in Message's Received line.
            Assert.Equal(new[] { "FN bounce@example.org 203.0.113.9 bob@example.com", "FP sender@example.com 203.0.113.9 carol@example.com" }, ASAPMainClass.Reports);
        }

        [Fact]
        public void LicenceKeysFollowTheCapabilities()
        {
            // The key joins a prefix chosen by capability with the key text and product-version as
            // KEY:Server-1.0; None has no prefix, so reading the key throws ArgumentException.
            Assert.Equal("YOUR_LICENSE_ID_ALL:KEY:Server-1.0", new CommtouchLicenseDetails("KEY", "1.0", "Server", CommtouchCapability.All).CommtouchLicenseKey);
            Assert.StartsWith("YOUR_LICENSE_ID_ANTISPAM:", new CommtouchLicenseDetails("KEY", "1.0", "Server", CommtouchCapability.AntiSpam).CommtouchLicenseKey);
            Assert.StartsWith("YOUR_LICENSE_ID_ANTIVIRUS:", new CommtouchLicenseDetails("KEY", "1.0", "Server", CommtouchCapability.AntiVirus).CommtouchLicenseKey);
            Assert.Throws<ArgumentException>(() => new CommtouchLicenseDetails("KEY", "1.0", "Server", CommtouchCapability.None).CommtouchLicenseKey);
            CommtouchLicenseDetails all = new CommtouchLicenseDetails("KEY", "1.0", "Server", CommtouchCapability.All);
            // HasCapability requires every requested flag: All includes AntiVirus, but AntiSpam
            // alone does not cover All.
            Assert.True(all.HasCapability(CommtouchCapability.AntiVirus));
            Assert.False(new CommtouchLicenseDetails("KEY", "1.0", "Server", CommtouchCapability.AntiSpam).HasCapability(CommtouchCapability.All));
        }
    }

    public class CommtouchClientTests : IDisposable
    {
        /// <summary>
        /// The field initializer makes a new temporary folder for every test; Dispose kills the
        /// daemon and removes the folder.
        /// </summary>
        private readonly ServerProcess daemon = new ServerProcess();

        public void Dispose()
        {
            daemon.Dispose();
        }

        [Fact]
        public void ThePostedMessageComesBackWithLevelAndReference()
        {
            int port = ServerProcess.FreePort();
            // The daemon program lives in the test output folder, runs under mono and takes the
            // port as its only argument; Start returns once that port accepts a connection.
            daemon.Start("/usr/bin/mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SpamEngineDaemon.exe") + " " + port, port);
            // Written into the daemon's working folder; the body uses the same words the
            // classification test expects to be Confirmed.
            string path = daemon.Write("spam.eml", "Return-Path: <bounce@example.org>\r\nReceived: from relay (relay [203.0.113.9]) by mx; Mon, 1 Jan 2024\r\n"
                + "From: a@example.org\r\nSubject: offer\r\n\r\nFree money! Act now and click here\r\n");
#pragma warning disable 618
            using (CommtouchClient client = new CommtouchClient("127.0.0.1", port))
            {
                MemoryStream log = new MemoryStream();
                // Logging goes to a MemoryStream so the protocol text can be examined after the
                // call.
                client.EnableLogging(log);
                CommtouchMessageResult result = client.ProcessMessage(new MimeReader(path));
                Assert.Equal(CommtouchAntiSpamLevel.Confirmed, result.AntiSpamLevel);
                // Two 8-digit uppercase hex groups separated by a colon, then :3, after the same
                // str=0001. prefix that CommtouchTests checks.
                Assert.Matches("^str=0001\\.[0-9A-F]{8}:[0-9A-F]{8}:3$", result.RefID);
                string logged = System.Text.Encoding.UTF8.GetString(log.ToArray());
                // The log begins with a fixed banner line and contains the X-CTCH-RefID header
                // name.
                Assert.StartsWith("Commtouch Logging Enabled", logged);
                Assert.Contains("X-CTCH-RefID", logged);
            }
            // This message has no Return-Path or Received header, unlike spam.eml, and a new
            // client is opened for it.
            string ham = daemon.Write("ham.eml", "From: a@example.org\r\nSubject: lunch\r\n\r\nNoon?\r\n");
            using (CommtouchClient client = new CommtouchClient("127.0.0.1", port))
            {
                // With no sender address, a blank line still ends the classifier headers.
                MemoryStream log = new MemoryStream();
                client.EnableLogging(log);
                Assert.Equal(CommtouchAntiSpamLevel.Nonspam, client.ProcessMessage(new MimeReader(ham)).AntiSpamLevel);
                Assert.Contains("X-CTCH-PVer: 0000001\r\n\r\n", System.Text.Encoding.UTF8.GetString(log.ToArray()));
            }
#pragma warning restore 618
        }
    }
}
