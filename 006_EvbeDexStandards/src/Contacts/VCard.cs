using System;
using System.Collections;
using System.IO;

namespace EvbeDex.Standards.Contacts
{
    /// <summary>
    ///  Represents a basic vCard. For complete object definition,
    ///  see documents provided by the vCard standard body.
    /// </summary>
    /// <example>
    ///  This example shows how to create a vCard.
    ///  <code>
    ///      VCard V = new VCard();
    ///      V.FormattedName = "Joe Smith";
    ///      V.Note = "Event Coordinator";
    ///      V.URL="http://www.google.com";
    ///      //sets the birthday of the vcard.
    ///      DateTime dt = new DateTime(2002,12,13);
    ///      V.BDay = dt;
    ///      FullName FN = new FullName();
    ///      FN.GivenName = "Joe";
    ///      FN.FamilyName = "Smith";
    ///      V.Name=FN;
    ///      Organization O = new Organization();
    ///      O.Name="EvbeDex Software";
    ///      O.AddDepartment("Development");
    ///      O.AddDepartment("IES");
    ///      V.Org=O;
    ///      V.WorkAddress.State = "CA";
    ///      V.WorkAddress.Country = "USA";
    ///      V.HomePhone.Types = new string[]{"Voice","Fax"};
    ///      V.HomePhone.TelephoneNumber = "XXX-XXX-XXXX";
    ///      V.WorkPhone.TelephoneNumber = "XXX-XXX-XXXX";
    ///      V.AllTelephones.Add(new Telephone(new string[]{"HOME",
    ///          "CELLULAR", "VOICE" }, "XXX-XXX-XXXX"));
    ///      V.PreferedEmail.EmailAddress = "joe@example.com";
    ///      V.PreferedEmail.Types = new string[]{"INTERNET","WORK"};
    ///      V.AllEmails.Add(new Email("jeff@example.com",
    ///          new string[]{"INTERNET","HOME"}));
    ///  </code>
    /// </example>
    [Serializable]
    public class VCard
    {
        /// <summary>
        /// Formatted text corresponding to name of the object the vCard represents.
        /// FormattedName=FN
        /// </summary>
        public string FormattedName
        {
            get
            {
                return GetTextValue("FN");
            }
            set
            {
                SetTextValue("FN", value);
            }
        }

        /// <summary>
        ///  documents the job title, functional position or function of the object
        ///  the vCard represents. Title=TITLE
        /// </summary>
        public string Title
        {
            get
            {
                return GetTextValue("TITLE");
            }
            set
            {
                SetTextValue("TITLE", value);
            }
        }

        /// <summary>
        ///  Categories=CATEGORIES
        ///  Encompasses all other categories in from MacOS. (This
        ///  is a not constained field)
        /// </summary>
        public string Categories
        {
            get
            {
                return GetTextValue("CATEGORIES");
            }
            set
            {
                SetTextValue("CATEGORIES", value);
            }
        }

        /// <summary>
        ///  Text corresponding to the nickname of the object
        ///  the vCard represents. NickName=NICKNAME
        /// </summary>
        public string NickName
        {
            get
            {
                return GetTextValue("NICKNAME");
            }
            set
            {
                SetTextValue("NICKNAME", value);
            }
        }

        /// <summary>
        ///  a character string that is translatable which is to be used for sorting and
        ///  indexing. e.g Last name first, when database is sorted by names.
        ///  SortString=SORT-STRING
        /// </summary>
        public string SortString
        {
            get
            {
                return GetTextValue("SORT-STRING");
            }
            set
            {
                SetTextValue("SORT-STRING", value);
            }
        }

        /// <summary>
        /// web page specified for the object the vCard represents.
        /// URL=URL
        /// </summary>
        public string URL
        {
            get
            {
                return GetTextValue("URL");
            }
            set
            {
                SetTextValue("URL", value);
            }
        }

        /// <summary>
        /// supplemental text notes associated with
        /// the object the vCard represents.
        /// Note = NOTE
        /// </summary>
        public string Note
        {
            get
            {
                return GetTextValue("NOTE");
            }
            set
            {
                SetTextValue("NOTE", value);
            }
        }

