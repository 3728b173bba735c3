/*
 * Models vCard property values and the easier wrappers built on them. VCardTextValue holds a
 * property name, a table of parameters and the text. Its subclasses split that text into parts
 * (comma lists, name parts, organization tiers, address fields, date-time) and rebuild it when
 * read, and ToString writes the whole property line. FullName, Address, Email, Organization and
 * Telephone copy values out of a property object; once linked to one, through the internal
 * constructor or SaveTo, their setters write each change back into it. Addresses and Emails read
 * and add properties in a Hashtable shared with the card, under numbered keys such as ADR1, ADR2,
 * and count and index only the unbroken run from 1.
 */
using System;
using System.Text;
using System.Collections;

namespace EvbeDex.Standards.Contacts
{
	[Serializable]
	public class VCardTextValue
	{
		/// <summary>
		/// Parameter table, keyed by upper-cased parameter name; a bare type such as HOME is stored
		/// as HOME="TRUE".
		/// </summary>
		Hashtable types=new Hashtable();
  
		public VCardTextValue()
		{
		}
		/// <summary>
		/// Parameters are set before Text, so the ENCODING and CHARSET that the Text setter adds
		/// for multi-line values are not wiped by SetTypes clearing the table.
		/// </summary>
		public VCardTextValue(string text,string[] typeArr)
		{
      if(typeArr==null){typeArr=new string[0];}
      SetTypes(typeArr);
      Text=Unescape(text);
		}


		/// <summary>
		/// Plain casts, so each one throws InvalidCastException unless the object was created as
		/// that subclass.
		/// </summary>
		public VCardName ToName() { return (VCardName)this; }
		public VCardTextValueList ToList() { return (VCardTextValueList)this; }
		public VCardDate ToDate() { return (VCardDate)this; }
		public VCardOrganization ToOrg() { return (VCardOrganization)this; }
		public VCardAddress ToAddress() { return (VCardAddress)this; }
		string type="";
    
		public string Type { get {return type;} set {type=value;} }
		
		protected string text="";
		public virtual string Text
		{
			get
			{
				if(text==null){return "";}
				return text;
			}
			set 
			{
				text=value;
				// A value holding a line break must be written quoted-printable, so both
				// parameters are forced here and later picked up by EncodeIfNeccesary.
				if(text.IndexOf("\n")>-1)
				{
					this["ENCODING"]="QUOTED-PRINTABLE";
					this["CHARSET"]="UTF-8";
				}
			}
		}

		/// <summary>
		/// Removes vCard backslash escapes: "\n" becomes CRLF and any other escaped character is
		/// kept literally, so "a\,b\nc" gives "a,b" CRLF "c". A lone trailing backslash is dropped.
		/// </summary>
		internal string Unescape(string text)
		{
			bool r=false;
			StringBuilder sb=new StringBuilder(128);
			for(int i=0;i<text.Length;i++)
			{
				if(r==false)
				{
					if(text[i]=='\\')
					{
						r=true;
					}
					else
					{
						sb.Append(text[i]);
					}
				}
				else
				{
					char c=text[i];
					if(c=='n')
					{
						sb.Append("\r\n");
					}
					else
					{
						sb.Append(text[i]);
					}
					r=false;
					
				}
			}
			return sb.ToString();
		}

		/// <summary>
		/// Splits the raw stored text on an unescaped separator and drops the escaping backslashes;
		/// with ',' the text a\,b,c yields "a,b" and "c". A pair of backslashes cancels out, so
		/// a\\,b splits into "a" and "b". An empty text gives one empty element.
		/// </summary>
		internal string[] Split(char seperator)
		{
			ArrayList ss=new ArrayList();
			bool esc=false;
			string temp="";
			for(int i=0;i<this.text.Length;i++)
			{
				if(text[i]=='\\')
				{
					esc=!esc;
				}
				else
				{
					// The escape flag lasts for exactly one following character, so only the
					// separator right after a backslash is kept.
					if(text[i]==seperator)
					{
						if(esc==false)
						{
							ss.Add(temp);
							temp="";
						}
						else
						{
							temp+=text[i];
						}
					}
					else
					{
						temp+=text[i];
					}
					esc=false;
				}
			}
			// The last segment is always added, so a trailing separator yields a final empty
			// string.
			ss.Add(temp);
			return (string[])ss.ToArray(typeof(string));
		}

