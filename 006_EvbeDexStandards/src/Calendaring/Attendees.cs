using System;
using System.Collections;

namespace EvbeDex.Standards.Calendaring
{
	/// <summary>
	/// Attendee collection
	/// </summary>
	[Serializable()]
	public class Attendees : object
	{
		private Hashtable data = new System.Collections.Hashtable();

		/// <summary>
		/// The attendee list shares the item's own data table, so every change is made directly on
		/// the calendar item.
		/// </summary>
		internal Attendees(Hashtable data)
		{
			this.data = data;
		}

		/// <summary>
		/// Enumerator
		/// </summary>
		public MyEnumerator GetEnumerator()
		{
			return new MyEnumerator(this);
		}

		/// <summary>
		/// Removes all attendees from the collection
		/// </summary>
		public void Clear()
		{
			// Keys are copied first because a Hashtable cannot be changed while it is being
			// enumerated.
			string[] keys = new string[data.Count];
			data.Keys.CopyTo(keys, 0);
			foreach (string key in keys)
			{
				if (((EvbeDex.Standards.Contacts.VCardTextValue)data[key]).Type == "ATTENDEE")
				{
					data.Remove(key);
				}
			}
		}

		/// <summary>
		/// Add an Attendee to the collection
		/// </summary>
		/// <param name="A">Attendee to add</param>
		public void Add(Attendee A)
		{
			string itemName;
			int i = 1;
			
			// The first free ATTENDEEn slot is used, starting from 1, so a gap left by a removal
			// is filled before the list grows.
			while (true)
			{
				itemName = "ATTENDEE" + i.ToString();
				if (data[itemName] == null)
				{
					EvbeDex.Standards.Contacts.VCardTextValue v = new EvbeDex.Standards.Contacts.VCardTextValue();
					v.Type = "ATTENDEE";
					A.SaveTo(v);
					data[itemName] = v;
					return;
				}
				i++;
			}
		}

		/// <summary>
		/// Returns the number of Attendees in the collection
		/// </summary>
		public int Count
		{
			get
			{
				// Counting stops at the first missing number, so attendees after a gap in the
				// numbering are not counted.
				int i = 1;

				while(true)
				{
					string itemName = "ATTENDEE" + i.ToString();
					if (data[itemName] == null)
						return i - 1;
					i++;
				}

			}
		}

		/// <summary>
		/// Gets a specific attendee from the collection (C# access)
		/// </summary>
		public Attendee this[int number]
		{
			get
			{
				// The public index starts at 0 and the stored keys start at 1, so index 0 reads
				// ATTENDEE1.
				number++;
				string itemName = "ATTENDEE" + number.ToString();
				if (data[itemName] == null)
					return null;
				// Each access returns a new Attendee bound to the stored value, so setting its
				// properties updates that stored value.
				return new Attendee((EvbeDex.Standards.Contacts.VCardTextValue)data[itemName]);
			}
		}

		/// <summary>
		/// Gets a specific attendee from the collection (non C# access)
		/// </summary>
		public Attendee GetAttendee(int number)
		{
			number++;
			string itemName = "ATTENDEE" + number.ToString();
			if (data[itemName] == null)
				return null;
			return new Attendee((EvbeDex.Standards.Contacts.VCardTextValue)data[itemName]);
		}

		/// <summary>
		/// Attendee enumerator class
		/// </summary>
		public class MyEnumerator
		{
			private Attendee current;
			private int index;
			private Attendees Obj;
			/// <summary>
			/// Constructor
			/// </summary>
			public MyEnumerator(Attendees Obj)
			{
				this.Obj = Obj;
				current = null;
				index = -1;
			}

			/// <summary>
			/// Moves to the next attendee
			/// </summary>
			public bool MoveNext()
			{
				index++;
				// Enumeration stops at the first missing slot, in the same way as Count.
				current = Obj[index];

				return (current != null);
			}
			/// <summary>
			/// Returns the current attendee
			/// </summary>
			public Attendee Current
			{
				get{return current;}
			}
		}
	}
	/// <summary>
	/// Attendee class
	/// </summary>
	[Serializable()]
	public class Attendee
	{
		private string address = "";

