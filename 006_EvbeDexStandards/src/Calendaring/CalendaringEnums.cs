namespace EvbeDex.Standards.Calendaring
{
  /// <summary>Enumeration containing the different classification ratings that can be applied to an entry</summary>
  public enum ClassTypes
  {
    /// <summary>
    /// Members carry implicit values counting up from zero, so the first member is also the default
    /// of an unset field; inserting or reordering members changes any value stored or sent as a
    /// number.
    /// </summary>
    Public,
    Private,
    Confidential,
  }

  /// <summary>Class containing the different status can be applied to an <see cref="T:EvbeDex.Standards.Calendaring.IVEvent" /></summary>
  public enum EventStatus
  {
    /// <summary>Status not yet confirmed</summary>
    Tentative,
    /// <summary>The event has been confirmed</summary>
    Confirmed,
    Canceled,
    /// <summary>Further action is required</summary>
    NeedsAction,
    /// <summary>The event is complete</summary>
    Completed,
    /// <summary>The event has begun but is not complete</summary>
    InProcess,
  }

  /// <summary>Class containing the different status can be applied to an <see cref="T:EvbeDex.Standards.Calendaring.IVJournal" /></summary>
  public enum JournalStatus
  {
    /// <summary>Journal is not yet confirmed</summary>
    Draft,
    /// <summary>The journal has been confirmed</summary>
    Final,
    Cancelled,
  }

  /// <summary>The type of method a calendar entry should follow (can be request, reply, publish, cancel, etc)</summary>
  public enum MethodTypes
  {
    /// <summary>
    /// Publish is value zero and so the default method of an unset field.
    /// </summary>
    Publish,
    Request,
    Reply,
    Add,
    Cancel,
    Refresh,
    Counter,
    DeclineCounter,
  }

  /// <summary>Class containing the different statuses a calendar attendee can have for an event</summary>
  public enum ParticipationTypes
  {
    /// <summary>Further action is required</summary>
    NeedsAction,
    /// <summary>This attendee has accepted the request</summary>
    Accepted,
    /// <summary>This attendee has declined the request</summary>
    Declined,
    /// <summary>This attendee may accept at a later time</summary>
    Tentative,
    /// <summary>This attendee has delegated the request to another</summary>
    Delegated,
    /// <summary>This attendee is finished with their action</summary>
    Completed,
    /// <summary>This attendee has begun to act but has not finished</summary>
    InProcess,
  }

  /// <summary>Class containing the different request status types that can be applied to a request</summary>
  public enum RequestStatusType
  {
    /// <summary>
    /// Declared in rising order of outcome, so numeric comparisons between members depend on this
    /// order being kept.
    /// </summary>
    PreliminarySuccess,
    Success,
    ClientError,
    SchedulingError,
  }

  /// <summary>Class containing the different roles that can be applied to calendar attendees</summary>
  public enum RoleTypes
  {
    /// <summary>
    /// Chair is value zero, so an attendee whose role is never set reads as Chair.
    /// </summary>
    Chair,
    ReqParticipant,
    OptParticipant,
    NonParticipant,
  }

  /// <summary>Class containing the different status can be applied to an <see cref="T:EvbeDex.Standards.Calendaring.IVTodo" /></summary>
  public enum TodoStatus
  {
    /// <summary>Further Action is required</summary>
    NeedsAction,
    /// <summary>The todo has been completed</summary>
    Completed,
    /// <summary>The todo has started but not completed</summary>
    InProcess,
    /// <summary>The todo has been cancelled</summary>
    Cancelled,
  }

  /// <summary>Class containing the different transparency levels for a busy time</summary>
  public enum Transparencies
  {
    /// <summary>
    /// Opaque is value zero and so the default of an unset transparency.
    /// </summary>
    Opaque,
    Transparent,
  }

  /// <summary>Class containing the different user types calendar attendees can have</summary>
  public enum UserTypes
  {
    /// <summary>
    /// Unknown is last rather than first, so an unset user type reads as Individual, not Unknown.
    /// </summary>
    Individual,
    Group,
    Resource,
    Room,
    Unknown,
  }
}
