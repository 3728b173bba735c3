using System;
using System.Collections.Generic;

namespace EvbeDex.Events
{
    /// <summary>
    /// This delegate handles the triggering of all action events.
    /// </summary>
    public delegate bool ActionEvent(int EventType, List<ActionInput> inputs, List<EventArgument> arguments, EventHook hook);

    /// <summary>
    /// These values are int event ids passed to FireEvent, so renumbering an entry breaks hooks
    /// that were stored against the old number.
    /// </summary>
    public enum SmarterMailEventTypes
    {
        // system
        ServiceStarted = 10000,
        ServiceStopped = 10001,
        SpoolCount = 10002,
        SystemUptime = 10003,
        IDSRuleTriggered = 10004, // not hooked
        DomainAdded = 10005, // not hooked
        Memory = 10009, // not hooked
        Threads = 10010, // not hooked
        SpamAssassinFailure = 10011,
        GatewayFailure = 10012,
        ClamAVFailure = 10013,
        GlobalSettingsChanged = 10014,
        DomainRemoved = 10015, // not hooked
        VirusFound = 10016, // not hooked
        OutgoingMessageBlock = 10017,
        NewVersionAvailable = 10018,
        LicenseExpiration = 10019,
        AddonExpiration = 10020,

        // domain
        UserAdded = 20000, // not hooked
        UserRemoved = 20001, // not hooked
        MailingListAdded = 20002, // not hooked
        MailingListSent = 20003, // not hooked
        MailingListRemoved = 20004, // not hooked
        DomainSize = 20005,
        AliasAdded = 20006, // not hooked
        AliasRemoved = 20007, // not hooked
		/// <summary>
		/// Ids 10006 to 10008 and 30003 are skipped, so a new entry must not assume the numbers run
		/// without gaps.
		/// </summary>
		UserThrottled = 20008,
		DomainThrottled = 20009,

        // user
        LocalMessageDelivered = 30000,
        RemoteMessageDelivered = 30001,
        MailboxSize = 30002,
        CalendarEventReminder = 30004,
        TaskReminder = 30005
    }

    /// <summary>
    /// These ids start at 600000 so they never collide with the other id sets in this file.
    /// </summary>
    public enum SmarterStatsEventTypes
    {
        LicenseDeactivated = 600000,
        AppDataPermissionsInvalid = 600001
    }

    /// <summary>
    /// Event Hook Types for Single Server
    /// </summary>
    public enum SmarterTicketEventTypes
    {
        // web interface
        WebInterfaceLogin = 500000, // not hooked

        // KB Events 
        KB_ArticleCreated = 501000, // not hooked
        KB_ArticleModified = 501001, // not hooked
        KB_ArticleFlaggedForReview = 501002, // not hooked
        KB_ArticleStale = 501003, // not hooked
        KB_ArticleMarkedAsReviewed = 501004, // not hooked
        KB_ArticleDeleted = 501005, // not hooked

        // Support Ticket Events
        Ticket_Created = 502000,
        Ticket_Transferred = 502001,
        Ticket_StatusChanged = 502002,
        Ticket_PriorityChanged = 502003,
        Ticket_Deleted = 502004, // not hooked
        Ticket_CommentAdded = 502005, // not hooked
        Ticket_MessageSent = 502006,
        Ticket_MessageReceived = 502007,
        Ticket_Idle = 502008,
        Ticket_Count_Department = 502009,
        Ticket_Count_Group = 502010,
        Ticket_Count_Agent = 502011,
        Ticket_FollowUpScheduled = 502012,
        Ticket_FollowedUp = 502013,

        // WhosOn Events
        WhosOn_ChatForced = 503000,
        WhosOn_ChatAccepted = 503001, // not hooked
        WhosOn_ChatInvited = 503002, // not hooked
        WhosOn_ChatInviteRejected = 503003, // not hooked
        WhosOn_ChatInviteIgnored = 503004, // not hooked
        WhosOn_VisitorRemoved = 503005, // not hooked
        WhosOn_VisitorPurged = 503006, // not hooked
        WhosOn_OnlineActivity = 503007,

        // System 
        Sys_LicenseExpiration = 504000,
        Sys_NewVersionAvailable = 504001,

        // ChatChannel Events
        ChatChannel_Joined = 505000, // not hooked
        ChatChannel_Left = 505001, // not hooked
        ChatChannel_Invited = 505002, // not hooked

        // Surveys
        Survey_Answered = 506000, // not hooked
        Survey_Offered = 506001, // not hooked

        // Tasks
        Task_Created = 507000, // not hooked
        Task_Modified = 507001, // not hooked
        Task_Deleted = 507002, // not hooked
        Task_Started = 507003, // not hooked
        Task_Due = 507004, // not hooked
        Task_CommentAdded = 507005, // not hooked

        // Call Log
        CallLog_Created = 508000, // not hooked
        CallLog_Modified = 508001, // not hooked
        CallLog_Deleted = 508002, // not hooked
        CallLog_AttachedToTicket = 508003, // not hooked
        CallLog_DetachedFromTicket = 508004, // not hooked

        // POP Client
        POP_ConnectionFailed = 509000,
        POP_LoginFailed = 509001,
        POP_DownloadFailed = 509002,
        POP_ImportFailed = 509003,

        // SMTP Client
        SMTP_ConnectionFailed = 510000,
        SMTP_LoginFailed = 510001,
        SMTP_DeliveryFailed = 510002,


        // Live Chat
        LiveChat_Started = 511000, // not hooked
        LiveChat_Ended = 511001, // not hooked
        LiveChat_Transferred = 511002, // not hooked
        LiveChat_Deleted = 511003, // not hooked
        LiveChat_AttachedToTicket = 511004, // not hooked
        LiveChat_DetachedFromTicket = 511005, // not hooked
        LiveChat_IncomingMessage = 511006, // not hooked
        LiveChat_OutgoingMessage = 511007, // not hooked
        LiveChat_Idle = 511008,
        LiveChat_Count_Department = 511009, // not hooked
        LiveChat_Count_Group = 511010, // not hooked
        LiveChat_Count_Agent = 511011 // not hooked
    }
}
