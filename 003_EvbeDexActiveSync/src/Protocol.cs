using System;
using System.Configuration;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using System.Web;

namespace EvbeDex.ActiveSync
{
    #region Class: Protocol

    /// <summary>
    /// Represents a few protocol constants and helper functions
    /// </summary>
    public class Protocol
    {
        /// <summary>
        /// Adds the common OPTIONS headers to the page
        /// </summary>
        public static void AddOptionsHeaders(HttpContext context)
        {
            // The command list is built from the SyncCommand enum, so adding an enum member
            // advertises it automatically.
            StringBuilder acceptedCommands = new StringBuilder();

            // List the available instructons
            foreach (string name in Enum.GetNames(typeof(SyncCommand)))
            {
                // Do not display "unknown" as a valid command
                if (name != "Unknown")
                {
                    acceptedCommands.Append(name);
                    acceptedCommands.Append(",");
                }
            }

            // Indicate available protocols
            context.Response.AppendHeader("MS-Server-ActiveSync", "8.1");
            // A configured override replaces the built-in list verbatim. Its value is sent to
            // clients exactly as written in app settings.
            if (ConfigurationManager.AppSettings["ActiveSyncVersionOverride"].HasValue())
            {
                context.Response.AppendHeader("MS-ASProtocolVersions", ConfigurationManager.AppSettings["ActiveSyncVersionOverride"]);
            }
            else
            {
                // This list must stay consistent with the versions DetermineProtocolVersion maps.
                context.Response.AppendHeader("MS-ASProtocolVersions", "2.5,12.0,12.1");
            }
            // Each name is appended with a trailing comma, and Trim removes the last one. An enum
            // with only Unknown yields an empty header value.
            context.Response.AppendHeader("MS-ASProtocolCommands", acceptedCommands.ToString().Trim(','));
            // Only OPTIONS and POST are advertised. Both headers carry the same list.
            context.Response.AppendHeader("Public", "OPTIONS,POST");
            context.Response.AppendHeader("Allow", "OPTIONS,POST");
        }

        /// <summary>
        /// Determines the AS Protocol Version used in the request
        /// </summary>
        /// <param name="context">The context of the request</param>
        /// <returns>The protocol version of the request</returns>
        public static ProtocolVersion DetermineProtocolVersion(HttpContext context)
        {
            string protocol;

            try
            {
                protocol = context.Request.Headers["ms-asprotocolversion"];
                // A null or unrecognised header value falls to the default branch, so requests
                // without a version are treated as 12.1.
                switch (protocol)
                {
                    case "1.0":
                        return ProtocolVersion.v1_0;
                    case "2.0":
                        return ProtocolVersion.v2_0;
                    case "2.1":
                        return ProtocolVersion.v2_1;
                    case "2.5":
                        return ProtocolVersion.v2_5;
                    case "12.0":
                        return ProtocolVersion.v12_0;
                    case "12.1":
                        return ProtocolVersion.v12_1;
                    default:
                        return ProtocolVersion.v12_1;
                }
            }
            catch
            {
            }

            // This is reached only when reading the header throws, for example if no request is
            // available.
            return ProtocolVersion.Unknown;
        }
    }
    #endregion

    #region Class: AuthenticationInfo

    /// <summary>
    /// Parses header authorization data into forms readable for the program
    /// </summary>
    [Serializable]
    public class AuthenticationInfo
    {
        /// <summary>
        /// Username for the authentication
        /// </summary>
        public string UserName = string.Empty;

        /// <summary>
        /// Password for the authentication
        /// </summary>
        public string Password = string.Empty;

        /// <summary>
        /// Initializes a new instance of the AuthenticationInfo class.
        /// </summary>
        public AuthenticationInfo(string header)
        {
            // Only the Basic scheme is parsed; any other header leaves both UserName and Password
            // empty. The prefix is assumed to be "Basic" plus one space, so the payload starts at
            // index 6.
            if (header.StartsWithInvariant("Basic"))
            {
                // The username and password are not urlencoded in this mode
                string encodedData = header.Substring(6);
                // The payload must be valid base64, because FromBase64String throws
                // FormatException otherwise. The decoded bytes are read as UTF-8.
                byte[] base64EncodedData = Convert.FromBase64String(encodedData);
                string data = Encoding.UTF8.GetString(base64EncodedData);
                // Splitting with a limit of 2 keeps any later colons inside the password. For
                // example, "bob:pa:ss" gives user "bob" and password "pa:ss".
                string[] userpass = data.Split(new char[] { ':' }, 2);

                // Without a colon the decoded text holds no password, so the object is left with
                // empty credentials rather than a half-filled user.
                if (userpass.Length != 2)
                {
                    return;
                }

                UserName = userpass[0];
                Password = userpass[1];

                if (UserName.Contains('\\'))
                {
                    // Only the first two segments are used. Text after a second backslash is
                    // dropped.
                    string[] usernamesplit = UserName.Split(new char[] { '\\' });
                    if (usernamesplit[1].Contains("@"))
                    {
                        UserName = usernamesplit[1];
                    }
                    else
                    {
                        UserName = usernamesplit[1] + "@" + usernamesplit[0];
                    }
                }
            }
        }
    }
    #endregion

