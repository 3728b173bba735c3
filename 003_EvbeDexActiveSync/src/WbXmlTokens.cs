/*
 * Builds, once per process, the tables that translate between WBXML tag bytes and ActiveSync
 * element names. The private constructor fills codePageMap with one CodePage for each page number
 * from 0 to 20, each filled by a Define method or left as a bare named page. It then walks the map
 * to record each page's number in pageNumberMap and to build each page's reverse table. Get hands
 * out that single instance, so every caller shares both maps and the pages in them, and all of
 * these stay mutable through public fields. Element names repeat across pages, so a lookup by name
 * has to choose a page first.
 */
using System;
using System.Collections.Generic;
using System.Web;

namespace EvbeDex.ActiveSync
{
    public class WbXmlTokens
    {
        /// <summary>
        /// Returns the instance made by the static initializer. The runtime runs that initializer
        /// once, so every call gets the same object and the same dictionaries.
        /// </summary>
        public static WbXmlTokens Get()
        {
            return _singleton;
        }
        /// <summary>
        /// Created when the type is first initialized. That runs the constructor, so both maps are
        /// filled before Get can return.
        /// </summary>
        private static WbXmlTokens _singleton = new WbXmlTokens();
        /// <summary>
        /// Maps a page object to its page number. Only the constructor loop fills it, so a CodePage
        /// made later by calling a Define method directly is not in it.
        /// </summary>
        public Dictionary<CodePage, Byte> pageNumberMap = new Dictionary<CodePage, Byte>();
        /// <summary>
        /// Maps a page number to its page. The constructor fills keys 0 to 20 with no gaps.
        /// </summary>
        public Dictionary<Byte, CodePage> codePageMap = new Dictionary<Byte, CodePage>();
        /// <summary>
        /// Runs once, from the static field initializer. The instance field initializers have
        /// already created both dictionaries, so the assignments below never meet a null map.
        /// </summary>
        private WbXmlTokens()
        {
            // A page's number comes from the key it is stored under, not from where its statement
            // sits. Changing a key renumbers every tag on that page in both maps.
            codePageMap[0] = DefineAirSync();
            codePageMap[1] = DefineContacts();
            codePageMap[2] = DefineEmail();
            // The AirNotify, ResolveRecipients, ValidateCert, Provision and DocumentLibrary pages
            // get a name but no tokens, so any tag byte looked up in them finds no entry.
            codePageMap[3] = new CodePage("AirNotify");
            codePageMap[4] = DefineCalendars();
            codePageMap[5] = DefineMove();
            codePageMap[6] = DefineItemEstimate();
            codePageMap[7] = DefineFolderHierarchy();
            codePageMap[8] = DefineMeetingResponse();
            codePageMap[9] = DefineTasks();
            codePageMap[10] = new CodePage("ResolveRecipients");
            codePageMap[11] = new CodePage("ValidateCert");
            codePageMap[12] = DefineContacts2();
            codePageMap[13] = DefinePing();
            codePageMap[14] = new CodePage("Provision");
            codePageMap[15] = DefineSearch();
            codePageMap[16] = DefineGal();
            codePageMap[17] = DefineAirSyncBase();
            codePageMap[18] = DefineSettings();
            codePageMap[19] = new CodePage("DocumentLibrary");
            codePageMap[20] = DefineItemOperations();

            // This must run after every page is assigned and after each Define method has filled
            // its tokens. Otherwise pageNumberMap and each page's reverse table would miss entries.
            foreach (Byte pageNumber in codePageMap.Keys)
            {
                CodePage cp = codePageMap[pageNumber];
                pageNumberMap[cp] = pageNumber;
                cp.CreateReverse();
            }
        }

