using System;
using System.Text;
using System.Collections.Generic;

namespace EvbeDex.Events
{
	/// <summary>
	/// logLevel carries a LogLevels value cast to int, where higher numbers are more important.
	/// </summary>
	public delegate void LogEvent(string Text, int logLevel);
	/// <summary>
	/// defaultsLoaded is passed through unchanged from EventManagerHooks.defaultsLoaded.
	/// </summary>
	public delegate void SaveHooksEvent(List<EventHook> hooks, string groupID, int defaultsLoaded);
	public delegate EventManagerHooks LoadHooksEvent();

	public enum ConditionInputType
	{
		WideTextbox,
		MultiLineTextbox,
		Textbox,
		DropDownList,
		Checkbox
	}

	/// <summary>
	/// The values are powers of two so requirements can be OR-ed into one mask, which
	/// HasRequirements tests bit by bit.
	/// </summary>
	public enum EventRequirements
	{
		None = 0,
		SystemAdmin = 1,
		DomainAdmin = 2,
		Agent = 4,
		User = 8,
		NotSystemAdmin = 16,
		Enterprise = 32
	}

	/// <summary>
	/// Overall Manager of Event System.
	/// This class is used enable and configure each event hook and action.
	/// 
	/// </summary>
	/// <remarks>This class can be used to trigger alerts, send messages via various protocols, execute a system command, etc.</remarks>
	public class EventManager
	{
		#region Enums

		/// <summary>
		/// Used to describe log importance levels.
		/// </summary>
		public enum LogLevels
		{
			Exception		= 1000,		// Used for reporting an exception 
			Normal			= 100,		// Used for reporting normal information/events
			Detailed		= 10,		// Used for reporting detailed information
			LightDebug		= -10,		// Used for light debug information
			NormalDebug		= -100,		// Used for normal debug information
			DetailedDebug	= -1000		// Used for very detailed debug information
		}

		#endregion

		#region Private Members

		/// <summary>
		/// Event called to tell the hooks to be saved.
		/// </summary>
		private SaveHooksEvent saveHooksEvent = null;

		/// <summary>
		/// Event called to load the event hooks at start up. 
		/// </summary>
		private LoadHooksEvent loadHooksEvent = null;

		/// <summary>
		/// Event called to Log something in the event system.
		/// </summary>
		private LogEvent logEvent = null;

		private EventManagerHooks eHooks = null;

		/// <summary>
		/// List of all events currently loaded into the system.
		/// </summary>
		private Dictionary<int, Event> eventList = new Dictionary<int, Event>();

		/// <summary>
		/// Constructor for new EventManager() class Instance.
		/// </summary>
		public EventManager(LogEvent LogEvent, SaveHooksEvent SaveHooksEvent, LoadHooksEvent LoadHooksEvent)
		{
			logEvent = LogEvent;
			saveHooksEvent = SaveHooksEvent;
			loadHooksEvent = LoadHooksEvent;
			LogNormal("Event System Started");
		}
		#endregion
		#region Public Members

		public int DefaultsLoaded
		{
			// This throws NullReferenceException until LoadHooks has set eHooks, and eHooks also
			// stays null when no load callback was given.
			get { return this.eHooks.defaultsLoaded; }
			set { this.eHooks.defaultsLoaded = value; }
		}
		// This function loads the hook list using the LoadHooksEvent. 
		public void LoadHooks()
		{
			// With no load callback, eHooks stays null; the hook and action methods below then
			// fail inside their try blocks and only log the failure.
			if (loadHooksEvent != null)
			{
				eHooks = loadHooksEvent();
			}
		}

		private void LogDebug(string text, params object[] objects)
		{
			if (this.logEvent != null)
				this.logEvent(String.Format(text, objects), (int)LogLevels.DetailedDebug);
		}

		private void LogNormal(string text, params object[] objects)
		{
			if (this.logEvent != null)
				this.logEvent(String.Format(text, objects), (int)LogLevels.NormalDebug);
		}

		private void LogException(string text, params object[] objects)
		{
			if (this.logEvent != null)
				this.logEvent(String.Format(text, objects), (int)LogLevels.Exception);
		}

		// This function checks if an event exists based on its number.
		public bool EventExists(int number)
		{
			lock (eventList)
			{
				return (eventList.ContainsKey(number));
			}
		}