		private string userType = null;
		private string memberList = null;
		private string role = null;
		private string participationStatus = null;
		private string rsvp = null;
		private string delegateList = null;
		private string delegatorsList = null;
		private string sentBy = null;
		private string commonName = null;
		private string directory = null;

		private EvbeDex.Standards.Contacts.VCardTextValue tv = null;
		
		/// <summary>
		/// Default Constructor
		/// </summary>
		public Attendee()
		{
		}

		/// <summary>
		/// Constructor
		/// </summary>
		public Attendee(string commonName, RoleTypes role, string address)
		{
			// An empty name is left null, so SaveTo writes no CN parameter.
			if (commonName != "")
				this.commonName = commonName;
			Role = role;
			// The address always carries a MAILTO: prefix; the check ignores case and does not
			// require the prefix to be at the start.
			if (address.ToUpperInvariant().IndexOf("MAILTO:") != -1)
				this.address = address;
			else
				this.address = "MAILTO:" + address;
		}

		/// <summary>
		/// Address text value
		/// </summary>
		public string Address
		{ 
			set
			{
				address = value;

				if (tv != null)
				{
					tv.Text = value;
				}
			}
			get
			{
				return address;
			}
		}

		/// <summary>
		/// List of members in attendee group
		/// </summary>
		public string MemberList
		{ 
			set
			{
				memberList = value;

				if (tv != null)
				{
					tv["MEMBER"] = value;
				}
			}
			get
			{
				return memberList;
			}
		}
		/// <summary>
		/// Role of attendee in this event
		/// </summary>
		public RoleTypes Role
		{
			set
			{
				// Any value not matched below is stored as NON-PARTICIPANT.
				string rm = "NON-PARTICIPANT";

				switch(value)
				{
					case RoleTypes.Chair:
					{
						rm = "CHAIR";
						break;
					}
					case RoleTypes.NonParticipant:
					{
						rm = "NON-PARTICIPANT";
						break;
					}
					case RoleTypes.OptParticipant:
					{
						rm = "OPT-PARTICIPANT";
						break;
					}
					case RoleTypes.ReqParticipant:
					{
						rm = "REQ-PARTICIPANT";
						break;
					}
				}

				role = rm;

				if (tv != null)
				{
					tv["ROLE"] = rm;
				}

			}
			get
			{
				switch(role)
				{
					case "CHAIR" :
						return RoleTypes.Chair;
					case "NON-PARTICIPANT":
						return RoleTypes.NonParticipant;
					case "OPT-PARTICIPANT":
						return RoleTypes.OptParticipant;
					case "REQ-PARTICIPANT":
						return RoleTypes.ReqParticipant;
				}
				// A missing or unknown ROLE also reads as NonParticipant.
				return RoleTypes.NonParticipant;
			}
		}
		/// <summary>
		/// RSVP/commitment status of this attendee
		/// </summary>
		public string ParticipationStatus
		{
			set
			{
				participationStatus = value;

				if (tv != null)
				{
					tv["PARTSTAT"] = value;
				}
			}
			get
			{
				return participationStatus;
			}
		}
		/// <summary>
		/// Is an RSVP response expected of this attendee
		/// </summary>
		public string RSVP
		{
			set
			{
				rsvp = value;

				if (tv != null)
				{
					tv["RSVP"] = value;
				}
			}
			get
			{
				return rsvp;
			}

		}
		/// <summary>
		/// List of people this attendee has delegated their
		/// attendance to.
		/// </summary>
		public string DelegateList
		{
			set
			{
				delegateList = value;

				if (tv != null)
				{
					tv["DELEGATED-TO"] = value;
				}
			}
			get
			{
				return delegateList;
			}

		}
		/// <summary>
		/// List of delgated Attendees that this person represents
		/// </summary>
		public string DelegatorsList
		{
			set
			{
				delegatorsList = value;

				if (tv != null)
				{
					tv["DELEGATED-FROM"] = value;
				}
			}
			get
			{
				return delegatorsList;
			}
		}
		/// <summary>
		/// This person sent the invitation on behalf of someone else
		/// </summary>
		public string SentBy
		{
			set
			{
				sentBy = value;

				if (tv != null)
				{
					tv["SENTBY"] = value;
				}
			}
			get
			{
				return sentBy;
			}
		}
		/// <summary>
		/// Common name of the attendee (as it should be displayed)
		/// </summary>
		public string CommonName
		{
			set
			{
				commonName = value;

				if (tv != null)
				{
					tv["CN"] = value;
				}
			}
			get
			{
				return commonName;
			}
		}
		/// <summary>
		/// Pointer to inbox to determine free/busy
		/// </summary>
		public string Directory
		{
			set
			{
				directory = value;

				if (tv != null)
				{
					tv["DIR"] = value;
				}
			}
			get
			{
				return directory;
			}
		}
		
