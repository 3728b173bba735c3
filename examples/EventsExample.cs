/*
 * Sets up an EventManager whose hooks are stored in an XML file in the temp folder, and registers
 * one event and a Print action handler. It adds a hook on that event with an integer condition and
 * an action, then fires the event twice with different percent values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using EvbeDex.Events;

namespace Examples
{
    /// <summary>An event manager that keeps its hooks in an XML file, one hook with a condition, fired twice.</summary>
    public static class EventsExample
    {
        public static void Run(string[] args)
        {
            string file = Path.Combine(Path.GetTempPath(), "evbedex-hooks.xml");
            // File.Delete does not throw when the file is absent, and removing it keeps a previous
            // run's hooks from being read back.
            File.Delete(file);
            // Declared before construction because the load callback refers to manager; that
            // callback runs only when LoadHooks is called, after the assignment.
            EventManager manager = null;
            manager = new EventManager(
                (text, level) => { },
                (hooks, group, defaultsLoaded) => XmlSerializer.SerializeHooksToDisk(hooks, file, defaultsLoaded),
                () =>
                {
                    EventManagerHooks hooks = new EventManagerHooks(manager);
                    XmlSerializer.DeserializeHooksFromDisk(file, new List<int>(), ref hooks);
                    return hooks;
                });
            manager.LoadHooks();
            manager.RegisterEvent(1, new Event("quota", "@Mail", "@QuotaExceeded", "@QuotaExceededDesc", EventRequirements.None));
            EventAction print = new EventAction("Print", "@Print");
            manager.RegisterAction(print, (type, inputs, arguments, hook) =>
            {
                Console.WriteLine("action ran: " + ActionInput.GetValue(inputs, "text"));
                return true;
            });

            // EventGuid 1 ties the hook to the event registered above and fired below.
            EventHook quotaHook = new EventHook { Guid = "quota-hook", EventGuid = 1, GroupID = "admins", Owner = "postmaster", Name = "Mailbox over 90%" };
            quotaHook.AddCondition(new EventConditionInt("percent", 90, EventConditionInt.Conditional.GreaterThan));
            EventAction action = new EventAction("Print", "@Print") { Constrained = false };
            action.Inputs.Add(new ActionInput("@Text", "text", "#mailbox# is at #percent#%"));
            quotaHook.AddAction(action);
            manager.HookEvent(quotaHook);
            Console.WriteLine("hooks saved to " + file);

            foreach (int percent in new[] { 95, 40 })
            {
                Console.WriteLine("firing with percent=" + percent);
                // With the condition percent GreaterThan 90, the value 95 meets it and 40 does
                // not; mailbox and percent are the names the action text refers to between #
                // signs.
                manager.FireEvent(1, new List<EventArgument> { new EventArgumentString("mailbox", "alice@example.com"), new EventArgumentInt("percent", percent) });
            }
        }
    }
}
