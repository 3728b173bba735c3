using System;
using System.Collections.Generic;
using System.Threading;
using System.Globalization;
using System.Xml;
namespace EvbeDex.Events
{
    /// <summary>
    /// An action instance
    /// </summary>
    [Serializable]
    public class EventAction
    {
        /// <summary>
        /// The inputs of this action
        /// </summary>
        public List<ActionInput> Inputs = new List<ActionInput>();
        /// <summary>
        /// The key of the action
        /// </summary>
        public string Key;
        /// <summary>
        /// The guid of the action
        /// </summary>
        public string Guid;
        /// <summary>
        /// A flag to determine if this action is to be limited to occur this often
        /// </summary>
        public bool Constrained = true;
        /// <summary>
        /// The frequency to limit an action
        /// </summary>
        public TimeSpan ConstraintFrequency = new TimeSpan(0, 0, 2);
        /// <summary>
        /// The key that this frequency apply to. An empty string means it applies to the entire event
        /// </summary>
        public string ConstraintKey = "";
        /// <summary>
        /// Lock object for this action
        /// </summary>
        public object lockObj = new object();
        /// <summary>
        /// Mapping of last occurances for complex keys
        /// </summary>
        public Dictionary<string, DateTime> LastOccuredMapping = new Dictionary<string, DateTime>();
        /// <summary>
        /// The last time that this action occured
        /// </summary>
        public DateTime LastOccuredUTC = DateTime.MinValue;
        /// <summary>
        /// The last input of this action
        /// </summary>
        public ActionInput LastInput { get { return Inputs[Inputs.Count - 1]; } }
        /// <summary>
        /// The resource associated with the name of this action
        /// </summary>
        public string ResourceID;
        /// <summary>
        /// Whether or not to show action variables in the user interface
        /// </summary>
        public bool ShowVariables = true;
        /// <summary>
        /// The default frquency to repeat in minutes (as opposed to the one required in code)
        /// </summary>
        public int? DefaultFrequencyInMinutes = null;
        /// <summary>
        /// The requirements specific to this action
        /// </summary>
        public EventRequirements Requires = EventRequirements.None;
        /// <summary>
        /// Creates a new action with a fresh guid
        /// </summary>
        /// <param name="key">The key of the action</param>
        /// <param name="resourceID">The resource associated with the name of this action</param>
        public EventAction(string key, string resourceID)
        {
            // Each action gets a new guid in "n" format: 32 hex digits with no hyphens.
            Key = key;
            Guid = System.Guid.NewGuid().ToString("n");
            ResourceID = resourceID;
        }
        /// <summary>
        /// Resets the constraint, it's like this action never happened.
        /// </summary>
        /// <param name="arguments">Arguments to search for</param>
        public void ResetConstraint(List<EventArgument> arguments)
        {
            // Unconstrained actions keep no timestamps, so there is nothing to reset.
            if(!Constrained) return;

            // With no ConstraintKey the single event-wide timestamp is cleared. This branch does
            // not take lockObj.
            if(string.IsNullOrEmpty(ConstraintKey))
            {
                LastOccuredUTC = DateTime.MinValue;
                return;
            }
            lock (lockObj)
            {
                // When no argument carries the constraint key, the empty string is used as the
                // bucket. All such calls share one timestamp.
                string searched = string.Empty;
                foreach (EventArgument arg in arguments)
                    if (string.Compare(arg.Key, ConstraintKey, true, CultureInfo.InvariantCulture) == 0)
                    {
                        searched = arg.GetValue();
                        break;
                    }
                // Removing the entry makes the next IsConstrained call for this value start from
                // DateTime.MinValue, which allows it.
                if(LastOccuredMapping.ContainsKey(searched))
                    LastOccuredMapping.Remove(searched);
            }
        }
        /// <summary>
        /// Determines whether or not this action is constrained in it's last available time interval, or whether the last
        /// time this event occured was displayed properly if the action is temporarily resettable.
        /// </summary>
        /// <param name="arguments">The arguments to search the key for in the case that an action is complex (constrained on key)</param>
        /// <param name="hook">A hook that is currently in the process of being raised</param>
        /// <returns>True if it is already constrained, false otherwise</returns>
        public bool IsConstrained(List<EventArgument> arguments, EventHook hook)
        {
            // Any exception, for example from a null hook or argument list, is caught and reported
            // as not constrained, so the action runs.
            try
            {
                // Unconstrained actions are never throttled and record no time.
                if (!Constrained) return false;

                if (string.IsNullOrEmpty(ConstraintKey))
                {
                    // Example: last run at 10:00:00 with the default 2-second frequency blocks
                    // until 10:00:02. DateTime.MinValue plus the frequency is long past, so the
                    // first call always passes.
                    DateTime top = LastOccuredUTC.Add(ConstraintFrequency);

                    // After a temp-resettable hook has fired once, the action stays blocked until
                    // ResetConstraint clears the timestamp.
                    if (hook.TempResetable && LastOccuredUTC != DateTime.MinValue)
                        top = DateTime.MaxValue;

                    // Only a call that is allowed records the current time. Blocked calls do not
                    // extend the window.
                    bool descision = DateTime.UtcNow < top;
                    if (!descision)
                        LastOccuredUTC = DateTime.UtcNow;
                    return descision;
                }
                else
                {
                    // Per-value throttling shares LastOccuredMapping across threads, so lookup and
                    // update happen under the action's lock.
                    lock (lockObj)
                    {
                        // Argument keys are compared to ConstraintKey ignoring case, and the first
                        // match wins. Its string value selects which timestamp is throttled.
                        string searched = string.Empty;
                        foreach (EventArgument arg in arguments)
                            if (string.Compare(arg.Key, ConstraintKey, true, CultureInfo.InvariantCulture) == 0)
                            {
                                searched = arg.GetValue();
                                break;
                            }

                        DateTime time = DateTime.MinValue;

                        if (LastOccuredMapping.ContainsKey(searched))
                            time = LastOccuredMapping[searched];

                        DateTime top = time.Add(ConstraintFrequency);

                        // Same rule as the event-wide branch: once this value has fired on a
                        // temp-resettable hook, it stays blocked until reset.
                        if (hook.TempResetable && time != DateTime.MinValue)
                            top = DateTime.MaxValue;

                        bool descision = DateTime.UtcNow < top;
                        if (!descision)
                            LastOccuredMapping[searched] = DateTime.UtcNow;
                        return descision;
                    }
                }
            }
            catch { return false; }
        }
    }
    /// <summary>
    /// A particular input for an action
    /// </summary>
    [Serializable]
    public class ActionInput
    {
        /// <summary>
        /// The description of the input
        /// </summary>
        public string DescriptionResourceId;
        /// <summary>
        /// The key of the input
        /// </summary>
        public string Key;
        /// <summary>
        /// The value of the input
        /// </summary>
        public string Value;
        /// <summary>
        /// Whether the input is required or not
        /// </summary>
        public bool Required;
        /// <summary>
        /// Whether this action should be hidden from the user
        /// </summary>
        public bool Hidden;
        /// <summary>
        /// INTERNAL USE ONLY
        /// This is used as a unique value to check that the correct action variable is prefilling into the editor.
        /// This should not be used for yet to be implemented capabilities because it will likely change.
        /// </summary>
        public string PrefillKey;
        /// <summary>
        /// Represents the type of this ActionInput--textbox, label, hidden variable, password, or dropdown
        /// </summary>
        public ConditionInputType InputType = ConditionInputType.Textbox;

