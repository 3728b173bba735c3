using System;
using System.Collections;
using EvbeDex.Standards.Contacts;

namespace EvbeDex.Standards.Calendaring
{
	/// <summary>
	/// Base class for Calendaring objects.
	/// </summary>
	[Serializable()]
	public class VCalendarItem
	{
		#region Member Variables...
		/// <summary>
		/// Data items accross all objects
		/// </summary>
		protected Hashtable data = new Hashtable();
		/// <summary>
		/// Count of data items in this object
		/// </summary>
		protected Hashtable dataCount = new Hashtable();
		/// <summary>
		/// SubObjects which can occour accross multiple objects
		/// </summary>
		protected Hashtable subitems = new Hashtable();
		/// <summary>
		/// Count of sub items in this object
		/// </summary>
		protected Hashtable subitemsCount = new Hashtable();
		/// <summary>
		/// Type of vCard - for instance vCard, or vCalendar
		/// or also BEGIN derived types such as TODO, or EVENT
		/// </summary>
		public string Type = "";
		/// <summary>
		/// subcard currently being read....
		/// </summary>
		protected string subcard = "";
		/// <summary>
		/// Subcard text
		/// </summary>
		protected string subcardText = "";
		#endregion

		#region Constructors...
		/// <summary>
		/// Creates a new VCalendarItem
		/// </summary>
		public VCalendarItem()
		{
		}
		/// <summary>
		/// Creates a new VCalendarItem based on the text value of a calendar
		/// </summary>
		/// <param name="fileText">Calendar item text value</param>
		public VCalendarItem(string fileText)
		{
			// Folded continuation lines are joined first, so each entry in lines is one complete
			// property or a BEGIN/END marker.
			string[] lines = VCalendarProcessor.UnFold(fileText);
			
			foreach (string line in lines)
			{
				ProcessLine(line);
			}
		}
		#endregion

		#region Methods...

		/// <summary>
		/// Processes one line of the file...
		/// </summary>
		/// <param name="line">Card Data</param>
		/// <returns></returns>
		protected bool ProcessLine(string line)
		{
			// we're adding text to a sub card...
			if (subcard != "" && line != "END:" + subcard)
			{
				// While inside a nested BEGIN block, every line up to its matching END is buffered
				// raw and parsed later by a child item, so nested parts never write into this
				// item's data.
				subcardText += line + "\r\n";
				return true;
			}
			// not a sub card...
			string cardData = "";
			string linetype = "";
			string[] types = new string[0];

			VCalendarProcessor.Dismantle(line,ref linetype, ref cardData,ref types);

			switch(linetype)
			{
				case "":
				{
					break;
				}
				case "BEGIN":
				{
					string s = cardData;
					if (subcard == "")
					{
						// STANDARD and DAYLIGHT blocks share one counter and one key prefix, so
						// they are stored as TZPROP1, TZPROP2 and so on in the order they appear.
						if (cardData == "STANDARD" || cardData == "DAYLIGHT")
							cardData ="TZPROP";
						if (subitemsCount[cardData] == null)
							subitemsCount[cardData] = 0;

						// The unmapped name is kept so that the matching END check still compares
						// against STANDARD or DAYLIGHT and not TZPROP.
						subcard = s;
					}
					break;
				}
				case "END":
				{
					string s = cardData;
					// An END that does not close the current nested block returns false; the END
					// of this item itself also ends up here, because subcard is empty by then.
					if (subcard == cardData)
					{
						if (cardData == "STANDARD" || cardData == "DAYLIGHT")
							cardData = "TZPROP";
						// The buffered text has no BEGIN or END of its own, so the child parses
						// only its properties and any deeper nested blocks.
						VCalendarItem vi = new VCalendarItem(subcardText);
						vi.Type = s;
						int i = (int)subitemsCount[cardData];
						// Keys are numbered from 1, for example the second VEVENT is stored as
						// VEVENT2.
						subitems[cardData+ (++i)] = vi;
						subitemsCount[cardData] = i;
						subcard = "";
						subcardText = "";
					}
					else
						return false;

					break;
				}
				case "ATTENDEE":
				case "RRULE":
				case "EXRULE":
				case "EXDATE":
				case "RDATE":
				case "FREEBUSY":
				{
					// These properties may repeat, so each occurrence gets its own numbered key
					// such as ATTENDEE1, ATTENDEE2; the Attendees collection relies on this
					// numbering.
					if (dataCount[linetype] == null)
						dataCount[linetype] = 0;
					int i = (int)dataCount[linetype];
					EvbeDex.Standards.Contacts.VCardTextValue vi;
					vi = new EvbeDex.Standards.Contacts.VCardTextValue(cardData,types);
					vi.Type = linetype;
					data[linetype + (++i)] = vi;
					dataCount[linetype] = i;
					break;
				}
				case "DTSTART":
				case "DTEND":
				case "CREATED":
				case "DUE":
				case "LASTMOD":
				case "DTSTAMP":
				case "RECURRENCE-ID":
				{
					// Date properties appear at most once, so a repeated line replaces the earlier
					// value.
					VCardDate vi = new VCalendarDate(cardData,types);
					vi.Type = linetype;
					data[linetype] = vi;
					break;
				}
				default:
				{
					EvbeDex.Standards.Contacts.VCardTextValue vi;
					vi = new EvbeDex.Standards.Contacts.VCardTextValue(cardData,types);
					vi.Type = linetype;
					data[linetype] = vi;
					break;
				}
			}
			return true;
		}

