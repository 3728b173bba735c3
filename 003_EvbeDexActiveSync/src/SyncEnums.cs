/*
 * Numeric codes for body formats, attachment kinds, attendee status and type, sync filter windows,
 * folder change kinds and the status results of folder commands. Every enum except
 * FolderChangeType gives explicit values, so casts to and from int keep fixed numbers. Codes 6 to
 * 11 name the same kinds of failure across the folder create, delete, sync and update statuses,
 * with small differences in wording.
 */
using System;
using System.Web;

namespace EvbeDex.ActiveSync
{
    public enum BodyType
    {
        PlainText = 1,
        HTML = 2,
        RTF = 3,
        MIME = 4
    }

    /// <summary>
    /// Values 2 to 4 have no member, so an int such as 3 cast to this enum gives a value with no
    /// name.
    /// </summary>
    public enum AttachmentType
    {
        Normal = 1,
        Embedded = 5
    }

    /// <summary>
    /// No member uses 1. Unknown is 0, which is also what a field of this type holds before it is
    /// assigned.
    /// </summary>
    public enum AttendeeStatus
    {
        Unknown = 0,
        Tentative = 2,
        Accept = 3,
        Decline = 4,
        NotResponded = 5
    }

    /// <summary>
    /// No member is 0, so a new Attendee's AttendeeType field starts at a value that matches none
    /// of these names.
    /// </summary>
    public enum AttendeeType
    {
        Required = 1,
        Optional = 2,
        Resource = 3
    }

    /// <summary>
    /// All is 0, so a FilterType field that was never set means All.
    /// </summary>
    public enum FilterType
    {
        All = 0,
        OneDay = 1,
        ThreeDays = 2,
        OneWeek = 3,
        TwoWeeks = 4,
        OneMonth = 5,
        ThreeMonths = 6,
        SixMonths = 7,
        IncompleteTasks = 8
    }

    /// <summary>
    /// Values are implicit: Add is 0, Delete is 1, Update is 2. Inserting or reordering members
    /// shifts these numbers and changes any stored int form.
    /// </summary>
    [Serializable]
    public enum FolderChangeType
    {
        Add,
        Delete,
        Update
    }

    public enum FolderCreateStatus
    {
        Success                 = 1,
        AlreadyExists           = 2,
        ParentNotFound          = 5,
        Error                   = 6,
        AccessDenied            = 7,
        RequestTimedOut         = 8,
        SyncKeyMismatch         = 9,
        InvalidRequest          = 10,  
        UnknownError            = 11
    }

    public enum FolderDeleteStatus
    {
        Success                 = 1,
        ReservedFolder          = 3,
        DoesNotExist            = 4,
        Error                   = 6,
        AccessDenied            = 7,
        RequestTimedOut         = 8,
        SyncKeyMismatch         = 9,
        InvalidRequest          = 10,
        UnknownError            = 11
    }

    [Serializable]
    public enum FolderSyncStatus
    {
        Success                 = 1,         
        Error                   = 6,         
        AccessDenied            = 7,         
        Timeout                 = 8,         
        SyncKeyMismatch         = 9,         
        IncorrectlyFormatted    = 10,        
        UnknownError            = 11        
    }

    [Serializable]
    public enum FolderType
    {               
        UserCreated             = 1,
        DefaultInbox            = 2,
        DefaultDrafts           = 3,
        DefaultDeletedItems     = 4,
        DefaultSentItems        = 5,
        DefaultOutbox           = 6,
        DefaultTasks            = 7,
        DefaultCalendar         = 8,
        DefaultContacts         = 9,
        DefaultNotes            = 10,
        DefaultJournal          = 11,
        MailFolder              = 12,
        CalendarFolder          = 13,
        ContactsFolder          = 14,
        TasksFolder             = 15,
        JournalFolder           = 16,
        NotesFolder             = 17,
        Unknown                 = 18
    }

    [Serializable]
    public enum FolderUpdateStatus
    {
        Success                 = 1,
        AlreadyExists           = 2,
        ReservedFolder          = 3,
        DoesNotExist            = 4,
        ParentDoesNotExist      = 5,
        Error                   = 6,
        AccessDenied            = 7,
        Timeout                 = 8,
        SyncKeyMismatch         = 9,
        IncorrectlyFormatted    = 10,
        UnknownError            = 11
    }
}