        /// <summary>
        /// Each Define method returns a new CodePage every time it is called. If one is called
        /// outside the constructor, the page it returns is in neither map and has no reverse table
        /// until CreateReverse is called on it. Tokens start at 5 because WBXML reserves bytes 0 to
        /// 4 on every page for global tokens such as SWITCH_PAGE, END and STR_I. Within each page
        /// defined here every name is used only once, so a name maps back to exactly one byte on
        /// that page.
        /// </summary>
        public CodePage DefineGal()
        {
            CodePage codePage = new CodePage("GAL");
            // GAL fields take bytes 5 to 15 without gaps; any other byte has no name on page 16.
            codePage.tokens[5] = "DisplayName";
            codePage.tokens[6] = "Phone";
            codePage.tokens[7] = "Office";
            codePage.tokens[8] = "Title";
            codePage.tokens[9] = "Company";
            codePage.tokens[10] = "Alias";
            codePage.tokens[11] = "FirstName";
            codePage.tokens[12] = "LastName";
            codePage.tokens[13] = "HomePhone";
            codePage.tokens[14] = "MobilePhone";
            codePage.tokens[15] = "EmailAddress";

            return codePage;
        }

        /// <summary>
        /// Page 8, tokens 5 to 13. The element MeetingResponse at byte 7 has the same text as the
        /// page's own name but is a separate entry in the page's tokens.
        /// </summary>
        public CodePage DefineMeetingResponse()
        {
            CodePage codePage = new CodePage("MeetingResponse");
            codePage.tokens[5] = "CalendarId";
            codePage.tokens[6] = "CollectionId";
            codePage.tokens[7] = "MeetingResponse";
            codePage.tokens[8] = "RequestId";
            codePage.tokens[9] = "Request";
            codePage.tokens[10] = "Result";
            codePage.tokens[11] = "Status";
            codePage.tokens[12] = "UserResponse";
            codePage.tokens[13] = "Version";

            return codePage;
        }

        /// <summary>
        /// Page 20, tokens 5 to 19 without gaps. EmptyFolderContents and DeleteSubFolders come
        /// last, so the next free byte on this page is 20.
        /// </summary>
        public CodePage DefineItemOperations()
        {
            CodePage codePage = new CodePage("ItemOperations");
            codePage.tokens[5] = "ItemOperations";
            codePage.tokens[6] = "Fetch";
            codePage.tokens[7] = "Store";
            codePage.tokens[8] = "Options";
            codePage.tokens[9] = "Range";
            codePage.tokens[10] = "Total";
            codePage.tokens[11] = "Properties";
            codePage.tokens[12] = "Data";
            codePage.tokens[13] = "Status";
            codePage.tokens[14] = "Response";
            codePage.tokens[15] = "Version";
            codePage.tokens[16] = "Schema";
            codePage.tokens[17] = "Part";
            codePage.tokens[18] = "EmptyFolderContents";
            codePage.tokens[19] = "DeleteSubFolders";

            return codePage;
        }

        /// <summary>
        /// Page 5, tokens 5 to 12. The source ids (7 and 8) come before the destination folder (9),
        /// and the destination message id comes last at 12.
        /// </summary>
        public CodePage DefineMove()
        {
            CodePage codePage = new CodePage("Move");
            codePage.tokens[5] = "MoveItems";
            codePage.tokens[6] = "Move";
            codePage.tokens[7] = "SrcMsgId";
            codePage.tokens[8] = "SrcFldId";
            codePage.tokens[9] = "DstFldId";
            codePage.tokens[10] = "Response";
            codePage.tokens[11] = "Status";
            codePage.tokens[12] = "DstMsgId";

            return codePage;
        }

        /// <summary>
        /// Page 18, tokens 5 to 31. The bytes run in blocks: out-of-office settings (9 to 19),
        /// device password (20 and 21), device information (22 to 28) and user information (29 to
        /// 31).
        /// </summary>
        public CodePage DefineSettings()
        {
            CodePage codePage = new CodePage("Settings");
            codePage.tokens[5] = "Settings";
            codePage.tokens[6] = "Status";
            codePage.tokens[7] = "Get";
            codePage.tokens[8] = "Set";
            codePage.tokens[9] = "Oof";
            codePage.tokens[10] = "OofState";
            codePage.tokens[11] = "StartTime";
            codePage.tokens[12] = "EndTime";
            codePage.tokens[13] = "OofMessage";
            codePage.tokens[14] = "AppliesToInternal";
            codePage.tokens[15] = "AppliesToExternalKnown";
            codePage.tokens[16] = "AppliesToExternalUnknown";
            codePage.tokens[17] = "Enabled";
            codePage.tokens[18] = "ReplyMessage";
            codePage.tokens[19] = "BodyType";
            codePage.tokens[20] = "DevicePassword";
            codePage.tokens[21] = "Password";
            codePage.tokens[22] = "DeviceInformation";
            codePage.tokens[23] = "Model";
            codePage.tokens[24] = "IMEI";
            codePage.tokens[25] = "FriendlyName";
            codePage.tokens[26] = "OS";
            codePage.tokens[27] = "OSLanguage";
            codePage.tokens[28] = "PhoneNumber";
            codePage.tokens[29] = "UserInformation";
            codePage.tokens[30] = "EmailAddresses";
            codePage.tokens[31] = "SmtpAddress";

            return codePage;
        }