        /// <summary>
        /// Searches for a particular input and returns it's value if found, empty string otherwise
        /// </summary>
        /// <param name="inputs">The inputs to search</param>
        /// <param name="key">The key of input to search for</param>
        /// <returns>The value of the corresponding input, if found</returns>
        public static string GetValue(List<ActionInput> inputs, string key)
        {
            // Keys match ignoring case, and the first match wins. A missing key yields "" rather
            // than null.
            foreach (ActionInput i in inputs)
                if (string.Compare(i.Key, key, true, CultureInfo.InvariantCulture) == 0)
                    return i.Value;
            return "";
        }
        /// <summary>
        /// Creates a new ActionInput
        /// </summary>
        /// <param name="descriptionResouceId">Resource ID to get description</param>
        /// <param name="key">The key of the input</param>
        /// <param name="value">The value of the input</param>
        public ActionInput(string descriptionResouceId, string key, string value)
        {
            Value = value;
            DescriptionResourceId = descriptionResouceId;
            Key = key;
            Required = false;
        }
        /// <summary>
        /// Creates a new ActionInput
        /// </summary>
        /// <param name="descriptionResouceId">Resource ID to get description</param>
        /// <param name="key">The key of the input</param>
        /// <param name="value">The value of the input</param>
        /// <param name="hidden">Whether this argument should be hidden from the users</param>
        public ActionInput(string descriptionResouceId, string key, string value, bool hidden)
        {
            Hidden = hidden;
            Value = value;
            DescriptionResourceId = descriptionResouceId;
            Key = key;
            Required = false;
        }
        /// <summary>
        /// Returns a string that represents the current object.
        /// </summary>
        /// <returns>
        /// A string that represents the current object.
        /// </returns>
        public override string ToString()
        {
            return "Input " + Key + "=" + Value;
        }
    }
    /// <summary>
    /// DateTime argument
    /// </summary>
    [Serializable]
    public class EventArgumentDateTime : EventArgument
    {
        /// <summary>
        /// The time/date of the argument
        /// </summary>
        public DateTime Value;
        /// <summary>
        /// Gets a string representing the value
        /// </summary>
        /// <returns>The string</returns>
        public override string GetValue()
        {
            // Uses the current culture's format. This string is what a ConstraintKey lookup
            // compares, so the format affects throttling buckets.
            return Value.ToString();
        }
        /// <summary>
        /// Creates a new argument from a generic object
        /// </summary>
        /// <param name="descriptionResouceId">Resource ID to get description</param>
        /// <param name="key">The key of the argument</param>
        /// <param name="value">The value of the argument</param>
        public EventArgumentDateTime(string descriptionResouceId, string key, DateTime value)
        {
            Value = value;
            DescriptionResourceId = descriptionResouceId;
            Key = key;
        }
        /// <summary>
        /// Creates a new argument from a generic object
        /// </summary>
        /// <param name="key">The key of the argument</param>
        /// <param name="value">The value of the argument</param>
        public EventArgumentDateTime(string key, DateTime value)
        {
            Value = value;
            Key = key;
        }
        /// <summary>
        /// Returns a string that represents the current object.
        /// </summary>
        /// <returns>
        /// A string that represents the current object.
        /// </returns>
        public override string ToString()
        {
            return "Argument(DateTime) " + Key + "=" + Value;
        }
    }
    /// <summary>
    /// Complex generic object from code
    /// </summary>
    [Serializable]
    public class EventArgumentComplex : EventArgument
    {
        /// <summary>
        /// The object
        /// </summary>
        public object Value;
        /// <summary>
        /// Gets the string value of the object (likely ToString)
        /// </summary>
        /// <returns>A string</returns>
        public override string GetValue()
        {
            // A null Value throws here. In IsConstrained that exception is swallowed and reads as
            // not constrained.
            return Value.ToString();
        }
        /// <summary>
        /// Creates a new argument from a generic object
        /// </summary>
        /// <param name="descriptionResouceId">Resource ID to get description</param>
        /// <param name="key">The key of the argument</param>
        /// <param name="value">The value of the argument</param>
        public EventArgumentComplex(string descriptionResouceId, string key, object value)
        {
            Value = value;
            DescriptionResourceId = descriptionResouceId;
            Key = key;
        }
        /// <summary>
        /// Creates a new argument from a generic object
        /// </summary>
        /// <param name="key">The key of the argument</param>
        /// <param name="value">The value of the argument</param>
        public EventArgumentComplex(string key, object value)
        {
            Value = value;
            Key = key;
        }
        /// <summary>
        /// Returns a string that represents the current object.
        /// </summary>
        /// <returns>
        /// A string that represents the current object.
        /// </returns>
        public override string ToString()
        {
            return "Argument(Complex) " + Key + "=" + Value.ToString();
        }
    }
    /// <summary>
    /// Profile used for serialization/deserialization of XML for AlertProfiles listed in EventHooks
    /// </summary>
    [Serializable]
    public class AlertProfile
    {
        /// <summary>
        /// Creates the default alert profile
        /// </summary>
        /// <returns>The default alert profile</returns>
        public static AlertProfile GetDefaultAlertProfile()
        {
            // The default profile is popup only, with no email, SMS or messenger addresses.
            AlertProfile ap = new AlertProfile();
            ap.IsDefaultProfile = true;
            ap.Name = "@DefaultNotifProfile";
            ap.DoPopup = true;
            return ap;
        }
        /// <summary>
        /// Unique identifier for notification profile
        /// </summary>
        private string uid;
        /// <summary>
        /// Name of profile
        /// </summary>
        private string name;
        /// <summary>
        /// Do popup notifications?
        /// </summary>
        private bool doPopup;
        /// <summary>
        /// Do email notifications?
        /// </summary>
        private bool doEmail;
        /// <summary>
        /// Email address to notify
        /// </summary>
        private string emailAddress;
        /// <summary>
        /// Do SMS notifications?
        /// </summary>
        private bool doSMS;
        /// <summary>
        /// SMS address to notify
        /// </summary>
        private string smsAddress;
        /// <summary>
        /// Do MSN notifications?
        /// </summary>
        private bool doMSN;
        /// <summary>
        /// MSN account to notify
        /// </summary>
        private string msnAddress;
        /// <summary>
        /// Is this the user's default profile?
        /// </summary>
        private bool isDefaultProfile;

