using System;
using System.Linq;
using System.Data;

namespace System.Data
{
    /// <summary>
    /// Extension methods for the IDataReader interface
    /// </summary>
    public static class IDataReader_ExtensionMethods7BCA73B06BAB478aA3AC6AC60979BA25
    {
        #region Methods
        /// <summary>
        /// Reads an Int32 from the database field
        /// </summary>
        public static int? ReadInt32(this IDataReader reader, string column)
        {
            // The indexer throws when the column name is not in the result set; only DBNull is
            // treated as empty.
            object valObj = reader[column];

            if (valObj == DBNull.Value)
                return null;
            else
                return Convert.ToInt32(valObj);
        }

        /// <summary>
        /// Reads an Int32 from the database replacing null results with a supplied default value
        /// </summary>
        public static int ReadInt32(this IDataReader reader, string column, int defaultIfNull)
        {
            object valObj = reader[column];

            if (valObj == DBNull.Value)
                return defaultIfNull;
            else
                return Convert.ToInt32(valObj);
        }

        /// <summary>
        /// Reads a DateTime from the database and converts it from Ticks
        /// </summary>
        public static DateTime ReadDateTimeAsTicks(this IDataReader reader, string column)
        {
            // The column holds a tick count as a 64-bit number, e.g. 0 gives 1 January 0001.
            object valObj = reader[column];

            // A DBNull field gives DateTime.MinValue, so an empty field cannot be told apart from
            // a stored 0.
            if (valObj == DBNull.Value)
                return DateTime.MinValue;
            else
                return new DateTime(Convert.ToInt64(valObj));
        }

        /// <summary>
        /// Reads a nullable DateTime from the database field
        /// </summary>
        public static DateTime? ReadNullableDateTime(this IDataReader reader, string column)
        {
            object valObj = reader[column];

            if (valObj == DBNull.Value)
                return null;
            else
                return Convert.ToDateTime(valObj);
        }

        /// <summary>
        /// Reads a nullable DateTime from the database field, replacing a null value with the supplied default value
        /// </summary>
        public static DateTime? ReadNullableDateTime(this IDataReader reader, string column, DateTime defaultIfNull)
        {
            object valObj = reader[column];

            if (valObj == DBNull.Value)
                return defaultIfNull;
            else
                return Convert.ToDateTime(valObj);
        }

        /// <summary>
        /// Reads a nullable bool from the database
        /// </summary>
        public static bool? ReadBool(this IDataReader reader, string column)
        {
            object valObj = reader[column];

            // Convert.ToBoolean treats any nonzero number as true and parses "True"/"False" text;
            // other text throws.
            if (valObj == DBNull.Value)
                return null;
            else
                return Convert.ToBoolean(valObj);
        }

        /// <summary>
        /// Reads a bool from the database replacing null results with a supplied default value
        /// </summary>
        public static bool ReadBool(this IDataReader reader, string column, bool defaultIfNull)
        {
            object valObj = reader[column];

            if (valObj == DBNull.Value)
                return defaultIfNull;
            else
                return Convert.ToBoolean(valObj);
        }

        /// <summary>
        /// Reads a string from the database replacing null results with a supplied default value
        /// </summary>
        public static string ReadString(this IDataReader reader, string column, string defaultIfNull)
        {
            object valObj = reader[column];

            // The field is read a second time for the cast, and the cast throws if the value is
            // not a string.
            if (valObj == DBNull.Value)
                return defaultIfNull;
            else
                return (string)reader[column];
        }

        /// <summary>
        /// Reads a string from the database
        /// </summary>
        public static string ReadString(this IDataReader reader, string column)
        {
            object valObj = reader[column];

            // Unlike the overload taking a default, an empty field returns null here.
            if (valObj == DBNull.Value)
                return null;
            else
                return (string)reader[column];
        }
        #endregion
    }
}