        /// <summary>
        /// Page 2 is the largest here, with bytes 5 to 62 (0x05 to 0x3E). In WBXML only the low six
        /// bits of a tag byte name the tag, because bit 0x40 marks content and bit 0x80 marks
        /// attributes, so 63 is the highest id any page can define.
        /// </summary>
        public CodePage DefineEmail()
        {
            CodePage codePage = new CodePage("Email");
            codePage.tokens[5] = "Attachment";
            codePage.tokens[6] = "Attachments";
            codePage.tokens[7] = "AttName";
            codePage.tokens[8] = "AttSize";
            codePage.tokens[9] = "AttId";
            codePage.tokens[10] = "AttMethod";
            codePage.tokens[11] = "AttRemoved";
            codePage.tokens[12] = "Body";
            codePage.tokens[13] = "BodySize";
            codePage.tokens[14] = "BodyTruncated";
            codePage.tokens[15] = "DateReceived";
            codePage.tokens[16] = "DisplayName";
            codePage.tokens[17] = "DisplayTo";
            codePage.tokens[18] = "Importance";
            codePage.tokens[19] = "MessageClass";
            codePage.tokens[20] = "Subject";
            codePage.tokens[21] = "Read";
            codePage.tokens[22] = "To";
            codePage.tokens[23] = "Cc";
            codePage.tokens[24] = "From";
            codePage.tokens[25] = "ReplyTo";
            codePage.tokens[26] = "AllDayEvent";
            codePage.tokens[27] = "Categories";
            codePage.tokens[28] = "Category";
            codePage.tokens[29] = "DTStamp";
            codePage.tokens[30] = "EndTime";
            codePage.tokens[31] = "InstanceType";
            codePage.tokens[32] = "IntDBusyStatus";
            codePage.tokens[33] = "Location";
            codePage.tokens[34] = "MeetingRequest";
            codePage.tokens[35] = "Organizer";
            codePage.tokens[36] = "RecurrenceId";
            codePage.tokens[37] = "Reminder_MinsBefore";
            codePage.tokens[38] = "ResponseRequested";
            // Recurrence fields are flattened into names joined by underscores, and each page
            // gives them its own bytes. For example, Recurrence_Type is 41 here, 16 on Tasks and
            // 28 on Calendar.
            codePage.tokens[39] = "Recurrences";
            codePage.tokens[40] = "Recurrence";
            codePage.tokens[41] = "Recurrence_Type";
            codePage.tokens[42] = "Recurrence_Until";
            codePage.tokens[43] = "Recurrence_Occurrences";
            codePage.tokens[44] = "Recurrence_Interval";
            codePage.tokens[45] = "Recurrence_DayOfWeek";
            codePage.tokens[46] = "Recurrence_DayOfMonth";
            codePage.tokens[47] = "Recurrence_WeekOfMonth";
            codePage.tokens[48] = "Recurrence_MonthOfYear";
            codePage.tokens[49] = "StartTime";
            codePage.tokens[50] = "Sensitivity";
            codePage.tokens[51] = "TimeZone";
            codePage.tokens[52] = "GlobalObjId";
            codePage.tokens[53] = "ThreadTopic";
            codePage.tokens[54] = "MIMEData";
            codePage.tokens[55] = "MIMETruncated";
            codePage.tokens[56] = "MIMESize";
            codePage.tokens[57] = "InternetCPID";
            codePage.tokens[58] = "Flag";
            codePage.tokens[59] = "FlagStatus";
            codePage.tokens[60] = "ContentClass";
            codePage.tokens[61] = "FlagType";
            codePage.tokens[62] = "CompleteTime";

            return codePage;
        }

