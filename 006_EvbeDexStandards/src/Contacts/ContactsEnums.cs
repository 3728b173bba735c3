namespace EvbeDex.Standards.Contacts
{
  /// <summary>Class containing the different types of addresses that can be set on the <see cref="T:EvbeDex.Standards.Contacts.IVCard" /></summary>
  public enum AddressTypes
  {
    /// <summary>Domestic Address</summary>
    Dom,
    /// <summary>International Address</summary>
    Intl,
    /// <summary>
    /// Members hold single values, not flags, so one field can keep only one address type.
    /// </summary>
    Postal,
    Parcel,
    /// <summary>Home Address</summary>
    Home,
    /// <summary>Work Address</summary>
    Work,
    /// <summary>Preferred Address</summary>
    Pref,
  }

  /// <summary>Class containing the different types of email addresses that can be set on the <see cref="T:EvbeDex.Standards.Contacts.IVCard" /></summary>
  public enum EmailTypes
  {
    /// <summary>Declare that the email is an Internet-style email</summary>
    Internet,
    /// <summary>Declare that the email is an x.400-style email</summary>
    x400,
    /// <summary>Declare this email is the preferred email address</summary>
    Pref,
  }

  /// <summary>Class containing the different types of telephone numbers that can be set on the <see cref="T:EvbeDex.Standards.Contacts.IVCard" /></summary>
  public enum TelephoneTypes
  {
    /// <summary>Associated with a residence</summary>
    Home,
    /// <summary>Associated with a phone with answering machine or voicemail</summary>
    Msg,
    /// <summary>Associated with the place of work (also fax)</summary>
    Work,
    /// <summary>Indicates the preferred number (work preferred)</summary>
    Pref,
    /// <summary>
    /// Values are not powers of two, so combining types with bitwise OR yields another member or an
    /// undefined value.
    /// </summary>
    Voice,
    /// <summary>Associated with a cellular or mobile phone</summary>
    Cell,
    Video,
    /// <summary>Associated with a Pager</summary>
    Pager,
    /// <summary>Associated with a modem connection (also fax)</summary>
    BBS,
    Modem,
    /// <summary>Associated with a car phone</summary>
    Car,
    /// <summary>
    /// Values count up from zero in declared order; adding members other than at the end renumbers
    /// any stored numbers.
    /// </summary>
    ISDN,
    PCS,
  }
}