		/// <summary>
		/// Constructor
		/// </summary>
		internal Attendee(EvbeDex.Standards.Contacts.VCardTextValue vtv)
		{
			// Binding to the stored value means later property changes are written straight back
			// to it.
			tv = vtv;

			address = tv.Text;

			// Only parameters that are present are copied; the others stay null so SaveTo will not
			// write them.
			if (tv["CUTYPE"] != null)
				this.userType = (string)tv["CUTYPE"];
			if (tv["MEMBER"] != null)
				this.memberList = (string)tv["MEMBER"];
			if (tv["ROLE"] != null)
				this.role = (string)tv["ROLE"];
			if (tv["PARTSTAT"] != null)
				this.participationStatus = (string)tv["PARTSTAT"];
			if (tv["RSVP"] != null)
				this.rsvp = (string)tv["RSVP"];
			if (tv["DELEGATED-TO"] != null)
				this.delegateList = (string)tv["DELEGATED-TO"];
			if (tv["DELEGATED-FROM"] != null)
				this.delegatorsList = (string)tv["DELEGATED-FROM"];
			if (tv["SENTBY"] != null)
				this.sentBy = (string)tv["SENTBY"];
			if (tv["CN"] != null)
				this.commonName = (string)tv["CN"];
			if (tv["DIR"] != null)
				this.directory = (string)tv["DIR"];

		}

		/// <summary>
		/// Saves this attendee to an existing text value
		/// </summary>
		internal void SaveTo(EvbeDex.Standards.Contacts.VCardTextValue vtv)
		{
			// After saving, this attendee stays bound to vtv, and later property changes update
			// it.
			tv = vtv;
			tv.Text = address;
			if (userType != null)
				tv["CUTYPE"] = userType;
			if (memberList != null)
				tv["MEMBER"] = memberList;
			if (role != null)
				tv["ROLE"] = role;
			if (participationStatus != null)
				tv["PARTSTAT"] = participationStatus;
			if (rsvp != null)
				tv["RSVP"] = rsvp;
			if (delegateList != null)
				tv["DELEGATED-TO"] = delegateList;
			if (delegatorsList != null)
				tv["DELEGATED-FROM"] = delegatorsList;
			if (sentBy != null)
				tv["SENTBY"] = sentBy;
			if (commonName != null)
				tv["CN"] = commonName;
			if (directory != null)
				tv["DIR"] = directory;		
		}
	}

	/// <summary>
	/// Event Organizer class
	/// </summary>
	[Serializable()]
	public class Organizer
	{
		private string address = "";

		private string sentBy = null;
		private string commonName = null;
		private string directory = null;

		private EvbeDex.Standards.Contacts.VCardTextValue tv = null;
		
		/// <summary>
		/// Default Constructor
		/// </summary>
		public Organizer()
		{
		}
		/// <summary>
		/// Address text value
		/// </summary>
		public string Address
		{ 
			set
			{
				address = value;

				if (tv != null)
				{
					tv.Text = value;
				}
			}
			get
			{
				return address;
			}
		}

		/// <summary>
		/// This person sent the invitation on behalf of someone else
		/// </summary>
		public string SentBy
		{
			set
			{
				sentBy = value;

				if (tv != null)
				{
					tv["SENTBY"] = value;
				}
			}
			get
			{
				return sentBy;
			}
		}
		/// <summary>
		/// Common name of the attendee (as it should be displayed)
		/// </summary>
		public string CommonName
		{
			set
			{
				commonName = value;

				if (tv != null)
				{
					tv["CN"] = value;
				}
			}
			get
			{
				return commonName;
			}
		}
		/// <summary>
		/// URI of more info about organizer
		/// </summary>
		public string Directory
		{
			set
			{
				directory = value;

				if (tv != null)
				{
					tv["DIR"] = value;
				}
			}
			get
			{
				return directory;
			}
		}
		