        /// <summary>
        /// Creates a new AlertProfile
        /// </summary>
        public AlertProfile()
        {
            // Every new profile gets a unique lower-case 32-digit uid. FromXML overwrites it when
            // the XML carries a Uid element.
            uid = Guid.NewGuid().ToString("N").ToLowerInvariant();
            name = "";
            doPopup = false;
            doEmail = false;
            emailAddress = "";
            doSMS = false;
            smsAddress = "";
            doMSN = false;
            msnAddress = "";
            isDefaultProfile = false;
        }

        /// <summary>
        /// Builds  an alert profile from AlertProfileItem XML node
        /// </summary>
        /// <param name="reader">XML node in AlertProfileItem format</param>
        /// <returns>The alert profile</returns>
        public static AlertProfile FromXML(XmlTextReader reader)
        {
            AlertProfile ap = new AlertProfile();
            string currentItem = "";
            // Reads until the closing AlertProfileItem tag, so the reader must be positioned at or
            // inside that element.
            while (reader.Read())
            {
                // Element names are matched ignoring case. Unknown elements are ignored.
                if (reader.NodeType == XmlNodeType.EndElement && reader.Name.ToLowerInvariant() == "alertprofileitem")
                    break;

                // Only text nodes set values, so an empty element leaves that field at its
                // constructor default.
                if (reader.NodeType == XmlNodeType.Element)
                    currentItem = reader.Name;
                else if (reader.NodeType == XmlNodeType.Text)
                {
                    try
                    {
                        switch (currentItem.ToLowerInvariant())
                        {
                            case "uid": ap.Uid = reader.Value; break;
                            case "name": ap.Name = reader.Value; break;
                            case "dopopup": ap.DoPopup = bool.Parse(reader.Value); break;
                            case "doemail": ap.DoEmail = bool.Parse(reader.Value); break;
                            case "emailaddress": ap.EmailAddress = reader.Value; break;
                            case "dosms": ap.DoSMS = bool.Parse(reader.Value); break;
                            case "smsaddress": ap.SMSAddress = reader.Value; break;
                            case "domsn": ap.DoMSN = bool.Parse(reader.Value); break;
                            case "msnaddress": ap.MSNAddress = reader.Value; break;
                            case "isdefaultprofile": ap.IsDefaultProfile = bool.Parse(reader.Value); break;
                        }
                    }
                    catch { }
                }
            }// while node/read
            return ap;
        }// end FromXML