        /// <summary>
        /// formatted text corresponding to the addresses of
        /// the object the vCard represents. For use only when
        /// vCard version 3.0 isn't supported.
        /// Label = LABEL
        /// </summary>
        public string Label
        {
            get
            {
                return GetTextValue("LABEL");
            }
            set
            {
                SetTextValue("LABEL", value);
            }
        }

        /// <summary>
        ///  documents the business role functional position or the function
        ///  performed by the object the vCard represents.
        ///  Role = ROLE
        /// </summary>
        public string Role
        {
            get
            {
                return GetTextValue("ROLE");
            }
            set
            {
                SetTextValue("ROLE", value);
            }
        }

        /// <summary>
        /// character string identifier that is to be used to indicate the version
        /// of the textual representation that this standard outlines.
        /// Version=VERSION
        /// </summary>
        public string Version
        {
            get
            {
                return GetTextValue("VERSION");
            }
            set
            {
                SetTextValue("VERSION", value);
            }
        }

        /// <summary>
        /// the time associated with the start of day-long event,
        /// e.g a birthday.
        /// BDay = BDAY
        /// </summary>
        public DateTime BDay
        {
            get
            {
                VCardDate v;
                if (data["BDAY"] == null)
                {
                    v = new VCardDate();
                    v.Type = "BDAY";
                    // Year 1 stands for "no birthday"; the placeholder is not stored in the card.
                    v.Date = new DateTime(01, 01, 0001); //This is an unrealistic value
                }
                else
                {
                    v = this["BDAY"].ToDate();
                }
                // A date without a "Z" is the date written, not turned into universal time.
                return v.IsUTC ? v.Date : v.DateLocal;
            }
            set
            {
                if (data["BDAY"] == null)
                {
                    VCardDate v = new VCardDate();
                    v.Type = "BDAY";
                    v.Date = value;
                    data["BDAY"] = v;
                }
                else
                {
                    this["BDAY"].ToDate().Date = value;
                }
            }
        }

        /// <summary>
        /// identifies the organization or business associated with the
        /// object the vCard represents.
        /// Org = ORG
        /// </summary>
        public Organization Org
        {
            get
            {
                VCardOrganization v;
                if (data["ORG"] == null)
                {
                    v = new VCardOrganization();
                    v.Type = "ORG";
                    data["ORG"] = v;
                }
                else
                {
                    v = this["ORG"].ToOrg();
                }
                Organization res = new Organization(v);
                int i = 0;
                // Copies the stored organisation units into the result in order, starting at index
                // 0.
                foreach (VCardTextValue total in v.values)
                {
                    res[i++] = total.Text;
                }
                return res;
            }
            set
            {
                Organization org = value;
                VCardOrganization vOrg;
                if (data["ORG"] == null)
                {
                    vOrg = new VCardOrganization();
                    vOrg.Type = "ORG";
                    data["ORG"] = vOrg;
                }
                else
                {
                    vOrg = this["ORG"].ToOrg();
                }
                org.SaveTo(vOrg);
                ArrayList SortedArray;
                SortedArray = new ArrayList();
                //this could be slow because the arrayList is retyped.
                foreach (object item in org.Values)
                {
                    SortedArray
                        .Add(new VCardTextValue((string)item, null));
                }
                // The unit list is rebuilt entirely from org.Values, so units not present in the
                // assigned object are dropped.
                vOrg.values = (VCardTextValue[])
                    SortedArray.ToArray(typeof(VCardTextValue));
            }
        }

        /// <summary>
        /// returns a <c>Name</c> object with values reflecting all NAME
        /// components of the vCard.
        /// </summary>
        public FullName Name
        {
            get
            {
                VCardName v;
                if (data["N"] == null)
                {
                    v = new VCardName();
                    v.Type = "N";
                    data["N"] = v;
                }
                else
                {
                    v = this["N"].ToName();
                }
                return new FullName(v);
            }
            set
            {
                VCardName v;
                if (data["N"] == null)
                {
                    v = new VCardName();
                    v.Type = "N";
                    data["N"] = v;
                }
                else
                {
                    v = this["N"].ToName();
                }
                FullName nms = value;
                //fill in non-standard values for object.
                nms.SaveTo(v);

                //now look for "extras" about the fullname:
                v.familyNames.Text = nms.FamilyName;
                v.givenNames.Text = nms.GivenName;
                v.additionalNames.Text = nms.AdditionalNames;
                v.prefixes.Text = nms.Prefix;
                v.suffixes.Text = nms.Suffix;
            }
        }

