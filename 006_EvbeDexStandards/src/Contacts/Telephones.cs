using System;
using System.Collections;

namespace EvbeDex.Standards.Contacts
{
    /// <summary>
    ///  Wrapper for vCard telephone numbers.
    /// </summary>
    [Serializable]
    public class Telephones
    {
        private Hashtable data = new Hashtable();
        internal Telephones(Hashtable data)
        {
            this.data = data;
        }

        /// <summary>
        ///  Removes all telephone numbers from the vCard.
        /// </summary>
        public void Clear()
        {
            // Keys are copied to an array first because removing entries from a Hashtable while
            // enumerating its Keys collection would throw.
            string[] keys = new string[data.Count];
            data.Keys.CopyTo(keys, 0);
            foreach (string key in keys)
            {
                // Nested cards stored under "VCARD" keys are not VCardTextValue, so they are passed over.
                if (!key.StartsWith("VCARD") && ((VCardTextValue)data[key]).Type == "TEL")
                {
                    data.Remove(key);
                }
            }
        }

        /// <summary>
        ///  Allows enumeration of telephone numbers.
        /// </summary>
        /// <returns>An enumerator.</returns>
        public MyEnumerator GetEnumerator()
        {
            return new MyEnumerator(this);
        }

        /// <summary>
        ///  Adds a telephone number AFTER existing numbers.
        /// </summary>
        /// <param name="T">A valid Telephone instance.</param>
        public void Add(Telephone T)
        {
            //no constraints.
            string name;
            // Finds the first free "TELn" slot starting at 1, so numbering stays contiguous only
            // while nothing has been removed from the middle.
            for (int i = 1;; i++)
            {
                name = "TEL" + i;
                if (data[name] == null)
                {
                    VCardTextValue v = new VCardTextValue();
                    v.Type = "TEL";
                    // The Telephone wraps the new value so the property setters below write
                    // straight into v; T itself is not stored.
                    Telephone Tel = new Telephone(v);
                    Tel.Types = T.Types;
                    Tel.TelephoneNumber = T.TelephoneNumber;
                    data[name] = v; //it's same object,wouldn't matter anyway.
                    break;
                }
            }
        }

        /// <summary>
        ///  Gets the number of telephone numbers in the vCard.
        /// </summary>
        /// <example><c>foreach(Telephone T in MyVCard.AllTelephones) Console.WriteLine(T.Type);</c></example>
        public int Count
        {
            get
            {
                // Counts consecutive keys from "TEL1" and stops at the first gap, so with TEL1,
                // TEL2 and TEL4 present the count is 2.
                int index = 1;
                while (true)
                {
                    string name = "TEL" + index;
                    if (data[name] == null)
                    {
                        return index - 1;
                    }
                    index++;
                }
            }
        }

        /// <summary>
        ///  Gets the Nth (zero-based) telephone number.
        /// </summary>
        /// <param name="number">Zero based index.</param>
        /// <returns>A telephone object that is "connected" to the underlying vCard.</returns>
        public Telephone this[int number]
        {
            get
            {
                // Converts the zero-based index to the one-based key suffix: index 0 reads "TEL1".
                number++;
                string name = "TEL" + number;
                if (data[name] == null)
                {
                    return null;
                }
                else
                {
                    return new Telephone((VCardTextValue)data[name]);
                }
            }
        }

        //<summary>
        ///Gets the Nth (zero-based) telephone number.
        ///</summary>
        ///<param name="number">Zero based index.</param>
        ///<returns>A telephone object that is "connected"
        ///to the underlying vCard.
        ///</returns>
        public Telephone GetTelephone(int number)
        {
            number++;
            string name = "TEL" + number;
            if (data[name] == null)
            {
                return null;
            }
            else
            {
                return new Telephone((VCardTextValue)data[name]);
            }
        }

        ///<summary>
        ///Gets the telephone with the given types.
        ///</summary>
        ///<param name="Types">An array of telephone types.</param>
        ///<returns>
        ///A telephone object that is "connected"
        ///to the underlying vCard.
        ///</returns>
        public Telephone GetTelephone(string[] Types)
        {
            VCardTextValue v;
            foreach (string name in data.Keys)
            {
                // Nested cards are stored under "VCARD" keys and are not VCardTextValue, so they
                // are skipped before the cast.
                if (!name.StartsWith("VCARD"))
                {
                    if (((VCardTextValue)data[name]).Type == "TEL")
                    {
                        v = (VCardTextValue)data[name];
                        bool hasAll = true;
                        foreach (string Type in Types)
                        {
                            // An entry with empty text never matches, even when every requested
                            // type is present; an empty Types array matches the first non-empty
                            // entry found.
                            if (v[Type] == null || v.Text == "") hasAll = false;
                        }
                        if (hasAll)
                        {
                            return new Telephone(v);
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        ///  Gets the telephone with the given type.
        /// </summary>
        /// <param name="Type">A telephone type such as "HOME" or "WORK"</param>
        /// <returns>
        ///  A telephone object that is "connected" to the
        ///  underlying vCard. <c>null</c> if there is no match.
        /// </returns>
        public Telephone GetTelephone(string Type)
        {
            VCardTextValue tval;
            foreach (string name in data.Keys)
            {
                if (!name.StartsWith("VCARD"))
                {
                    if (((VCardTextValue)data[name]).Type == "TEL")
                    {
                        tval = (VCardTextValue)data[name];
                        // Unlike the array overload, this match does not look at whether the
                        // number text is empty.
                        if (tval[Type] != null)
                        {
                            return new Telephone(tval);
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        ///  Iterator object used to get Telephone objects.
        /// </summary>
        [Serializable]
        public class MyEnumerator
        {
            private Telephone current;
            private int index;
            private Telephones Obj;
            /// <summary>
            ///  Default constructor.
            /// </summary>
            /// <param name="Obj">The Telephones items.</param>
            public MyEnumerator(Telephones Obj)
            {
                this.Obj = Obj;
                current = null;
                index = -1;
            }

            /// <summary>
            ///  Advances the iterator to
            ///  the next item, if available.
            /// </summary>
            /// <returns>true if there is a next,
            /// false otherwise.</returns>
            public bool MoveNext()
            {
                index++;
                // Enumeration ends at the first missing "TELn" key, using the same contiguity rule
                // as Count.
                current = Obj[index];
                return (current != null);
            }

            /// <summary>
            ///  Returns the current telephone.
            /// </summary>
            public Telephone Current
            {
                get
                {
                    return current;
                }
            }

        }
    }
}