		/// <summary>
		/// Chooses how the text is written: quoted-printable UTF-8 when ENCODING is
		/// quoted-printable or a bare QUOTED-PRINTABLE flag is set, otherwise the text is kept as
		/// is with only backslashes doubled.
		/// </summary>
		protected string EncodeIfNeccesary(string text)
		{
			string encoding=(string)this.types["ENCODING"];
      
			bool qp=false;
			if(encoding==null)
			{
				encoding="";

				//check various encoding types.
				object o=this.types["QUOTED-PRINTABLE"];
				if(o!=null && o.ToString().ToUpperInvariant()=="TRUE")
				{
					qp=true;
				}
			}
			else
			{
				// SetTypes upper-cases parameter values, so the ENCODING value is lowered here
				// before it is compared.
				encoding=encoding.ToLowerInvariant();
			}

			if(encoding=="quoted-printable" || qp)
			{

				text=VCardProcessor.UTF8QPEncode(text);

			}
			else
			{
				text=text.Replace(@"\",@"\\");
			}
			return text;
		}
		/// <summary>
		/// Replaces the whole parameter table. "TYPE=HOME" stores HOME="TRUE",
		/// "ENCODING=QUOTED-PRINTABLE" stores ENCODING="QUOTED-PRINTABLE", and "pref" stores
		/// PREF="TRUE". A TYPE value with commas, such as TYPE=home,work, becomes the single key
		/// "HOME,WORK". Empty entries are skipped.
		/// </summary>
		public void SetTypes(string[] typeArr)
		{
			types.Clear();
			if(typeArr==null){return;}
			foreach(string typeStr in typeArr)
			{
        
				//Format Type (TYPE`=`"param-value1,param-value2,...")
				//Others include: 8BIT QUOTED-PRINTABLE BASE64 etc.
				string type=typeStr.ToUpperInvariant();
				string type2=type.Trim('"');
				int iEq=type2.IndexOf("=");
				if(iEq>-1)
				{
					string name=type2.Substring(0,iEq).ToUpperInvariant();
					string value=type2.Substring(iEq+1).ToUpperInvariant();
					string value2=value.Trim('"');
					if(name=="TYPE")
					{
						types[value2]="TRUE";
					}
					else
					{
						types[name]=value2;
					}
				}
				else if(type2!="")
				{
					types[type2]="TRUE";
				}

			}
		}
		/// <summary>
		/// Direct access to the parameter table. Assigning null keeps the key but hides it from
		/// GetTypes.
		/// </summary>
		public object this[string type]
		{
			get
			{
				return types[type];
			}
			set
			{
				types[type]=value;
			}
		}
		/// <summary>
		/// Builds the parameter part of the line, such as ";HOME=TRUE;CHARSET=UTF-8"; entries that
		/// are null or "FALSE" are left out. The order follows Hashtable enumeration, which is not
		/// fixed.
		/// </summary>
		public string GetTypes()
		{
			string Return="";
			foreach(string o in types.Keys)
			{
				if(types[o]!=null)
				{
					string s=types[o].ToString();
					if(s.ToString()!="FALSE")
					{
						// Values holding a colon or a space are quoted, so they cannot end the
						// parameter section or break the line.
						if(s.IndexOf(':')>-1 || s.IndexOf(' ')>-1)
						{
							Return+=";"+o.ToUpperInvariant()+"=\""+s+"\"";
						}
						else
						{
							Return+=";"+o.ToUpperInvariant()+"="+s;
						}
					}
				}
			}
			return Return;
		}
		
		public override string ToString()
		{
			//VCARD/vCalendar methods are odd and just refuse to work with .net
			//with the standard serialization so we will just add the tostring here.
			string text=this.Text;
			// Gives, for example, "EMAIL;HOME=TRUE:x" when Type is EMAIL, one HOME parameter is
			// set and the text is x.
			return Type+GetTypes()+":"+EncodeIfNeccesary(text);
		}
	}

	/// <summary>
	/// A comma-separated value. Values and Text are kept in step, each setter rebuilding the other.
	/// </summary>
	[Serializable]
	public class VCardTextValueList:VCardTextValue
	{
		public VCardTextValueList()
		{
		}
		public VCardTextValueList(string text,string[] typeArr)
		{
			if(typeArr==null){typeArr=new string[0];}
			this.Text=text;
			// A plain comma split with no handling of escapes, so "a,b" yields two values.
			this.values=text.Split(',');
			SetTypes(typeArr);
		}
		string[] values;
		public string[] Values
		{
			get
			{
				return values;
			}
			set
			{
				text=String.Join(",",value);
				this.values=value;
			}
		}
		/// <summary>
		/// This override does not run the base setter, so a line break here does not force
		/// quoted-printable.
		/// </summary>
		public override string Text
		{
			get
			{
				// The text is encoded once, by ToString.
				return text;
			}
			set
			{
				text=value;
				this.values=text.Split(',');
			}
		}
	}