		public Dictionary<int, Event> GetEventListClone()
		{
			try
			{
				// The copy is shallow, so the returned Event objects are the live ones, and it is
				// taken without the lock that RegisterEvent uses.
				return new Dictionary<int, Event>(eventList);
			}
			catch (Exception ex) { LogException("Exception Occured: {0}", ex.ToString()); }
			return new Dictionary<int, Event>();
		}

		public void RegisterEvent(int EventId, Event evt)
		{
			try
			{
				LogDebug("Registering Event: {0}, Details: {1}", EventId, evt.ToString());
				lock (eventList)
				{
					// Registering an id that is already present replaces the earlier event, and
					// the event's EventId is overwritten to match the key.
					eventList[EventId] = evt;
					evt.EventId = EventId;
				}
			}
			catch (Exception ex) { LogException("Exception Occured: {0}", ex.ToString()); }
		}

		public void RegisterAction(EventAction action, ActionEvent del)
		{
			try
			{
				LogDebug("Registering Action: {0}, Details: {1}", action.Key, action.ToString());
				eHooks.AddAction(action, del);
			}
			catch (Exception ex) { LogException("Exception Occured: {0}", ex.ToString()); }
		}

		// This function gets the details of an event based on the Guid.
		public Event GetEvent(string guid)
		{
			try
			{
				foreach (Event evt in eventList.Values)
				{
					// Guids match case-insensitively; the first match in dictionary order wins,
					// and the loop runs without taking the eventList lock.
					if (String.Compare(evt.Guid, guid, true, System.Globalization.CultureInfo.InvariantCulture) == 0)
						return evt;
				}
				LogNormal("Unable to find event with guid: {0}", guid);
			}
			catch (Exception ex) { LogException("Exception Occured (Guid={1}): {0}", ex.ToString(), guid); }
			return null;
		}

		// This function gets the details of a hook based on the system EventAction.Guid.
		public EventAction GetAction(string guid)
		{
			try
			{
				return eHooks.GetAction(guid);
			}
			catch (Exception ex) { LogException("Exception Occured (Guid={1}): {0}", ex.ToString(), guid); }
			// On failure a placeholder action is returned rather than null, so callers always get
			// an object back.
			return new EventAction("DebugPrintAction", "");
		}

		// This function gets a list of all available events based on a category.
		public List<Event> GetEvents(string category)
		{
            return GetEvents(category, new List<int>());
		}
        
        public List<Event> GetEvents(string category, List<int> restricted)
        {
			try
			{
				List<Event> events = new List<Event>();
				foreach (Event e in eventList.Values)
				{
					// The restricted list holds EventIds to leave out, and the category compare
					// ignores case.
					if(!restricted.Contains(e.EventId) && String.Compare(e.CategoryResourceId, category, true, System.Globalization.CultureInfo.InvariantCulture) == 0)
						events.Add(e);
				}
				return events;
			}
			catch (Exception ex) { LogException("Exception Occured (Category={1}): {0}", ex.ToString(), category); }
			return new List<Event>();
		}

		public List<EventHook> GetHooksByOwner(string owner)
		{
			try { return eHooks.GetHooksByOwner(owner); }
			catch (Exception ex) { LogException("Exception Occured (Owner={1}): {0}", ex.ToString(), owner); }
			return new List<EventHook>();
		}

		public EventHook GetHookByGuid(string guid)
		{
			try { return eHooks.GetHook(guid); }
			catch (Exception ex) { LogException("Exception Occured (Guid={1}): {0}", ex.ToString(), guid); }
			return null;
		}


        // This function gets a list of available categories
		public List<string> GetCategories()
		{
			try
			{
				Dictionary<string, bool> catDict = new Dictionary<string, bool>();
				foreach (Event e in eventList.Values)
				{
					// The dictionary is used as a set, so each category appears once, compared
					// case-sensitively here even though GetEvents ignores case.
					catDict[e.CategoryResourceId] = true;
				}

				List<string> catList = new List<string>();
				foreach (string key in catDict.Keys)
				{
					catList.Add(key);
				}

				return catList;
			}
			catch (Exception ex) { LogException("Exception Occured: {0}", ex.ToString()); }
			return new List<string>();
		}
		public List<string> GetCategories(bool systemLevel, bool domainLevel, bool userLevel, List<int> restricted)
		{
			return GetCategories(systemLevel, domainLevel, userLevel, restricted, true);
		}
		public List<string> GetCategories(bool systemLevel, bool domainLevel, bool userLevel, List<int> restricted, bool isEnterprise)
        {
            try
            {
                Dictionary<string, bool> catDict = new Dictionary<string, bool>();
                foreach (Event e in eventList.Values)
                {
					if (!restricted.Contains(e.EventId) && HasRequirements(e.Requirements, systemLevel, domainLevel, isEnterprise))
                    {
                        catDict[e.CategoryResourceId] = true;
                    }
                }

                List<string> catList = new List<string>();
                foreach (string key in catDict.Keys)
                {
                    catList.Add(key);
                }

                return catList;
            }
            catch (Exception ex) { LogException("Exception Occured: {0}", ex.ToString()); }
            // Unlike the overload without filters, a failure here returns null rather than an
            // empty list.
            return null;
        }