    #region Class: DeviceInfo
    /// <summary>
    /// Contains information about the client device
    /// </summary>
    [Serializable]
    public class DeviceInfo
    {
        /// <summary>
        /// This is the device identifier supplied by the client.
        /// </summary>
        public string DeviceID;
        /// <summary>
        /// This is the device type string supplied by the client.
        /// </summary>
        public string DeviceType;
    }
    #endregion

    #region Class: Settings

    /// <summary>
    /// Represents a Settings command property
    /// </summary>
    [Serializable]
    public class SettingsProperty
    {
        /// <summary>
        /// Gets or sets the status result of the method in the command
        /// </summary>
        public SettingsStatus Status;

        /// <summary>
        /// Gets or sets the property type
        /// </summary>
        public SettingsPropertyType Type;

        /// <summary>
        /// Contains key/value pairs from the Request Get "key" "val" pairs
        /// </summary>
        public Dictionary<string, string> GetKeyVals = new Dictionary<string, string>();

        /// <summary>
        /// Contains key/value pairs from the Request Set "key" "val" pairs
        /// </summary>
        public Dictionary<string, string> SetKeyVals = new Dictionary<string, string>();

        /// <summary>
        /// Used to determine if this property has a request part
        /// </summary>
        public bool hasGet = false;

        /// <summary>
        /// Used to determine if this property has a response part
        /// </summary>
        public bool hasSet = false;
    }
    #endregion

    #region Class: MeetingResponseRequest
    /// <summary>
    /// Meeting response Request
    /// </summary>
    public class MeetingResponseRequest
    {
        /// <summary>
        /// Gets or sets the CollectionId
        /// </summary>
        public string CollectionId;

        /// <summary>
        /// Gets or sets the RequestId
        /// </summary>
        public string RequestId;

        /// <summary>
        /// Gets or sets the Long Id
        /// </summary>
        public string LongId;

        /// <summary>
        /// Gets or sets the UserResponse
        /// </summary>
        public UserResponse UserResponse;
    }
    #endregion

    #region Class: MeetingResponseResults
    /// <summary>
    /// Meeting response results
    /// </summary>
    public class MeetingResponseResult
    {
        /// <summary>
        /// Gets or sets the request id
        /// </summary>
        public string RequestId;

        /// <summary>
        /// Gets or sets the status
        /// </summary>
        public MeetingResponseStatus Status;

        /// <summary>
        /// Gets or sets the calendar id
        /// </summary>
        public string CalendarId;
    }
    #endregion

    #region Exceptions

    /// <summary>
    /// Exception that should be thrown when there is an authentication error
    /// </summary>
    [Serializable]
    public class ActiveSyncAuthenticationException : Exception
    {
        /// <summary>
        /// The message is passed unchanged to the base Exception.
        /// </summary>
        public ActiveSyncAuthenticationException(string message) : base(message) { }
    }

    /// <summary>
    /// Exception that should be thrown when the user doesn't have access to the requested resource
    /// </summary>
    [Serializable]
    public class ActiveSyncNotAuthorizedException : Exception
    {
        public ActiveSyncNotAuthorizedException(string message) : base(message) { }
    }

    /// <summary>
    /// Exception that should be thrown when something is really wrong with the client, without any real specific error fitting
    /// </summary>
    [Serializable]
    public class ActiveSyncProcessingException : Exception
    {
        public ActiveSyncProcessingException(string message) : base(message) { }
    }

    /// <summary>
    /// Exception that should be thrown by an unsupported command handler when it is invoked, since it should never get invoked
    /// </summary>
    [Serializable]
    public class ActiveSyncUnsupportedCommandException : Exception
    {
        public ActiveSyncUnsupportedCommandException(string message) : base(message) { }
    }

    /// <summary>
    /// Exception that should be thrown when the request has bad or insufficient information
    /// </summary>
    [Serializable]
    public class ActiveSyncBadRequestException : Exception
    {
        public ActiveSyncBadRequestException(string message) : base(message) { }
    }
    #endregion

    #region Class: Ping

