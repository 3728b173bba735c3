using System;

namespace EvbeDex.Common.Text
{
    public class EmailAddress
    {
        /// <summary>
        /// The email address only
        /// </summary>
        public string Address;

        /// <summary>
        /// The friendly name associated with an email address
        /// </summary>
        public string FriendlyName;

        /// <summary>
        /// This will return the friendly name if available, otherwise it returns the email address
        /// </summary>
        public string FriendlyIfPossible
        {
            get
            {
                if (FriendlyName != null && FriendlyName.Length > 0)
                {
                    return FriendlyName;
                }
                if (Address != null && Address.Length > 0)
                {
                    return Address;
                }
                return "";
            }
        }

        /// <summary>
        /// Provides a formatted version of the email address (and friendly name if available).
        /// </summary>
        public string Format
        {
            get
            {
                if (Address != null && Address.Length > 0)
                {
                    if (FriendlyName != null && FriendlyName.Length > 0)
                    {
                        return String.Format("\"{0}\" <{1}>", FriendlyName, Address);
                    }
                    return Address;
                }

                // With no address this returns FriendlyName unquoted, which may be null.
                return FriendlyName;
            }
        }

        /// <summary>
        /// Provides a formatted version of the email address (including any friendly names) with address portion wrapped by <> characters
        /// </summary>
        public string FormatWithBrackets
        {
            get
            {
                if (Address != null && Address.Length > 0)
                {
                    if (FriendlyName != null && FriendlyName.Length > 0)
                    {
                        return String.Format("\"{0}\" <{1}>", FriendlyName, Address);
                    }
                    return "<" + Address + ">";
                }
                // With no address the friendly name is still wrapped in quotes, giving "\"\"" when
                // it is null or empty.
                return "\"" + FriendlyName + "\"";
            }
        }

        /// <summary>
        /// This will return a complete email address with the display name and address header-encoded
        /// </summary>
        public string FormatWithBracketsEncoded(int encoding)
        {
            // Address and friendly name are each encoded on their own before being put inside the
            // quotes and brackets.
            if (Address != null && Address.Length > 0)
            {
                string encAddress = Encoder.EncodeHeaderString(Address, encoding, "").text;
                if (FriendlyName != null && FriendlyName.Length > 0)
                {
                    string encFriendlyName = Encoder.EncodeHeaderString(FriendlyName, encoding, "").text;
                    return String.Format("\"{0}\" <{1}>", encFriendlyName, encAddress);
                }
                return "<" + encAddress + ">";
            }
            string encFriendlyNameOnly = Encoder.EncodeHeaderString(FriendlyName, encoding, "").text;
            return "\"" + encFriendlyNameOnly + "\"";
        }
    }
}