        /// <summary>
        /// Page 9, tokens 5 to 35. Besides the recurrence fields shared with Email and Calendar,
        /// this page adds Recurrence_Start (17), RecurrenceRegenerate (25) and RecurrenceDeadOccur
        /// (26).
        /// </summary>
        public CodePage DefineTasks()
        {
            CodePage codePage = new CodePage("Tasks");
            // Body is 5 on this page but 12 on Email, 11 on Calendar, 9 on Contacts and 10 on
            // AirSyncBase, so the byte means Body only while this page is active.
            codePage.tokens[5] = "Body";
            codePage.tokens[6] = "BodySize";
            codePage.tokens[7] = "BodyTruncated";
            codePage.tokens[8] = "Categories";
            codePage.tokens[9] = "Category";
            codePage.tokens[10] = "Complete";
            codePage.tokens[11] = "DateCompleted";
            codePage.tokens[12] = "DueDate";
            codePage.tokens[13] = "UTCDueDate";
            codePage.tokens[14] = "Importance";
            codePage.tokens[15] = "Recurrence";
            codePage.tokens[16] = "Recurrence_Type";
            codePage.tokens[17] = "Recurrence_Start";
            codePage.tokens[18] = "Recurrence_Until";
            codePage.tokens[19] = "Recurrence_Occurrences";
            codePage.tokens[20] = "Recurrence_Interval";
            codePage.tokens[21] = "Recurrence_DayOfMonth";
            codePage.tokens[22] = "Recurrence_DayOfWeek";
            codePage.tokens[23] = "Recurrence_WeekOfMonth";
            codePage.tokens[24] = "Recurrence_MonthOfYear";
            codePage.tokens[25] = "RecurrenceRegenerate";
            codePage.tokens[26] = "RecurrenceDeadOccur";
            codePage.tokens[27] = "ReminderSet";
            codePage.tokens[28] = "ReminderTime";
            codePage.tokens[29] = "Sensitivity";
            codePage.tokens[30] = "StartDate";
            codePage.tokens[31] = "UTCStartDate";
            codePage.tokens[32] = "Subject";
            codePage.tokens[33] = "CompressedRTF";
            codePage.tokens[34] = "OrdinalDate";
            codePage.tokens[35] = "SubOrdinalDate";

            return codePage;
        }

        /// <summary>
        /// Page 6, tokens 5 to 14. Class, CollectionId, Status and Response also appear on other
        /// pages with other bytes, so the current page decides which element a byte names.
        /// </summary>
        public CodePage DefineItemEstimate()
        {
            CodePage codePage = new CodePage("ItemEstimate");
            codePage.tokens[5] = "GetItemEstimate";
            codePage.tokens[6] = "Version";
            codePage.tokens[7] = "Collections";
            codePage.tokens[8] = "Collection";
            codePage.tokens[9] = "Class";
            codePage.tokens[10] = "CollectionId";
            codePage.tokens[11] = "DateTime";
            codePage.tokens[12] = "Estimate";
            codePage.tokens[13] = "Response";
            codePage.tokens[14] = "Status";

            return codePage;
        }

