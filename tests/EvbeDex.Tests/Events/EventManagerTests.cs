/*
 * Tests the event system end to end: a manager is built with a no-op logger, a save callback that
 * records one "group:count" string per save, and a hooks factory bound back to the same manager. A
 * registered "Print" action appends its substituted "text" input to ran, so each test can see
 * which hooks fired. The tests cover condition matching, throttling by constraint frequency and
 * key, saving by group, catalogue lookups, single condition checks, and XML and binary round
 * trips. Tests that use the manager field must call NewManager first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using EvbeDex.Events;
using Xunit;

namespace EvbeDex.Tests.Events
{
    public class EventManagerTests
    {
        /// <summary>
        /// Event id the "diskfull" event is registered under; NewHook binds every hook to it.
        /// </summary>
        private const int DiskFull = 7;
        /// <summary>
        /// One entry per Print run, holding the text input after its #name# placeholders were
        /// replaced by event arguments.
        /// </summary>
        private readonly List<string> ran = new List<string>();
        /// <summary>
        /// One entry per save callback, as group id plus hook count; the tests expect the group id
        /// in lower case even though hooks use "Admins".
        /// </summary>
        private readonly List<string> savedGroups = new List<string>();
        /// <summary>
        /// Kept in a field so the hooks factory lambda can read it when it is finally called.
        /// </summary>
        private EventManager manager;

        /// <summary>
        /// Builds the manager, loads hooks, registers two events and the Print action, and stores
        /// the result in the manager field as well as returning it.
        /// </summary>
        private EventManager NewManager()
        {
            manager = new EventManager((text, level) => { },
                (hooks, group, loaded) => savedGroups.Add(group + ":" + hooks.Count),
                () => new EventManagerHooks(manager));
            // Called only after the field is assigned, so the factory closure builds its hooks
            // object for this manager and not for null.
            manager.LoadHooks();
            // Only this event has a requirement, which the catalogue test relies on when
            // categories are filtered.
            manager.RegisterEvent(DiskFull, new Event("diskfull", "@System", "@DiskFull", "@DiskFullDesc", EventRequirements.SystemAdmin));
            manager.RegisterEvent(8, new Event("login", "@User", "@Login", "@LoginDesc", EventRequirements.None));
            EventAction action = new EventAction("Print", "@Print");
            action.Inputs.Add(new ActionInput("@Text", "text", "Disk #drive# at #percent#%"));
            // Handler reads the already substituted "text" input and reports success by returning
            // true.
            manager.RegisterAction(action, (type, inputs, args, hook) => { ran.Add(ActionInput.GetValue(inputs, "text")); return true; });
            return manager;
        }

        /// <summary>
        /// Every hook gets the same group, owner and event id, one condition and one Print action
        /// whose ConstraintFrequency sets how long a repeat is suppressed.
        /// </summary>
        private static EventHook NewHook(string guid, EventCondition condition, TimeSpan frequency)
        {
            EventHook hook = new EventHook { Guid = guid, EventGuid = DiskFull, GroupID = "Admins", Owner = "Admin@Example.com", Name = guid };
            hook.AddCondition(condition);
            EventAction action = new EventAction("Print", "@Print") { ConstraintFrequency = frequency };
            action.Inputs.Add(new ActionInput("@Text", "text", "Disk #drive# at #percent#%"));
            hook.AddAction(action);
            return hook;
        }

        /// <summary>
        /// Argument names match the #drive# and #percent# placeholders and the condition keys used
        /// by the tests.
        /// </summary>
        private static List<EventArgument> Args(string drive, int percent)
        {
            return new List<EventArgument> { new EventArgumentString("drive", drive), new EventArgumentInt("percent", percent) };
        }

        /// <summary>
        /// 50 fails the "greater than 90" condition; 95 passes and runs with both placeholders
        /// filled; 97 on D: arrives within the hour and is suppressed, because without a constraint
        /// key any repeat counts.
        /// </summary>
        [Fact]
        public void FireEventRunsMatchingHooksWithSubstitutedInputsAndThrottles()
        {
            NewManager();
            manager.HookEvent(NewHook("h1", new EventConditionInt("percent", 90, EventConditionInt.Conditional.GreaterThan), TimeSpan.FromHours(1)));

            manager.FireEvent(DiskFull, Args("C:", 50));
            Assert.Empty(ran);
            manager.FireEvent(DiskFull, Args("C:", 95));
            Assert.Equal(new[] { "Disk C: at 95%" }, ran);
            manager.FireEvent(DiskFull, Args("D:", 97));
            Assert.Single(ran);
        }

        /// <summary>
        /// StartsWith with an empty value matches every drive, so only throttling decides what
        /// runs.
        /// </summary>
        [Fact]
        public void UnconstrainedActionRunsEveryTimeAndConstraintKeySeparatesValues()
        {
            NewManager();
            EventHook hook = NewHook("h1", new EventConditionString("drive", "", EventConditionString.Conditional.StartsWith), TimeSpan.FromHours(1));
            // Setting the key through the cloned list changes the hook, so the test relies on the
            // list holding the hook's own action objects.
            hook.GetActionsClone()[0].ConstraintKey = "drive";
            manager.HookEvent(hook);
            // C: 1% runs, C: 2% is suppressed for the same key value, and D: 3% runs because the
            // key value differs.
            manager.FireEvent(DiskFull, Args("C:", 1));
            manager.FireEvent(DiskFull, Args("C:", 2));
            manager.FireEvent(DiskFull, Args("D:", 3));
            Assert.Equal(new[] { "Disk C: at 1%", "Disk D: at 3%" }, ran);

            // With Constrained off, both later C: events run, bringing the count from 2 to 4.
            hook.GetActionsClone()[0].Constrained = false;
            manager.FireEvent(DiskFull, Args("C:", 4));
            manager.FireEvent(DiskFull, Args("C:", 5));
            Assert.Equal(4, ran.Count);
        }

        /// <summary>
        /// Each HookEvent saves the whole group again, so the counts grow 1 then 2.
        /// </summary>
        [Fact]
        public void HooksAreManagedAndSavedByGroup()
        {
            NewManager();
            manager.HookEvent(NewHook("h1", new EventConditionBool("ok", true, EventConditionBool.Conditional.Equals), TimeSpan.Zero));
            manager.HookEvent(NewHook("h2", new EventConditionBool("ok", true, EventConditionBool.Conditional.Equals), TimeSpan.Zero));
            Assert.Equal(new[] { "admins:1", "admins:2" }, savedGroups);
            Assert.Equal("h2", manager.GetHookByGuid("h2").Name);
            // The owner was set in mixed case, so this lookup shows owner matching ignores case.
            Assert.Equal(2, manager.GetHooksByOwner("admin@example.com").Count);

            // Unhooking saves the group with the one remaining hook.
            manager.UnhookEvent("h1");
            Assert.Equal("admins:1", savedGroups[2]);
            Assert.Null(manager.GetHookByGuid("h1"));
            Assert.Single(manager.GetHooksByOwner("admin@example.com"));
            // An unknown guid triggers no save, so the count stays at 3.
            manager.UnhookEvent("missing");
            Assert.Equal(3, savedGroups.Count);
        }

        /// <summary>
        /// Names, categories and action keys are matched case-insensitively, and the id list passed
        /// to GetEvents removes those events from the result.
        /// </summary>
        [Fact]
        public void CatalogueFiltersByCategoryAndRequirements()
        {
            NewManager();
            Assert.True(manager.EventExists(DiskFull));
            Assert.False(manager.EventExists(99));
            Assert.Equal(DiskFull, manager.GetEvent("DISKFULL").EventId);
            Assert.Null(manager.GetEvent("nothing"));
            Assert.Single(manager.GetEvents("@system"));
            Assert.Empty(manager.GetEvents("@System", new List<int> { DiskFull }));
            Assert.Equal(2, manager.GetCategories().Count);
            // With these flags the diskfull event's SystemAdmin requirement drops the "@System"
            // category, leaving only "@User".
            Assert.Equal(new[] { "@User" }, manager.GetCategories(false, true, true, new List<int>()));
            Assert.Equal(2, manager.GetCategories(true, false, false, new List<int>()).Count);
            Assert.Equal("Print", manager.GetAction("print").Key);
        }

        /// <summary>
        /// The window is 9 to 17: 8 and 18 fall outside it and 12 falls between.
        /// </summary>
        [Fact]
        public void ConditionChecks()
        {
            EventConditionTime outside = new EventConditionTime("t", new TimeSpan(9, 0, 0), new TimeSpan(17, 0, 0)) { Condition = EventConditionTime.Conditional.Outside };
            EventConditionTime between = new EventConditionTime("t", new TimeSpan(9, 0, 0), new TimeSpan(17, 0, 0));
            Func<int, EventArgument> at = h => new EventArgumentDateTime("t", new DateTime(2024, 1, 1, h, 0, 0));
            Assert.True(outside.Check(at(8)));
            Assert.False(outside.Check(at(12)));
            Assert.True(outside.Check(at(18)));
            Assert.True(between.Check(at(12)));
            Assert.False(between.Check(at(18)));

            // The range 5 to 10 accepts a string argument whose text parses to 7.
            Assert.True(new EventConditionInt("n", 5, 10).Check(new EventArgumentString("n", "7")));
            Assert.False(new EventConditionInt("n", 5, EventConditionInt.Conditional.DoesNotEqual).Check(new EventArgumentInt("n", 5)));
            Assert.True(new EventConditionDouble("d", 1.5, EventConditionDouble.Conditional.LessThan).Check(new EventArgumentDouble("d", 1.5)));
            // A bool argument never satisfies a double range, so the type mismatch gives false.
            Assert.False(new EventConditionDouble("d", 1, 2).Check(new EventArgumentBool("d", true)));
            Assert.True(new EventConditionBool("b", true, EventConditionBool.Conditional.DoesNotEqual).Check(new EventArgumentBool("b", false)));
            // "ARK" is found in "park", so Contains ignores case.
            Assert.True(new EventConditionString("s", "ARK", EventConditionString.Conditional.Contains).Check(new EventArgumentString("s", "park")));
            // A string condition compares against the int argument's text form.
            Assert.True(new EventConditionString("s", "12", EventConditionString.Conditional.Equals).Check(new EventArgumentInt("s", 12)));
            Assert.False(new EventConditionString("s", "x", EventConditionString.Conditional.EndsWith).Check(new EventArgumentString("s", "xy")));
            DateTime noon = new DateTime(2024, 1, 1, 12, 0, 0);
            Assert.True(new EventConditionDateTime("w", noon, EventConditionDateTime.Conditional.GreaterThan).Check(new EventArgumentDateTime("w", noon)));
            Assert.False(new EventConditionDateTime("w", noon, noon.AddHours(1)).Check(new EventArgumentDateTime("w", noon.AddHours(2))));
            // An unknown type name falls back to a string condition.
            Assert.IsType<EventConditionString>(EventCondition.ConditionFactory("unknown", "", "k", "v", "", "Equals"));

            // Double conditions and arguments serialize like the other types.
            System.Runtime.Serialization.Formatters.Binary.BinaryFormatter formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
            MemoryStream stream = new MemoryStream();
            formatter.Serialize(stream, new object[] { new EventConditionDouble("d", 1, 2), new EventArgumentDouble("d", 1.5) });
            // Rewound because Serialize leaves the stream at its end, where Deserialize would find
            // nothing to read.
            stream.Position = 0;
            object[] copies = (object[])formatter.Deserialize(stream);
            Assert.True(((EventConditionDouble)copies[0]).Check((EventArgumentDouble)copies[1]));

            // A condition added after the hook's conditions were looked up is checked too.
            EventHook hook = NewHook("h", new EventConditionInt("percent", 90, EventConditionInt.Conditional.GreaterThan), TimeSpan.Zero);
            // Reading ConditionsByKey here builds the lookup before the second condition is added.
            Assert.True(hook.ConditionsByKey.ContainsKey("percent"));
            hook.AddCondition(new EventConditionString("drive", "C:", EventConditionString.Conditional.Equals));
            Assert.True(hook.ConditionsByKey.ContainsKey("drive"));
        }

        /// <summary>
        /// Uses one condition of each of the six types, a three-minute frequency and Repeating,
        /// then reads the hooks back from a string and from a file.
        /// </summary>
        [Fact]
        public void HooksRoundTripThroughXmlStringAndDisk()
        {
            NewManager();
            EventHook hook = NewHook("h1", new EventConditionInt("percent", 80, 90), TimeSpan.FromMinutes(3));
            hook.AddCondition(new EventConditionString("drive", "C", EventConditionString.Conditional.StartsWith));
            hook.AddCondition(new EventConditionBool("ok", true, EventConditionBool.Conditional.DoesNotEqual));
            hook.AddCondition(new EventConditionDouble("load", 0.5, EventConditionDouble.Conditional.GreaterThan));
            hook.AddCondition(new EventConditionDateTime("when", new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc), EventConditionDateTime.Conditional.LessThan));
            hook.AddCondition(new EventConditionTime("time", new TimeSpan(9, 0, 0), new TimeSpan(17, 0, 0)) { Condition = EventConditionTime.Conditional.Outside });
            hook.Repeating = true;
            List<EventHook> hooks = new List<EventHook> { hook };

            EventManagerHooks fromString = new EventManagerHooks(manager);
            XmlSerializer.DeserializeHooks(XmlSerializer.SerializeHooks(hooks), ref fromString);
            string file = Path.GetTempFileName();
            // The value 3 is written with the hooks and read back as defaultsLoaded.
            XmlSerializer.SerializeHooksToDisk(hooks, file, 3);
            EventManagerHooks fromDisk = new EventManagerHooks(manager);
            XmlSerializer.DeserializeHooksFromDisk(file, new List<int>(), ref fromDisk);
            EventManagerHooks restricted = new EventManagerHooks(manager);
            // Listing DiskFull excludes hooks on that event, so this load yields no h1.
            XmlSerializer.DeserializeHooksFromDisk(file, new List<int> { DiskFull }, ref restricted);
            // Deleted before the assertions so the file is removed even when one of them fails.
            File.Delete(file);

            Assert.Equal(3, fromDisk.defaultsLoaded);
            Assert.Null(restricted.GetHook("h1"));
            foreach (EventManagerHooks loaded in new[] { fromString, fromDisk })
            {
                EventHook copy = loaded.GetHook("h1");
                // The group comes back in lower case.
                Assert.Equal("admins", copy.GroupID);
                Assert.True(copy.Repeating);
                Assert.Equal(DiskFull, copy.EventGuid);
                EventAction action = copy.GetActionsClone()[0];
                Assert.Equal(TimeSpan.FromMinutes(3), action.ConstraintFrequency);
                Assert.Equal("Disk #drive# at #percent#%", action.Inputs[0].Value);
                List<EventCondition> conditions = copy.GetConditionsClone();
                Assert.Equal(6, conditions.Count);
                // Conditions are compared by index, so the round trip must keep their order as
                // well as their type, first value and comparison.
                for (int i = 0; i < conditions.Count; i++)
                {
                    Assert.IsType(hook.GetConditionsClone()[i].GetType(), conditions[i]);
                    Assert.Equal(hook.GetConditionsClone()[i].GetValue1(), conditions[i].GetValue1());
                    Assert.Equal(hook.GetConditionsClone()[i].GetCondition(), conditions[i].GetCondition());
                }
            }
        }

        /// <summary>
        /// Writes a profile and an alert under one Root element, then moves the reader to each
        /// element before calling FromXML on it.
        /// </summary>
        [Fact]
        public void AlertProfilesAndPopupAlertsRoundTripThroughXml()
        {
            AlertProfile profile = AlertProfile.GetDefaultAlertProfile();
            profile.DoSMS = true;
            profile.SMSAddress = "555@sms";
            PopupAlertItem alert = new PopupAlertItem("Subject", "Text", new DateTime(2024, 1, 2, 3, 4, 5, DateTimeKind.Utc)) { IsNew = false };
            StringWriter text = new StringWriter();
            // Disposing the writer closes Root and flushes it before the text is read.
            using (XmlTextWriter writer = new XmlTextWriter(text))
            {
                writer.WriteStartElement("Root");
                profile.ToXML(writer);
                alert.ToXML(writer);
                writer.WriteEndElement();
            }
            XmlTextReader reader = new XmlTextReader(new StringReader(text.ToString()));
            reader.ReadToFollowing("AlertProfileItem");
            AlertProfile profileCopy = AlertProfile.FromXML(reader);
            reader.ReadToFollowing("PopupAlertItem");
            PopupAlertItem alertCopy = PopupAlertItem.FromXML(reader);

            Assert.Equal(profile.Uid, profileCopy.Uid);
            // Type lists the enabled kinds of delivery, so enabling SMS on the default profile
            // yields both entries.
            Assert.Equal("Reminder, SMS", profileCopy.Type);
            Assert.Equal("555@sms", profileCopy.SMSAddress);
            Assert.True(profileCopy.IsDefaultProfile);
            Assert.Equal(alert.Guid, alertCopy.Guid);
            Assert.Equal(alert.TimeOccuredUTC, alertCopy.TimeOccuredUTC);
            Assert.False(alertCopy.IsNew);
            Assert.Equal("Text", alertCopy.Text);
        }
    }
}
