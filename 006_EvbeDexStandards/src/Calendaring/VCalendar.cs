using System;
using System.Collections;
using System.IO;
using System.Text;
using EvbeDex.Standards.Contacts;

namespace EvbeDex.Standards.Calendaring
{
  /// <summary>
  /// A VCalendar comprises of lots of events, todos, journals, etc.
  /// </summary>
  [Serializable]
  public class VCalendar
  {
    /// <summary>
    /// Cached on first read of EventList; later changes to subitems are not reflected in it.
    /// </summary>
    private Events cachedevents = null;
    #region privates
    //the VCalendar data is really just VCardTextValues... pretty useful.
    private Hashtable data = new Hashtable();

    //it also has a hashtable of subitems (examples - events, todos...)
    private Hashtable subitems = new Hashtable();
    /// <summary>
    /// Counts parsed components per type so each gets a unique key such as VEVENT1, VEVENT2.
    /// </summary>
    private Hashtable subitemsCount = new Hashtable();

    //these are used for parsing SubItems
    private string subcard = "";
    /// <summary>
    /// Raw lines of the component being read, kept until its matching END line.
    /// </summary>
    private string subcardText = "";
    #endregion

    /// <summary>
    /// Initializes a new instance of a VCalendar.
    /// </summary>
    public VCalendar()
    {
    }

    #region loading/saving/parsing

    /// <summary>
    /// Loads a VCalendar from a file.
    /// </summary>
    /// <param name="filePath">The file to load from.</param>
    /// <returns>The loaded VCalendar.</returns>
    static public VCalendar Load(string filePath)
    {
      VCalendar ret = new VCalendar();
      ret.LoadFile(filePath);
      return ret;
    }

    /// <summary>
    /// Parses a VCalendar from text.	
    /// </summary>
    /// <param name="fileText">The text to load from.</param>      
    /// <returns>The loaded VCalendar.</returns>
    static public VCalendar Parse(string fileText)
    {
      VCalendar ret = new VCalendar();
      ret.ParseText(fileText);
      return ret;
    }

    internal void LoadFile(string filePath)
    {
      // A missing file leaves the calendar empty instead of throwing.
      if (File.Exists(filePath))
      {
        using (StreamReader sr = new StreamReader(filePath))
        {
          string line = VCalendarProcessor.GetNextLineUnfolded(sr);
          // Blank lines are skipped, as Parse does; reading stops at the end of the stream.
          while (line != "" || sr.Peek() != -1)
          {
            if (line != "")
              ProcessLine(line);
            line = VCalendarProcessor.GetNextLineUnfolded(sr);
          }
        }
      }
    }

    internal void ParseText(string fileText)
    {
      // Text without BEGIN:VCALENDAR yields an empty calendar.
      if (fileText.IndexOf("BEGIN:VCALENDAR") > -1)
      {
        string[] lines = VCalendarProcessor.UnFold(fileText);
        foreach (string line in lines)
          ProcessLine(line);
      }
    }

    /// <summary>
    /// Saves the VCalendar to a file.
    /// </summary>
    /// <param name="fileName">The file name to save in.</param>
    public void Save(string fileName)
    {
      StreamWriter sw = new StreamWriter(fileName, false);
      sw.WriteLine(ToString());
      sw.Close();
    }

    /// <summary>
    /// Returns the VCalendar as text.
    /// </summary>
    /// <returns>The VCalendar converted to text.</returns>
    public override string ToString()
    {
      // PRODID and VERSION are overwritten on every call, so printing the calendar also changes
      // its data.
      this["PRODID"] = new VCardTextValue();
      this["PRODID"].Type = "PRODID";
      this["PRODID"].Text = "-//EvbeDex//SmarterMail//EN";

      this["VERSION"] = new VCardTextValue();
      this["VERSION"].Type = "VERSION";
      this["VERSION"].Text = "2.0";

      StringBuilder sb = new StringBuilder();

      sb.Append("BEGIN:VCALENDAR\r\n");
      // Top-level properties are written in Hashtable order, which is not guaranteed.
      foreach (string s in data.Keys)
        sb.Append(data[s] + "\r\n");

      //sort the subitems first
      SortedList sl = new SortedList(subitems);

      // Keys are sorted as strings, so VEVENT10 is written before VEVENT2.
      foreach (string s in sl.Keys)
        sb.Append(sl[s] + "\r\n");

      sb.Append("END:VCALENDAR");

      return sb.ToString();
    }

    #endregion

    #region parsing
    /// <summary>
    /// Returns false only for an END line that does not close the current component; such lines are
    /// otherwise ignored.
    /// </summary>
    private bool ProcessLine(string line)
    {
      //build from subcard? bypass unless we hit the end
      if (subcard != "")
        if (line != ("END:" + subcard)) //still in it...
        {
          // Every line inside a component, including nested BEGIN/END pairs, is kept as raw text
          // until the component's own END appears.
          subcardText = subcardText + line + "\r\n";
          return true;	//nothing more to do
        }

      string sName = "";
      string sText = "";
      string[] sType = new string[0];


      VCalendarProcessor.Dismantle(line, ref sName, ref sText, ref sType);

      switch (sName)
      {
        case "BEGIN":
          //"open" is the start of its subitem
          #region open
          if (subcard != "")
            break;
          
          switch (sText)
          {
            case "VCALENDAR":
              break;
            default:
              //handle unknown subcard
              if (subitemsCount[sText] == null)
                subitemsCount[sText] = 0;
              subcard = sText;
              break;
          }
          #endregion
          break;

        case "END":
          #region close
          if (subcard != sText)
            return false;

          // The count was seeded to 0 at BEGIN, so the first VEVENT gets key VEVENT1.
          int count = (int)subitemsCount[sText] + 1;
          subitemsCount[sText] = count;

          VCalendarItem vci = new VCalendarItem(subcardText);
          vci.Type = sText;
          subitems[sText + count] = vci;

          subcard = "";
          subcardText = "";
          #endregion
          break;
        // Any other top-level line replaces an earlier property of the same name, so only the last
        // repeated property survives.
        default:
          VCardTextValue v = new VCardTextValue(sText, sType);
          v.Type = sName;
          data[sName] = v;
          break;
      }

      return true;
    }
    #endregion

