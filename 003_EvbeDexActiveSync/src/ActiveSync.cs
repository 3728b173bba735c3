/*
 * Declares shared ActiveSync enumerations for protocol versions, command kinds, per-command status
 * codes and option values, with no logic. Casting any of them to or from int gives exactly the
 * numbers fixed here, so renumbering or reordering members changes those casts.
 */
using System;
using System.Web;

namespace EvbeDex.ActiveSync {
	/// <summary>
	/// Unknown is 0, so a field or deserialized value that was never set reads as Unknown.
	/// </summary>
	[Serializable]
	public enum ProtocolVersion {
		Unknown = 0,
		v1_0 = 1,
		v2_0 = 2,
		v2_1 = 3,
		v2_5 = 4,
		v12_0 = 5,
		v12_1 = 6
	}
	/// <summary>
	/// Values are implicit from 0 upward, so Sync is 22 and ValidateCert is 23, and inserting a
	/// member shifts every later value.
	/// </summary>
	public enum SyncCommand {
		Unknown,
		CreateCollection,
		DeleteCollection,
		FolderCreate,
		FolderDelete,
		FolderSync,
		FolderUpdate,
		GetAttachment,
		GetHierarchy,
		GetItemEstimate,
		ItemOperations,
		MeetingResponse,
		MoveCollection,
		MoveItems,
		Ping,
		Provision,
		ResolveRecipients,
		Search,
		SendMail,
		Settings,
		SmartForward,
		SmartReply,
		Sync,
		ValidateCert
	}
	/// <summary>
	/// Numbering starts at 1 here and in the other status enums, so the default value 0 matches no
	/// named member.
	/// </summary>
	public enum SyncStatus {
		Success = 1,
		ProtocolVersionMismatch = 2,
		InvalidSyncKey = 3,
		ProtocolError = 4,
		ServerError = 5,
		ErrorInConversion = 6,
		ConflictServerWins = 7,
		ObjectNotFound = 8,
		OutOfDiskSpace = 9,
		ErrorNotificationGuid = 10,
		NotProvisioned = 11,
		FolderHierarchyHasChanged = 12,
		CannotProcessPartialSync = 13,
		SuccessButWaitTooHigh = 14,
		SuccessButTooManyMonitoredFolders = 15,
		RetryAgain = 16
	}
	public enum PingStatus {
		ExpiredBeforeChange = 1,
		ChangesOccured = 2,
		ResendFullPing = 3,
		FormatError = 4,
		HeartbeatOutofRange = 5,
		TooManyFolders = 6,
		FolderDoesNotExist = 7,
		Error = 8
	}
	public enum SettingsStatus {
		Success = 1,
		ProtocolError = 2,
		AccessDenied = 3,
		ServiceUnavailable = 4,
		InvalidArguments = 5,
		ConflictingArguments = 6
	}
	public enum MoveStatus {
		InvalidSourceFolder = 1,
		InvalidDestFolder = 2,
		Success = 3,
		SourceAndDestSame = 4,
		Error = 5,
		ItemAlreadyExistsInDest = 6,
		ItemLocked = 7
	}
	public enum SyncChangeType {
		Add,
		Delete,
		Change,
		Fetch,
		SoftDelete
	}
	public enum SearchStatus {
		Success = 1,
		ProtocolError = 2,
		ServerError = 3,
		BadLink = 4,
		AccessDenied = 5,
		NotFound = 6,
		ConnectionFailed = 7,
		SearchTooComplex = 8,
		UnableToExecute = 9,
		SearchTimedOut = 10,
		BadCollectionId = 11,
		EndOfRange = 12,
		AccessBlocked = 13,
		CredentialsRequired = 14
	}
	public enum MeetingResponseStatus {
		Success = 1,
		InvalidMeetingRequest = 2,
		MailboxError = 3,
		ServerError = 4
	}
	public enum ItemEstimateStatus {
		Success = 1,
		CollectionInvalid = 2,
		SyncNotPrimed = 3,
		InvalidSyncKey = 4
	}
	public enum MIMESupport {
		Never,
		SMIMEOnly,
		Always
	}
	public enum SearchDateType {
		LessThan,
		GreaterThan
	}
	/// <summary>
	/// Implicit values run from TruncateAll at 0 to DoNotTruncate at 8.
	/// </summary>
	public enum TruncationSize {
		TruncateAll,
		FourK,
		FiveK,
		SevenK,
		TenK,
		TwentyK,
		FiftyK,
		OneHundredK,
		DoNotTruncate
	}
	public enum SearchStoreType {
		Mailbox,
		GAL
	}
	/// <summary>
	/// Later members count on from 1, making UserInformation 2, Oof 3 and DevicePassword 4.
	/// </summary>
	public enum SettingsPropertyType {
		DeviceInformation = 1,
		UserInformation,
		Oof,
		DevicePassword
	}
	public enum UserResponse {
		Accepted = 1,
		TentativelyAccepted = 2,
		Declined = 3
	}
	public enum RecurrenceType {
		Daily,
		Weekly,
		Monthly,
		MonthlyOnDay,
		/// <summary>
		/// The explicit 5 skips 4, so MonthlyOnDay is 3, YearlyOnDay is 6, and no member has the
		/// value 4.
		/// </summary>
		Yearly = 5,
		YearlyOnDay
	}
}