        /// <summary>
        ///  Gets the email objects of the V-Card. The
        ///  returned object can be enumerated on using
        ///  foreach() or accessed by index.
        /// </summary>
        public Addresses AllAddresses
        {
            get
            {
                return new Addresses(data);
            }
        }

        /// <summary>
        ///  Gets the email objects of the V-Card. The
        ///  returned object can be enumerated on using
        ///  foreach() or accessed by index.
        /// </summary>
        public Emails AllEmails
        {
            get
            {
                return new Emails(data);
            }
        }

        /// <summary>
        ///  Gets or sets the "Prefered" email address of this vCard.
        /// </summary>
        /// <remarks>
        ///  This simply corresponds to the identically named methods in the underlying objects
        ///  matching the prefered criteria.
        /// </remarks>
        public Email PreferedEmail
        {
            get
            {
                VCardTextValue v = GetGenericType("EMAIL", "PREF");
                return new Email(v);
            }
            set
            {
                VCardTextValue ev = GetGenericType("EMAIL", "PREF");
                Email V = value;
                V.SaveTo(ev);
                ev.Text = V.EmailAddress;
                // Types may be separated by ';' or ','; both are split into separate type names.
                ev.SetTypes(V.Types.Split(';', ','));
            }
        }

        /// <summary>
        ///  Gets the object describing all of the Telephones
        ///  available in this VCard.
        /// </summary>
        public Telephones AllTelephones
        {
            get
            {
                return new Telephones(data);
            }
        }

        /// <summary>
        ///  Gets or sets the work-type telephone from the VCard.
        ///  If it doesn't exist, it is created before it is returned.
        /// </summary>
        public Telephone WorkPhone
        {
            get
            {
                VCardTextValue v =
                    GetGenericType("TEL", "WORK");
                return new Telephone(v);
            }
            set
            {
                VCardTextValue vtv =
                    GetGenericType("TEL", "WORK");
                Telephone V = value;
                V.SaveTo(vtv);
                vtv.Text = V.TelephoneNumber;
                vtv.SetTypes(V.Types.Split(';', ','));
            }
        }

        /// <summary>
        ///  Gets or sets the Home-type telephone from the VCard.
        ///  If it doesn't exist, it is created before it is
        ///  returned.
        /// </summary>
        public Telephone HomePhone
        {
            get
            {
                VCardTextValue v
                    = GetGenericType("TEL", "HOME");
                return new Telephone(v);
            }
            set
            {
                VCardTextValue vtv = GetGenericType("TEL", "HOME");
                Telephone V = value;
                // Text is set before SaveTo here, the reverse of the other phone setters, so if
                // SaveTo also writes Text, its value wins.
                vtv.Text = V.TelephoneNumber;
                V.SaveTo(vtv);
                vtv.SetTypes(V.Types.Split(';', ','));
            }
        }

        /// <summary>
        ///  Gets or sets the cellular telephone number from
        ///  the <c>VCard</c>, if one exists.
        /// </summary>
        public Telephone CellPhone
        {
            get
            {
                VCardTextValue v =
                    GetGenericType("TEL", "CELL");
                return new Telephone(v);
            }
            set
            {
                VCardTextValue vtv = GetGenericType("TEL", "CELL");
                Telephone V = value;
                V.SaveTo(vtv);
                vtv.Text = V.TelephoneNumber;
                vtv.SetTypes(V.Types.Split(';', ','));
            }
        }

        /// <summary>
        ///  Returns the work address associated with this VCard.
        ///  If there isn't one, it is created before it is returned.
        /// </summary>
        public Address WorkAddress
        {
            get
            {
                VCardAddress v = GetAddressType("WORK");
                return new Address(v);
            }
            set
            {
                VCardAddress Adr
                    = GetAddressType("WORK");
                Address address = value;
                // SaveTo runs first and the explicit field copies below then overwrite the
                // standard address parts.
                address.SaveTo(Adr); //support others.
                //support VCard standard:
                Adr.SetTypes(address.Types.Split(';', ','));
                Adr.city.Text = address.City;
                Adr.country.Text = address.Country;
                Adr.extendedAddress.Text = address.ExtendedAddress;
                Adr.postalCode.Text = address.PostalCode;
                Adr.postOfficeBox.Text = address.PostOfficeBox;
                Adr.state.Text = address.State;
                Adr.streetAddress.Text = address.StreetAddress;

            }
        }