		/// <summary>
		/// Constructor
		/// </summary>
		internal Organizer(EvbeDex.Standards.Contacts.VCardTextValue vtv)
		{
			tv = vtv;

			address = tv.Text;

			if (tv["SENTBY"] != null)
				this.sentBy = (string)tv["SENTBY"];
			if (tv["CN"] != null)
				this.commonName = (string)tv["CN"];
			if (tv["DIR"] != null)
				this.directory = (string)tv["DIR"];
		}

		/// <summary>
		/// Saves this attendee to an existing text value
		/// </summary>
		internal void SaveTo(EvbeDex.Standards.Contacts.VCardTextValue vtv)
		{
			tv = vtv;
			tv.Text = address;
			if (sentBy != null)
				tv["SENTBY"] = sentBy;
			if (commonName != null)
				tv["CN"] = commonName;
			if (directory != null)
				tv["DIR"] = directory;
		}
	}
	/// <summary>
	/// Request Status class
	/// </summary>
	[Serializable()]
	public class RStatus
	{
		string resultCode;
		string resultDescription;
		string exceptionData;

		private EvbeDex.Standards.Contacts.VCardTextValue tv = null;
	
		/// <summary>
		/// Default Constructor
		/// </summary>
		public RStatus()
		{
		}
		/// <summary>
		/// Code describing the result of the request
		/// </summary>
		public RequestStatusType ResultCode
		{
			get
			{
				// Only the first character of the code counts, so "3.7" reads as ClientError; an
				// empty or null code throws here.
				switch(resultCode[0])
				{
					case '1':
						return RequestStatusType.PreliminarySuccess;
					case '2':
						return RequestStatusType.Success;
					case '3':
						return RequestStatusType.ClientError;
					case '4':
						return RequestStatusType.SchedulingError;
				}

				// A leading digit outside 1 to 4 reads as PreliminarySuccess.
				return RequestStatusType.PreliminarySuccess;
			}
			set
			{
				switch(value)
				{
					case RequestStatusType.PreliminarySuccess:
						resultCode = "1.0";
						break;
					case RequestStatusType.Success:
						resultCode = "2.0";
						break;
					case RequestStatusType.ClientError:
						resultCode = "3.0";
						break;
					case RequestStatusType.SchedulingError:
						resultCode = "4.0";
						break;
				}
				// Every change rewrites the whole text of the bound value.
				if (tv != null)
					this.SaveTo(tv);
			}
		}

		/// <summary>
		/// A text message describing the status
		/// </summary>
		public string ResultDescription
		{
			set
			{
				resultDescription = value; 
				if (tv != null)
					this.SaveTo(tv);
			
			}
			get
			{
				return resultDescription;
			}
		}

		/// <summary>
		/// Exception data that caused the failure
		/// </summary>
		public string ExceptionData
		{
			set
			{
				exceptionData = value;
				if (tv != null)
					this.SaveTo(tv);
			}

			get
			{
				return exceptionData;
			}
		}
		/// <summary>
		/// Constructor
		/// </summary>
		internal RStatus(EvbeDex.Standards.Contacts.VCardTextValue vtv)
		{
			tv = vtv;
			// The stored text is "code;description;exception data" and missing trailing parts stay
			// null.
			string[] pieces = tv.Split(';');

			if (pieces.Length > 0)
				resultCode = pieces[0];
			if (pieces.Length > 1)
				resultDescription = pieces[1];
			if (pieces.Length > 2)
				exceptionData = pieces[2];

		}

		/// <summary>
		/// Save this value
		/// </summary>
		internal void SaveTo(EvbeDex.Standards.Contacts.VCardTextValue vtv)
		{
			tv = vtv;

			// Null parts are written as empty, so a lone code is written as "2.0;;".
			tv.Text = resultCode +  ";" + resultDescription + ";" + exceptionData;
		}
	}
}