        /// <summary>
        /// Page 4, with tokens 5 to 42 and its page name set to Calendar.
        /// </summary>
        public CodePage DefineCalendars()
        {
            CodePage codePage = new CodePage("Calendar");
            codePage.tokens[5] = "TimeZone";
            codePage.tokens[6] = "AllDayEvent";
            codePage.tokens[7] = "Attendees";
            codePage.tokens[8] = "Attendee";
            codePage.tokens[9] = "Attendee_Email";
            codePage.tokens[10] = "Attendee_Name";
            codePage.tokens[11] = "Body";
            codePage.tokens[12] = "BodyTruncated";
            codePage.tokens[13] = "BusyStatus";
            codePage.tokens[14] = "Categories";
            codePage.tokens[15] = "Category";
            codePage.tokens[16] = "Compressed_RTF";
            codePage.tokens[17] = "DTStamp";
            codePage.tokens[18] = "EndTime";
            codePage.tokens[19] = "Exception";
            codePage.tokens[20] = "Exceptions";
            codePage.tokens[21] = "Exception_IsDeleted";
            codePage.tokens[22] = "Exception_StartTime";
            codePage.tokens[23] = "Location";
            codePage.tokens[24] = "MeetingStatus";
            codePage.tokens[25] = "Organizer_Email";
            codePage.tokens[26] = "Organizer_Name";
            codePage.tokens[27] = "Recurrence";
            codePage.tokens[28] = "Recurrence_Type";
            codePage.tokens[29] = "Recurrence_Until";
            codePage.tokens[30] = "Recurrence_Occurrences";
            codePage.tokens[31] = "Recurrence_Interval";
            codePage.tokens[32] = "Recurrence_DayOfWeek";
            codePage.tokens[33] = "Recurrence_DayOfMonth";
            codePage.tokens[34] = "Recurrence_WeekOfMonth";
            codePage.tokens[35] = "Recurrence_MonthOfYear";
            codePage.tokens[36] = "Reminder_MinsBefore";
            codePage.tokens[37] = "Sensitivity";
            codePage.tokens[38] = "Subject";
            codePage.tokens[39] = "StartTime";
            codePage.tokens[40] = "UID";
            // Attendee_Status (41) and Attendee_Type (42) come after UID, not beside the other
            // Attendee fields at 8 to 10, so the byte order does not follow the grouping of names.
            codePage.tokens[41] = "Attendee_Status";
            codePage.tokens[42] = "Attendee_Type";

            return codePage;
        }

        /// <summary>
        /// Page 15. Bytes 6 and 22 are not assigned and map to nothing; the other bytes from 5 to
        /// 29 are in order.
        /// </summary>
        public CodePage DefineSearch()
        {
            CodePage codePage = new CodePage("Search");
            codePage.tokens[5] = "Search";
            codePage.tokens[7] = "Store";
            codePage.tokens[8] = "Name";
            codePage.tokens[9] = "Query";
            codePage.tokens[10] = "Options";
            codePage.tokens[11] = "Range";
            codePage.tokens[12] = "Status";
            codePage.tokens[13] = "Response";
            codePage.tokens[14] = "Result";
            codePage.tokens[15] = "Properties";
            codePage.tokens[16] = "Total";
            codePage.tokens[17] = "EqualTo";
            codePage.tokens[18] = "Value";
            codePage.tokens[19] = "And";
            codePage.tokens[20] = "Or";
            codePage.tokens[21] = "FreeText";
            // Byte 22 is skipped, so DeepTraversal comes right after FreeText at 23.
            codePage.tokens[23] = "DeepTraversal";
            codePage.tokens[24] = "LongId";
            codePage.tokens[25] = "RebuildResults";
            codePage.tokens[26] = "LessThan";
            codePage.tokens[27] = "GreaterThan";
            codePage.tokens[28] = "Schema";
            codePage.tokens[29] = "Supported";

            return codePage;
        }

        /// <summary>
        /// Page 13, tokens 5 to 13. Status and Class here use different bytes from the same names
        /// on AirSync (14 and 16) and ItemEstimate (14 and 9).
        /// </summary>
        public CodePage DefinePing()
        {
            CodePage codePage = new CodePage("Ping");
            codePage.tokens[5] = "Ping";
            codePage.tokens[6] = "AutdState";
            codePage.tokens[7] = "Status";
            codePage.tokens[8] = "HeartbeatInterval";
            codePage.tokens[9] = "Folders";
            codePage.tokens[10] = "Folder";
            codePage.tokens[11] = "Id";
            codePage.tokens[12] = "Class";
            codePage.tokens[13] = "MaxFolders";

            return codePage;
        }

        /// <summary>
        /// Page 17. Byte 9 is not assigned, which leaves a gap between AllOrNone (8) and Body (10).
        /// </summary>
        public CodePage DefineAirSyncBase()
        {
            CodePage codePage = new CodePage("AirSyncBase");
            codePage.tokens[5] = "BodyPreference";
            codePage.tokens[6] = "Type";
            codePage.tokens[7] = "TruncationSize";
            codePage.tokens[8] = "AllOrNone";
            codePage.tokens[10] = "Body";
            codePage.tokens[11] = "Data";
            codePage.tokens[12] = "EstimatedDataSize";
            codePage.tokens[13] = "Truncated";
            codePage.tokens[14] = "Attachments";
            codePage.tokens[15] = "Attachment";
            // DisplayName is 16 here, 7 on FolderHierarchy, 16 on Email and 5 on GAL, so only the
            // page separates them.
            codePage.tokens[16] = "DisplayName";
            codePage.tokens[17] = "FileReference";
            codePage.tokens[18] = "Method";
            codePage.tokens[19] = "ContentId";
            codePage.tokens[20] = "ContentLocation";
            codePage.tokens[21] = "IsInline";
            codePage.tokens[22] = "NativeBodyType";
            codePage.tokens[23] = "ContentType";

            return codePage;
        }

