using System;
using System.Collections.Generic;

namespace EvbeDex.Events
{
    /// <summary>
    /// An event type that users of the event management system can specifically trigger in their actions
    /// </summary>
    [Serializable()]
    public class Event
    {
        public string Guid = null;
        public string CategoryResourceId = null;
        public string NameResourceId = null;
        public string DescriptionResourceId = null;
        /// <summary>
        /// MinFrequency and DefaultFrequency are plain ints whose unit is not defined by this
        /// class.
        /// </summary>
        public int MinFrequency = 0;
        public int DefaultFrequency = 2;
        public int EventId = 0;
        public bool AllowReset = false;
        public EventRequirements Requirements;
        public List<EventArgument> Arguments = new List<EventArgument>();
        public List<EventCondition> Conditions = new List<EventCondition>();
        public List<EventAction> PossibleActions = new List<EventAction>();

        /// <summary>
        /// Event constructor
        /// </summary>
        /// <param name="guid">The GUID of the event</param>
        /// <param name="categoryResourceId">Resource ID used for the category name of the event</param>
        /// <param name="nameResourceId">Resource ID used for the name of the event</param>
        /// <param name="descriptionResourceId">Resource ID used for the description of the event</param>
        public Event(string guid, string categoryResourceId, string nameResourceId, string descriptionResourceId, EventRequirements requirements)
        {
            Guid = guid;
            CategoryResourceId = categoryResourceId;
            NameResourceId = nameResourceId;
            DescriptionResourceId = descriptionResourceId;
            Requirements = requirements;
        }

        /// <summary>
        /// Last condition added
        /// </summary>
        public EventCondition LastCondition
        {
            // Throws ArgumentOutOfRangeException when no condition has been added yet.
            get { return Conditions[Conditions.Count - 1]; }
        }

        public override string ToString()
        {
            // Only the number of conditions is shown, not their contents.
            return "Guid: " + this.Guid + 
                ", CategoryResourceId: " + this.CategoryResourceId + 
                ", NameResourceId: " + this.NameResourceId + 
                ", DescriptionResourceId: " + this.DescriptionResourceId +
                ", Requirements: " + this.Requirements +
                ", Conditions: " + this.Conditions.Count.ToString();
        }
    }
}
