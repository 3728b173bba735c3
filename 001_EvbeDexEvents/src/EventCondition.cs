using System;
using System.Globalization;

namespace EvbeDex.Events
{
    [Serializable()]
    public class EventCondition
    {
        /// <summary>
        /// Fields common to every condition; subclasses add typed values and their own Conditional
        /// enum.
        /// </summary>
        public string DescriptionResourceId;
        public string Key;
        public EventRequirements Requirements;
        public bool Hidden = false;
        public bool AffectsReset = false;
        public bool Required;
        
        /// <summary>
        /// EventCondition constructor
        /// </summary>
        protected EventCondition() { }

        /// <summary>
        /// A generic constructor to deserialize objects
        /// </summary>
        /// <param name="type">The type of event condition to create</param>
        /// <param name="key">The unqiue key used to tie this condition to an event argument</param>
        /// <param name="value">The value to compare against</param>
        /// <returns></returns>
        public static EventCondition ConditionFactory(string type, string descriptionResourceId, string key, string value, string value2, string condition)
        {
            EventCondition eventCondition = null;

            // Matching ignores case; an unknown or empty type falls back to a string condition, so
            // a condition is never dropped.
            switch (type.ToLowerInvariant())
            {
                case "evbedex.events.eventconditionint":
                    eventCondition = new EventConditionInt(descriptionResourceId, key);
                    break;
                case "evbedex.events.eventconditionstring":
                    eventCondition = new EventConditionString(descriptionResourceId, key);
                    break;
                case "evbedex.events.eventconditionbool":
                    eventCondition = new EventConditionBool(descriptionResourceId, key);
                    break;
                case "evbedex.events.eventconditiondatetime":
                    eventCondition = new EventConditionDateTime(descriptionResourceId, key);
                    break;
                case "evbedex.events.eventconditiontime":
                    eventCondition = new EventConditionTime(descriptionResourceId, key);
                    break;
                case "evbedex.events.eventconditiondouble":
                    eventCondition = new EventConditionDouble(descriptionResourceId, key);
                    break;
                default:
                    eventCondition = new EventConditionString(descriptionResourceId, key);
                    break;
            }

            // Each subclass parses its own values; a bad value leaves a default, but an unknown
            // condition name makes Enum.Parse throw.
            eventCondition.SetValue1(value);
            eventCondition.SetValue2(value2);
            // SetCondition comes last, and it is the only step here that can throw on bad input,
            // because Enum.Parse does not accept unknown names.
            eventCondition.SetCondition(condition);
            return eventCondition;
        }

        /// <summary>
        /// Configurable properties of the condition
        /// </summary>
        public ConditionInputType InputType = ConditionInputType.Textbox;
        public string PrefillKey = "";
        public bool ShowInVariablesList = true;

        /// <summary>
        /// Retrieve the condition's value
        /// </summary>
        /// <returns></returns>
        public virtual object GetValue1()
        { return ""; }

        /// <summary>
        /// Set the value of the condition
        /// </summary>
        /// <param name="value"></param>
        public virtual void SetValue1(string value)
        { }

        /// <summary>
        /// Retrieve the condition's value
        /// </summary>
        /// <returns></returns>
        public virtual object GetValue2()
        { return ""; }

        /// <summary>
        /// Set the value of the condition
        /// </summary>
        /// <param name="value"></param>
        public virtual void SetValue2(string value)
        { }


        /// <summary>
        /// Retrieve the condition's enumeration type
        /// </summary>
        /// <returns></returns>
        public virtual string GetCondition()
        { return ""; }

        /// <summary>
        /// Set the condition's enumeration value
        /// </summary>
        /// <param name="condition"></param>
        public virtual void SetCondition(string condition)
        { }

        /// <summary>
        /// Retrieve a list of the condition types
        /// </summary>
        /// <returns></returns>
        public virtual string[] GetConditions()
        { return new string[] { }; }

        /// <summary>
        /// Reusable method to check equality of two values
        /// </summary>
        /// <param name="argument">The event argument to check the condition against</param>
        /// <returns>True if the event conditions are satisfied</returns>
        public virtual bool Check(EventArgument argument) 
        { return false; }
    }

    /// <summary>
    /// Specific type of EventCondition that is used to check DateTime variables against
    /// </summary>
    [Serializable()]
    public class EventConditionDateTime : EventCondition
    {
        /// <summary>
        /// The order of the enum members is kept to match the values in earlier versions of the
        /// file; conditions are stored by name, not by number.
        /// </summary>
        public enum Conditional { Equals, Between, LessThan, GreaterThan }