	/// <summary>
	/// A date or date-time value. The text is parsed into dt, together with flags for date-only and
	/// UTC forms.
	/// </summary>
	[Serializable]
	public class VCardDate:VCardTextValue
	{
    protected DateTime dt;
    protected bool UTC=false;
    protected bool justdate=false;    
		public VCardDate()
		{
		}
    public VCardDate(string text,string[] typeArr)
    {
      this.Text=text;
      setDate();
      SetTypes(typeArr);
    }
    public bool IsUTC{get{return UTC;}}
    /// <summary>
    /// Reads basic or extended ISO forms: the part after 'T' is the time, a missing 'T' means
    /// midnight and date-only, and a trailing Z marks UTC. Dashes and colons are dropped, then
    /// fixed-width digits are read: date 4-2-2, time 2-2-2.
    /// </summary>
    protected void setDate()
    {
      string date;
      string time;
      int iT=text.IndexOf("T");
      if(iT>-1)
      {
        time=text.Substring(iT+1);
        date=text.Substring(0,iT);
        justdate=false;
      }
      else
      {
        date=text;
        time="000000";
        justdate=true;
      }
      UTC=false;
      // Checked before the separators are stripped; the Z itself sits after the six time digits
      // and is never read.
      if(time.EndsWith("Z")){UTC=true;}
      date=date.Replace("-","");
      // The extended form's colons (10:30:00) are dropped like the dashes.
      time=time.Replace("-","").Replace(":","");
      try{
      // Text too short or non-numeric, or an out-of-range field, lands in the catch, which falls
      // back to the current local time.
      dt=new DateTime(Convert.ToInt32(date.Substring(0,4)),Convert.ToInt32(date.Substring(4,2)),Convert.ToInt32(date.Substring(6,2)),
        Convert.ToInt32(time.Substring(0,2)),Convert.ToInt32(time.Substring(2,2)),Convert.ToInt32(time.Substring(4,2)) );
      }catch{dt=DateTime.Now;}
    }

    public string TimeZoneID
    {
      get
      {
        if(this["TZID"]!=null)
        {
          return (string)this["TZID"];
        }
        return "";
      }
      set
      {
        this["TZID"]=value;
      }
    }
    /// <summary>
    /// Converts only a UTC value to local time; date-only values, TZID values and floating values
    /// are returned as stored.
    /// </summary>
    public DateTime DateLocal
    {
      get
      {
        if(justdate){return dt;}
        if(this.TimeZoneID!=""){return dt;}
        if(UTC)
        {
          return TimeZone.CurrentTimeZone.ToLocalTime(dt);
        }
        return this.dt;
      }
      // Writes a floating time with no Z. If the time part is exactly midnight, the text becomes
      // date-only and VALUE=DATE is set; otherwise VALUE is nulled so GetTypes omits it.
      set
      {
        dt=value;
        text=dt.ToString("yyyyMMdd")+"T"+dt.ToString("HHmmss");
        justdate=false;
        this["VALUE"]=null;
        if(text.IndexOf("T000000")>-1){text=dt.ToString("yyyyMMdd");this["VALUE"]="DATE";justdate=true;}
        UTC=false;
      }
    }
    
    /// <summary>
    /// Parses the text again on each read, so changes made directly to the field take effect.
    /// </summary>
    public DateTime Date
    {
      get
      {
        setDate();
        // Date-only and floating values are taken as local time and moved to UTC; TZID values are
        // returned unchanged.
        if(justdate){return dt.ToUniversalTime();}
        if(this.TimeZoneID!=""){return this.dt;}
        if(UTC){return dt;}
        return dt.ToUniversalTime();
      }
      // The value is formatted as given, with no conversion, and then marked UTC by the trailing
      // Z.
      set
      {
        dt=value;
        justdate=false;
        text=dt.ToString("yyyyMMdd")+"T"+dt.ToString("HHmmss")+"Z";
        this["VALUE"]=null;
        UTC=true;
      }
    }
		public override string Text
		{
			get
			{
				return text;
			}
			set
			{
				text=value;
        setDate();
			}
		}
    
		
	}


	/// <summary>
	/// The structured name: five ';' parts, each held as a comma list.
	/// </summary>
	[Serializable]
	public class VCardName:VCardTextValue
	{
		/*
		split text using ";" then use this:
		*/
		public VCardTextValueList familyNames=new VCardTextValueList();
		public VCardTextValueList givenNames=new VCardTextValueList();
		public VCardTextValueList additionalNames=new VCardTextValueList();
		public VCardTextValueList prefixes=new VCardTextValueList();
		public VCardTextValueList suffixes=new VCardTextValueList();
    
		/// <summary>
		/// Replaces only the parts present; "A;B" sets family and given names and leaves the other
		/// three as they were.
		/// </summary>
		private void setNames()
		{
			string[] names=text.Split(';');
			try
			{
        if(names.Length>0){this.familyNames=new VCardTextValueList(names[0],null);}
        if(names.Length>1){this.givenNames=new VCardTextValueList(names[1],null);}
        if(names.Length>2){this.additionalNames=new VCardTextValueList(names[2],null);}
        if(names.Length>3){this.prefixes=new VCardTextValueList(names[3],null);}
        if(names.Length>4){this.suffixes=new VCardTextValueList(names[4],null);}
      }catch{}
		}
		public VCardName()
		{
		}

