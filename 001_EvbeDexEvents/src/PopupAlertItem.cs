using System;
using System.Xml;

namespace EvbeDex.Events
{
    /// <summary>
    /// An alert that stores a message for popup purposes
    /// </summary>
    [Serializable()]
    public class PopupAlertItem
    {
        /// <summary>
        /// The guid of the alert item
        /// </summary>
        public string Guid;
        /// <summary>
        /// The subject line of the event alert
        /// </summary>
        public string Subject;
        /// <summary>
        /// The detailed information about an event alert
        /// </summary>
        public string Text;
        /// <summary>
        /// The time the event originally occured at
        /// </summary>
        public DateTime TimeOccuredUTC;
        /// <summary>
        /// The time the alert is to be shown next
        /// </summary>
        public DateTime SnoozeTimeUTC;
        /// <summary>
        /// Determines if the popupalert should be displayed
        /// </summary>
        public bool IsNew = true;

        /// <summary>
        /// PopupAlertItem constructor
        /// </summary>
        public PopupAlertItem()
        {
        }

        /// <summary>
        /// PopupAlertItem constructor
        /// </summary>
        /// <param name="subject"></param>
        /// <param name="text"></param>
        public PopupAlertItem(string subject, string text, DateTime timeOccuredUTC)
        {
            // The "n" format gives 32 hex digits with no hyphens.
            Guid = System.Guid.NewGuid().ToString("n");
            IsNew = true;
            Subject = subject;
            Text = text;
            TimeOccuredUTC = timeOccuredUTC;
            // MinValue means the alert has never been snoozed.
            SnoozeTimeUTC = DateTime.MinValue;
        }

        /// <summary>
        /// PopupAlertItem constructor
        /// </summary>
        /// <param name="subject"></param>
        /// <param name="text"></param>
        /// <param name="occursInFuture">Determines if the warning represents an event that will occur at a point in time after now</param>
        public PopupAlertItem(string subject, string text, DateTime timeOccuredUTC, bool occursInFuture)
        {
            Guid = System.Guid.NewGuid().ToString("n");
            IsNew = true;
            Subject = subject;
            Text = text;
            TimeOccuredUTC = timeOccuredUTC;
            SnoozeTimeUTC = DateTime.MinValue;
        }

        /// <summary>
        /// Creates a PopupAlertItem from an xml structure
        /// </summary>
        /// <param name="xml">The xml structure to read from</param>
        /// <returns>A new PopupAlertItem</returns>
        public static PopupAlertItem FromXML(XmlTextReader reader)
        {
            PopupAlertItem item = new PopupAlertItem();
            string currentElement = "";

            // Reads until the closing PopupAlertItem tag; fields that are missing or unparsable
            // keep their defaults, and IsNew stays true.
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.EndElement && reader.Name.ToLowerInvariant() == "popupalertitem")
                    break;

                if (reader.NodeType == XmlNodeType.Element)
                {
                    currentElement = reader.Name;
                }
                else if (reader.NodeType == XmlNodeType.Text)
                {
                    try
                    {
                        // <PopupAlertItem>
                        switch (currentElement.ToLowerInvariant())
                        {
                            case "guid":
                                item.Guid = reader.Value;
                                break;
                            case "subject":
                                item.Subject = reader.Value;
                                break;
                            case "text":
                                item.Text = reader.Value;
                                break;
                            case "timeoccuredutc":
                                // Times are read with FromBinary, matching ToBinary in ToXML, so
                                // the UTC kind is preserved.
                                item.TimeOccuredUTC = DateTime.FromBinary(long.Parse(reader.Value));
                                break;
                            case "snoozetimeutc":
                                item.SnoozeTimeUTC = DateTime.FromBinary(long.Parse(reader.Value));
                                break;
                            case "isnew":
                                item.IsNew = bool.Parse(reader.Value);
                                break;
                        }
                    }
                    catch { } // Eat the exception
                }
            }

            return item;
        }

        /// <summary>
        /// Serializes the PopupAlertItem to an xml structure
        /// </summary>
        public void ToXML(XmlTextWriter writer)
        {
            // <PopupAlertItem>
            writer.WriteStartElement("PopupAlertItem");
            writer.WriteElementString("Guid", this.Guid);
            writer.WriteElementString("Subject", this.Subject);
            writer.WriteElementString("Text", this.Text);
            // Writes times as ToBinary longs, which FromXML reads back.
            writer.WriteElementString("TimeOccuredUTC", this.TimeOccuredUTC.ToBinary().ToString());
            writer.WriteElementString("SnoozeTimeUTC", this.SnoozeTimeUTC.ToBinary().ToString());
            writer.WriteElementString("IsNew", this.IsNew.ToString());
            writer.WriteEndElement();
        }
    }
}