		/// <summary>
		/// ToString Method
		/// </summary>
		/// <returns>String representation of calendar item</returns>
		public override string ToString()
		{
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			
			sb.Append(String.Format("BEGIN:{0}\r\n",Type));

			// Sorting by key gives a stable output order, but it is string order, so ATTENDEE10
			// comes before ATTENDEE2.
			SortedList list = new SortedList(data);
			
			foreach (string s in list.Keys)
			{
				// Every value in data is cast to VCardTextValue here, and properties with empty
				// text are left out of the output.
				if(((EvbeDex.Standards.Contacts.VCardTextValue)list[s]).Text != "")
				{
					sb.Append(list[s].ToString() + "\r\n");
				}
			}

			list = new SortedList(subitems);

			foreach (string s in list.Keys)
			{
				sb.Append(list[s].ToString() + "\r\n");
			}

			sb.Append(String.Format("END:{0}",Type));

			return sb.ToString();
		}
		#endregion

		#region Properties...
		/// <summary>
		/// Item collection
		/// </summary>
		internal Hashtable Data
		{
			get
			{
				return this.data;
			}
		}
		/// <summary>
		/// Sub Item collection
		/// </summary>
		internal Hashtable Subitems
		{
			get
			{
				return this.subitems;
			}
		}

		/// <summary>
		/// Returns a specific value for this contact or
		/// default if the value doesn't exist (or is incorrectly
		/// passed in)
		/// </summary>
		public EvbeDex.Standards.Contacts.VCardTextValue this[string itemName, Type t]
		{
			get
			{
				// A missing entry is created and stored on first read, so reading a property also
				// adds it to data, where ToString will later skip it while its text stays empty.
				EvbeDex.Standards.Contacts.VCardTextValue tv = (EvbeDex.Standards.Contacts.VCardTextValue)data[itemName];

				if (tv == null)
				{
					// detect data-time items
					if (t.Equals(typeof(VCardDate)))
						tv = new VCardDate();
					else
						tv = new EvbeDex.Standards.Contacts.VCardTextValue();
					tv.Type = itemName;
					data[itemName] = tv;
				}
				return tv;
			}
			set
			{
				data[itemName] = value;
			}

		}

		/// <summary>
		/// Returns a specific value for this contact or
		/// default if the value doesn't exist (or is incorrectly
		/// passed in)
		/// </summary>
		public EvbeDex.Standards.Contacts.VCardTextValue this[string itemName]
		{
			get
			{
				// Like the typed indexer, this adds an empty text value to data when the name is
				// not present.
				EvbeDex.Standards.Contacts.VCardTextValue tv = (EvbeDex.Standards.Contacts.VCardTextValue)data[itemName];

				if (tv == null)
				{
					tv = new EvbeDex.Standards.Contacts.VCardTextValue();
					tv.Type = itemName;
					data[itemName] = tv;
				}
				return tv;
			}
			set
			{
				data[itemName] = value;
			}

		}
		#endregion
	}
}