    		public VCardName(string text,string[] typeArr)
		{
			this.Text=text;
      SetTypes(typeArr);
		}
		/// <summary>
		/// Always rebuilds from the five parts, so text with more than five parts loses the extra
		/// ones, and "A;B" reads back as "A;B;;;".
		/// </summary>
		public override string Text
		{
			get
			{
				text=string.Format("{0};{1};{2};{3};{4}",
					this.familyNames.Text,
					this.givenNames.Text,
					this.additionalNames.Text,
					this.prefixes.Text,
					this.suffixes.Text);

				// The text is encoded once, by ToString.
				return text;
			}
			set
			{
        this.text=value;
				setNames();
			}
		}
	}

	/// <summary>
	/// Organization tiers split on ';'; each tier goes through Unescape in the VCardTextValue
	/// constructor.
	/// </summary>
	[Serializable]
	public class VCardOrganization:VCardTextValue
	{
		public VCardTextValue[] values=new VCardTextValue[0];
    
		private void setValues()
		{
			string[] Valuess=text.Split(';');
			values=new VCardTextValue[Valuess.Length];
			int i=0;
			foreach(string s in Valuess)
			{
				values[i++]=new VCardTextValue(s,null);
			}
		}
    
		public VCardOrganization()
		{
		}

    		public VCardOrganization(string text,string[] typeArr)
		{
			this.Text=text;
      SetTypes(typeArr);
      setValues();
		}
		/// <summary>
		/// Joins the tiers and trims trailing semicolons, so tiers "X", "Y", "" read back as "X;Y".
		/// </summary>
		public override string Text
		{
			get
			{
				text="";
				foreach(VCardTextValue V in values)
				{
					text+=V.Text+";";
				}
				text=text.TrimEnd(new char[]{';'});
				// The text is encoded once, by ToString.
				return text;
			}
			set
			{
        this.text=value;
				setValues();
			}
		}
	}

	/// <summary>
	/// The address property, with seven ';' fields in fixed order.
	/// </summary>
	[Serializable]
	public class VCardAddress:VCardTextValue
	{
		/*
		split text using ";" then use this:
		*/
		public VCardTextValue postOfficeBox=new VCardTextValue();
		public VCardTextValue	extendedAddress=new VCardTextValue();
		public VCardTextValue streetAddress=new VCardTextValue();
		public VCardTextValue city=new VCardTextValue();
		public VCardTextValue state=new VCardTextValue();
		public VCardTextValue postalCode=new VCardTextValue();
		public VCardTextValue country=new VCardTextValue();

    
		/// <summary>
		/// Each field present is replaced by a comma list holding its raw text; fields beyond the
		/// text keep their earlier values.
		/// </summary>
		private void setNames()
		{
			string[] names=text.Split(';');
			try
			{
        if(names.Length>0){this.postOfficeBox=new VCardTextValueList(names[0],null);}
        if(names.Length>1){this.extendedAddress=new VCardTextValueList(names[1],null);}
        if(names.Length>2){this.streetAddress=new VCardTextValueList(names[2],null);}
        if(names.Length>3){this.city=new VCardTextValueList(names[3],null);}
        if(names.Length>4){this.state=new VCardTextValueList(names[4],null);}
        if(names.Length>5){this.postalCode=new VCardTextValueList(names[5],null);}
        if(names.Length>6){this.country=new VCardTextValueList(names[6],null);}
      }catch{}
		}

     
		public VCardAddress()
		{
		}
    		public VCardAddress(string text,string[] typeArr)
		{
			this.Text=text;
			SetTypes(typeArr);
			setNames();
      
		}
		public override string Text
		{
			get
			{
				text=postOfficeBox.Text+";"+
					extendedAddress.Text+";"+
					streetAddress.Text+";"+
					city.Text+";"+
					state.Text+";"+
					postalCode.Text+";"+
					country.Text;

				// The joined fields are checked here because the parts are set without going
				// through this object's Text setter.
				if(text.IndexOf("\n")>-1)
				{
					this["ENCODING"]="QUOTED-PRINTABLE";
					this["CHARSET"]="UTF-8";
				}

				return text;

			}
			set
			{
        this.text=value;
				setNames();
			}
		}
	}