		/// <summary>
		/// The requirement bits combine as flags. DomainAdmin is also satisfied by system level,
		/// while User, Agent and NotSystemAdmin are never checked here, so they never hide a
		/// category.
		/// </summary>
		private bool HasRequirements(EventRequirements reqs, bool systemLevel, bool domainLevel, bool isEnterprise)
		{
			if ((reqs & EventRequirements.DomainAdmin) > 0 && !domainLevel && !systemLevel)
				return false;
			if ((reqs & EventRequirements.SystemAdmin) > 0 && !systemLevel)
				return false;
			if ((reqs & EventRequirements.Enterprise) > 0 && !isEnterprise)
				return false;

			return true;
		}

		// This function sets up a new hook and saves the hooks to the XML file.
		public void HookEvent(EventHook hook)
		{
			try
			{
				LogNormal("Hooking Event: {0}, Details: {1}", hook.EventGuid, ArgumentListToString(null, null, hook.GetConditionsClone()));

				eHooks.AddHook(hook);
				// save hooks
				if (saveHooksEvent != null)
				{
					// Only the hooks of the changed hook's group are passed on, so the callback
					// saves one group at a time.
					saveHooksEvent(eHooks.GetHooks(hook.GroupID), hook.GroupID, this.eHooks.defaultsLoaded);
				}
			}
			catch (Exception ex) { LogException("Exception Occured (Hook={1}): {0}", ex.ToString(), hook.ToString()); }
		}

		// This function unhooks an event.
		public void UnhookEvent(string guid)
		{
			try
			{
				EventHook hook = eHooks.GetHook(guid);
				if (hook == null)
				{
					LogException("Unable to Unhook event guid: {0}", guid);
					return;
				}

                LogNormal("Hooking Event: {0}, Details: {1}", hook.EventGuid, ArgumentListToString(null, null, hook.GetConditionsClone()));
				eHooks.RemoveHook(hook.Guid);

				// save hooks
				if (saveHooksEvent != null)
				{
					saveHooksEvent(eHooks.GetHooks(hook.GroupID), hook.GroupID, this.eHooks.defaultsLoaded);
				}
			}
			catch (Exception ex) { LogException("Exception Occured (Guid={1}): {0}", ex.ToString(), guid); }
		}