    #region public properties
    
    /// <summary>
    /// Gets or sets the VCalendar Method Type.
    /// </summary>
    public MethodTypes Method
    {
      get
      {
        if (data["METHOD"] == null)
          return MethodTypes.Publish;

        // An unrecognised METHOD value reads as Publish, as does a missing one.
        switch (this["METHOD"].Text.ToUpperInvariant())
        {
          case "PUBLISH":
            return MethodTypes.Publish;

          case "REQUEST":
            return MethodTypes.Request;

          case "REPLY":
            return MethodTypes.Reply;

          case "ADD":
            return MethodTypes.Add;

          case "CANCEL":
            return MethodTypes.Cancel;

          case "REFRESH":
            return MethodTypes.Refresh;

          case "COUNTER":
            return MethodTypes.Counter;

          case "DECLINE-COUNTER":
            return MethodTypes.DeclineCounter;
          default:
            return MethodTypes.Publish;
        }
      }

      set
      {
        this["METHOD"].Text = value.ToString().ToUpperInvariant();

        // The enum name DeclineCounter has no hyphen, so it is rewritten to the DECLINE-COUNTER
        // spelling the getter accepts.
        if (this["METHOD"].Text == "DECLINECOUNTER")
          this["METHOD"].Text = "DECLINE-COUNTER";
      }
    } //end prop+

    /// <summary>
    /// Gets all the events in this calendar.
    /// </summary>
    public Events EventList
    {
      get
      {
        if (cachedevents == null)
          cachedevents = new Events(subitems);

        return cachedevents;
      }
    }

   
    /// <summary>
    /// Gets all the todos in this calendar.
    /// </summary>
    public Todos TodoList
    {
      get
      {
        return new Todos(subitems);
      }
    }

    /// <summary>
    /// Gets all the journals in this calendar.
    /// </summary>
    public Journals JournalList
    {
      get
      {
        return new Journals(subitems);
      }
    }

    /// <summary>
    /// Gets the free/busy lists in this calendar.
    /// </summary>
    public FreeBusys FreeBusyList
    {
      get
      {
        return new FreeBusys(subitems);
      }
    }

    /// <summary>
    /// Gets the timezones in this calendar.
    /// </summary>
    public VTimeZones TimeZoneList
    {
      get
      {
        return new VTimeZones(subitems);
      }
    }

    private Hashtable Data
    { get { return data; } }

    private Hashtable SubItem
    { get { return subitems; } }

    /// <summary>
    /// Gets the specified VCalendar element.
    /// </summary>
    public VCardTextValue this[string itemName]
    {
      get
      {
        // Reading a missing element creates and stores an empty one, so the getter adds entries
        // that ToString will then write.
        VCardTextValue retVal = (VCardTextValue)data[itemName];
        if (retVal == null)
        {
          retVal = new VCardTextValue();
          retVal.Type = itemName;
          data[itemName] = retVal;
        }
        return retVal;
      }

      set
      {
        data[itemName] = value;
      }
    }

    #endregion

    /// <summary>
    /// Adjusts a date to the correct time.
    /// </summary>
    /// <param name="dtz">The datetimezone.</param>
    /// <returns>The adjusted time.</returns>
    public DateTime Adjust2(DateTimeZone dtz)
    {
      //we're comparing TZID.ToUpper to VTimeZone.TZID.ToUpper

      string dtzToUpper = dtz.TimeZone.ToUpperInvariant();

      // LOCAL and UTC are returned unchanged; unlike Adjust, no offset is added here.
      if (dtzToUpper == "LOCAL")
        return dtz.Date;
      else if (dtzToUpper == "UTC")
        return dtz.Date;
      else
      {
        foreach (VTimeZone vtz in TimeZoneList)
          if (vtz.TZID.ToUpperInvariant() == dtzToUpper)
            return vtz.Adjust(dtz.Date);
      }
      // An unknown TZID leaves the date unadjusted.
      return dtz.Date;
    }

    /// <summary>
    /// Adjusts a date to the correct time.
    /// </summary>
    /// <param name="dtz">The datetimezone.</param>
    /// <param name="LocalTime">The UTC offset.</param>
    /// <returns>The adjusted time.</returns>
    public DateTime Adjust(DateTimeZone dtz, TimeSpan LocalTime)
    {
      try
      {
        //we're comparing TZID.ToUpper to VTimeZone.TZID.ToUpper

        string dtzToUpper = dtz.TimeZone.ToUpperInvariant();

        // LOCAL is already local time, while UTC is shifted by the given offset, e.g. 12:00 UTC
        // with +02:00 gives 14:00.
        if (dtzToUpper == "LOCAL")
          return dtz.Date;
        else if (dtzToUpper == "UTC")
          return dtz.Date.Add(LocalTime);

        foreach (VTimeZone vtz in TimeZoneList)
          if (vtz.TZID.ToUpperInvariant() == dtzToUpper)
            return vtz.Adjust(dtz.Date).Add(LocalTime);

        // An unmatched TZID, or any exception, gives back the stored date with no offset.
        return dtz.Date;
      }
      catch { return dtz.Date; }
    }

  }
}