        /// <summary>
        /// Page 12, tokens 5 to 14, holding contact fields apart from the Contacts page at number
        /// 1.
        /// </summary>
        public CodePage DefineContacts2()
        {
            CodePage codePage = new CodePage("Contacts2");
            codePage.tokens[5] = "CustomerId";
            codePage.tokens[6] = "GovernmentId";
            codePage.tokens[7] = "IMAddress";
            codePage.tokens[8] = "IMAddress2";
            codePage.tokens[9] = "IMAddress3";
            codePage.tokens[10] = "ManagerName";
            codePage.tokens[11] = "CompanyMainPhone";
            codePage.tokens[12] = "AccountName";
            codePage.tokens[13] = "NickName";
            codePage.tokens[14] = "MMS";

            return codePage;
        }

        /// <summary>
        /// Page 1, tokens 5 to 60 without gaps. Each address part is its own flat name (City,
        /// Country, PostalCode, State and Street, for Business, Home and Other) rather than a
        /// nested element.
        /// </summary>
        public CodePage DefineContacts()
        {
            CodePage codePage = new CodePage("Contacts");
            codePage.tokens[5] = "Anniversary";
            codePage.tokens[6] = "AssistantName";
            codePage.tokens[7] = "AssistantTelephoneNumber";
            codePage.tokens[8] = "Birthday";
            codePage.tokens[9] = "Body";
            codePage.tokens[10] = "BodySize";
            codePage.tokens[11] = "BodyTruncated";
            codePage.tokens[12] = "Business2TelephoneNumber";
            codePage.tokens[13] = "BusinessAddressCity";
            codePage.tokens[14] = "BusinessAddressCountry";
            codePage.tokens[15] = "BusinessAddressPostalCode";
            codePage.tokens[16] = "BusinessAddressState";
            codePage.tokens[17] = "BusinessAddressStreet";
            codePage.tokens[18] = "BusinessFaxNumber";
            codePage.tokens[19] = "BusinessTelephoneNumber";
            codePage.tokens[20] = "CarTelephoneNumber";
            codePage.tokens[21] = "Categories";
            codePage.tokens[22] = "Category";
            codePage.tokens[23] = "Children";
            codePage.tokens[24] = "Child";
            codePage.tokens[25] = "CompanyName";
            codePage.tokens[26] = "Department";
            codePage.tokens[27] = "Email1Address";
            codePage.tokens[28] = "Email2Address";
            codePage.tokens[29] = "Email3Address";
            codePage.tokens[30] = "FileAs";
            codePage.tokens[31] = "FirstName";
            codePage.tokens[32] = "Home2TelephoneNumber";
            codePage.tokens[33] = "HomeAddressCity";
            codePage.tokens[34] = "HomeAddressCountry";
            codePage.tokens[35] = "HomeAddressPostalCode";
            codePage.tokens[36] = "HomeAddressState";
            codePage.tokens[37] = "HomeAddressStreet";
            codePage.tokens[38] = "HomeFaxNumber";
            codePage.tokens[39] = "HomeTelephoneNumber";
            codePage.tokens[40] = "JobTitle";
            codePage.tokens[41] = "LastName";
            codePage.tokens[42] = "MiddleName";
            codePage.tokens[43] = "MobileTelephoneNumber";
            codePage.tokens[44] = "OfficeLocation";
            codePage.tokens[45] = "OtherAddressCity";
            codePage.tokens[46] = "OtherAddressCountry";
            codePage.tokens[47] = "OtherAddressPostalCode";
            codePage.tokens[48] = "OtherAddressState";
            codePage.tokens[49] = "OtherAddressStreet";
            codePage.tokens[50] = "PagerNumber";
            codePage.tokens[51] = "RadioTelephoneNumber";
            codePage.tokens[52] = "Spouse";
            codePage.tokens[53] = "Suffix";
            codePage.tokens[54] = "Title";
            codePage.tokens[55] = "Webpage";
            codePage.tokens[56] = "YomiCompanyName";
            codePage.tokens[57] = "YomiFirstName";
            codePage.tokens[58] = "YomiLastName";
            codePage.tokens[59] = "CompressedRTF";
            codePage.tokens[60] = "Picture";

            return codePage;
        }

