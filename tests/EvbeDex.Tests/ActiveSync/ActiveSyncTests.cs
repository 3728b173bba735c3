/*
 * Exercises the server's mobile-sync protocol layer without a web server. A worker request
 * subclass feeds headers into a real HttpContext and records the response headers that System.Web
 * sends, so the option headers and version negotiation can be checked. The other tests call the
 * protocol helpers directly: Basic credential parsing, XML-to-WBXML translation by code pages,
 * time zone Base64 round trips, the shared ping response queue and folder lookup. One test edits
 * process-wide app settings through reflection and restores them in a finally block. Another
 * drains the static ping queue first, because that state outlives a single test.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Web;
using System.Web.Hosting;
using EvbeDex.ActiveSync;
using Xunit;

namespace EvbeDex.Tests.ActiveSync
{
    /// <summary>
    /// A worker request as a web host hands one to System.Web: it carries the request's headers
    /// and keeps the response headers that are sent.
    /// </summary>
    public class RecordingWorkerRequest : SimpleWorkerRequest
    {
        /// <summary>
        /// Maps request header names to values with the dictionary's default exact comparison, so a
        /// missing or differently cased name reads as null.
        /// </summary>
        private readonly Dictionary<string, string> requestHeaders;
        /// <summary>
        /// Holds every response header in the order System.Web writes it, with known headers stored
        /// under their standard names.
        /// </summary>
        public readonly List<KeyValuePair<string, string>> SentHeaders = new List<KeyValuePair<string, string>>();

        /// <summary>
        /// The base request points at the application root, uses the temp directory as its physical
        /// path, a page named like the sync endpoint and an empty query, and sends its body output
        /// to a throwaway StringWriter.
        /// </summary>
        public RecordingWorkerRequest(Dictionary<string, string> requestHeaders)
            : base("/", Path.GetTempPath(), "Microsoft-Server-ActiveSync", "", new StringWriter())
        {
            this.requestHeaders = requestHeaders;
        }

        /// <summary>
        /// The verb is fixed, so every context built from this request looks like an options probe.
        /// </summary>
        public override string GetHttpVerbName() { return "OPTIONS"; }

        /// <summary>
        /// HttpRequest reads headers that have no fixed index through this method. A name missing
        /// from the dictionary yields null, which is how the version test presents an absent
        /// header.
        /// </summary>
        public override string GetUnknownRequestHeader(string name)
        {
            string value;
            return requestHeaders.TryGetValue(name, out value) ? value : null;
        }

        public override string[][] GetUnknownRequestHeaders()
        {
            return requestHeaders.Select(h => new[] { h.Key, h.Value }).ToArray();
        }

        /// <summary>
        /// Known headers arrive as indexes, and GetKnownResponseHeaderName turns each back into its
        /// name so that Header can search by string.
        /// </summary>
        public override void SendKnownResponseHeader(int index, string value)
        {
            SentHeaders.Add(new KeyValuePair<string, string>(GetKnownResponseHeaderName(index), value));
        }

        public override void SendUnknownResponseHeader(string name, string value)
        {
            SentHeaders.Add(new KeyValuePair<string, string>(name, value));
        }

        /// <summary>
        /// Wraps the request in a real HttpContext, so production code sees ordinary Request and
        /// Response objects.
        /// </summary>
        public static HttpContext Context(RecordingWorkerRequest request)
        {
            return new HttpContext(request);
        }
    }

    public class ActiveSyncTests
    {
        /// <summary>
        /// Returns the single value sent under the exact name, or null if there is none.
        /// SingleOrDefault throws if the header was sent twice, so a duplicate fails the test.
        /// </summary>
        private static string Header(RecordingWorkerRequest request, string name)
        {
            return request.SentHeaders.Where(h => h.Key == name).Select(h => h.Value).SingleOrDefault();
        }

        /// <summary>
        /// AppSettings is read-only once loaded. Clearing the non-public IsReadOnly flag on its
        /// NameObjectCollectionBase lets the test add or remove a key in memory, and a null value
        /// removes the key. The change lasts for the whole process, so callers must undo it.
        /// </summary>
        private static void SetAppSetting(string name, string value)
        {
            NameValueCollection settings = ConfigurationManager.AppSettings;
            typeof(NameObjectCollectionBase).GetProperty("IsReadOnly", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(settings, false, null);
            if (value == null)
                settings.Remove(name);
            else
                settings[name] = value;
        }

        [Fact]
        public void OptionsHeadersListVersionsAndCommands()
        {
            RecordingWorkerRequest request = new RecordingWorkerRequest(new Dictionary<string, string>());
            HttpContext context = RecordingWorkerRequest.Context(request);
            Protocol.AddOptionsHeaders(context);
            // Headers reach the worker request only when the response is flushed; without this
            // call SentHeaders stays empty.
            context.Response.Flush();
            Assert.Equal("8.1", Header(request, "MS-Server-ActiveSync"));
            Assert.Equal("2.5,12.0,12.1", Header(request, "MS-ASProtocolVersions"));
            string commands = Header(request, "MS-ASProtocolCommands");
            // The command list must be comma-separated, must include FolderSync, must leave out
            // the Unknown placeholder and must have no trailing comma.
            Assert.Contains("FolderSync", commands.Split(','));
            Assert.DoesNotContain("Unknown", commands);
            Assert.False(commands.EndsWith(","));
            Assert.Equal("OPTIONS,POST", Header(request, "Public"));
            Assert.Equal("OPTIONS,POST", Header(request, "Allow"));

            // With the override set, only that version is advertised. The finally block removes
            // the key so that later tests see the default list.
            SetAppSetting("ActiveSyncVersionOverride", "2.5");
            try
            {
                RecordingWorkerRequest overridden = new RecordingWorkerRequest(new Dictionary<string, string>());
                HttpContext second = RecordingWorkerRequest.Context(overridden);
                Protocol.AddOptionsHeaders(second);
                second.Response.Flush();
                Assert.Equal("2.5", Header(overridden, "MS-ASProtocolVersions"));
            }
            finally
            {
                SetAppSetting("ActiveSyncVersionOverride", null);
            }
        }

        [Fact]
        public void ProtocolVersionComesFromTheRequestHeader()
        {
            // Builds a fresh context on each call and adds the version header only when a value is
            // given.
            Func<string, ProtocolVersion> version = value =>
            {
                Dictionary<string, string> headers = new Dictionary<string, string>();
                if (value != null)
                    headers["MS-ASProtocolVersion"] = value;
                return Protocol.DetermineProtocolVersion(RecordingWorkerRequest.Context(new RecordingWorkerRequest(headers)));
            };
            Assert.Equal(ProtocolVersion.v2_5, version("2.5"));
            Assert.Equal(ProtocolVersion.v12_0, version("12.0"));
            Assert.Equal(ProtocolVersion.v1_0, version("1.0"));
            // A missing header and an unrecognised value such as 99 both fall back to 12.1, the
            // highest version the options test sees advertised.
            Assert.Equal(ProtocolVersion.v12_1, version(null));
            Assert.Equal(ProtocolVersion.v12_1, version("99"));
        }

        /// <summary>
        /// Builds a Basic header from the scheme word and a space, followed by the Base64 of the
        /// UTF-8 text user:password.
        /// </summary>
        private static string Basic(string text)
        {
            return "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        }

        [Fact]
        public void BasicAuthenticationGivesUserAndPassword()
        {
            AuthenticationInfo domainUser = new AuthenticationInfo(Basic("EXAMPLE\\bob:pa:ss"));
            Assert.Equal("bob@EXAMPLE", domainUser.UserName);
            Assert.Equal("pa:ss", domainUser.Password);
            // When the user part already contains an @, the domain prefix is dropped instead of
            // appended.
            AuthenticationInfo upn = new AuthenticationInfo(Basic("DOMAIN\\bob@example.com:secret"));
            Assert.Equal("bob@example.com", upn.UserName);
            AuthenticationInfo plain = new AuthenticationInfo(Basic("bob@example.com:secret"));
            Assert.Equal("bob@example.com", plain.UserName);
            Assert.Equal("secret", plain.Password);
            // Text without a colon, or a scheme other than Basic, gives empty strings rather than
            // null or an exception.
            Assert.Equal("", new AuthenticationInfo(Basic("no-colon")).UserName);
            AuthenticationInfo other = new AuthenticationInfo("Bearer abc");
            Assert.Equal("", other.UserName);
            Assert.Equal("", other.Password);
        }

        /// <summary>
        /// BitConverter writes bytes as dash-separated hex pairs; replacing the dashes with spaces
        /// lets the expected strings below be written as plain byte lists.
        /// </summary>
        private static string Hex(byte[] bytes)
        {
            return BitConverter.ToString(bytes).Replace("-", " ");
        }

        [Fact]
        public void RepliesTranslateToWbxmlByTheCodePages()
        {
            string folderSync = "<FolderSync xmlns=\"FolderHierarchy\"><Status>1</Status><SyncKey>1</SyncKey><Changes><Count>1</Count>"
                + "<Add><ServerId>5</ServerId><ParentId>0</ParentId><DisplayName>Inbox</DisplayName><Type>2</Type></Add></Changes></FolderSync>";
            string readable = folderSync;
            // Translate returns the binary form and, through ref, replaces the input string with a
            // readable rendering that the next assertion inspects.
            byte[] wbxml = new WbXmlWriter().Translate(ref readable);
            Assert.Equal("03 01 6A 00 00 07 56 4C 03 31 00 01 52 03 31 00 01 4E 57 03 31 00 01 4F 48 03 35 00 01 49 03 30 00 01 47 03 49 6E 62 6F 78 00 01 4A 03 32 00 01 01 01 01", Hex(wbxml));
            Assert.Contains("<DisplayName>Inbox</DisplayName>", readable);

            // The 40-character Subject belongs to a second namespace nested inside the Sync
            // namespace, so the writer has to handle two code pages in one document.
            string sync = "<Sync xmlns=\"AirSync\"><Collections><Collection><SyncKey>2</SyncKey><CollectionId>5</CollectionId><Status>1</Status>"
                + "<Commands><Add><ServerId>5:1</ServerId><ApplicationData><Subject xmlns=\"Email\">" + new string('s', 40) + "</Subject></ApplicationData></Add></Commands>"
                + "</Collection></Collections></Sync>";
            readable = sync;
            wbxml = new WbXmlWriter().Translate(ref readable);
            string hex = Hex(wbxml);
            // Only the two ends are checked, so the Subject bytes in between are left
            // unconstrained.
            Assert.StartsWith("03 01 6A 00 45 5C 4F 4B 03 32 00 01 52 03 35 00 01 4E 03 31 00 01 56 47 4D 03 35 3A 31 00 01 5D 00 02 ", hex);
            Assert.EndsWith(" 00 01 01 01 01 01 01 01", hex);
            // In the readable copy, long text is cut to 30 characters followed by an ellipsis.
            Assert.Contains(new string('s', 30) + "...", readable);
            // A prefixed element of the second namespace is the same word.
            readable = sync.Replace("<Sync xmlns=\"AirSync\">", "<Sync xmlns=\"AirSync\" xmlns:e=\"Email\">").Replace("<Subject xmlns=\"Email\">", "<e:Subject>").Replace("</Subject>", "</e:Subject>");
            // The prefixed form must give identical bytes, so elements are matched by namespace
            // URI and not by how the namespace is written.
            Assert.Equal(hex, Hex(new WbXmlWriter().Translate(ref readable)));

            // Sync state with a recurrence is saved by binary serialization.
            SyncApplicationData data = new SyncApplicationData { Recurrence = new Recurrence { Interval = 2 } };
            // The recurrence data must survive the binary formatter, which throws on a type that
            // is not marked serializable.
            System.Runtime.Serialization.Formatters.Binary.BinaryFormatter formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
            System.IO.MemoryStream saved = new System.IO.MemoryStream();
            formatter.Serialize(saved, data);
            // Rewinds the stream so that Deserialize reads from the start of what was written.
            saved.Position = 0;
            Assert.Equal(2, ((SyncApplicationData)formatter.Deserialize(saved)).Recurrence.Interval);

            readable = "<Ping xmlns=\"Ping\"><Status>2</Status><Folders><Folder>5</Folder></Folders></Ping>";
            Assert.Equal("03 01 6A 00 00 0D 45 47 03 32 00 01 49 4A 03 35 00 01 01 01", Hex(new WbXmlWriter().Translate(ref readable)));
            string unknown = "<Nothing xmlns=\"Nowhere\"/>";
            // An element from a namespace with no code page must fail. Assert.Throws demands
            // exactly System.Exception, not a subclass.
            Assert.Throws<Exception>(() => new WbXmlWriter().Translate(ref unknown));
        }

        [Fact]
        public void TimeZoneRoundTripsThroughBase64()
        {
            // Bias 300 and DaylightBias -60 check that both positive and negative values survive
            // the binary form.
            EvbeDex.ActiveSync.TimeZone zone = new EvbeDex.ActiveSync.TimeZone { Bias = 300, StandardName = "Eastern Standard Time", DaylightName = "Eastern Daylight Time", DaylightBias = -60 };
            zone.StandardDate.month = 11;
            zone.StandardDate.day = 1;
            zone.StandardDate.hour = 2;
            zone.DaylightDate.month = 3;
            zone.DaylightDate.day = 2;
            zone.DaylightDate.hour = 2;
            string b64 = zone.ToB64String();
            // The decoded Base64 must be exactly 172 bytes long, which pins the binary layout.
            Assert.Equal(172, Convert.FromBase64String(b64).Length);
            EvbeDex.ActiveSync.TimeZone copy = EvbeDex.ActiveSync.TimeZone.FromB64String(b64);
            Assert.Equal(300, copy.Bias);
            Assert.Equal(-60, copy.DaylightBias);
            // Names may come back padded with NUL characters, so they are trimmed before
            // comparing.
            Assert.Equal("Eastern Standard Time", copy.StandardName.TrimEnd('\0'));
            Assert.Equal(11, copy.StandardDate.month);
            Assert.Equal(2, copy.DaylightDate.day);
            // Re-encoding the parsed copy must reproduce the same Base64 text, so no field is lost
            // or altered along the way.
            Assert.Equal(b64, copy.ToB64String());
        }

        [Fact]
        public void PingResponsesAreHandedOutOnce()
        {
            // The queue is static and shared across tests; draining it first keeps leftovers out
            // of this count.
            PingResponse.GetResponsesAndClear();
            PingResponse first = new PingResponse { EmailAddress = "a@example.com", PingGuid = "1" };
            PingResponse.AddResponse(first);
            PingResponse.AddResponse(new PingResponse { EmailAddress = "b@example.com", PingGuid = "2" });
            List<PingResponse> taken = PingResponse.GetResponsesAndClear();
            // Responses come out in the order they were added, as the same instances rather than
            // copies.
            Assert.Equal(new[] { "1", "2" }, taken.Select(p => p.PingGuid));
            Assert.Same(first, taken[0]);
            // Taking the responses empties the queue, so each response is handed out once.
            Assert.Empty(PingResponse.GetResponsesAndClear());
        }

        [Fact]
        public void FoldersAreFoundByIdAndType()
        {
            List<ActiveSyncFolder> folders = new List<ActiveSyncFolder>
            {
                new ActiveSyncFolder { ServerId = "1", Type = FolderType.DefaultInbox },
                new ActiveSyncFolder { ServerId = "2", Type = FolderType.DefaultCalendar },
                new ActiveSyncFolder { ServerId = "3", Type = FolderType.UserCreated },
            };
            // Lookup by ServerId returns the stored object, or null when no folder has that id.
            Assert.Same(folders[1], CommonOperations.GetFolder("2", folders));
            Assert.Null(CommonOperations.GetFolder("9", folders));
            // Lookup by FolderType works the same way, and a type with no folder gives null.
            Assert.Same(folders[2], CommonOperations.GetFolder(FolderType.UserCreated, folders));
            Assert.Null(CommonOperations.GetFolder(FolderType.DefaultTasks, folders));
            // The simple type collapses specific kinds: a default calendar counts as a calendar
            // folder, a user-created folder as a mail folder and default tasks as a tasks folder,
            // while Unknown stays Unknown.
            Assert.Equal(FolderType.CalendarFolder, CommonOperations.GetSimpleFolderType(folders[1]));
            Assert.Equal(FolderType.MailFolder, CommonOperations.GetSimpleFolderType(folders[2]));
            Assert.Equal(FolderType.TasksFolder, CommonOperations.GetSimpleFolderType(new ActiveSyncFolder { Type = FolderType.DefaultTasks }));
            Assert.Equal(FolderType.Unknown, CommonOperations.GetSimpleFolderType(new ActiveSyncFolder { Type = FolderType.Unknown }));
        }
    }
}