        /// <summary>
        ///  Returns the home address associated with this VCard.
        ///  If there isn't one, it is created before it is returned.
        /// </summary>
        public Address HomeAddress
        {
            get
            {
                VCardAddress v = GetAddressType("HOME");
                return new Address(v);
            }
            set
            {
                VCardAddress Adr
                    = GetAddressType("HOME");
                Address address = value;
                address.SaveTo(Adr); //support others.
                //support VCard standard:
                Adr.SetTypes(address.Types.Split(';', ','));
                Adr.city.Text = address.City;
                Adr.country.Text = address.Country;
                Adr.extendedAddress.Text = address.ExtendedAddress;
                Adr.postalCode.Text = address.PostalCode;
                Adr.postOfficeBox.Text = address.PostOfficeBox;
                Adr.state.Text = address.State;
                Adr.streetAddress.Text = address.StreetAddress;

            }
        }
        Hashtable data = new Hashtable();
        /// <summary>
        /// Running counters that give the suffix for "ADRn" and "EMAILn" keys; they are reset by
        /// NewVCard.
        /// </summary>
        int addresses;
        int emails;
        /// <summary>
        ///  Default Constructor
        /// </summary>
        public VCard()
        {
        }

        internal void LoadFile(string filePath)
        {
            NewVCard();
            if (File.Exists(filePath))
            {
                using (StreamReader reader = new StreamReader(filePath))
                {
                    string tmp = VCardProcessor.GetNextLineUnfolded(reader);
                    // Blank lines are skipped; reading stops at the end of the stream.
                    while (tmp != "" || reader.Peek() != -1)
                    {
                        if (tmp != "")
                            ProcessLine(tmp);
                        tmp = VCardProcessor.GetNextLineUnfolded(reader);
                    }
                }
            }
            else
                m_empty = true;
        }

        /// <summary>
        ///  Creates a VCard instance based on the file loaded.
        /// </summary>
        /// <param name="filePath">The path to the file.</param>
        /// <returns>A loaded vCard on success, null on failure.</returns>
        public static VCard Load(string filePath)
        {
            VCard res = new VCard();
            res.LoadFile(filePath);
            return res;
        }

        /// <summary>
        ///  Returns a VCard instance based on the text provided in the
        ///  file.
        /// </summary>
        /// <param name="fileText">The text representing one or more vCards.</param>
        /// <returns>A loaded instance on success, null on failure.</returns>
        public static VCard Parse(string fileText)
        {
            VCard res = new VCard();
            res.ParseText(fileText);
            return res;
        }

        internal void ParseText(string fileText)
        {
            NewVCard();
            string[] text;
            // Text without a "BEGIN:VCARD" marker, compared case-insensitively, is not parsed and
            // marks the card as empty.
            if (fileText.ToUpperInvariant().IndexOf("BEGIN:VCARD") > -1)
            {
                text = VCardProcessor.UnFold(fileText);
                foreach (string s in text)
                {
                    ProcessLine(s);
                }
            }
            else
            {
                m_empty = true;
            }
        }

        /// <summary>
        /// Determines if the object is valid and parsed correctly.
        /// </summary>
        bool m_empty = false;
        public bool IsEmpty
        {
            get
            {
                return m_empty;
            }
        }
        int telephones = 0;
        /// <summary>
        /// vcards is 0 until the outer BEGIN is seen; any later BEGIN starts collecting a nested
        /// card. It is not reset by NewVCard.
        /// </summary>
        int vcards = 0;
        bool subcard = false;
        string subcardText = "";
        void NewVCard()
        {
            data = new Hashtable();
            addresses = 0;
            emails = 0;
            telephones = 0;
        }