        /// <summary>
        /// Corresponds to AlertProfileItem XML node
        /// </summary>
        /// <param name="writer">The XML writer where this should be serialized</param>
        public void ToXML(XmlTextWriter writer)
        {
            // bool.ToString writes "True" or "False", which bool.Parse in FromXML accepts, so a
            // profile round-trips.
            writer.WriteStartElement("AlertProfileItem");
            writer.WriteElementString("Uid", this.Uid);
            writer.WriteElementString("Name", this.Name);
            writer.WriteElementString("DoPopup", this.DoPopup.ToString());
            writer.WriteElementString("DoEmail", this.DoEmail.ToString());
            writer.WriteElementString("EmailAddress", this.EmailAddress);
            writer.WriteElementString("DoSMS", this.DoSMS.ToString());
            writer.WriteElementString("SMSAddress", this.SMSAddress);
            writer.WriteElementString("DoMSN", this.DoMSN.ToString());
            writer.WriteElementString("MSNAddress", this.MSNAddress);
            writer.WriteElementString("IsDefaultProfile", this.IsDefaultProfile.ToString());
            writer.WriteEndElement();
        }// end ToXML
        /// <summary>
        /// Unique ID of notification profile
        /// </summary>
        public string Uid
        {
            get { return uid; }
            set { uid = value; }
        }
        public string Name
        {
            get { return name; }
            set { name = value; }
        }
        public bool DoPopup
        {
            get { return doPopup; }
            set { doPopup = value; }
        }
        public bool DoEmail
        {
            get { return doEmail; }
            set { doEmail = value; }
        }
        public string EmailAddress
        {
            get { return emailAddress; }
            set { emailAddress = value; }
        }
        public bool DoSMS
        {
            get { return doSMS; }
            set { doSMS = value; }
        }
        public string SMSAddress
        {
            get { return smsAddress; }
            set { smsAddress = value; }
        }
        public bool DoMSN
        {
            get { return doMSN; }
            set { doMSN = value; }
        }
        public string MSNAddress
        {
            get { return msnAddress; }
            set { msnAddress = value; }
        }
        public bool IsDefaultProfile
        {
            get { return isDefaultProfile; }
            set { isDefaultProfile = value; }
        }
        public string Type
        {
            get
            {
                // Example: popup and SMS enabled gives "Reminder, SMS". The text after the last
                // comma is cut off, and nothing enabled gives "".
                string s = "";
                s += DoPopup ? "Reminder, " : "";
                s += DoEmail ? "Email, " : "";
                s += DoSMS ? "SMS, " : "";
                s += doMSN ? "MSN, " : "";
                s = (s.Length > 0 ? s.Substring(0, s.LastIndexOf(',')) : "");
                return s;
            }
        }
    }
    /// <summary>
    /// An actual hook for an event
    /// </summary>
    [Serializable]
    public class EventHook
    {
        /// <summary>
        /// Locking object for this arg
        /// </summary>
        private object lockObj = new object();
        /// <summary>
        /// The group id that this hook belongs to
        /// </summary>
        private string groupID = string.Empty;
        /// <summary>
        /// The name of this particular hook
        /// </summary>
        private string name = string.Empty;
        /// <summary>
        /// The owner of the event hook (email address, name)
        /// </summary>
        private string owner = string.Empty;
        /// <summary>
        /// The event group of the event hook
        /// </summary>
        private string eventGroup = string.Empty;
        /// <summary>
        /// The unique identifier associated with this particular hook
        /// </summary>
        private string guid = string.Empty;
        /// <summary>
        /// The frequency at which this event can occur again
        /// </summary>
        private TimeSpan repeatFrequency = new TimeSpan(0, 5, 0);
        /// <summary>
        /// The last time this event was raised
        /// </summary>
        private DateTime lastOccuredUTC = DateTime.MinValue;
        /// <summary>
        /// Whether or not this event is already current,
        /// used to stop duplicate fast processing
        /// </summary>
        public bool IsCurrent = false;
        /// <summary>
        /// Whether or not this event is active in its current condition
        /// </summary>
        private bool active = false;
        /// <summary>
        /// The event guid, in the case where this hook was copied
        /// </summary>
        private int eventGuid = 0;
        /// <summary>
        /// A list of actions to run together
        /// </summary>
        private List<EventAction> Actions = new List<EventAction>();
        /// <summary>
        /// A list of conditions that this hook 
        /// must meet in order for it to occur
        /// </summary>
        private List<EventCondition> Conditions = new List<EventCondition>();
        /// <summary>
        /// Controls whether or not this particular hook is continually
        /// called, even after the "before" event/trigger has occured
        /// </summary>
        private bool repeating = false;
        /// <summary>
        /// Gets a copy of the actions
        /// </summary>
        /// <returns>A list of all the actions</returns>
        public List<EventAction> GetActionsClone()
        {
            // Returns a copy so callers can iterate while the hook's own list changes.
            if (Actions == null) return new List<EventAction>();
            else return new List<EventAction>(Actions);
        }
        /// <summary>
        /// Gets a copy of the conditions
        /// </summary>
        /// <returns>A list of all the conditions</returns>
        public List<EventCondition> GetConditionsClone()
        {
            // Shallow copy: the conditions themselves are shared with the hook.
            return new List<EventCondition>(Conditions);
        }
        /// <summary>
        /// The collection of actions organized by their key
        /// </summary>
        private Dictionary<string, EventAction> _actionsByKey = null;
        /// <summary>
        /// The collection of conditions by their key
        /// </summary>
        private Dictionary<string, EventCondition> _conditionsByKey = null;
        /// <summary>
        /// Gets or sets the time at which this hook is allowed to repeat again, given that
        /// <see cref="Repeating"/> is set to true
        /// </summary>
        public TimeSpan RepeatFrequency
        {
            get { return repeatFrequency; }
            // Every property setter clears IsCurrent, so any edit marks the hook as needing
            // processing again.
            set { repeatFrequency = value;IsCurrent = false; }
        }
        /// <summary>
        /// Gets or sets the UTC time that this event was last raised
        /// </summary>
        public DateTime LastOccuredUTC
        {
            get { return lastOccuredUTC; }
            set { lastOccuredUTC = value; IsCurrent = false; }
        }
        /// <summary>
        /// Gets or sets the boolean determining whether or not this event is
        /// allowed to repeat
        /// </summary>
        public bool Repeating
        {
            get { return repeating; }
            set { repeating = value; IsCurrent = false; }
        }
        /// <summary>
        /// The name of this hook. This is the actual name entered by
        /// the system administrator or user, and is more of a note than
        /// anything else.
        /// </summary>
        public string Name
        {
            get { return name; }
            set { name = value; IsCurrent = false; }
        }
        /// <summary>
        /// The owner of this event, can be a username, reseller name,
        /// company name, IP address, email address, etc... Whatever. It's
        /// used primarily for management.
        /// </summary>
        public string Owner
        {
            get { return owner; }
            // Owner is stored lower-cased, which the owner index in EventManagerHooks relies on. A
            // null value throws.
            set { owner = value.ToLowerInvariant(); IsCurrent = false; }
        }
        /// <summary>
        /// The event group of this hook
        /// </summary>
        public string EventGroup
        {
            get { return eventGroup; }
            set { eventGroup = value; IsCurrent = false; }
        }
        /// <summary>
        /// A way to group hooks together so management can relinquish
        /// control over a limited number of hooks to a particular person
        /// </summary>
        public string GroupID
        {
            get { return groupID; }
            // GroupID is stored lower-cased. A null value throws.
            set { groupID = value.ToLowerInvariant(); IsCurrent = false; }
        }
        /// <summary>
        /// The unique identifier for this hook
        /// </summary>
        public string Guid
        {
            get { return guid; }
            set { guid = value; IsCurrent = false; }
        }