        public DateTime Value;
        public DateTime Value2;
        public Conditional Condition = Conditional.Equals;

        /// <summary>
        /// Event condition constructor
        /// </summary>
        /// <param name="key">The unique key that is used to link the event condition to a specific event argument</param>
        public EventConditionDateTime(string descriptionResouceId, string key)
        {
            DescriptionResourceId = descriptionResouceId;
            Key = key;
        }

        /// <summary>
        /// EventCondition constructor
        /// </summary>
        /// <param name="key">The unique key that is used to link the event condition to a specific event argument</param>
        /// <param name="value">The value to compare against</param>
        public EventConditionDateTime(string descriptionResouceId, string key, DateTime value)
        {
            Value = value;
            DescriptionResourceId = descriptionResouceId;
            Key = key;
        }

        /// <summary>
        /// EventCondition constructor
        /// </summary>
        /// <param name="key">The unique key that is used to link the event condition to a specific event argument</param>
        /// <param name="value">The value to compare against</param>
        /// <param name="condition">The condition against which the value will be checked (equals, greater then etc.)</param>
        public EventConditionDateTime(string key, DateTime value, Conditional condition)
        {
            Value = value;
            Condition = condition;
            Key = key;
        }

        /// <summary>
        /// EventCondition constructor
        /// </summary>
        /// <param name="key">The unique key that is used to link the event condition to a specific event argument</param>
        /// <param name="value">The value to compare against</param>
        /// <param name="value2">The secondary value to compare against if using a between clause.  Ignored if not</param>
        public EventConditionDateTime(string key, DateTime value, DateTime value2)
        {
            Value = value;
            Value2 = value2; 
            Condition = Conditional.Between;
            Key = key;
        }