        /// <summary>
        /// Splits a content line at its first ':' or ';', whichever comes first; a line with
        /// neither leaves every output unchanged.
        /// </summary>
        void Dismantle(string line,
            ref string itemName, ref string textVal,
            ref string[] typeArr)
        {
            int colon = line.IndexOf(':');
            int semi = line.IndexOf(';');
            int idx = 0;
            if (colon == -1 && semi == -1)
            {
                return;
            }
            if (colon == -1)
            {
                idx = semi;
            }
            else if (semi == -1)
            {
                idx = colon;
            }
            else
            {
                idx = Math.Min(colon, semi);
            }
            itemName = line.Substring(0, idx).ToUpperInvariant();
            int dot = itemName.IndexOf(".");
            if (dot > -1)
            {
                // Drops a group prefix, so "ITEM1.TEL" is handled as "TEL".
                itemName = itemName.Substring(dot + 1);
            }
            string rest = line.Substring(idx);
            VCardProcessor.ParseTypeAndTextValues(rest, ref textVal, ref typeArr);
        }

        bool ProcessLine(string line)
        {
            // While a nested card is open, every line except its END is buffered verbatim for a
            // separate parse.
            if (subcard)
            {
                if (line.ToUpperInvariant() != "END:VCARD")
                {
                    subcardText += line + "\r\n";
                    return true;
                }
            }
            string text = "", iname = "";
            string[] types = new string[0];
            VCardAddress adr;
            VCard subCard;
            VCardDate date;
            VCardTextValueList tvl;
            VCardTextValue inm;
            VCardTextValue email;
            VCardName name;
            VCardOrganization org;
            VCardTextValue tel;
            Dismantle(line, ref iname, ref text, ref types);
            switch (iname)
            {
                case "ADR":
                    adr = new VCardAddress(text, types);
                    adr.Type = "ADR";
                    // Pre-increment makes the first address key "ADR1", matching the one-based
                    // scheme used by the collection wrappers.
                    data["ADR" + ++addresses] = adr;
                    break;
                case "BEGIN":
                    if (vcards == 0)
                    {
                        NewVCard();
                        vcards++;
                    }
                    else
                    {
                        subcard = true;
                        subcardText = "BEGIN:VCARD\r\n";
                    }
                    break;
                case "END":
                    if (subcard)
                    {
                        subcard = false;
                        subCard = new VCard();
                        subCard.ParseText(subcardText + "END:VCARD\r\n");
                        // Nested cards are keyed "VCARD1", "VCARD2" and so on, because vcards is
                        // already 1 after the outer BEGIN.
                        data["VCARD" + vcards] = subCard;
                        vcards++;
                    }
                    else
                    {
                        // An END outside a nested card ends the outer card, and the false result
                        // signals this.
                        return false;
                    }
                    break;
                case "BDAY":
                case "REV":
                    // Empty date text is skipped so that no date entry is built from nothing.
                    if (text.IsNullOrEmpty())
                    {
                        break;
                    }
                    date = new VCardDate(text, types);
                    date.Type = iname;
                    // Single-valued properties overwrite earlier ones, so only the last occurrence
                    // in the input is kept.
                    data[iname] = date;
                    break;
                case "CATEGORIES":
                case "NICKNAME":
                    tvl = new VCardTextValueList(text, types);
                    tvl.Type = iname;
                    data[iname] = tvl;
                    break;
                case "CLASS":
                case "FN":
                case "GEO":
                case "KEY":
                case "LABEL":
                case "LOGO":
                case "VERSION":
                case "MAILER":
                case "NOTE":
                case "PHOTO":
                case "PRODID":
                case "ROLE":
                case "SORT-STRING":
                case "SOUND":
                case "TITLE":
                case "TZ":
                case "UID":
                case "URL":
                    inm = new VCardTextValue(text, types);
                    inm.Type = iname;
                    data[iname] = inm;
                    break;
                case "EMAIL":
                    email = new VCardTextValue(text, types);
                    email.Type = iname;
                    data["EMAIL" + ++emails] = email;
                    break;
                case "N":
                    name = new VCardName(text, types);
                    name.Type = iname;
                    data[iname] = name;
                    break;
                case "ORG":
                    org = new VCardOrganization(text, types);
                    org.Type = iname;
                    data[iname] = org;
                    break;
                case "TEL":
                    tel = new VCardTextValue(text, types);
                    tel.Type = iname;
                    data["TEL" + ++telephones] = tel;
                    break;
            }
            return true;
        }

        /// <summary>
        ///  Saves the specified VCard to a file.
        /// </summary>
        /// <param name="fileName">The file to save this vCard to.</param>
        public void Save(string fileName)
        {
            StreamWriter reader = new StreamWriter(fileName, false);
            reader.WriteLine(ToString());
            reader.Close();
        }

