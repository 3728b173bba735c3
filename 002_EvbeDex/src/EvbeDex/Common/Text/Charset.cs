namespace EvbeDex.Common.Text {
    /// <summary>
    /// Enumeration of all the supported encodings
    /// </summary>
    /// <remarks>
    /// Do not change the order of these because the order matches up to an index that is used in various other classes and code.
    /// </remarks>
    public enum Charset {
        /// <summary>
        /// None is 0, the default value of an uninitialised Charset field, so a field that was
        /// never set reads as None.
        /// </summary>
        None,
        Iso_8859_1,
        Iso_8859_2,
        Iso_8859_3,
        Iso_8859_4,
        Iso_8859_5,
        Iso_8859_6,
        Iso_8859_7,
        Iso_8859_8,
        Iso_8859_9,
        Iso_8859_10,
        Iso_8859_11,
        /// <summary>
        /// Iso_8859_12 has no member, so from here the enum value no longer equals the ISO part
        /// number. Iso_8859_13 is 12.
        /// </summary>
        Iso_8859_13,
        Iso_8859_14,
        Iso_8859_15,
        Windows_1250,
        Windows_1251,
        Windows_1252,
        Windows_1253,
        Windows_1254,
        Windows_1255,
        Windows_1256,
        Windows_1257,
        Windows_1258,
        Koi8_R,
    }
}