    /// <summary>
    /// This holds a pending ping notification for a mailbox folder, queued process-wide until
    /// collected.
    /// </summary>
    [Serializable]
    public class PingResponse
    {
        /// <summary>
        /// This queue is shared by every request in the process, so it must only be touched while
        /// holding LockObj.
        /// </summary>
        static List<PingResponse> Responses = new List<PingResponse>();
        static object LockObj = new object();
        /// <summary>
        /// Email address of the mailbox
        /// </summary>
        public string EmailAddress;

        /// <summary>
        /// Folder in question
        /// </summary>
        public ActiveSyncFolder Folder;

        /// <summary>
        /// Guid for the ping instance
        /// </summary>
        public string PingGuid;

        /// <summary>
        /// Adds a PingResponse object to the queue
        /// </summary>
        public static void AddResponse(PingResponse pr)
        {
            lock (LockObj)
            {
                Responses.Add(pr);
            }
        }

        /// <summary>
        /// Retreives a list of PingResponse objects that are waiting to be picked up
        /// </summary>
        /// <returns>A list of PingResponses</returns>
        public static List<PingResponse> GetResponsesAndClear()
        {
            List<PingResponse> prList;

            lock (LockObj)
            {
                // The copy and the Clear happen under one lock, so a response added concurrently
                // lands either in this batch or the next, never lost or returned twice.
                prList = new List<PingResponse>(Responses);
                Responses.Clear();
                // The caller owns the returned list. Later AddResponse calls do not affect it.
                return prList;
            }
        }
    }
    #endregion

    #region Class: Fetch
    /// <summary>
    /// Contains the information related to the Empty Folder Contents command
    /// </summary>
    [Serializable]
    public class EmptyFolderContents
    {
        /// <summary>
        /// ServerId of the folder to be emptied
        /// </summary>
        public string ServerId;

        /// <summary>
        /// Determines if the sub folders will also be deleted
        /// </summary>
        public bool DeleteSubFolders;

        /// <summary>
        /// Gets or sets the result Status of the EmptyFolderContents operation
        /// </summary>
        public FetchStatus Status;
    }

    /// <summary>
    /// Contains the information related to the ItemOperation Fetch command
    /// </summary>
    [Serializable]
    public class ItemOperationFetch
    {
        /// <summary>
        /// Different from CollectionId and used for searches/etc. Always "Mailbox" if used
        /// </summary>
        public string Store;

        /// <summary>
        /// DisplayName of the folder, also used in searches
        /// </summary>
        public string CollectionId;

        /// <summary>
        /// Email UID
        /// </summary>
        public string ServerId;

        /// <summary>
        /// From searches, it's a "linkId" in the dataset handled. The contents of the email
        /// </summary>
        public string FileReference;

        /// <summary>
        /// Link id of the item
        /// </summary>
        public string LinkId;

        /// <summary>
        /// Gets or sets the Fetch Options
        /// </summary>
        public FetchOptions Options;

        /// <summary>
        /// Gets or sets the Result Status of the Fetch operation
        /// </summary>
        public FetchStatus Status;

        /// <summary>
        /// Data Class
        /// </summary>
        public string Class;

        /// <summary>
        /// Gets or sets the Fetch Properties
        /// </summary>
        public FetchProperties Properties;

        /// <summary>
        /// Long Id used
        /// </summary>
        public string LongId;
    }

    /// <summary>
    /// This holds the data returned for one fetched item, such as attachment bytes, the body range
    /// or the item's application data.
    /// </summary>
    [Serializable]
    public class FetchProperties
    {
        /// <summary>
        /// The byte range of the data fetched if specified in the request. ie: "0-511"
        /// </summary>
        public string Range;

        /// <summary>
        /// The original content of an attachment
        /// </summary>
        public byte[] Data;

        /// <summary>
        /// The ItemOperations part
        /// </summary>
        public string Part;

        /// <summary>
        /// The ItemOperations version
        /// </summary>
        public string Version;

        /// <summary>
        /// The number of parts in the Fetch request
        /// </summary>
        public int Total;

        /// <summary>
        /// Gets or sets The Fetched appData
        /// </summary>
        public SyncApplicationData AppData;
    }

    /// <summary>
    /// Contains the information related to the ItemOperation Fetch command Options
    /// </summary>
    [Serializable]
    public class FetchOptions
    {
        /// <summary>
        /// The conversion type to convert the document to when fetching
        /// </summary>
        public MIMESupport MIMESupport;
        /// <summary>
        /// The range of content to return from the body
        /// </summary>
        public string Range;
        /// <summary>
        /// Gets or sets the body preferences for the body or attachment request
        /// </summary>
        public Dictionary<BodyType, BodyPreference> BodyPreferences = new Dictionary<BodyType, BodyPreference>();
        /// <summary>
        /// The schema of the fetch request
        /// </summary>
        public string Schema;
    }
    #endregion

