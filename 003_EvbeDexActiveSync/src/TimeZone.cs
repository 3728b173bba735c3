/*
 * Converts a time zone between its fields and a base64 string that holds a fixed 172-byte
 * little-endian record. The record is a bias, a 32-character UTF-16 standard name, a 16-byte date
 * of eight 16-bit parts and a standard bias, then the same name, date and bias for daylight time.
 * FromB64String reads the parts in that order and ToB64String writes them in the same order,
 * padding or cutting each name to exactly 32 characters so that the offsets line up. Both methods
 * must keep the same field order and sizes; a change to one needs the same change to the other.
 */
using System;
using System.Text;
using System.IO;

namespace EvbeDex.ActiveSync
{
    public class TimeZone
    {
        public int Bias;
        public string StandardName;
        /// <summary>
        /// Both boundaries start as new objects with every part 0, so a new instance needs only its
        /// two names set before ToB64String.
        /// </summary>
        public TimeZoneBoundary StandardDate = new TimeZoneBoundary();
        public int StandardBias;
        public string DaylightName;
        public TimeZoneBoundary DaylightDate = new TimeZoneBoundary();
        public int DaylightBias;

        /// <summary>
        /// Throws FormatException for text that is not base64. Any decoded buffer shorter than 172
        /// bytes makes a later ReadInt16 or ReadInt32 throw EndOfStreamException, and bytes beyond
        /// 172 are ignored.
        /// </summary>
        public static TimeZone FromB64String(string b64)
        {
            TimeZone tz = new TimeZone();
            Byte[] buffer = Convert.FromBase64String(b64);
            MemoryStream ms = new MemoryStream(buffer);
            BinaryReader br = new BinaryReader(ms); 
            tz.Bias = br.ReadInt32();
            // All 64 bytes are decoded, so the trailing \0 padding stays in StandardName.
            // WriteName pads it back to the same 32 characters, so a read followed by a write
            // gives back the same name bytes.
            tz.StandardName = Encoding.Unicode.GetString(br.ReadBytes(64));
            tz.StandardDate = ReadSystemTime(br);
            tz.StandardBias = br.ReadInt32();
            tz.DaylightName = Encoding.Unicode.GetString(br.ReadBytes(64));
            tz.DaylightDate = ReadSystemTime(br);
            tz.DaylightBias = br.ReadInt32();

            return tz;
        }

        /// <summary>
        /// StandardName and DaylightName must be non-null, because WriteName reads name.Length.
        /// </summary>
        public string ToB64String()
        {
            using (MemoryStream ms = new MemoryStream())
            {
                using (BinaryWriter bw = new BinaryWriter(ms))
                {
                    bw.Write(Bias);
                    WriteName(bw, StandardName);
                    WriteSystemTime(bw, StandardDate);
                    bw.Write(StandardBias);
                    WriteName(bw, DaylightName);
                    WriteSystemTime(bw, DaylightDate);
                    bw.Write(DaylightBias);
                    // ToArray runs after all seven parts are written, inside both using blocks.
                    return Convert.ToBase64String(ms.ToArray());
                }
            }
        }

        /// <summary>
        /// Reads eight little-endian 16-bit parts in the order year, month, dayofweek, day, hour,
        /// minute, second, milliseconds, and sign-extends each into an int.
        /// </summary>
        private static TimeZoneBoundary ReadSystemTime(BinaryReader br)
        {
            TimeZoneBoundary tzb = new TimeZoneBoundary();
            tzb.year = br.ReadInt16();
            tzb.month = br.ReadInt16();
            tzb.dayofweek = br.ReadInt16();
            tzb.day = br.ReadInt16();
            tzb.hour = br.ReadInt16();
            tzb.minute = br.ReadInt16();
            tzb.second = br.ReadInt16();
            tzb.milliseconds = br.ReadInt16();
            return tzb;
        }

        /// <summary>
        /// Writes the parts in the same order that ReadSystemTime reads them. Each int is cast to
        /// 16 bits, so in the default unchecked context only its low 16 bits are kept; for example
        /// 70000 is written as 4464.
        /// </summary>
        private static void WriteSystemTime(BinaryWriter bw, TimeZoneBoundary tzb)
        {
            bw.Write((UInt16)tzb.year);
            bw.Write((UInt16)tzb.month);
            bw.Write((UInt16)tzb.dayofweek);
            bw.Write((UInt16)tzb.day);
            bw.Write((UInt16)tzb.hour);
            bw.Write((UInt16)tzb.minute);
            bw.Write((UInt16)tzb.second);
            bw.Write((UInt16)tzb.milliseconds);
        }

        /// <summary>
        /// Writes the name as a 32 character string with 0 padding.
        /// </summary>
        private static void WriteName(BinaryWriter bw, string name)
        {
            // Example: a 40-character name keeps its first 32 characters, and a 10-character name
            // gets 22 \0 characters appended. In both cases Encoding.Unicode emits 64 bytes, which
            // matches the ReadBytes(64) in FromB64String.
            if (name.Length > 32)
                name = name.Substring(0, 32);
                        
            while(name.Length < 32)
                name += "\0";

            bw.Write(Encoding.Unicode.GetBytes(name));
        }
    }

    /// <summary>
    /// Eight date parts that ReadSystemTime and WriteSystemTime copy to and from the binary record;
    /// all start at 0.
    /// </summary>
    public class TimeZoneBoundary
    {
        public int year;
        public int month;
        public int dayofweek;
        public int day;
        public int hour;
        public int minute;
        public int second;
        public int milliseconds;
    }
}