        /// <summary>
        /// Returns the VCard in its current form.
        /// </summary>
        /// <returns>In-memory Text representing this object.</returns>
        public override string ToString()
        {
            // Each call to ToString stamps REV with the current time and sets PRODID, so even a
            // read-only call changes the card's data.
            this["REV"] = new VCardDate();
            this["REV"].Type = "REV";
            this["REV"].ToDate().Date = DateTime.Now;
            this["PRODID"] = new VCardTextValue();
            this["PRODID"].Type = "PRODID";
            this["PRODID"].Text = "-//EvbeDex//SmarterMail//EN";
            // SortedList orders keys alphabetically, which makes the output order stable; VERSION
            // is written first and excluded from the loop.
            SortedList vals = new SortedList(data);
            System.Text.StringBuilder res = new System.Text.StringBuilder();
            res.Append("BEGIN:VCARD\r\n");
            if (vals["VERSION"] != null)
            {
                res.Append(vals["VERSION"].ToString() + "\r\n");
            }
            string tmpstr;
            foreach (string item in vals.Keys)
            {
                if (item != "VERSION")
                {
                    tmpstr = vals[item].ToString();
                    // Only the date part of a birthday is kept: "20021213T000000" becomes
                    // "20021213".
                    if (item == "BDAY" && tmpstr.Contains("T"))
                    {
                        tmpstr = tmpstr.Substring(0, tmpstr.IndexOf("T"));
                    }
                    res.Append(tmpstr + "\r\n");
                }
            }
            res.Append("END:VCARD");
            return res.ToString();
        }

        Hashtable Data
        {
            get
            {
                return data;
            }
        }

        string GetTextValue(string Item)
        {
            VCardTextValue res = (VCardTextValue)data[Item];
            if (res == null)
            {
                return "";
            }
            else
            {
                return res.Text;
            }
        }
        void SetTextValue(string Item, string Value)
        {
            // The indexer creates the entry when it is missing, so setting a value also adds the
            // key.
            VCardTextValue res = this[Item];
            res.Text = Value;
        }
        VCardAddress GetAddressType(string type)
        {
            VCardAddress Adr;
            foreach (string name in data.Keys)
            {
                if (!name.StartsWith("VCARD"))
                {
                    if (((VCardTextValue)data[name]).Type == "ADR")
                    {
                        Adr = ((VCardTextValue)data[name]).ToAddress();
                        if (Adr[type] != null)
                        {
                            return Adr;
                        }
                    }
                }
            }
            // Creates an address with seven empty parts, tagged with the requested type, when no
            // existing address carries it.
            Adr = new VCardAddress(";;;;;;", type.Split(';'));
            Adr.Type = "ADR";
            data["ADR" + ++addresses] = Adr;
            return Adr;
        }
        VCardTextValue GetGenericType(string kind, string type)
        {
            VCardTextValue tval;
            foreach (string name in data.Keys)
            {
                if (!name.StartsWith("VCARD"))
                {
                    if (((VCardTextValue)data[name]).Type == kind)
                    {
                        tval = (VCardTextValue)data[name];
                        if (tval[type] != null)
                        {
                            return tval;
                        }
                    }
                }
            }
            // When nothing matches, a fresh "kindN" entry of that type is added in the first free
            // slot, so a later lookup for the same type finds it again.
            for (int i = 1;; i++)
            {
                if (data[kind + i] == null)
                {
                    tval = new VCardTextValue();
                    tval.Type = kind;
                    tval[type] = "TRUE";
                    data[kind + i] = tval;
                    return tval;
                }
            }
        }

        /// <summary>
        ///  Gets or sets a raw VCardTextValue object from the VCard.
        /// </summary>
        public VCardTextValue this[string itemName]
        {
            get
            {
                // A missing item is created and stored on read, so the getter always returns a
                // non-null value and adds a key as a side effect.
                VCardTextValue res = (VCardTextValue)data[itemName];
                if (res == null)
                {
                    res = new VCardTextValue();
                    res.Type = itemName;
                    data[itemName] = res;
                }
                return res;
            }
            set
            {
                data[itemName] = value;
            }
        }
    }
}
