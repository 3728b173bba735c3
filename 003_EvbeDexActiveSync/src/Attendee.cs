/*
 * Holds one attendee's address, display name, response status and attendee type as serializable
 * data.
 */
namespace EvbeDex.ActiveSync
{
    [System.Serializable]
    public class Attendee
    {
        public string Email;
        public string Name;
        public AttendeeStatus AttendeeStatus;
        public AttendeeType AttendeeType;
    }
}
