using System;

namespace EvbeDex.Events
{
    /// <summary>
    /// A required condition for a hook action to occur
    /// </summary>
    [Serializable()]
    public class EventArgument
    {
        /// <summary>
        /// Carries an event's actual value under a Key; conditions with the same Key test against
        /// it.
        /// </summary>
        public string DescriptionResourceId;
        public string Key;

        /// <summary>
        /// A generic constructor to deserialize objects
        /// </summary>
        public EventArgument() { }

        /// <summary>
        /// An argument constructor
        /// </summary>
        /// <param name="descriptionResourceID">The id of the resource to use for text</param>
        /// <param name="key">The unique key to link the condition to a specific event argument</param>
        public EventArgument(string descriptionResourceID, string key)
        {
            this.Key = key;
            this.DescriptionResourceId = descriptionResourceID;
        }

        /// <summary>
        /// Retrieves the value of the condition
        /// </summary>
        /// <returns>a Conditions value in an object</returns>
        public virtual string GetValue() { return ""; }

        /// <summary>
        /// Converts the condition's elements to a string
        /// </summary>
        /// <returns>A string value representing the values of this instance</returns>
        public override string ToString()
        {
            return "Argument " + Key;
        }
    }

    /// <summary>
    /// A required condition of boolean type for a hook action to occur
    /// </summary>
    [Serializable()]
    public class EventArgumentBool : EventArgument
    {
        public bool Value = false;

        /// <summary>
        /// Retrieves the value of the condition
        /// </summary>
        /// <returns>a bool value in an object</returns>
        public override string GetValue() { return Value.ToString(); }

        /// <summary>
        /// An argument constructor
        /// </summary>
        /// <param name="key">The unique key to link the condition to a specific event argument</param>
        /// <param name="value">The bool value to compare against</param>
        public EventArgumentBool(string descriptionResouceId, string key, bool value)
        {
            Value = value;
            DescriptionResourceId = descriptionResouceId;
            Key = key;
        }

        /// <summary>
        /// An argument constructor
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        public EventArgumentBool(string key, bool value)
        {
            Value = value;
            Key = key;
        }

        /// <summary>
        /// Converts the condition's elements to a string
        /// </summary>
        /// <returns>A string value representing the values of this instance</returns>
        public override string ToString()
        {
            return "Argument(bool) " + Key + "=" + Value;
        }
    }

    /// <summary>
    /// A required condition of double type for a hook action to occur
    /// </summary>
    [Serializable()]
    public class EventArgumentDouble : EventArgument
    {
        public double Value = 0;

        /// <summary>
        /// Retrieves the value of the condition
        /// </summary>
        /// <returns>an double value in an object</returns>
        public override string GetValue() { return Value.ToString(); }

        /// <summary>
        /// An argument constructor
        /// </summary>
        /// <param name="values">A parms list of condition values</param>
        public EventArgumentDouble(string descriptionResouceId, string key, double value)
        {
            Value = value;
            DescriptionResourceId = descriptionResouceId;
            Key = key;
        }

        /// <summary>
        /// An argument constructor
        /// </summary>
        /// <param name="values">A parms list of condition values</param>
        public EventArgumentDouble(string key, double value)
        {
            Value = value;
            Key = key;
        }

        /// <summary>
        /// Converts the condition's elements to a string
        /// </summary>
        /// <returns>A string value representing the values of this instance</returns>
        public override string ToString()
        {
            return "Argument(double) " + Key + "=" + Value;
        }
    }

    /// <summary>
    /// A required condition of integer type for a hook action to occur
    /// </summary>
    [Serializable()]
    public class EventArgumentInt : EventArgument
    {
        public int Value = 0;

        /// <summary>
        /// Retrieves the value of the condition
        /// </summary>
        /// <returns>an int value in an object</returns>
        public override string GetValue() { return Value.ToString(); }

        /// <summary>
        /// An argument constructor
        /// </summary>
        /// <param name="values">A parms list of condition values</param>
        public EventArgumentInt(string descriptionResouceId, string key, int value)
        {
            Value = value;
            DescriptionResourceId = descriptionResouceId;
            Key = key;
        }

        /// <summary>
        /// An argument constructor
        /// </summary>
        /// <param name="values">A parms list of condition values</param>
        public EventArgumentInt(string key, int value)
        {
            Value = value;
            Key = key;
        }

        /// <summary>
        /// Converts the condition's elements to a string
        /// </summary>
        /// <returns>A string value representing the values of this instance</returns>
        public override string ToString()
        {
            return "Argument(int) " + Key + "=" + Value;
        }
    }

    /// <summary>
    /// A required condition of string type for a hook action to occur
    /// </summary>
    [Serializable()]
    public class EventArgumentString : EventArgument
    {
        public string Value;

        /// <summary>
        /// Retrieves the value of the condition
        /// </summary>
        /// <returns>a string value in an object</returns>
        public override string GetValue() { return Value.ToString(); }

        /// <summary>
        /// An argument constructor
        /// </summary>
        /// <param name="values">A parms list of condition values</param>
        public EventArgumentString(string descriptionResouceId, string key, string value)
        {
            Value = value;
            DescriptionResourceId = descriptionResouceId;
            Key = key;
        }

        /// <summary>
        /// An argument constructor
        /// </summary>
        /// <param name="values">A parms list of condition values</param>
        public EventArgumentString(string key, string value)
        {
            Value = value;
            Key = key;
        }

        /// <summary>
        /// Converts the condition's elements to a string
        /// </summary>
        /// <returns>A string value representing the values of this instance</returns>
        public override string ToString()
        {
            return "Argument(string) " + Key + "=" + Value;
        }
    }
}