	/// <summary>
	/// Editable copy of a VCardName. While it is linked to one, each setter also writes that name
	/// part.
	/// </summary>
	[Serializable]
	public class FullName
	{
		VCardName N;
		public FullName()
		{
		}
		/// <summary>
		/// Copies the current part texts and keeps the link for later writes.
		/// </summary>
		internal FullName(VCardName vcn)
		{
			N=vcn;
			familyNames=vcn.familyNames.Text;
			givenNames=vcn.givenNames.Text;
			additionalNames=vcn.additionalNames.Text;
			prefixes=vcn.prefixes.Text;
			suffixes=vcn.suffixes.Text;
		}
		/// <summary>
		/// Links without copying; only later setter calls reach the name.
		/// </summary>
		internal void SaveTo(VCardName vcn)
		{
			N=vcn;
		}
		/// <summary>
		/// The parameter order (prefix, given, additional, family, suffix) differs from the field
		/// order, and no name is linked.
		/// </summary>
		public FullName(string Prefixes,string GivenNames,string AdditionalNames,string FamilyNames,string Suffixes)
		{
			this.familyNames=FamilyNames;
			this.givenNames=GivenNames;
			this.additionalNames=AdditionalNames;
			this.prefixes=Prefixes;
			this.suffixes=Suffixes;
		}
		string familyNames;
		string givenNames;
		string additionalNames;
		string prefixes;
		string suffixes;
		public string FamilyName
		{
			get
			{
				return familyNames;
			}
			set
			{
				familyNames=value;
				if(N!=null){N.familyNames.Text=value;}
			}
		}
		public string GivenName
		{
			get
			{
				return givenNames;
			}
			set
			{
				givenNames=value;
				if(N!=null){N.givenNames.Text=value;}
			}
		}
		public string AdditionalNames
		{
			get
			{
				return additionalNames;
			}
			set
			{
				additionalNames=value;
				if(N!=null){N.additionalNames.Text=value;}
			}
		}
		public string Prefix
		{
			get
			{
				return prefixes;
			}
			set
			{
				prefixes=value;
				if(N!=null){N.prefixes.Text=value;}
			}
		}
		public string Suffix
		{
			get
			{
				return suffixes;
			}
			set
			{
				suffixes=value;
				if(N!=null){N.suffixes.Text=value;}
			}
		}
	}

	/// <summary>
	/// Editable copy of a VCardAddress. While it is linked to one, each setter also writes that
	/// field.
	/// </summary>
	[Serializable]
	public class Address
	{
		VCardAddress A;
		public Address()
		{
		}

		/// <summary>
		/// Types is taken from GetTypes, for example ";HOME=TRUE", and can be assigned straight
		/// back through the Types setter.
		/// </summary>
		internal Address(VCardAddress vca)
		{
			types=vca.GetTypes();
			A=vca;
			postOfficeBox=vca.postOfficeBox.Text;
			extendedAddress=vca.extendedAddress.Text;
			streetAddress=vca.streetAddress.Text;
			city=vca.city.Text;
			state=vca.state.Text;
			postalCode=vca.postalCode.Text;
			country=vca.country.Text;
			
		}
		internal void SaveTo(VCardAddress vca)
		{
			A=vca;
		}
		public Address(string PostOfficeBox,string ExtendedAddress,string StreetAddress,
			string City,string State,string PostalCode,string Country)
		{
			this.postOfficeBox=PostOfficeBox;
			this.extendedAddress=ExtendedAddress;
			this.streetAddress=StreetAddress;
			this.city=City;
			this.state=State;
			this.postalCode=PostalCode;
			this.country=Country;
		}
		string postOfficeBox="";
		string extendedAddress="";
		string streetAddress="";
		string city="";
		string state="";
		string postalCode="";
		string country="";
		string types="";
		
		public string Types
		{
			get
			{
				return types;
			}
			set
			{
				types=value;
				// ";HOME=TRUE" splits into "" and "HOME=TRUE"; SetTypes skips the empty entry and
				// stores HOME="TRUE".
				if(A!=null){A.SetTypes(value.Split(';',','));}
			}
		}

