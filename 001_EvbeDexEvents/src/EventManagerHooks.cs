using System;
using System.Collections.Generic;
namespace EvbeDex.Events
{
    /// <summary>
    /// Stores all of the Hooks, Actions, and Delegates of an EventManager instance 
    /// </summary>
    public class EventManagerHooks
    {
        /// <summary>
        /// Stores all the hooks for an event manager
        /// </summary>
        private List<EventHook> Hooks = new List<EventHook>();
        /// <summary>
        /// Stores all the hooks mapped to their "associated events"
        /// </summary>
        private Dictionary<int, List<EventHook>> HooksByEventType = new Dictionary<int, List<EventHook>>();
        /// <summary>
        /// Stores all the hooks mapped to their groups
        /// </summary>
        private Dictionary<string, List<EventHook>> HooksByGroupID = new Dictionary<string, List<EventHook>>();
        /// <summary>
        /// Stores all the hooks mapped to their owners
        /// </summary>
        private Dictionary<string, List<EventHook>> HooksByOwner = new Dictionary<string, List<EventHook>>();
        /// <summary>
        /// Stores all the hooks mapped to their GUIDs
        /// </summary>
        private Dictionary<string, EventHook> HooksByGuid = new Dictionary<string, EventHook>();
        /// <summary>
        /// Stores all the actions mapped to their Keys
        /// </summary>
        private Dictionary<string, EventAction> Actions = new Dictionary<string, EventAction>();
        /// <summary>
        /// Stores all the action delagates mapped to their keys
        /// </summary>
        private Dictionary<string, ActionEvent> ActionDelegates = new Dictionary<string, ActionEvent>();

        /// <summary>
        /// Stores a list of currently active hooks
        /// </summary>
        private List<EventHook> ActiveHooks = new List<EventHook>();

        /// <summary>
        /// Stores the arguments of the last time the before and after events had occured 
        /// </summary>
        private Dictionary<string, List<EventArgument>> LastArguments = new Dictionary<string, List<EventArgument>>();
        /// <summary>
        /// Gets the last arguments, or an empty collection for the corresponding hook
        /// </summary>
        /// <param name="hookGuid">The hook guid</param>
        /// <returns>A collection of arguments</returns>
        public List<EventArgument> GetLastArguments(string hookGuid)
        {
            // Keys are stored lower-cased by SetLastArguments, so lookups ignore case. The stored
            // list itself is returned, not a copy, so callers share it with later readers.
            lock (lockObj)
                if (LastArguments.ContainsKey(hookGuid.ToLowerInvariant()))
                    return LastArguments[hookGuid.ToLowerInvariant()];
            return new List<EventArgument>();
        }
        /// <summary>
        /// Sets the arguments of the last time an event occured
        /// </summary>
        /// <param name="hookGuid">The guid of the hook</param>
        /// <param name="lastargs">The arguments</param>
        public void SetLastArguments(string hookGuid, List<EventArgument> lastargs)
        {
            // The list is stored as given, and a later call for the same guid replaces it. The
            // guid is lower-cased to match GetLastArguments.
            lock (lockObj)
                LastArguments[hookGuid.ToLowerInvariant()] = lastargs;
        }

        /// <summary>
        /// Gets the currently active hooks spawned from the hooks in the list
        /// </summary>
        /// <returns>A thread-safe copy of the currently active hooks</returns>
        public List<EventHook> GetActiveHooksClone()
        {
            List<EventHook> hooksCopy;
            // The copy is taken under the lock so callers can walk it without holding the lock
            // while hooks are added or removed.
            lock (lockObj)
                hooksCopy = new List<EventHook>(ActiveHooks);
            return hooksCopy;
        }
        /// <summary>
        /// Removes the the given hook from the list of active hooks
        /// </summary>
        /// <param name="hook">The hook to remove</param>
        public void RemoveActiveHook(EventHook hook)
        {
            lock (lockObj)
            {
                // The Contains check keeps removal of a hook that is not active harmless.
                if (ActiveHooks.Contains(hook))
                    ActiveHooks.Remove(hook);
            }
        }

