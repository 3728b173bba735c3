using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data.SqlClient;

/// <summary>
/// Extension methods to the System.Collections.Generic namespace
/// </summary>
namespace System.Collections.Generic
{
    // > Class SystemCollectionsGeneric_ExtensionMethods27BCA73B06BAB478aA3AC6AC60979BA25
    //		This was the most simple way to Hide these methods from IntelliSense <
    public static class SystemCollectionsGeneric_ExtensionMethods27BCA73B06BAB478aA3AC6AC60979BA25
    {
        /// <summary>
        /// Adds a new parameter to the list
        /// </summary>
        /// <param name="list"></param>
        /// <param name="parameterName"></param>
        /// <param name="value"></param>
        /// <returns>The item added to the list</returns>
        public static SqlParameter Add(this List<SqlParameter> list, string parameterName, object value)
        {
            // Returns the new parameter so the caller can still set its type or direction.
            SqlParameter item = new SqlParameter(parameterName, value);
            list.Add(item);
            return item;
        }

        /// <summary>
        /// Joins a list into a comma separated string
        /// </summary>
        /// <param name="list">The list</param>
        /// <returns>The comma separated string</returns>
        public static string Join(this List<int> list)
        {
            // Each value is followed by a comma and the trailing one is trimmed. [1,2] gives
            // "1,2"; an empty list gives "".
            StringBuilder builder = new StringBuilder();
            foreach (int i in list)
            {
                builder.Append(i.ToString());
                builder.Append(",");
            }
            return builder.ToString().Trim(',');
        }

        /// <summary>
        /// Clones a list
        /// </summary>
        /// <typeparam name="T">The list type</typeparam>
        /// <param name="list">The List</param>
        /// <returns>The cloned list</returns>
        public static List<T> Clone<T>(this List<T> list)
        {
            // Shallow copy: reference-type items are shared with the source list.
            List<T> newList = new List<T>();
            newList.AddRange(list);
            return newList;
        }
    }
}