        /// <summary>
        /// Reusable method to check equality of two values
        /// </summary>
        /// <param name="argument">The event argument to check the condition against</param>
        /// <returns>True if the event conditions are satisfied</returns>
        public override bool Check(EventArgument argumentBase)
        {
            if (!(argumentBase is EventArgumentDateTime))
                return false;

            EventArgumentDateTime argument = argumentBase as EventArgumentDateTime;
            switch (this.Condition)
            {
                case Conditional.GreaterThan:
                    // GreaterThan includes equality, so it works as "greater than or equal".
                    return argument.Value >= this.Value;
                case Conditional.Equals:
                    return argument.Value == this.Value;
                case Conditional.LessThan:
                    // LessThan includes equality, so it works as "less than or equal".
                    return argument.Value <= this.Value;
                case Conditional.Between:
                    // Both ends are included, and Value must be the lower bound, otherwise nothing
                    // matches.
                    return (argument.Value >= this.Value && argument.Value <= this.Value2);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Retrieve the condition's value
        /// </summary>
        /// <returns></returns>
        public override object GetValue1()
        { return Value.ToBinary(); }

        /// <summary>
        /// Retrieve the condition's value
        /// </summary>
        /// <returns></returns>
        public override object GetValue2()
        { return Value2.ToBinary(); }

        /// <summary>
        /// Set the value of the condition
        /// </summary>
        /// <param name="value"></param>
        public override void SetValue1(string value)
        {
            Int64 bin = 0;

            // An unparsable string leaves bin at 0, and FromBinary(0) gives DateTime.MinValue.
            Int64.TryParse(value, out bin);
            Value = DateTime.FromBinary(bin);
        }

        /// <summary>
        /// Set the value of the condition
        /// </summary>
        /// <param name="value"></param>
        public override void SetValue2(string value)
        {
            Int64 bin = 0;

            Int64.TryParse(value, out bin);
            Value2 = DateTime.FromBinary(bin);
        }

        /// <summary>
        /// Set the condition's enumeration value
        /// </summary>
        /// <param name="condition"></param>
        public override void SetCondition(string condition)
        {
            this.Condition = (Conditional)Enum.Parse(typeof(Conditional), condition);
        }

        /// <summary>
        /// Retrieve the condition's enumeration type
        /// </summary>
        /// <returns></returns>
        public override string GetCondition()
        {
            return this.Condition.ToString();
        }

        /// <summary>
        /// Retrieve a list of the condition types
        /// </summary>
        /// <returns></returns>
        public override string[] GetConditions()
        {
            return Enum.GetNames(typeof(Conditional));
        }

        /// <summary>
        /// Converts the EventCondition to a string value
        /// </summary>
        /// <returns>A string value representing the value-condition arguments of this instance</returns>
        public override string ToString()
        {
            return "Condition(DateTime) " + Key + "=" + Value + " (" + this.Condition.ToString() + ")";
        }
    }

    /// <summary>
    /// Specific type of EventCondition that is used to check double variables against
    /// </summary>
    [Serializable()]
    public class EventConditionDouble : EventCondition
    {
        public enum Conditional { Equals, DoesNotEqual, Between, LessThan, GreaterThan }

        public double Value;
        public double Value2;
        public Conditional Condition = Conditional.Equals;

        /// <summary>
        /// Event condition constructor
        /// </summary>
        /// <param name="key">The unique key that is used to link the event condition to a specific event argument</param>
        public EventConditionDouble(string descriptionResouceId, string key)
        {
            DescriptionResourceId = descriptionResouceId;
            Key = key;
        }

        /// <summary>
        /// EventCondition constructor
        /// </summary>
        /// <param name="key">The unique key that is used to link the event condition to a specific event argument</param>
        /// <param name="value">The value to compare against</param>
        public EventConditionDouble(string descriptionResouceId, string key, double value)
        {
            Value = value;
            DescriptionResourceId = descriptionResouceId;
            Key = key;
        }

        /// <summary>
        /// EventCondition constructor
        /// </summary>
        /// <param name="key">The unique key that is used to link the event condition to a specific event argument</param>
        /// <param name="value">The value to compare against</param>
        /// <param name="condition">The condition against which the value will be checked (equals, greater then etc.)</param>
        public EventConditionDouble(string key, double value, Conditional condition)
        {
            Value = value;
            Condition = condition;
            Key = key;
        }

        /// <summary>
        /// EventCondition constructor
        /// </summary>
        /// <param name="key">The unique key that is used to link the event condition to a specific event argument</param>
        /// <param name="value">The value to compare against</param>
        /// <param name="value2">The secondary value to compare against if using a between clause.  Ignored if not</param>
        public EventConditionDouble(string key, double value, double value2)
        {
            Value = value;
            Value2 = value2;
            Condition = Conditional.Between;
            Key = key;
        }

        /// <summary>
        /// Reusable method to check equality of two values
        /// </summary>
        /// <param name="argument">The event argument to check the condition against</param>
        /// <returns>True if the event conditions are satisfied</returns>
        public override bool Check(EventArgument argumentBase)
        {
            double doubleValue;
            EventArgumentDouble doubleArgument = argumentBase as EventArgumentDouble;
            // A number argument is used directly; a string argument is accepted when it parses as
            // a double with the current culture.
            if (doubleArgument != null)
                doubleValue = doubleArgument.Value;
            else
            {
                EventArgumentString stringArgument = argumentBase as EventArgumentString;
                if (stringArgument == null || !double.TryParse(stringArgument.Value, out doubleValue))
                    return false;
            }

            switch (this.Condition)
            {
                case Conditional.GreaterThan:
                    // The comparison includes equality, like the date-time version.
                    return doubleValue >= this.Value;
                case Conditional.Equals:
                    // Exact floating-point equality: 0.1+0.2 does not equal 0.3.
                    return doubleValue == this.Value;
                case Conditional.DoesNotEqual:
                    return doubleValue != this.Value;
                case Conditional.LessThan:
                    return doubleValue <= this.Value;
                case Conditional.Between:
                    return (doubleValue >= this.Value && doubleValue <= this.Value2);
                default:
                    return false;
            }

        }

        /// <summary>
        /// Retrieve the condition's value
        /// </summary>
        /// <returns></returns>
        public override object GetValue1()
        { return Value; }

        /// <summary>
        /// Retrieve the condition's value
        /// </summary>
        /// <returns></returns>
        public override object GetValue2()
        { return Value2; }

        /// <summary>
        /// Set the value of the condition
        /// </summary>
        /// <param name="value"></param>
        public override void SetValue1(string value)
        {
            // On a failed parse TryParse sets Value to 0, so an empty Value1 becomes 0.
            double.TryParse(value, out Value);
        }

        /// <summary>
        /// Set the value of the condition
        /// </summary>
        /// <param name="value"></param>
        public override void SetValue2(string value)
        {
            double.TryParse(value, out Value2);
        }

        /// <summary>
        /// Set the condition's enumeration value
        /// </summary>
        /// <param name="condition"></param>
        public override void SetCondition(string condition)
        {
            this.Condition = (Conditional)Enum.Parse(typeof(Conditional), condition);
        }

        /// <summary>
        /// Retrieve the condition's enumeration type
        /// </summary>
        /// <returns></returns>
        public override string GetCondition()
        {
            return this.Condition.ToString();
        }

        /// <summary>
        /// Retrieve a list of the condition types
        /// </summary>
        /// <returns></returns>
        public override string[] GetConditions()
        {
            return Enum.GetNames(typeof(Conditional));
        }

        /// <summary>
        /// Converts the EventCondition to a string value
        /// </summary>
        /// <returns>A string value representing the value-condition arguments of this instance</returns>
        public override string ToString()
        {
            return "Condition(double) " + Key + "=" + Value + " (" + this.Condition + ")";
        }
    }

    /// <summary>
    /// Specific type of EventCondition that is used to check boolean variables against
    /// </summary>
    [Serializable()]
    public class EventConditionBool : EventCondition
    {
        public enum Conditional { Equals, DoesNotEqual }
        public bool Value;
        public Conditional Condition = Conditional.Equals;

        /// <summary>
        /// Event condition constructor
        /// </summary>
        /// <param name="key">The unique key that is used to link the event condition to a specific event argument</param>
        public EventConditionBool(string descriptionResouceId, string key)
        {
            DescriptionResourceId = descriptionResouceId;
            Key = key;
        }

        /// <summary>
        /// EventCondition constructor
        /// </summary>
        /// <param name="key">The unique key that is used to link the event condition to a specific event argument</param>
        /// <param name="value">The value to compare against</param>
        public EventConditionBool(string descriptionResouceId, string key, bool value)
        {
            Value = value;
            DescriptionResourceId = descriptionResouceId;
            Key = key;
        }

        /// <summary>
        /// EventCondition constructor
        /// </summary>
        /// <param name="key">The unique key that is used to link the event condition to a specific event argument</param>
        /// <param name="value">The value to compare against</param>
        /// <param name="condition">The condition against which the value will be checked (equals, greater then etc.)</param>
        public EventConditionBool(string key, bool value, Conditional condition)
        {
            Value = value;
            Condition = condition;
            Key = key;
        }


        /// <summary>
        /// Reusable method to check equality of two values
        /// </summary>
        /// <param name="argument">The event argument to check the condition against</param>
        /// <returns>True if the event conditions are satisfied</returns>
        public override bool Check(EventArgument argumentBase)
        {
            if (!(argumentBase is EventArgumentBool))
                return false;

            EventArgumentBool argument = argumentBase as EventArgumentBool;
            switch (this.Condition)
            {
                case Conditional.Equals:
                    return argument.Value == this.Value;
                case Conditional.DoesNotEqual:
                    return argument.Value != this.Value;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Retrieve the condition's value
        /// </summary>
        /// <returns></returns>
        public override object GetValue1()
        { return Value; }

        /// <summary>
        /// Set the value of the condition
        /// </summary>
        /// <param name="value"></param>
        public override void SetValue1(string value)
        {
            // bool.TryParse already ignores case; a failed parse leaves Value false.
            bool.TryParse(value.ToLowerInvariant(), out Value);
        }

        /// <summary>
        /// Set the condition's enumeration value
        /// </summary>
        /// <param name="condition"></param>
        public override void SetCondition(string condition)
        {
            this.Condition = (Conditional)Enum.Parse(typeof(Conditional), condition);
        }

        /// <summary>
        /// Retrieve the condition's enumeration type
        /// </summary>
        /// <returns></returns>
        public override string GetCondition()
        {
            return this.Condition.ToString();
        }

        /// <summary>
        /// Retrieve a list of the condition types
        /// </summary>
        /// <returns></returns>
        public override string[] GetConditions()
        {
            return Enum.GetNames(typeof(Conditional));
        }

        /// <summary>
        /// Converts the EventCondition to a string value
        /// </summary>
        /// <returns>A string value representing the value-condition arguments of this instance</returns>
        public override string ToString()
        {
            return "Condition(bool) " + Key + "=" + Value + " (" + this.Condition.ToString() + ")";
        }
    }

    /// <summary>
    /// Specific type of EventCondition that is used to check string variables against
    /// </summary>
    [Serializable()]
    public class EventConditionString : EventCondition
    {
        public enum Conditional { Equals, DoesNotEqual, Contains, StartsWith, EndsWith }
        public string Value;
        public Conditional Condition = Conditional.Equals;

        /// <summary>
        /// Event condition constructor
        /// </summary>
        /// <param name="key">The unique key that is used to link the event condition to a specific event argument</param>
        public EventConditionString(string descriptionResouceId, string key)
        {
            DescriptionResourceId = descriptionResouceId;
            Key = key;
        }

        /// <summary>
        /// EventCondition constructor
        /// </summary>
        /// <param name="key">The unique key that is used to link the event condition to a specific event argument</param>
        /// <param name="value">The value to compare against</param>
        public EventConditionString(string descriptionResouceId, string key, string value)
        {
            Value = value;
            DescriptionResourceId = descriptionResouceId;
            Key = key;
        }

        /// <summary>
        /// EventCondition constructor
        /// </summary>
        /// <param name="key">The unique key that is used to link the event condition to a specific event argument</param>
        /// <param name="value">The value to compare against</param>
        /// <param name="condition">The condition against which the value will be checked (equals, greater then etc.)</param>
        public EventConditionString(string key, string value, Conditional condition)
        {
            Value = value;
            Condition = condition;
            Key = key;
        }

        /// <summary>
        /// Reusable method to check equality of two values
        /// </summary>
        /// <param name="argument">The event argument to check the condition against</param>
        /// <returns>True if the event conditions are satisfied</returns>
        public override bool Check(EventArgument argumentBase)
        {
            // Let ints pass onto here if they have the same value
            string strValue;
            EventArgumentString strArgument = argumentBase as EventArgumentString;
            if (strArgument != null)
                strValue = strArgument.Value;
            else
            {
                EventArgumentInt intArgument = argumentBase as EventArgumentInt;
                if (intArgument == null)
                    return false;
                strValue = intArgument.Value.ToString();
            }


            switch (this.Condition)
            {
                case Conditional.Contains:
                    // Every comparison ignores case with the invariant culture. A null Value makes
                    // these calls throw.
                    return (-1 != strValue.IndexOf(this.Value, StringComparison.InvariantCultureIgnoreCase));
                case Conditional.EndsWith:
                    return strValue.EndsWith(this.Value, StringComparison.InvariantCultureIgnoreCase);
                case Conditional.Equals:
                    return String.Compare(strValue, this.Value, true, CultureInfo.InvariantCulture) == 0;
                case Conditional.DoesNotEqual:
                    return String.Compare(strValue, this.Value, true, CultureInfo.InvariantCulture) != 0;
                case Conditional.StartsWith:
                    return strValue.StartsWith(this.Value, StringComparison.InvariantCultureIgnoreCase);
                default:
                    return false;
            }

        }

        /// <summary>
        /// Retrieve the condition's value
        /// </summary>
        /// <returns></returns>
        public override object GetValue1()
        { return Value; }

        /// <summary>
        /// Set the value of the condition
        /// </summary>
        /// <param name="value"></param>
        public override void SetValue1(string value)
        {
            Value = value;
        }

        /// <summary>
        /// Set the condition's enumeration value
        /// </summary>
        /// <param name="condition"></param>
        public override void SetCondition(string condition)
        {
            this.Condition = (Conditional)Enum.Parse(typeof(Conditional), condition);
        }

        /// <summary>
        /// Retrieve the condition's enumeration type
        /// </summary>
        /// <returns></returns>
        public override string GetCondition()
        {
            return this.Condition.ToString();
        }

        /// <summary>
        /// Retrieve a list of the condition types
        /// </summary>
        /// <returns></returns>
        public override string[] GetConditions()
        {
            // Drop-down inputs offer only the exact-match comparisons, because the other
            // comparisons are of little use with a fixed list of choices.
            if (InputType == ConditionInputType.DropDownList)
                return new string[] { Conditional.Equals.ToString(), Conditional.DoesNotEqual.ToString() };
            else
                return Enum.GetNames(typeof(Conditional));
        }

        /// <summary>
        /// Converts the EventCondition to a string value
        /// </summary>
        /// <returns>A string value representing the value-condition arguments of this instance</returns>
        public override string ToString()
        {
            return "Condition(string) " + Key + "=" + Value + " (" + this.Condition.ToString() + ")";
        }
    }
}
