using System;
using System.Collections;

namespace EvbeDex.Standards.Calendaring
{
	/// <summary>
	/// The components of one kind in a calendar or an item, over the shared table and its numbered
	/// keys (VEVENT1, VEVENT2, ...), as Attendees does for attendees. Each component is wrapped
	/// once and kept, so a wrapper's own state (an event's date cache) lasts.
	/// </summary>
	[Serializable]
	public abstract class VComponentList<T> where T : VComponentBase
	{
		private readonly Hashtable data;
		private readonly string prefix;
		private readonly Hashtable wrappers = new Hashtable();

		internal VComponentList(Hashtable data, string prefix)
		{
			this.data = data;
			this.prefix = prefix;
		}

		internal abstract T Wrap(VCalendarItem item);

		public MyEnumerator GetEnumerator()
		{
			return new MyEnumerator(this);
		}

		/// <summary>
		/// Counts up to the first missing number, as Attendees does
		/// </summary>
		public int Count
		{
			get
			{
				int i = 1;
				while (data[prefix + i] != null)
					i++;
				return i - 1;
			}
		}

		/// <summary>
		/// The component at an index from 0, or null
		/// </summary>
		public T this[int number]
		{
			get
			{
				string key = prefix + (number + 1);
				VCalendarItem item = data[key] as VCalendarItem;
				if (item == null)
					return null;
				T component = (T)wrappers[key];
				if (component == null || component.e != item)
				{
					component = Wrap(item);
					wrappers[key] = component;
				}
				return component;
			}
		}

		/// <summary>
		/// Stores the component's own item in the first free slot
		/// </summary>
		public void Add(T component)
		{
			int i = 1;
			while (data[prefix + i] != null)
				i++;
			data[prefix + i] = component.e;
			wrappers[prefix + i] = component;
		}

		public class MyEnumerator
		{
			private readonly VComponentList<T> list;
			private int index = -1;
			private T current;

			public MyEnumerator(VComponentList<T> list)
			{
				this.list = list;
			}

			public bool MoveNext()
			{
				current = list[++index];
				return current != null;
			}

			public T Current
			{
				get { return current; }
			}
		}
	}

	[Serializable]
	public class Events : VComponentList<Event>
	{
		internal Events(Hashtable data) : base(data, "VEVENT") { }
		internal override Event Wrap(VCalendarItem item) { return new Event(item); }
	}

	[Serializable]
	public class Alarms : VComponentList<Alarm>
	{
		internal Alarms(Hashtable data) : base(data, "VALARM") { }
		internal override Alarm Wrap(VCalendarItem item) { return new Alarm(item); }
	}

	[Serializable]
	public class Todos : VComponentList<Todo>
	{
		internal Todos(Hashtable data) : base(data, "VTODO") { }
		internal override Todo Wrap(VCalendarItem item) { return new Todo(item); }
	}

	[Serializable]
	public class Journals : VComponentList<Journal>
	{
		internal Journals(Hashtable data) : base(data, "VJOURNAL") { }
		internal override Journal Wrap(VCalendarItem item) { return new Journal(item); }
	}

	[Serializable]
	public class FreeBusys : VComponentList<FreeBusy>
	{
		internal FreeBusys(Hashtable data) : base(data, "VFREEBUSY") { }
		internal override FreeBusy Wrap(VCalendarItem item) { return new FreeBusy(item); }
	}

	[Serializable]
	public class VTimeZones : VComponentList<VTimeZone>
	{
		internal VTimeZones(Hashtable data) : base(data, "VTIMEZONE") { }
		internal override VTimeZone Wrap(VCalendarItem item) { return new VTimeZone(item); }
	}
}