        /// <summary>
        /// Creates a thread-safe copy of all hooks 
        /// </summary>
        /// <returns>A copy of all the hooks</returns>
        public List<EventHook> GetHooksClone()
        {
            List<EventHook> hooksCopy;
            // A snapshot of the hook list. The hooks inside are the same instances, so changing
            // them affects the live set.
            lock (lockObj)
                hooksCopy = new List<EventHook>(Hooks);
            return hooksCopy;
        }
        /// <summary>
        /// Gets the hook given the hook id
        /// </summary>
        /// <param name="guid">The guid of the hook</param>
        /// <returns>The hook</returns>
        public EventHook GetHook(string guid)
        {
            // The guid is matched exactly as given. Unlike the owner and action lookups, it is not
            // lower-cased.
            lock (lockObj)
                if (HooksByGuid.ContainsKey(guid))
                    return HooksByGuid[guid];
                else
                    return null;

        }
        /// <summary>
        /// Gets all of the hook(s) associated with this owner
        /// </summary>
        /// <param name="owner">A system username, IP address, company name, reseller name</param>
        /// <returns>The collection of hooks</returns>
        public List<EventHook> GetHooksByOwner(string owner)
        {
            
            // The owner is lower-cased to match EventHook.Owner, whose setter stores the value
            // lower-cased, so lookups ignore case.
            owner = owner.ToLowerInvariant();
            lock (lockObj)
                if (HooksByOwner.ContainsKey(owner))
                    return new List<EventHook>(HooksByOwner[owner]);
                else
                    return new List<EventHook>();
        }
        /// <summary>
        /// Gets all hooks with the given group id
        /// </summary>
        /// <param name="groupID">The unique ID of the base event group</param>
        /// <returns>All hooks with the given group ID</returns>
        public List<EventHook> GetHooks(string groupID)
        {
            
            // The group ID is used as given. EventHook.GroupID stores lower-case values, so a
            // mixed-case argument finds nothing.
            lock (lockObj)
                if (HooksByGroupID.ContainsKey(groupID))
                    return new List<EventHook>(HooksByGroupID[groupID]);
                else
                    return new List<EventHook>();
        }
        /// <summary>
        /// Gets all the listeners/hooks associated with this EventType
        /// </summary>
        /// <param name="EventType">The Event Type</param>
        /// <returns>All of the hooks/listeners</returns>
        public List<EventHook> GetHooks(int EventType)
        {
            lock (lockObj)
                if (HooksByEventType.ContainsKey(EventType))
                    return new List<EventHook>(HooksByEventType[EventType]);
                else
                    return new List<EventHook>();
        }
        /// <summary>
        /// Sets a particular hook as active, if it's not already
        /// </summary>
        /// <param name="hook">The active hook to add to the collection</param>
        public void SetActive(EventHook hook)
        {
            lock (lockObj)
            {
                // Each hook appears at most once in the active list, so repeated activation is a
                // no-op.
                if (ActiveHooks.Contains(hook))
                    return;
                ActiveHooks.Add(hook);
            }
        }
        /// <summary>
        /// Gets an action by it's key
        /// </summary>
        /// <param name="actionName">The key of the action (toLowerInvariant)</param>
        /// <returns>The corresponding action class</returns>
        public EventAction GetAction(string actionName)
        {

            // Action keys are stored lower-cased by AddAction, so any casing of the name finds the
            // action.
            lock (lockObj)
                if (Actions.ContainsKey(actionName.ToLowerInvariant()))
                    return Actions[actionName.ToLowerInvariant()];
            return null;
        }
        /// <summary>
        /// Gets the ActionEvent delegate associated with the provided action (key)
        /// </summary>
        /// <param name="actionName">The key of the action (toLowerInvariant)</param>
        /// <returns>New delegate instance for the corresponding action (or null if none exists)</returns>
        public ActionEvent GetActionDelegate(string actionName)
        {
            
            lock (lockObj)
                if (ActionDelegates.ContainsKey(actionName.ToLowerInvariant()))
                    return ActionDelegates[actionName.ToLowerInvariant()];
            return null;
        }
        /// <summary>
        /// Adds an action and it's delegate
        /// </summary>
        /// <param name="action">The action to add</param>
        /// <param name="evt">The delegate associated with the action to add</param>
        public void AddAction(EventAction action, ActionEvent evt)
        {
            lock (lockObj)
            {
                // Action and delegate share one lower-cased key. Adding an action with an existing
                // key replaces both entries together.
                Actions[action.Key.ToLowerInvariant()] = action;
                ActionDelegates[action.Key.ToLowerInvariant()] = evt;
            }
        }
        /// <summary>
        /// Adds a hook
        /// </summary>
        /// <param name="hook">The hook</param>
        public void AddHook(EventHook hook)
        {
            lock (lockObj)
            {
                // Hooks has no duplicate check, so adding the same hook twice lists it twice.
                // HooksByGuid keeps only the last hook per guid.
                Hooks.Add(hook);
                // Each index is keyed by the hook's EventGuid, GroupID and Owner at the moment of
                // adding. RemoveHook reads those values again, so they must not change while the
                // hook is registered.
                if (!HooksByEventType.ContainsKey(hook.EventGuid))
                    HooksByEventType[hook.EventGuid] = new List<EventHook>();
                HooksByEventType[hook.EventGuid].Add(hook);

                if (!HooksByGroupID.ContainsKey(hook.GroupID))
                    HooksByGroupID[hook.GroupID] = new List<EventHook>();
                HooksByGroupID[hook.GroupID].Add(hook);

                if (!HooksByOwner.ContainsKey(hook.Owner))
                    HooksByOwner[hook.Owner] = new List<EventHook>();
                HooksByOwner[hook.Owner].Add(hook);

                HooksByGuid[hook.Guid] = hook;
            }
        }
        /// <summary>
        /// Removes a hook
        /// </summary>
        /// <param name="guid">The guid of the hook to remove</param>
        public void RemoveHook(string guid)
        {
            EventHook hook;
            lock (lockObj)
            {
                // An unknown guid throws KeyNotFoundException here, before anything is removed.
                // Lists that become empty stay in the index dictionaries.
                hook = HooksByGuid[guid];
                Hooks.Remove(hook);
                HooksByGuid.Remove(guid);
                HooksByEventType[hook.EventGuid].Remove(hook);
                HooksByGroupID[hook.GroupID].Remove(hook);
                HooksByOwner[hook.Owner].Remove(hook);
                // Removal also drops the hook from the active list, so a removed hook is never
                // returned by GetActiveHooksClone.
                if (ActiveHooks.Contains(hook))
                    ActiveHooks.Remove(hook);
            }
            
        }
		/// <summary>
		/// Has defaults been loaded?
		/// </summary>
		public int defaultsLoaded = 0;
        /// <summary>
        /// The instance of the event manager associated with these hooks
        /// </summary>
        private EventManager eventManager;
        /// <summary>
        /// Creates an instance of the Event Manager Hooks
        /// </summary>
        /// <param name="eventMan"></param>
        public EventManagerHooks(EventManager eventMan)
        {
            // Only the reference is kept; nothing here calls into the event manager.
            eventManager = eventMan;
        }
        /// <summary>
        /// Locking object for all data access
        /// </summary>
        private object lockObj = new object();
    }
}
