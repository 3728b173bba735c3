/*
 * Converts lists of event hooks to XML, written to a file or a string, and rebuilds them into a
 * hook manager by reading that XML back. SaveHooks writes each hook's scalar fields, then nested
 * action, input and condition elements. The readers share one XmlTextReader, and each nested
 * loader reads up to its own closing tag, so the caller resumes right after it. Text is matched to
 * the most recently opened element name, ignoring case, and a value that fails to parse is
 * skipped, so the field keeps its default. TimeSpans are stored as tick counts and DateTimes as
 * ToBinary longs.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Xml;

namespace EvbeDex.Events
{
    /// <summary>
    /// Implements an XML serialization for the full collection of EventHooks
    /// </summary>
    public class XmlSerializer
    {
        /// <summary>
        /// Reads a list of EventHooks located in a file
        /// </summary>
        /// <param name="file">the path of the file to open</param>
        /// <param name="restricted">Event IDs to ignore</param>
        public static void DeserializeHooksFromDisk(string file, List<int> restricted, ref EventManagerHooks HookMan)
        {
            // Name of the last element opened; the text node that follows it is matched by this
            // name, which is how the defaultsLoaded value is recognised.
            string currentElement = "";

            try
            {
                // A missing file is not an error: the method returns and leaves the hook manager
                // as it was.
                if (!File.Exists(file))
                    return;

                using (XmlTextReader reader = new XmlTextReader(file))
                {
                    // With no resolver, the reader does not fetch external resources, such as a
                    // DTD, that the XML refers to.
                    reader.XmlResolver = null;
                    // Any exception that escapes the inner handlers, such as an XmlException on
                    // malformed markup, ends the loop at the outer catch; hooks added before that
                    // point stay in the manager.
                    while (reader.Read())
                    {
                        if (reader.NodeType == XmlNodeType.Element)
                        {
                            try
                            {
                                currentElement = reader.Name;
                                // <EventHooks>
                                switch (reader.Name.ToLowerInvariant())
                                {
                                    // LoadHook moves the same reader on to the Hook's closing tag,
                                    // so this loop continues with the next sibling and never sees
                                    // the hook's inner elements.
                                    case "hook":
                                        EventHook hook = LoadHook(reader);
                                        // The restricted list holds numeric event IDs, compared
                                        // with the hook's integer EventGuid; with restricted =
                                        // {5}, a hook whose EventGuid element reads 5 is parsed
                                        // but not added.
                                        if(!restricted.Contains(hook.EventGuid))
                                            HookMan.AddHook(hook);
                                        break;
                                }
                            }
                            catch { }
                        }
                        else if (reader.NodeType == XmlNodeType.Text)
                        {
                            try
                            {
                                // <EventHooks>
                                switch (currentElement.ToLowerInvariant())
                                {
                                    case "defaultsloaded":
                                        // Written only by the SerializeHooksToDisk overload that
                                        // takes defaultsLoaded; if the element is absent or not an
                                        // integer, the manager keeps its current value.
                                        HookMan.defaultsLoaded = int.Parse(reader.Value);
                                        break;
                                }
                            }
                            catch { }
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Reads a list of EventHooks from an XML string
        /// </summary>
        /// <param name="xml">XML containing a list of serialized EventHooks</param>
        public static void DeserializeHooks(string xml, ref EventManagerHooks HookMan)
        {
            // Parses hooks the same way as DeserializeHooksFromDisk, but from a string, with no
            // restricted filter and no defaultsLoaded handling.
            try {
                using (StringReader stream = new StringReader(xml))
                {
                    using (XmlTextReader reader = new XmlTextReader(stream))
                    {
                        reader.XmlResolver = null;
                        while (reader.Read())
                        {
                            if (reader.NodeType == XmlNodeType.Element)
                            {
                                try
                                {
                                    switch (reader.Name.ToLowerInvariant())
                                    {
                                        case "hook":
                                            // An exception from LoadHook, for instance while
                                            // building a condition, drops that hook here, and
                                            // reading goes on from wherever the reader stopped.
                                            HookMan.AddHook(LoadHook(reader));
                                            break;
                                    }
                                }
                                catch { }
                            }
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Reads an XML snippet representing an EventHook
        /// </summary>
        /// <param name="stream">XML to parse</param>
        /// <returns>an EventHook configured as specified in the stream</returns>
        private static EventHook LoadHook(XmlTextReader reader)
        {
            string currentElement = "";
            // Hook fields that have no element in the XML keep whatever EventHook's parameterless
            // constructor sets.
            EventHook hook = new EventHook();

            while (reader.Read())
            {
                // Stops on the Hook end tag, so the caller's next Read moves past this hook.
                if (reader.NodeType == XmlNodeType.EndElement && reader.Name.ToLowerInvariant() == "hook")
                    break;

                if (reader.NodeType == XmlNodeType.Element)
                {
                    currentElement = reader.Name;

                    // This switch is outside the try below, so an exception thrown while loading a
                    // nested condition or action leaves this method and abandons the whole hook.
                    switch (currentElement.ToLowerInvariant())
                    {
                        // The nested loaders read through their own end tag, so child elements
                        // such as an action's Guid or Key never reach the hook-level switch below
                        // and cannot overwrite the hook's values.
                        case "eventcondition":
                            hook.AddCondition(LoadCondition(reader));
                            break;
                        case "eventaction":
                            hook.AddAction(LoadAction(reader));
                            break;
                    }
                }
                else if (reader.NodeType == XmlNodeType.Text)
                {
                    try
                    {
                        // <hook>
                        switch (currentElement.ToLowerInvariant())
                        {
                            case "groupid":
                                hook.GroupID = reader.Value;
                                break;
                            case "name":
                                hook.Name = reader.Value;
                                break;
                            case "owner":
                                hook.Owner = reader.Value;
                                break;
                            case "eventgroup":
                                hook.EventGroup = reader.Value;
                                break;
                            case "eventguid":
                                // EventGuid is parsed as an integer; a non-numeric value throws,
                                // is caught, and the field keeps its default.
                                hook.EventGuid = int.Parse(reader.Value);
                                break;
                            case "guid":
                                hook.Guid = reader.Value;
                                break;
                            case "repeating":
                                // bool.Parse accepts True and False in any letter case, which
                                // matches what bool.ToString writes in SaveHooks.
                                hook.Repeating = bool.Parse(reader.Value);
                                break;
                            case "repeatfrequency":
                                // Stored as ticks: a 15-minute frequency is written as 9000000000
                                // and rebuilt here with new TimeSpan(9000000000).
                                hook.RepeatFrequency = new TimeSpan(long.Parse(reader.Value));
                                break;
                            case "lastoccuredutc":
                                // FromBinary reverses ToBinary, which keeps the DateTimeKind, so a
                                // UTC time read here is still marked UTC.
                                hook.LastOccuredUTC = DateTime.FromBinary(long.Parse(reader.Value));
                                break;
                            case "active":
                                hook.Active = bool.Parse(reader.Value);
                                break;
                        }
                    }
                    catch { }
                }
            }

            return hook;
        }

        /// <summary>
        /// Reads an XML stream and creates an EventAction
        /// </summary>
        /// <param name="stream">The XML to use as input</param>
        /// <returns>An EventAction as configured by the stream</returns>
        private static EventAction LoadAction(XmlTextReader reader)
        {
            // Fields whose elements are missing or have no text keep the values this constructor
            // gives them.
            EventAction action = new EventAction("","");
            string currentElement = "";

            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.EndElement && reader.Name.ToLowerInvariant() == "eventaction")
                    break;

                if (reader.NodeType == XmlNodeType.Element)
                {
                    currentElement = reader.Name;
                    // <EventAction
                    switch (currentElement.ToLowerInvariant())
                    {
                        // Each EventInput child is handed to LoadInput, which returns on its
                        // closing tag; inputs are appended in document order, the order SaveAction
                        // wrote them.
                        case "eventinput":
                            action.Inputs.Add(LoadInput(reader));
                            break;
                    }
                }
                else if (reader.NodeType == XmlNodeType.Text)
                {
                    try
                    {
                        // <eventaction>
                        switch (currentElement.ToLowerInvariant())
                        {
                            case "constraintkey":
                                action.ConstraintKey = reader.Value;
                                break;
                            case "constrained":
                                action.Constrained = bool.Parse(reader.Value);
                                break;
                            case "constraintfrequency":
                                // Uses the same tick encoding as the hook's RepeatFrequency.
                                action.ConstraintFrequency = new TimeSpan(long.Parse(reader.Value));
                                break;
                            case "resourceid":
                                action.ResourceID = reader.Value;
                                break;
                            case "guid":
                                action.Guid = reader.Value;
                                break;
                            case "key":
                                action.Key = reader.Value;
                                break;
                        }
                    }
                    catch { }
                }
            }

            return action;
        }

        /// <summary>
        /// Reads an xml stream and creates an ActionInput from it
        /// </summary>
        /// <param name="stream">the xml to use as input</param>
        /// <returns>An ActionInput as configured by the stream</returns>
        private static ActionInput LoadInput(XmlTextReader reader)
        {
            ActionInput input = new ActionInput("", "", "");
            string currentElement = "";

            while (reader.Read())
            {
                // Only the matching end tag stops reading; an EventInput that never closes reads
                // on until Read returns false at the end of the document.
                if (reader.NodeType == XmlNodeType.EndElement && reader.Name.ToLowerInvariant() == "eventinput")
                    break;

                if (reader.NodeType == XmlNodeType.Element)
                {
                    currentElement = reader.Name;
                }
                else if (reader.NodeType == XmlNodeType.Text)
                {
                    try
                    {
                        // <EventInput>
                        switch (currentElement.ToLowerInvariant())
                        {
                            case "descriptionresourceid":
                                input.DescriptionResourceId = reader.Value;
                                break;
                            case "value":
                                input.Value = reader.Value;
                                break;
                            case "key":
                                input.Key = reader.Value;
                                break;
                        }
                    }
                    catch { }
                }
            }

            return input;
        }

        /// <summary>
        /// Reads an xml stream and creates an EventCondition from it
        /// </summary>
        /// <param name="stream">the xml stream to use as input</param>
        /// <returns>An EventCondition configured as specified by the stream</returns>
        private static EventCondition LoadCondition(XmlTextReader reader)
        {
            // Values are gathered as raw strings first because the concrete condition class is
            // known only from the Type element, which may appear in any position; ConditionFactory
            // builds the object once all elements are read.
            string value = "";
            string value2 = "";
            string condition = "";
            string descriptionResourceId = "";
            string key = "";
            // An absent Type stays empty, which ConditionFactory handles with its default case, a
            // string condition.
            string type = "";
            bool affectsReset = false;
            string currentElement = "";


            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.EndElement && reader.Name.ToLowerInvariant() == "eventcondition")
                    break;

                if (reader.NodeType == XmlNodeType.Element)
                {
                    currentElement = reader.Name;
                }
                else if (reader.NodeType == XmlNodeType.Text)
                {
                    try
                    {
                        switch (currentElement.ToLowerInvariant())
                        {
                            case "descriptionresourceid":
                                descriptionResourceId = reader.Value;
                                break;
                            case "value1":
                                value = reader.Value;
                                break;
                            case "value2":
                                value2 = reader.Value;
                                break;
                            case "condition":
                                condition = reader.Value;
                                break;
                            case "key":
                                key = reader.Value;
                                break;
                            case "type":
                                type = reader.Value;
                                break;
                            case "affectsreset":
                                affectsReset = bool.Parse(reader.Value);
                                break;
                        }
                    }
                    catch { }
                }
            }

            // ConditionFactory parses the Condition name with Enum.Parse, which is case-sensitive,
            // so a missing or unknown name throws here, outside any try, and the exception ends
            // the hook in LoadHook's caller. Value text that fails a subclass's TryParse becomes
            // zero, so a DateTime condition gets DateTime.FromBinary(0).
            EventCondition eventCond = EventCondition.ConditionFactory(type, descriptionResourceId, key, value, value2, condition);
            // AffectsReset is not a parameter of ConditionFactory, so it is set on the built
            // condition afterwards.
            eventCond.AffectsReset = affectsReset;
            return eventCond;
        }

        /// <summary>
        /// Serializes event hooks to an xml file
        /// </summary>
        /// <param name="hooks">The list of event hooks to serialize</param>
        /// <param name="file">The file to write to</param>
        public static void SerializeHooksToDisk(List<EventHook> hooks, string file, int defaultsLoaded)
        {
            // An XmlTextWriter given a path creates or overwrites the file; the using block closes
            // it, so the document is complete on disk when the method returns.
            using (XmlTextWriter writer = new XmlTextWriter(file, Encoding.UTF8))
            {
                writer.Formatting = System.Xml.Formatting.Indented;
                writer.WriteStartDocument();
                writer.WriteStartElement("EventHooks");
                // The reader lowercases element names before matching, so the mixed case written
                // here still matches its defaultsloaded case.
                writer.WriteElementString("defaultsLoaded", defaultsLoaded.ToString());
                SaveHooks(writer, hooks);
                writer.WriteEndElement();
                writer.WriteEndDocument();
            }
        }

        /// <summary>
        /// Serializes some event hooks to an XML file
        /// </summary>
        /// <param name="hooks">The list of event hooks to serialize</param>
        /// <param name="file">The file to write to</param>
        public static void SerializeHooksToDisk(List<EventHook> hooks, string file)
        {
            // Same layout as the overload above, without the defaultsLoaded element; loading such
            // a file leaves the manager's defaultsLoaded unchanged.
            using (XmlTextWriter writer = new XmlTextWriter(file, Encoding.UTF8))
            {
                writer.Formatting = System.Xml.Formatting.Indented;
                writer.WriteStartDocument();
                writer.WriteStartElement("EventHooks");
                SaveHooks(writer, hooks);
                writer.WriteEndElement();
                writer.WriteEndDocument();
            }
        }

        /// <summary>
        /// Serializes event hooks into an XML-formatted string
        /// </summary>
        /// <param name="hooks">The event hooks to serializez</param>
        /// <returns>An xml string containing the serialized event hooks</returns>
        public static string SerializeHooks(List<EventHook> hooks)
        {
            string xml = "";

            // StringWriter reports UTF-16, so the declaration written by WriteStartDocument names
            // utf-16 rather than the UTF-8 used by the file overloads.
            using (StringWriter stream = new StringWriter())
            {
                using (XmlTextWriter writer = new XmlTextWriter(stream))
                {
                    writer.Formatting = System.Xml.Formatting.Indented;
                    writer.WriteStartDocument();
                    writer.WriteStartElement("EventHooks");
                    SaveHooks(writer, hooks);
                    writer.WriteEndElement();
                    writer.WriteEndDocument();
                }

                // Read after the inner using has disposed the writer, so all buffered output has
                // been flushed into the StringWriter.
                xml = stream.ToString();
            }

            return xml;
        }

        /// <summary>
        /// Writes the passed in event hooks to an xml document using the provided writer
        /// </summary>
        /// <param name="writer">The writer that manages writing the xml to a stream</param>
        /// <param name="hooks">The event hooks to serialize as xml</param>
        private static void SaveHooks(XmlTextWriter writer, List<EventHook> hooks)
        {
            // An empty list still produces a well-formed document with an empty EventHooks root.
            foreach (EventHook hook in hooks)
            {
                writer.WriteStartElement("Hook");
                writer.WriteElementString("GroupID", hook.GroupID);
                writer.WriteElementString("Name", hook.Name);
                writer.WriteElementString("Owner", hook.Owner);
                writer.WriteElementString("EventGroup", hook.EventGroup);
                writer.WriteElementString("EventGuid", hook.EventGuid.ToString());
                writer.WriteElementString("Guid", hook.Guid);
                writer.WriteElementString("Repeating", hook.Repeating.ToString());
                writer.WriteElementString("RepeatFrequency", hook.RepeatFrequency.Ticks.ToString());
                writer.WriteElementString("LastOccuredUTC", hook.LastOccuredUTC.ToBinary().ToString());
                writer.WriteElementString("Active", hook.Active.ToString());

                // Actions are written before conditions; the readers switch on element names, so
                // this order is not required when loading.
                foreach (EventAction action in hook.GetActionsClone())
                    SaveAction(writer, action);

                foreach (EventCondition condition in hook.GetConditionsClone())
                    SaveCondition(writer, condition);

                writer.WriteEndElement();
            }
        }

        /// <summary>
        /// Serialzies the specified EventAction to an XmlTextWriter as an xml node
        /// </summary>
        /// <param name="writer">The XmlTextWriter that writes to the serialization stream</param>
        /// <param name="action">The action to serialze</param>
        private static void SaveAction(XmlTextWriter writer, EventAction action)
        {
            writer.WriteStartElement("EventAction");
            writer.WriteElementString("ResourceID", action.ResourceID);
            writer.WriteElementString("Guid", action.Guid);
            writer.WriteElementString("Key", action.Key);
            writer.WriteElementString("Constrained", action.Constrained.ToString());
            writer.WriteElementString("ConstraintFrequency", action.ConstraintFrequency.Ticks.ToString());
            writer.WriteElementString("ConstraintKey", action.ConstraintKey);

            foreach (ActionInput input in action.Inputs)
                SaveInput(writer, input);

            writer.WriteEndElement();
        }

        /// <summary>
        /// Serialzies the specifed ActionInput to an XmlTextWriter as an xml node
        /// </summary>
        /// <param name="writer">The XmlTextWriter that writes to the serialization stream</param>
        /// <param name="input">The input to serialize</param>
        private static void SaveInput(XmlTextWriter writer, ActionInput input)
        {
            writer.WriteStartElement("EventInput");
            writer.WriteElementString("DescriptionResourceId", input.DescriptionResourceId);
            writer.WriteElementString("Key", input.Key);
            writer.WriteElementString("Value", input.Value);
            writer.WriteEndElement();
        }

        /// <summary>
        /// Serialzies the specified EventCondition to an XmlTextWriter as an xml node
        /// </summary>
        /// <param name="writer">The XmlTextWriter that writes to the serialization stream</param>
        /// <param name="condition">The condition to serialize</param>
        private static void SaveCondition(XmlTextWriter writer, EventCondition condition)
        {
            writer.WriteStartElement("EventCondition");
            // Writes the full type name, such as EvbeDex.Events.EventConditionInt, which is what
            // ConditionFactory switches on when reading.
            writer.WriteElementString("Type", condition.GetType().ToString());
            writer.WriteElementString("DescriptionResourceId", condition.DescriptionResourceId);
            writer.WriteElementString("Key", condition.Key);
            // The object from GetValue1 is written through ToString: a DateTime condition yields
            // its ToBinary long, and a double condition yields its number in the current culture,
            // which SetValue1 reads back with double.TryParse, also in the current culture.
            writer.WriteElementString("Value1", condition.GetValue1().ToString());
            // Condition classes that do not override GetValue2, such as string and bool, return an
            // empty string, so this element has no text and LoadCondition keeps value2 empty.
            writer.WriteElementString("Value2", condition.GetValue2().ToString());
            // GetCondition returns the enum member name, for example Between, which is the form
            // Enum.Parse expects when ConditionFactory reads it back.
            writer.WriteElementString("Condition", condition.GetCondition());
            writer.WriteElementString("AffectsReset", condition.AffectsReset.ToString());
            writer.WriteEndElement();
        }
    }
}