		public void AddType(AddressTypes AT)
		{
			

			// The comparison is case-insensitive, so an existing "home" blocks adding Home again.
			// A type read from a card comes as NAME=TRUE, so the name before '=' is compared.
			string[] Vals=types.Split(';',',');
			foreach(string s in Vals)
			{
				if(s.Split('=')[0].ToUpperInvariant()==AT.ToString().ToUpperInvariant())
				{
					return;
				}
			}
			this.types+=","+AT.ToString();
			this.types=types.Trim(new char[]{','});

		}
		/// <summary>
		/// Keeps every non-empty entry whose name before '=' differs, and rejoins the list with
		/// commas. Like AddType, it changes only the local string; a linked address takes it when
		/// Types is assigned.
		/// </summary>
		public void RemoveType(AddressTypes AT)
		{
			string[] Vals=types.Split(';',',');
			this.types="";
			foreach(string s in Vals)
			{
				if(s!="" && s.Split('=')[0].ToUpperInvariant()!=AT.ToString().ToUpperInvariant())
				{
					this.types+=","+s;
				}
			}
			this.types=types.Trim(new char[]{','});
		}
		public string PostOfficeBox
		{
			get
			{
				return postOfficeBox;
			}
			set
			{
				postOfficeBox=value;
				if(A!=null){A.postOfficeBox.Text=value;}
			}
		}
		public string ExtendedAddress
		{
			get
			{
				return extendedAddress;
			}
			set
			{
				extendedAddress=value;
				if(A!=null){A.extendedAddress.Text=value;}
			}
		}
		public string StreetAddress
		{
			get
			{
				return streetAddress;
			}
			set
			{
				streetAddress=value;
				if(A!=null){A.streetAddress.Text=value;}
			}
		}
		public string PostalCode
		{
			get
			{
				return postalCode;
			}
			set
			{
				postalCode=value;
				if(A!=null){A.postalCode.Text=value;}
			}
		}
		public string City
		{
			get
			{
				return city;
			}
			set
			{
				city=value;
				if(A!=null){A.city.Text=value;}
			}
		}
		public string State
		{
			get
			{
				return state;
			}
			set
			{
				state=value;
				if(A!=null){A.state.Text=value;}
			}
		}
		public string Country
		{
			get
			{
				return country;
			}
			set
			{
				country=value;
				if(A!=null){A.country.Text=value;}
			}
		}
	}
	/// <summary>
	/// View over the card's shared Hashtable; address entries sit under keys ADR1, ADR2 and so on,
	/// alongside other properties.
	/// </summary>
	[Serializable]
	public class Addresses
	{
		Hashtable data=new Hashtable();
		internal Addresses(Hashtable data)
		{
			this.data=data;
		}
		public void Clear()
		{
			// Keys are copied out first because a Hashtable cannot be changed while its keys are
			// being enumerated.
			string[] keys=new string[data.Count];
			data.Keys.CopyTo(keys,0);
			foreach(string s in keys)
			{
				// Nested cards stored under "VCARD" keys are not VCardTextValue, so they are passed over.
				if(!s.StartsWith("VCARD") && ((VCardTextValue)data[s]).Type=="ADR")
				{
					data.Remove(s);
				}
			}
		}
		/// <summary>
		/// Uses the first free ADRn key, so after a gap the new address fills it. Each value is
		/// written through an Address linked to the new VCardAddress, which fills its fields and
		/// parameters.
		/// </summary>
		public void Add(Address A)
		{
			string key;
			int i=1;
			
      while(true)
      {
        key="ADR"+i.ToString();
		if(data[key]==null)
        {
          VCardAddress r=new VCardAddress();
          r.Type="ADR";
          Address ab=new Address(r);
			ab.Types=A.Types;
			ab.City=A.City;
			ab.Country=A.Country;
			ab.ExtendedAddress=A.ExtendedAddress;
			ab.PostalCode=A.PostalCode;
			ab.PostOfficeBox=A.PostOfficeBox;
			ab.State=A.State;
			ab.StreetAddress=A.StreetAddress;
          data[key]=(VCardAddress)r;
          return;
        }
        i++;
      }
			
		}

		//making the addresses variable
		//a foreach enumerator.
		public MyEnumerator GetEnumerator()
		{
			return new MyEnumerator(this);
		}
		
		[Serializable]
		public class MyEnumerator
		{
			Address current;
			int index;
			Addresses Obj;
			public MyEnumerator(Addresses Obj)
			{
				this.Obj=Obj;
				this.current=null;
				this.index=-1;
			}
			public bool MoveNext()
			{
				index++;
				current=Obj[index];
				return current!=null;
			}

			public Address Current{get{return current;}}
		}


		/// <summary>
		/// Counts the unbroken run of ADR1, ADR2 and so on; with ADR1 and ADR3 present it returns
		/// 1.
		/// </summary>
		public int Count
		{
			get
			{
				int i=1;
				while(true)
				{
					string key="ADR"+i;
					if(data[key]==null)
					{
						return i-1;
					}
				
					i++;
				}
			}
		}

		//now make it index based too for easier
		//work with other programming languages
		//because indexers cannot be used sometimes.
		public Address this[int number]
		{
			// The index is zero-based: 0 reads ADR1. Each read returns a new linked Address.
			get
			{
				number++;
				string key="ADR"+number.ToString();
				if(data[key]==null)
				{
					return null;
				}
				return new Address((VCardAddress)data[key]);
			}
			//There are no set methods for now
			//I think that set methods on single elements
			//such as this[0]=A or this[0].Text=A are weird
		}
		public Address GetAddress(int number)
		{
			number++;
			string key="ADR"+number.ToString();
			if(data[key]==null)
			{
				return null;
			}
			return new Address((VCardAddress)data[key]);
		}

		

		/// <summary>
		/// Matches a parameter key such as "HOME". SetTypes stores keys upper-cased and the
		/// Hashtable compares case-sensitively. Enumeration order is not fixed, so with several
		/// matches any one may be returned.
		/// </summary>
		public Address GetAddress(string Type)
		{
			foreach(string key in data.Keys)
			{
				if(!key.StartsWith("VCARD"))
				{
					if(((VCardTextValue)data[key]).Type=="ADR")
					{
						VCardAddress r=((VCardTextValue)data[key]).ToAddress();
						if(r[Type]!=null)
						{
							return new Address(r);
						}
					}
				}
			}
			return null;
		}
	}