    #region Class: ItemEstimate

    /// <summary>
    /// Object Class representation of ItemEstimate Collection object
    /// </summary>
    [Serializable]
    public class ItemEstimateCollection
    {
        /// <summary>
        /// Type of object
        /// </summary>
        public string Class;
        /// <summary>
        /// SyncKey of folder
        /// </summary>
        public string SyncKey;
        /// <summary>
        /// CollectionID of the folder
        /// </summary>
        public string CollectionId;
        /// <summary>
        /// Gets or sets the FilterType
        /// </summary>
        public FilterType FilterType;

        /// <summary>
        /// Gets or sets the number of items in the estimate
        /// </summary>
        public int Estimate;

        /// <summary>
        /// Gets or sets the ItemEstimateStatus
        /// </summary>
        public ItemEstimateStatus Status;

        /// <summary>
        /// Determines if the class property has been specified
        /// </summary>
        public bool SpecifiedClass = false;
    }
    #endregion

    /// <summary>
    /// This holds minimal per-message state: the UID, flag bits and the internal date.
    /// </summary>
    [Serializable]
    public class EmailMessageInfo
    {
        public uint UID;
        public uint Flags;
        public DateTime InternalDate;
    }

    #region Class: CommonOperations
    /// <summary>
    /// Contains common operations involving ActiveSync folders
    /// </summary>
    public class CommonOperations
    {
        /// <summary>
        /// Gets the folder match from the list of Folders based on the folder id.
        /// </summary>
        /// <param name="folderId">The folder id to search for</param>
        /// <param name="Folders">The list of folders</param>
        /// <returns>The matched ActiveSyncFolder object</returns>
        public static ActiveSyncFolder GetFolder(string folderId, List<ActiveSyncFolder> Folders)
        {
            // The first folder with a matching ServerId wins, so duplicates after it are ignored.
            // If none matches, the result is null.
            foreach (ActiveSyncFolder asf in Folders)
            {
                // Every folder in the list is expected to have a non-null ServerId before its
                // comparison runs.
                if (asf.ServerId.EqualsInvariant(folderId))
                    return asf;
            }

            return null;
        }

        /// <summary>
        /// Gets the folder match from the list of Folders based on the FolderType requested.
        /// </summary>
        /// <param name="type">The folder type to search for</param>
        /// <param name="Folders">The list of folders</param>
        /// <returns>The matched ActiveSyncFolder object</returns>
        public static ActiveSyncFolder GetFolder(FolderType type, List<ActiveSyncFolder> Folders)
        {
            // This returns the first folder of exactly this type, so it does not match a default
            // folder when a generic type is asked for, or the reverse.
            foreach (ActiveSyncFolder asf in Folders)
            {
                if(asf.Type == type)
                    return asf;
            }

            // Callers must handle null when no folder of the type exists, including when the list
            // is empty.
            return null;
        }

        /// <summary>
        /// Gets the simple folder type of an AS Folder
        /// </summary>
        /// <param name="folder">The folder to find the simple folder type of</param>
        /// <returns>If the folder is empty it returns Unknown, else it returns the folder simple type</returns>
        public static FolderType GetSimpleFolderType(ActiveSyncFolder folder)
        {
            // Default and user folders of one kind collapse to the generic kind. For example,
            // DefaultCalendar and CalendarFolder both give CalendarFolder.
            switch (folder.Type)
            {
                case FolderType.DefaultCalendar:
                case FolderType.CalendarFolder:
                    return FolderType.CalendarFolder;

                case FolderType.DefaultContacts:
                case FolderType.ContactsFolder:
                    return FolderType.ContactsFolder;

                case FolderType.DefaultNotes:
                case FolderType.NotesFolder:
                    return FolderType.NotesFolder;

                case FolderType.DefaultTasks:
                case FolderType.TasksFolder:
                    return FolderType.TasksFolder;

                // All mail-bearing folders, including user-created ones, map to MailFolder.
                case FolderType.UserCreated:
                case FolderType.DefaultInbox:
                case FolderType.DefaultDrafts:
                case FolderType.DefaultDeletedItems:
                case FolderType.DefaultSentItems:
                case FolderType.MailFolder:
                    return FolderType.MailFolder;

                // Any type not listed above, including types added to FolderType later, maps to
                // Unknown.
                default:
                    return FolderType.Unknown;
            }
        }
    }
    #endregion
}