		// This function triggers an event and controls all events and actions triggered.
		// NOTE: THIS FUNCTION WANT TO BE THROWING ERRORS!!!! I've changed it to
		// catch all exceptions instead of throwing them because we don't want to
		// stop an app from going forwards because the email system didn't trigger.
		public void FireEvent(int eventType, List<EventArgument> arguments)
		{
			try
			{
				// The "eventoccured" argument is appended to the caller's own list before any hook
				// sees it, so conditions, constraints and #eventoccured# placeholders can use it,
				// and the caller's list grows by one on every call.
				arguments.Add(new EventArgumentDateTime("eventoccured", DateTime.UtcNow));
                LogDebug("Event Fired: {0}, Details: {1}", eventType, ArgumentListToString(arguments, null, null));

				// A null hook list means nothing is hooked to this event type, and the method
				// returns quietly without logging anything.
				List<EventHook> hooks = eHooks.GetHooks(eventType);
				if (hooks == null)
				{
					return;
				}

				// cycle thru each hook registered to event
				foreach (EventHook hook in hooks)
				{
					// Each hook is wrapped on its own so a failure in one hook does not stop the
					// rest of the hooks for this event.
					try
					{
						// copy the resetable from the specific event (stored in event list) to the hook for this particular instance of the event fired.
						// this is required because each specific event can be configured uniquely by the end user and has nothing to see with the specific coded
						// event (CodedEvent).
						lock (eventList)
						{
							// The indexer throws KeyNotFoundException when no event is registered
							// under the hook's EventGuid; the per-hook catch below logs it and
							// moves on to the next hook, so that hook never runs its actions.
							hook.TempResetable = eventList[hook.EventGuid].AllowReset;
						}

						// check if the arguments meet conditions
						bool conditionsTriggered = false;	// used for resetting the constraints if true
						if (hook.ArgumentsMeetConditions(arguments, out conditionsTriggered))
						{
							hook.Occured();
							eHooks.SetActive(hook);

							// keep the last arguments that this event hook was triggered 
							eHooks.SetLastArguments(hook.Guid, arguments);

							LogDebug("Found Event Hook: {0}, Details: {1}.", eventType, ArgumentListToString(arguments, null, hook.GetConditionsClone()));

							// loop thru the list of event actions for this hook
							foreach (EventAction action in hook.GetActionsClone())
							{
								// check if this action is constrained based on occurance or time constraints
								if (!action.IsConstrained(arguments, hook))
								{
									// items needed for obtaining data and setting values for the specific event actions that want to be triggered
									List<ActionInput> inputs = new List<ActionInput>();
									string inputValue = string.Empty;
									foreach (ActionInput input in action.Inputs)
									{
										// A null input value is treated as empty, so the '#' scan
										// and the Replace calls never run on null.
										inputValue = input.Value ?? string.Empty;

										// check for variable replacement cases
										// replace variable content with corresponding argument #<DATA>#
										if (inputValue.IndexOf('#') != -1)
										{
											foreach (EventArgument argument in arguments)
											{
												// Every argument's key is tried in list order, so a
												// placeholder with no matching argument stays as
												// literal text. An example: "Size #size# on
												// #eventoccured#" with a "size" argument becomes
												// "Size 12 on " followed by the UTC timestamp. A
												// value that itself contains #key# text can be
												// replaced again by a later argument.
												inputValue = inputValue.Replace("#" + argument.Key + "#", argument.GetValue());
											}
										}

										// A fresh ActionInput is built so the substituted text
										// never overwrites the action's stored Inputs, and the
										// same action fires cleanly the next time.
										inputs.Add(new ActionInput(input.DescriptionResourceId, input.Key, inputValue));
									}

									// only event actions that have the TransacitonalWeight param can have an 
									// action constraint 
									if (!eHooks.GetActionDelegate(action.Key)(eventType, inputs, arguments, hook))
									{
										LogNormal("Unable to process action (action returned false)! Event: {0}, Guid: {1}, Details: {2}", eventType, hook.Guid, ArgumentListToString(arguments, null, hook.GetConditionsClone()));
									}
								}
							}
						}

						// this must be here because the arguments can meet some event hooks but not others so only the event
						// hooks that meet the arguments conditions have it's action's constraints reset here.
						// only event actions that have the TransacitonalWeight param can have an 
						// action constraint 
						if (conditionsTriggered)
						{
							foreach (EventAction action in hook.GetActionsClone())
							{
								action.ResetConstraint(arguments);
							}
						}

					}
					catch (Exception ex)
					{
						LogNormal("Unable to process Event Hook! Event: {0}, Guid: {1}, Exception: {2}", eventType, hook.Guid, ex.ToString());
					}
				}
			}
			catch (Exception ex)
			{
				LogNormal("Unable to Fire Event: {0}, Exception: {1}", eventType, ex.ToString());
			}
		}

		/// <summary>
		/// Any of the three lists may be null, and a null list is skipped. Each item is followed by
		/// "; ".
		/// </summary>
		public string ArgumentListToString(List<EventArgument> arguments, List<ActionInput> inputs, List<EventCondition> conditions)
		{
			StringBuilder str = new System.Text.StringBuilder();
			if (arguments != null)
			{
                foreach (EventArgument arg in arguments)
                {
                    str.Append(arg + "; ");
                }
			}
			if (inputs != null)
			{
                foreach (ActionInput input in inputs)
                {
                    str.Append(input + "; ");
                }
			}
			if (conditions != null)
			{
                foreach (EventCondition condition in conditions)
                {
                    str.Append(condition + "; ");
                }
			}
			return str.ToString();
		}
		#endregion
	}
}
