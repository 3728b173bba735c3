namespace EvbeDex.Common.TNEF {
    /// <summary>
    /// Constants for the MAPI Types Values
    /// </summary>
    public enum MapiTypes {
        /// <summary>
        /// These codes fill the low 16 bits of a MAPI property tag. Each code decides how many
        /// bytes a value takes and how they are read, so changing a number changes how every
        /// property of that type is decoded.
        /// </summary>
        UnspecifiedType = 0, //Type is unspecified.
        NullType = 1,        //A null value. This type is useful for some forms that require  null placeholder values.
        ShortType = 2,       //A 2 byte  signed integer (shortint).
        IntType = 3,         //A 4 byte signed integer (longint).
        FloatType = 4,       //A floating point number ( 4 bytes).
        DoubleType = 5,      //A floating point number ( 8 bytes).
        CurrencyType = 6,    //A signed 64-bit integer. The decimal point is assumed to be located four places from the right.
        /// <summary>
        /// For example, 1.5 is noon on 31 December 1899.
        /// </summary>
        ApptimeType = 7,     //A floating point number representing a date. This number specifies the  integer number of days that have passed since December 30, 1899 as well as the fractional parts of a 24 hour day that has passed.
        ErrorType = 10,      //A 32-bit error value. The unreserved bits can be used to pass additional information.
        BooleanType = 11,    //A 16 bit Boolean value (zero is false; otherwise, true).
        ObjectType = 13,     //An embedded object in a property.
        Int8byteType = 20,   //An eight byte signed integer.
        StringType = 30,     //A null terminiated 8 bit character array.
        UnicodeStringType = 31,   //A null terminiated 16 bit character array.
        /// <summary>
        /// 64 is 0x40.
        /// </summary>
        SystimeType = 64,         //A 64 bit integer (low/high 32 bit ints).
        /// <summary>
        /// 72 is 0x48.
        /// </summary>
        ClsidType = 72,           //A GUID with Size Field.
        /// <summary>
        /// 258 is 0x102. It is the only code above 0xFF, so storing the type in a single byte would
        /// truncate it.
        /// </summary>
        BinaryType = 258,         //A counted byte array
    }

    /// <summary>
    /// Different parts of the TNEF stream
    /// </summary>
    public enum TnefLevels {
        /// <summary>
        /// These are the two level values tested against a stream attribute. Any other value
        /// belongs to neither level.
        /// </summary>
        Message = 0x01,
        Attachment = 0x02
    }

    /// <summary>
    /// Constants for the MAPI properties
    /// </summary>
    public enum TnefNames {
        /// <summary>
        /// Each value is only the identifier part of a stream attribute. The members fall into
        /// three groups: values below 0x10, the 0x8000 range and the 0x9000 range. Because there
        /// are gaps in each group, an attribute value may match no member.
        /// </summary>
        Owner = 0x00000000,
        SentFor = 0x00000001,
        Delegate = 0x00000002,
        DateStart = 0x00000006,
        DateEnd = 0x00000007,
        OwnerAppointmentID = 0x00000008,
        RequestRequested = 0x00000009,
        From = 0x00008000,
        Subject = 0x00008004,
        DateSent = 0x00008005,
        DateReceived = 0x00008006,
        MessageStatus = 0x00008007,
        MessageClass = 0x00008008,
        MessageID = 0x00008009,
        ParentID = 0x0000800a,
        ConversationID = 0x0000800b,
        Body = 0x0000800c,
        Priority = 0x0000800d,
        AttachmentData = 0x0000800F,
        AttachmentFilename = 0x00008010,
        AttachmentMetaFile = 0x00008011,
        AttachmentCreateDate = 0x00008012,
        AttachmentModifyDate = 0x00008013,
        DateModify = 0x00008020,
        AttachmentTransportFilename = 0x00009001,
        AttachmentRenderingData = 0x00009002,
        MapiProperties = 0x00009003,
        Recipients = 0x00009004,
        Attachment = 0x00009005,
        TnefVersion = 0x00009006,
        OemCodePage = 0x00009007,
        OriginalMessageClass = 0x00009008
    }

    /// <summary>
    /// Constants for the TNEF Type Values
    /// </summary>
    public enum TnefTypes {
        /// <summary>
        /// MaxType (0x09) sits past the last real type code, so it can serve as an upper bound when
        /// checking a type code.
        /// </summary>
        TriplesType = 0x00,
        StringType = 0x01,
        TextType = 0x02,
        DateType = 0x03,
        ShortType = 0x04,
        LongType = 0x05,
        ByteType = 0x06,
        WordType = 0x07,
        DwordType = 0x08,
        MaxType = 0x09
    }
}