	/// <summary>
	/// View over the shared Hashtable for EMAILn entries, with the same numbering, counting and
	/// zero-based indexing as Addresses.
	/// </summary>
	[Serializable]
	public class Emails
	{
		Hashtable data=new Hashtable();
		internal Emails(Hashtable data)
		{
			this.data=data;
		}
		public void Clear()
		{
			string[] keys=new string[data.Count];
			data.Keys.CopyTo(keys,0);
			foreach(string s in keys)
			{
				if(((VCardTextValue)data[s]).Type=="EMAIL")
				{
					data.Remove(s);
				}
			}
		}

		public MyEnumerator GetEnumerator()
		{
			return new MyEnumerator(this);
		}
		[Serializable]
		public class MyEnumerator
		{
			Email current;
			int index;
			Emails Obj;
			public MyEnumerator(Emails Obj)
			{
				this.Obj=Obj;
				this.current=null;
				this.index=-1;
			}
			public bool MoveNext()
			{
				index++;
				current=Obj[index];
				return current!=null;
			}

			public Email Current{get{return current;}}
		}

		/// <summary>
		/// Writes the type list and the address through an Email linked to the new value, under the
		/// first free EMAILn key.
		/// </summary>
		public void Add(Email E)
		{
			string key;
			int i=1;
			
			while(true)
			{
				key="EMAIL"+i.ToString();
				if(data[key]==null)
				{
					VCardTextValue r=new VCardTextValue();
					r.Type="EMAIL";
					Email E2=new Email(r);
					E2.Types=E.Types;
					E2.EmailAddress=E.EmailAddress;
					data[key]=(VCardTextValue)r;
					return;
				}
				i++;
			}
			
		}
		public int Count
		{
			get
			{
				int i=1;
				while(true)
				{
					string key="EMAIL"+i;
					if(data[key]==null)
					{
						return i-1;
					}
				
					i++;
				}
			}
		}

		//now make it index based too for easier
		//work with other programming languages
		//because indexers cannot be used sometimes.
		public Email this[int number]
		{
			get
			{
				number++;
				string key="EMAIL"+number.ToString();
				if(data[key]==null)
				{
					return null;
				}
				return new Email((VCardTextValue)data[key]);
			}
			//There are no set methods for now
			//I think that set methods on single elements
			//such as this[0]=A or this[0].Text=A are weird
		}

		public Email GetEmail(int number)
		{
			number++;
			string key="EMAIL"+number.ToString();
			if(data[key]==null)
			{
				return null;
			}
			return new Email((VCardTextValue)data[key]);
		}

		public Email GetEmail(string Type)
		{
			foreach(string key in data.Keys)
			{
				if(!key.StartsWith("VCARD"))
				{
					if(((VCardTextValue)data[key]).Type=="EMAIL")
					{
						VCardTextValue r=(VCardTextValue)data[key];
						if(r[Type]!=null)
						{
							return new Email(r);
						}
					}
				}
			}
			return null;
		}
	}

	/// <summary>
	/// Editable copy of an e-mail property, written back to the linked value once it is set.
	/// </summary>
	[Serializable]
	public class Email
	{
		VCardTextValue em;
		public Email()
		{
		}
		internal Email(VCardTextValue em)
		{
			emailAddress=em.Text;
			this.em=em;
			types=em.GetTypes();
		}
		internal void SaveTo(VCardTextValue em)
		{
			this.em=em;
			
		}
		public Email(string EmailAddress)
		{
			emailAddress=EmailAddress;
		}
		string types="";
		/// <summary>
		/// Accepts the ";NAME=VALUE" form from GetTypes as well as a comma list; both are split
		/// into SetTypes entries.
		/// </summary>
		public string Types
		{
			get
			{
				return types;
			}
			set
			{
				types=value;
				if(em!=null){em.SetTypes(value.Split(';',','));}
			}
		}
		/// <summary>
		/// Each whole entry is compared, case-insensitively, before the type name is appended.
		/// </summary>
		public void AddType(EmailTypes ET)
		{

			string[] Vals=types.Split(';',',');
			foreach(string s in Vals)
			{
				if(s.ToUpperInvariant()==ET.ToString().ToUpperInvariant())
				{
					return;
				}
			}
			this.types+=","+ET.ToString();
			this.types=types.Trim(new char[]{','});
		}
		public void RemoveType(EmailTypes ET)
		{
			string[] Vals=types.Split(';',',');
			this.types="";
			foreach(string s in Vals)
			{
				if(s!="" && s.ToUpperInvariant()!=ET.ToString().ToUpperInvariant())
				{
					this.types+=","+s;
				}
			}
			this.types=types.Trim(new char[]{','});
		}
		string emailAddress="";
		/// <summary>
		/// Whitespace is trimmed on read; the stored and linked value keep whatever was assigned.
		/// </summary>
		public string EmailAddress
		{
			get
			{
				//Trim the email
				//this seems more efficient than in the parser
				if(emailAddress!=null)
				{return emailAddress.Trim();}
				return null;
			}
			set
			{
				emailAddress=value;
				if(em!=null){em.Text=value;}
			}
		}
	}
	/// <summary>
	/// Editable list of organization tiers. Name, Department and the indexer rebuild the linked
	/// VCardOrganization after each change.
	/// </summary>
	[Serializable]
	public class Organization
	{
		VCardOrganization o;
		ArrayList values=new ArrayList();