        /// <summary>
        /// Page 7, tokens 5 to 24. The command elements FolderCreate, FolderDelete, FolderUpdate
        /// and FolderSync sit at 19 to 22, after the fields they carry.
        /// </summary>
        public CodePage DefineFolderHierarchy()
        {
            CodePage codePage = new CodePage("FolderHierarchy");
            codePage.tokens[5] = "Folders";
            codePage.tokens[6] = "Folder";
            codePage.tokens[7] = "DisplayName";
            codePage.tokens[8] = "ServerId";
            codePage.tokens[9] = "ParentId";
            codePage.tokens[10] = "Type";
            codePage.tokens[11] = "Response";
            codePage.tokens[12] = "Status";
            codePage.tokens[13] = "ContentClass";
            codePage.tokens[14] = "Changes";
            // Add, Delete and Update are 15 to 17 here, while AirSync uses 7 for Add and 9 for
            // Delete.
            codePage.tokens[15] = "Add";
            codePage.tokens[16] = "Delete";
            codePage.tokens[17] = "Update";
            // SyncKey is 18 on this page and 11 on AirSync.
            codePage.tokens[18] = "SyncKey";
            codePage.tokens[19] = "FolderCreate";
            codePage.tokens[20] = "FolderDelete";
            codePage.tokens[21] = "FolderUpdate";
            codePage.tokens[22] = "FolderSync";
            codePage.tokens[23] = "Count";
            codePage.tokens[24] = "Version";

            return codePage;
        }

        /// <summary>
        /// Page 0, tokens 5 to 38 without gaps. This is the page stored under key 0 in codePageMap.
        /// </summary>
        public CodePage DefineAirSync()
        {
            CodePage codePage = new CodePage("AirSync");
            codePage.tokens[5] = "Sync";
            codePage.tokens[6] = "Responses";
            codePage.tokens[7] = "Add";
            codePage.tokens[8] = "Change";
            codePage.tokens[9] = "Delete";
            codePage.tokens[10] = "Fetch";
            codePage.tokens[11] = "SyncKey";
            codePage.tokens[12] = "ClientId";
            codePage.tokens[13] = "ServerId";
            // Status, Class, Version and CollectionId here share names with elements on Ping,
            // ItemEstimate, MeetingResponse and ItemOperations, each with its own byte, so a
            // decoder has to track the current page to read a byte correctly.
            codePage.tokens[14] = "Status";
            codePage.tokens[15] = "Collection";
            codePage.tokens[16] = "Class";
            codePage.tokens[17] = "Version";
            codePage.tokens[18] = "CollectionId";
            codePage.tokens[19] = "GetChanges";
            codePage.tokens[20] = "MoreAvailable";
            codePage.tokens[21] = "WindowSize";
            codePage.tokens[22] = "Commands";
            codePage.tokens[23] = "Options";
            codePage.tokens[24] = "FilterType";
            codePage.tokens[25] = "Truncation";
            codePage.tokens[26] = "RTFTruncation";
            codePage.tokens[27] = "Conflict";
            codePage.tokens[28] = "Collections";
            codePage.tokens[29] = "ApplicationData";
            codePage.tokens[30] = "DeletesAsMoves";
            codePage.tokens[31] = "NotifyGUID";
            codePage.tokens[32] = "Supported";
            codePage.tokens[33] = "SoftDelete";
            codePage.tokens[34] = "MIMESupport";
            codePage.tokens[35] = "MIMETruncation";
            codePage.tokens[36] = "Wait";
            codePage.tokens[37] = "Limit";
            codePage.tokens[38] = "Partial";
            return codePage;
        }
    }
}
