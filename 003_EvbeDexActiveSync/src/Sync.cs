/*
 * Serializable data holders for a sync exchange: a SyncCollection carries its options, its
 * supported elements, and lists of client commands and server responses, each wrapping
 * SyncApplicationData with a body, recurrence, attendees and attachments. Nested objects, lists
 * and dictionaries start non-null, so callers can add to them without creating them first.
 */
using System;
using System.Collections.Generic;

namespace EvbeDex.ActiveSync
{
    [Serializable]
    public class SyncCollection
    {
        public string Class;
        public string SyncKey;
        public string CollectionId;
        public SyncStatus Status;
        public SupportedElements Supported = new SupportedElements();
        /// <summary>
        /// Defaults hold until overwritten: deletes are handled as moves, the window is 100 items,
        /// and a null GetChanges means no value was chosen rather than false.
        /// </summary>
        public bool DeletesAsMoves = true;
        public bool? GetChanges = null;
        public int WindowSize = 100;
        public SyncOptions Options = new SyncOptions();
        public bool MoreAvailable;
        /// <summary>
        /// Commands and Responses use separate types with the same fields, so moving an entry
        /// between the lists means copying it field by field.
        /// </summary>
        public List<SyncChange> Commands = new List<SyncChange>();
        public List<SyncChangeResponse> Responses = new List<SyncChangeResponse>();
        public bool SpecifiedOptions;
        public bool SpecifiedSupported;
        public bool SpecifiedClass;
    }

    [Serializable]
    public class SyncChange
    {
        public SyncChangeType Type;
        public SyncApplicationData ApplicationData;
        public string ServerId;
        public string ClientId;
        public SyncStatus Status;
    }

    [Serializable]
    public class SyncChangeResponse
    {
        public SyncChangeType Type;
        public SyncApplicationData ApplicationData;
        public string ServerId;
        public string ClientId;
        public SyncStatus Status;
    }

    [Serializable]
    public class SyncApplicationData
    {
        public string PrimaryNamespace;
        /// <summary>
        /// Free-form properties stored as name/value strings, so each name holds one value.
        /// </summary>
        public Dictionary<string, string> keyVals = new Dictionary<string, string>();
        public SyncBody Body;
        public Recurrence Recurrence;
        public MeetingRequest MeetingRequest;
        /// <summary>
        /// Starts as an empty array rather than null, so callers can enumerate it directly.
        /// </summary>
        public string[] Categories = new string[0];
        public List<Attendee> Attendees = new List<Attendee>();
        public List<Attachment> Attachments = new List<Attachment>();
    }

    [Serializable]
    public class Attachment
    {
        public string DisplayName;
        public string FileReference;
        public AttachmentType Method;
        public int EstimatedDataSize;
        public string ContentId;
        public bool Inline;
    }

    [Serializable]
    public class MeetingRequest
    {
        public Recurrence Recurrence;
        public Dictionary<string, string> keyVals = new Dictionary<string, string>();
    }

    [Serializable]
    public class SyncBody
    {
        public string Data;
        public uint EstimatedDataSize;
        public bool Truncated;
        public BodyType Type;
        public BodyType NativeBodyType;
    }

    [Serializable]
    public class SyncMetaItem
    {
        public string itemGuid;
        public string serverId;
        public long lastUpdateUtc;
        public string collectionId;
    }

    [Serializable]
    public class SyncOptions
    {
        public FilterType FilterType;
        public MIMESupport MIMESupport;
        /// <summary>
        /// Conflict defaults to true, and all three truncation limits default to FourK until they
        /// are set.
        /// </summary>
        public bool Conflict = true;
        public TruncationSize MIMETruncation = TruncationSize.FourK;
        public TruncationSize Truncation = TruncationSize.FourK;
        public TruncationSize RTFTruncation = TruncationSize.FourK;
        /// <summary>
        /// Keyed by body type, so each type has at most one preference; assigning by index replaces
        /// an existing entry, while Add throws on a duplicate type.
        /// </summary>
        public Dictionary<BodyType, BodyPreference> BodyPreferences = new Dictionary<BodyType, BodyPreference>();
    }

    [Serializable]
    public class BodyPreference
    {
        public BodyType Type = BodyType.PlainText;
        public int TruncationSize;
        public bool AllOrNone;
    }

    [Serializable]
    public class SupportedElements
    {
        public Dictionary<string, bool> supportedKeys = new Dictionary<string, bool>();
    }
}