        /// <summary>
        /// Sets the actions of this particular hook
        /// </summary>
        /// <param name="actions">The action collection to add</param>
        public void SetActions(List<EventAction> actions)
        {
            // The list is taken by reference. ActionsByKey, once built, is not rebuilt by this
            // call.
            Actions = actions;
        }

        /// <summary>
        /// The collection of actions organized by their key
        /// </summary>
        public Dictionary<string, EventAction> ActionsByKey
        {
            get
            {
                lock (lockObj)
                {
                    // Built once on first read, with keys lower-cased. With duplicate keys the
                    // later action wins.
                    if (_actionsByKey == null)
                    {
                        _actionsByKey = new Dictionary<string, EventAction>();
                        foreach (EventAction action in Actions)
                            _actionsByKey[action.Key.ToLowerInvariant()] = action;
                    }
                    return _actionsByKey;
                }
            }
        }
        /// <summary>
        /// Sets the list of conditions associated with this hook
        /// </summary>
        /// <param name="conditions"></param>
        public void SetConditions(List<EventCondition> conditions)
        {
            // Taken by reference; ConditionsByKey is built again from it on its next read.
            Conditions = conditions;
            _conditionsByKey = null;
        }
        /// <summary>
        /// Conditions by key collection
        /// </summary>
        public Dictionary<string, EventCondition> ConditionsByKey
        {
            get
            {
                lock (lockObj)
                {
                    if (_conditionsByKey == null)
                    {
                        _conditionsByKey = new Dictionary<string, EventCondition>();
                        // Keys are lower-cased so argument keys match ignoring case. With
                        // duplicate keys the later condition wins.
                        foreach (EventCondition cond in Conditions)
                            _conditionsByKey[cond.Key.ToLowerInvariant()] = cond;
                    }
                    return _conditionsByKey;
                }
            }
        }
        /// <summary>
        /// Whether or not this event is currently triggered based on the current values
        /// of its arguments.
        /// </summary>
        /// <param name="arguments">The arguments that match the requirements of the event and</param>
        /// <param name="ShouldReset">Out value denotes whether this event should be reset to a false state after
        /// evaluating it, in the case that it's needed again</param>
        /// <returns>Whether this event is active or not</returns>
        public bool ArgumentsMeetConditions(List<EventArgument> arguments, out bool ShouldReset)
        {
            // Arguments without a matching condition are ignored. A condition whose key no
            // argument carries is never checked, so it counts as met.
            bool argsMet = true;
            bool shouldReset = true;
            ShouldReset = false;
            lock (lockObj)
                foreach (EventArgument arg in arguments)
                {
                    string key = arg.Key.ToLowerInvariant();
                    if (ConditionsByKey.ContainsKey(key))
                    {
                        EventCondition condition = ConditionsByKey[key];
                        bool argCheck = condition.Check(arg);
                        if (!argCheck)
                        {
                            argsMet = false;
                            // On a temp-resettable hook a failing reset-affecting condition does
                            // not stop the loop. Later conditions may still mark the hook as not
                            // to be reset.
                            if (TempResetable && condition.AffectsReset)
                                continue;
                            else
                                return false;
                        }
                        // Any reset-affecting condition that passes cancels the reset.
                        if (argCheck && condition.AffectsReset)
                            shouldReset = false;
                    }
                }
            // ShouldReset is true only when the check failed and no reset-affecting condition
            // passed. A success never asks for a reset.
            if (!argsMet)
                if (shouldReset)
                    ShouldReset = true;
            return argsMet;
        }
        /// <summary>
        /// Gets whether or not this event should repeat
        /// </summary>
        /// <returns>True if it should repeat, false otherwise</returns>
        public bool ShouldRepeat()
        {
            // Example: last raised at 10:00 with the default 5-minute frequency, the hook repeats
            // after 10:05. It repeats only when both Repeating and Active are true.
            lock (lockObj)
                if (!Repeating || !Active) return false;
                else if (DateTime.UtcNow > LastOccuredUTC.Add(RepeatFrequency))
                    return true;
                else
                    return false;
        }
        /// <summary>
        /// This is set when an event has occured before, that way it can be revived even though
        /// it's supposed to occur after the before event(s)
        /// </summary>
        public bool TempResetable = false;
        /// <summary>
        /// Whether or not this particular event is an active listener
        /// </summary>
        public bool Active
        {
            get { return active; }
            set { active = value; IsCurrent = false; }
        }
        /// <summary>
        /// The particular event type of this hook, in case many types
        /// of events need to be able to be raised by this hook
        /// </summary>
        public int EventGuid
        {
            get { return eventGuid; }
            set { eventGuid = value; IsCurrent = false; }
        }
        /// <summary>
        /// Adds a condition to this hook
        /// </summary>
        /// <param name="cond">The condition to add</param>
        public void AddCondition(EventCondition cond)
        {
            Conditions.Add(cond);
            _conditionsByKey = null;
            IsCurrent = false;
        }
        /// <summary>
        /// Adds an action to this hook
        /// </summary>
        /// <param name="action">The action to add</param>
        public void AddAction(EventAction action)
        {
            Actions.Add(action);
            _actionsByKey = null;
            IsCurrent = false;
        }
        /// <summary>
        /// Records that the event occured
        /// </summary>
        public void Occured()
        {
            lock (lockObj)
            {
                // Going through the property setters also clears IsCurrent. A temp-resettable hook
                // is re-activated each time it fires.
                LastOccuredUTC = DateTime.UtcNow;
                if (TempResetable)
                    Active = true;
                IsCurrent = false;
            }
        }
        /// <summary>
        /// Returns a string representation of this particular event hook
        /// </summary>
        /// <returns>The string</returns>
        public override string ToString()
        {
            return "EventGuid: " + EventGuid + ", Guid: " + Guid + ", Conditions: " + Conditions.Count;
        }

    }
    /// <summary>
    /// A time of day condition for an event hook (callback)
    /// </summary>
    [Serializable]
    public class EventConditionTime : EventCondition
    {
        /// <summary>
        /// Time value (only TimeOfDay is checked)
        /// </summary>
        public TimeSpan Value;
        public TimeSpan Value2;
        /// <summary>
        /// Represents the conditional value to check
        /// </summary>
        public enum Conditional
        {
            /// <summary>
            /// Checks if the time occurs between the two values
            /// </summary>
            Between,
            /// <summary>
            /// Check if the time occurs outside of the two values
            /// </summary>
            Outside
        }
        /// <summary>
        /// Represents the conditional operator to use to compare
        /// the arguments of the event hook
        /// </summary>
        public Conditional Condition;
        /// <summary>
        /// Create an empty time
        /// </summary>
        /// <param name="descriptionResouceId">Resource ID to get description</param>
        /// <param name="key">The argument key to check against; Case insensitive</param>
        public EventConditionTime(string descriptionResouceId, string key)
        {
            DescriptionResourceId = descriptionResouceId;
            Key = key;
        }
        /// <summary>
        /// Creates an event hook to occur before the specified time
        /// </summary>
        /// <param name="descriptionResouceId">Resource ID to get description</param>
        /// <param name="key">The argument key to check against; Case insensitive</param>
        /// <param name="value">The time to check against</param>
        public EventConditionTime(string descriptionResouceId, string key, TimeSpan value)
        {
            Value = value;
            DescriptionResourceId = descriptionResouceId;
            Key = key;
        }
        /// <summary>
        /// Creates an event hook to determine whether the input time of day is
        /// Between or Outside the provided time of day
        /// </summary>
        /// <param name="key">The argument key to check against; Case insensitive</param>
        /// <param name="value">The time value to check against</param>
        /// <param name="condition">The conditional operator to use</param>
        public EventConditionTime(string key, TimeSpan value, Conditional condition)
        {
            Value = value;
            Condition = condition;
            Key = key;
        }
        /// <summary>
        /// Creates an event hook to determine whether the input time is inside, outside, or between the two time values
        /// </summary>
        /// <param name="key">The argument key to check against; Case insensitive</param>
        /// <param name="value">The time value to check against</param>
        /// <param name="value2">The time at which this conditional is considered false (end time in a range)</param>
        public EventConditionTime(string key, TimeSpan value, TimeSpan value2)
        {
            Value = value;
            Value2 = value2;
            Condition = Conditional.Between;
            Key = key;
        }
        /// <summary>
        /// Checks that the value of the argument given it checks out
        /// </summary>
        /// <param name="argumentBase">The argument to check (will try and convert to EventArgumentDateTime)</param>
        /// <returns>True if the condition is met, false otherwise</returns>
        public override bool Check(EventArgument argumentBase)
        {
            if (argumentBase is EventArgumentDateTime)
            {
                EventArgumentDateTime time = argumentBase as EventArgumentDateTime;
                // Only the time of day is compared; the date part of the argument is ignored.
                TimeSpan compare = time.Value.TimeOfDay;
                switch (Condition)
                {
                    case Conditional.Outside:
                        return compare <= Value || compare >= Value2;
                    case Conditional.Between:
                        // Both ends are inclusive. When Value is later than Value2, as in 22:00 to
                        // 06:00, no time of day satisfies Between.
                        return compare >= Value && compare <= Value2;
                    default:
                        return false;
                }
            }
            // Arguments of any type other than EventArgumentDateTime never meet a time condition.
            return false;
        }
        /// <summary>
        /// Gets the time value
        /// </summary>
        /// <returns>The time value</returns>
        public override object GetValue1()
        {
            // Values are exposed as ticks, the same form SetValue1 parses, so they round-trip.
            return Value.Ticks;
        }
        /// <summary>
        /// Gets the second time value
        /// </summary>
        /// <returns>The second time value</returns>
        public override object GetValue2()
        {
            return Value2.Ticks;
        }
        /// <summary>
        /// Sets the time value
        /// </summary>
        /// <param name="value">The time value string in ticks form</param>
        public override void SetValue1(string value)
        {
            long vl = 0;
            // Unparsable text leaves vl at zero, which gives a time of 00:00.
            long.TryParse(value, out vl);
            Value = TimeSpan.FromTicks(vl);
        }
        /// <summary>
        /// Sets the second time value
        /// </summary>
        /// <param name="value">The second time value string in ticks form</param>
        public override void SetValue2(string value)
        {
            long vl = 0;
            long.TryParse(value, out vl);
            Value2 = TimeSpan.FromTicks(vl);
        }
        /// <summary>
        /// Sets the conditional
        /// </summary>
        /// <param name="condition">The conditional value</param>
        public override void SetCondition(string condition)
        {
            // Enum.Parse is case-sensitive here, and an unknown name throws ArgumentException.
            Condition = (Conditional)Enum.Parse(typeof(Conditional), condition);
        }
        /// <summary>
        /// Gets the current condition in string form
        /// </summary>
        /// <returns>The condition string</returns>
        public override string GetCondition()
        {
            return Condition.ToString();
        }
        /// <summary>
        /// Gets the list of potential conditions
        /// </summary>
        /// <returns>A list of potential conditions</returns>
        public override string[] GetConditions()
        {
            return Enum.GetNames(typeof(Conditional));
        }
        /// <summary>
        /// Returns a string that represents the current object.
        /// </summary>
        /// <returns>
        /// A string that represents the current object.
        /// </returns>
        public override string ToString()
        {
            return "Condition(Time) " + Key + "=" + Value + " (" + Condition.ToString() + ")";
        }
    }
    /// <summary>
    /// An integer event condition
    /// </summary>
    [Serializable]
    public class EventConditionInt : EventCondition
    {
        /// <summary>
        /// Values that we're checking against
        /// </summary>
        public int Value;
        public int Value2;
        /// <summary>
        /// Different with metric value int conditions available
        /// </summary>
        public enum Conditional
        {
            /// <summary>
            /// Checks if the values are the same
            /// </summary>
            Equals,
            /// <summary>
            /// Checks if the values are not the same
            /// </summary>
            DoesNotEqual,
            /// <summary>
            /// Checks if the value is between the values
            /// </summary>
            Between,
            /// <summary>
            /// Checks if the value is less than our value
            /// </summary>
            LessThan,
            /// <summary>
            /// Checks if the value is greater than our value
            /// </summary>
            GreaterThan
        }
        /// <summary>
        /// Represents the conditional value to check
        /// </summary>
        public Conditional Condition;
        /// <summary>
        /// Creates an almost completely empty object
        /// </summary>
        /// <param name="descriptionResouceId">Resource ID to get description</param>
        /// <param name="key">The argument key to check against; Case insensitive</param>
        public EventConditionInt(string descriptionResouceId, string key)
        {
            DescriptionResourceId = descriptionResouceId;
            Key = key;
        }
        /// <summary>
        /// Creates an event hook to occur when this argument equals
        /// a particular value
        /// </summary>
        /// <param name="descriptionResouceId">Resource ID to get description</param>
        /// <param name="key">The argument key to check against; Case insensitive</param>
        /// <param name="value">The integer value to compare against</param>
        public EventConditionInt(string descriptionResouceId, string key, int value)
        {
            Value = value;
            DescriptionResourceId = descriptionResouceId;
            Key = key;
        }
        /// <summary>
        /// Creates an event hook which contains an arguement that needs to check
        /// a particular value
        /// </summary>
        /// <param name="key">The argument key to check against; Case insensitive</param>
        /// <param name="value">Value to compare against</param>
        /// <param name="condition">The conditional operator to use</param>
        public EventConditionInt(string key, int value, Conditional condition)
        {
            Value = value;
            Condition = condition;
            Key = key;
        }
        /// <summary>
        /// Creates an event hook to determine whether the input value is
        /// inside or outside the provided range
        /// </summary>
        /// <param name="key">The argument key to check against; Case insensitive</param>
        /// <param name="value">The conditional value</param>
        /// <param name="value2">The second value to check against</param>
        public EventConditionInt(string key, int value, int value2)
        {
            Value = value;
            Value2 = value2;
            Condition = Conditional.Between;
            Key = key;
        }
        /// <summary>
        /// Checks that the value of the argument given it checks out
        /// </summary>
        /// <param name="argumentBase">The argument to check</param>
        /// <returns>True if the condition is met, false otherwise</returns>
        public override bool Check(EventArgument argumentBase)
        {
            int val;
            // Accepts integer arguments, or string arguments holding an integer. Anything else, or
            // an unparsable string, fails the check.
            EventArgumentInt intArgument = argumentBase as EventArgumentInt;
            if (intArgument != null)
                val = intArgument.Value;
            else
            {
                EventArgumentString str = argumentBase as EventArgumentString;
                if (str == null || !int.TryParse(str.Value, out val))
                    return false;
            }
            switch (Condition)
            {
                case Conditional.GreaterThan:
                    return val >= Value;
                case Conditional.Equals:
                    return val == Value;
                case Conditional.DoesNotEqual:
                    return val != Value;
                case Conditional.LessThan:
                    return val <= Value;
                case Conditional.Between:
                    // Both bounds are inclusive. Example: Value 5 and Value2 10 accept 5 through
                    // 10.
                    return val >= Value && val <= Value2;
            }
            return false;
        }
        /// <summary>
        /// Gets the integer value
        /// </summary>
        /// <returns>The integer value</returns>
        public override object GetValue1()
        {
            return Value;
        }
        /// <summary>
        /// Gets the second integer value
        /// </summary>
        /// <returns>The integer value</returns>
        public override object GetValue2()
        {
            return Value2;
        }
        /// <summary>
        /// Sets the integer value
        /// </summary>
        /// <param name="value">The string value</param>
        public override void SetValue1(string value)
        {
            // Unparsable text sets Value to 0, since TryParse writes zero on failure.
            int.TryParse(value, out Value);
        }
        /// <summary>
        /// Sets the second integer value
        /// </summary>
        /// <param name="value">The string value</param>
        public override void SetValue2(string value)
        {
            // Unparsable text sets Value2 to 0.
            int.TryParse(value, out Value2);
        }
        /// <summary>
        /// Sets the conditional
        /// </summary>
        /// <param name="condition">The conditional value</param>
        public override void SetCondition(string condition)
        {
            // Case-sensitive, and an unknown name throws ArgumentException.
            Condition = (Conditional)Enum.Parse(typeof(Conditional), condition);
        }
        /// <summary>
        /// Gets the current condition in string form
        /// </summary>
        /// <returns>The condition string</returns>
        public override string GetCondition()
        {
            return Condition.ToString();
        }
        /// <summary>
        /// Gets the list of potential conditions
        /// </summary>
        /// <returns>A list of potential conditions</returns>
        public override string[] GetConditions()
        {
            return Enum.GetNames(typeof(Conditional));
        }
        /// <summary>
        /// Returns a string that represents the current object.
        /// </summary>
        /// <returns>
        /// A string that represents the current object.
        /// </returns>
        public override string ToString()
        {
            return "Condition(int) " + Key + "=" + Value + " (" + Condition.ToString() + ")";
        }
    }
}