		public Organization()
		{
		}
		internal Organization(VCardOrganization vco)
		{
			o=vco;
		}
		internal void SaveTo(VCardOrganization vco)
		{
			o=vco;
		}

		/// <summary>
		/// Create the organization file. Use array indices 0=OrganizationName,
		/// 1=departmentName
		/// </summary>
		public Organization(string[] Tiers)
		{
			foreach(string s in Tiers)
			{
				values.Add(s);
			}
		}
		/// <summary>
		/// Replaces all of the linked tiers with fresh values built from the strings; does nothing
		/// when no organization is linked.
		/// </summary>
		private void Save()
		{
			if(o==null){return;}
			ArrayList AL=new ArrayList();
			foreach(string s in values)
			{
				AL.Add(new VCardTextValue(s,null));
			}
			o.values=(VCardTextValue[])AL.ToArray(typeof(VCardTextValue));
		}
		public ArrayList Values
		{
			get
			{
				return values;
			}
			set
			{
				this.values=value;
			}

		}
		/// <summary>
		/// The organization name tier i.e. 0
		/// </summary>
		public string Name
		{
			get
			{
				if(values.Count<1){return "";}
				return (string)values[0];
			}
			// Assigning the Values list or using the string-array constructor does not call Save;
			// only these setters do.
			set
			{
				if(values.Count<1)
				{
					values.Add(value);
				}
				else
				{
					values[0]=value;
				}
				Save();
			}
		}
		/// <summary>
		/// The department name tier i.e. 1
		/// </summary>
		public string Department
		{
			get
			{
				if(values.Count<2){return "";}
				return (string)values[1];
			}
			set
			{
				// Department is tier 1, so an empty tier 0 is added first when the list is empty.
				if(values.Count<2)
				{
					if(values.Count<1)
					{values.Add("");}
					values.Add(value);
				}
				else
				{
					values[1]=value;
				}
				Save();
			}
		}
		public string this[int number]
		{
			get
			{
				if(values.Count<number+1){return "";}
				return (string)values[number];
			}
			set
			{
				if(values.Count<number+1)
				{
					// Pads with empty tiers up to the index; with one tier, setting index 3 adds
					// two empty tiers and then the value.
					while(values.Count<number)
					{
						values.Add("");
					}
					values.Add(value);
				}
				else
				{
					values[number]=value;
				}
				Save();
			}
		}
	}

	/// <summary>
	/// Editable copy of a telephone property, linked and written back in the same way as Email.
	/// </summary>
	[Serializable]
	public class Telephone
	{
		VCardTextValue tel;
		public Telephone()
		{
		}
		internal Telephone(VCardTextValue tel)
		{
			telNumber=(string)tel.Text;
			this.tel=tel;
			types=tel.GetTypes();
		}
		internal void SaveTo(VCardTextValue tel)
		{
			this.tel=tel;
			
		}
		public Telephone(string TelephoneNumber)
		{
			this.telNumber=TelephoneNumber;
		}
		string types="";
		public string Types
		{
			get
			{
				return types;
			}
			set
			{
				types=value;
				if(tel!=null){tel.SetTypes(value.Split(';',','));}
			}
		}
		/// <summary>
		/// As in Email, each whole entry is compared case-insensitively before the type is
		/// appended.
		/// </summary>
		public void AddType(TelephoneTypes TT)
		{

			string[] Vals=types.Split(';',',');
			foreach(string s in Vals)
			{
				if(s.ToUpperInvariant()==TT.ToString().ToUpperInvariant())
				{
					return;
				}
			}
			this.types+=","+TT.ToString();
			this.types=types.Trim(new char[]{','});
		}
		public void RemoveType(TelephoneTypes TT)
		{
			string[] Vals=types.Split(';',',');
			this.types="";
			foreach(string s in Vals)
			{
				if(s!="" && s.ToUpperInvariant()!=TT.ToString().ToUpperInvariant())
				{
					this.types+=","+s;
				}
			}
			this.types=types.Trim(new char[]{','});
		}
		string telNumber="";
		public string TelephoneNumber
		{
			get
			{
				return telNumber;
			}
			set
			{
				telNumber=value;
				if(tel!=null){tel.Text=value;}
			}
		}
	}
}
