/*
 * Builds sorted arrays of TimeZoneInfo from the Windows registry, from an XML file or from an XML
 * resource embedded in the assembly, and writes arrays back to XML in the element layout the XML
 * reader parses. The embedded list is parsed once and cached, and every lookup here searches it.
 * GetValidTimeZone finds a zone by Index, GetCurrentTimeZone matches the machine's Windows
 * settings against the list, and the string helpers at the end turn a comma-separated list of
 * indexes into current local times or hour offsets. Registry data is read by copying the binary
 * TZI value into a struct laid out like those bytes.
 */
using Microsoft.Win32;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.XPath;
using System.Xml;
using System.Text;
using System.IO;
using System.Collections;
using System.Reflection;
using System.Globalization;

namespace EvbeDex.Common.TimeZone
{
    /// <summary>Class to contain timezone information that retrieved from different sources</summary>
    public sealed class TimeZoneImporter
    {
        /// <summary>
        /// Cache filled by the first successful ImportDefaults. Later calls return this same array
        /// instance, so callers that change its elements or order change them for everyone.
        /// </summary>
        private static TimeZoneInfo[] _defaults;

        #region Enumerations
		// ncrunch: no coverage start
        /// <summary>Whether a time zone is standard or daylight</summary>
        internal enum TimeZoneID
        {
            /// <summary>Timezone hasn't been identified</summary>
            Unknown = 0,
            /// <summary>Non-daylights savings time</summary>
            Standard = 1,
            /// <summary>Daylights savings time</summary>
            Daylight = 2,
            /// <summary>Invalid timezone</summary>
            Invalid = -1
        }
        // ncrunch: no coverage end
        #endregion

        [DllImport("kernel32.dll", ExactSpelling = true)]
        private static extern TimeZoneID GetTimeZoneInformation(out WindowsTimeZoneInformation tzi);

		// Time zone configuration information returned by the Windows API
		// ncrunch: no coverage start
		[StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
        internal struct WindowsTimeZoneInformation
        {
            public int bias;
            /// <summary>
            /// Stored inline as a fixed block of 32 UTF-16 characters because the struct's CharSet
            /// is Unicode. Field order and sizes must match the native structure that
            /// GetTimeZoneInformation writes.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string standardName;
            public WindowsSystemTime standardDate;
            public int standardBias;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string daylightName;
            public WindowsSystemTime daylightDate;
            public int daylightBias;
        }
		// ncrunch: no coverage end

		// Windows data structure containing regional time information
		// ncrunch: no coverage start
		[StructLayout(LayoutKind.Sequential, Pack=2)]
        internal struct WindowsSystemTime
        {
            /// <summary>
            /// Eight 16-bit fields, 16 bytes in all, which are passed unchanged into the
            /// RecurrencePattern constructors.
            /// </summary>
            public short wYear;
            public short wMonth;
            public short wDayOfWeek;
            public short wDay;
            public short wHour;
            public short wMinute;
            public short wSecond;
            public short wMilliseconds;
        }
		// ncrunch: no coverage end

		// Format in which Windows stores time zone information in the registry ("TZI" value)
		// ncrunch: no coverage start
		[StructLayout(LayoutKind.Sequential, Pack=2)]
        internal struct WindowsTimeZoneRegistryFormat
        {
            /// <summary>
            /// Field order follows the TZI byte layout: three 32-bit biases, then two 16-byte
            /// dates, for 12 + 32 = 44 bytes. Fill accepts a TZI value only when its length equals
            /// this struct's marshalled size, so adding or reordering fields changes what is
            /// parsed.
            /// </summary>
            public int Bias;
            public int StandardBias;
            public int DaylightBias;
            public WindowsSystemTime StandardDate;
            public WindowsSystemTime DaylightDate;
        }
		// ncrunch: no coverage end

        private TimeZoneImporter()
        {
            
        }

        /// <summary>Retrieves from the registry a time zone list</summary>
        /// <returns>Time zone list</returns>
        public static TimeZoneInfo[] ImportFromRegistry()
        {
            ArrayList results = new ArrayList();
            // Opens the time zone list read-only; each subkey name is one Windows time zone.
            RegistryKey zoneKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Time Zones");
            // enumerate over timezones in registry
            
            foreach(string keyName in zoneKey.GetSubKeyNames())
            {
                // Each subkey becomes one zone. A missing or wrongly sized TZI value still yields
                // an entry, with zero biases and all-zero patterns, as Fill shows.
                RegistryKey subKey = zoneKey.OpenSubKey(keyName);
                TimeZoneInfo zone = Fill(subKey);

                subKey.Close();
                results.Add(zone);
            }
            zoneKey.Close();

            // Orders the zones by TimeZoneInfo's own comparison, the same ordering ImportFromXml
            // applies.
            results.Sort();
            return (TimeZoneInfo[])results.ToArray(typeof(TimeZoneInfo));
        }

        /// <summary>
        /// Exports the time zones to a file
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        /// <param name="timeZones">The time zones.</param>
        public static void ExportToXml(string fileName, TimeZoneInfo[] timeZones)
        {
            XmlTextWriter writer = null;
            try
            {
                // The writer creates or overwrites fileName. The finally block closes it even when
                // a write throws, which can leave a partial file behind.
                writer = new XmlTextWriter(fileName, Encoding.UTF8);
                writer.Formatting = Formatting.Indented;
                writer.WriteStartDocument();
                writer.WriteStartElement("TimeZones");

                foreach (TimeZoneInfo timeZone in timeZones)
                {
                    writer.WriteStartElement("TimeZone");
                    // Numbers use the invariant culture so the file reads back identically under
                    // ImportFromXml on any machine locale. Patterns that report IsEmpty are left
                    // out, and ImportFromXml then keeps the property's default.
                    writer.WriteElementString("Index", timeZone.Index.ToString(CultureInfo.InvariantCulture));
                    writer.WriteElementString("DisplayName", timeZone.DisplayName);
                    writer.WriteElementString("Bias", timeZone.Bias.ToString(CultureInfo.InvariantCulture));
                    writer.WriteElementString("StandardName", timeZone.StandardName);
                    writer.WriteElementString("StandardBias", timeZone.BiasStandard.ToString(CultureInfo.InvariantCulture));
                    if (!timeZone.StandardPattern.IsEmpty())
                        writer.WriteElementString("StandardPattern", timeZone.StandardPattern.ToString());
                    writer.WriteElementString("DaylightName", timeZone.DaylightName);
                    writer.WriteElementString("DaylightBias", timeZone.BiasDaylight.ToString(CultureInfo.InvariantCulture));
                    if (!timeZone.DaylightPattern.IsEmpty())
                        writer.WriteElementString("DaylightPattern", timeZone.DaylightPattern.ToString());
                    writer.WriteEndElement();
                }

                writer.WriteEndElement();
                writer.WriteEndDocument();

            }
			// ncrunch: no coverage start
			finally
            {
                if (writer != null)
                    writer.Close();
            }
			// ncrunch: no coverage end
        }

        // DataStream parser method
        private static TimeZoneInfo[] ImportFromXml(Stream dataStream)
        {
            ArrayList results = new ArrayList();

            XmlReaderSettings settings = new XmlReaderSettings();
            // DTDs are ignored and no resolver is set, so parsing never fetches external entities
            // or referenced documents.
            settings.DtdProcessing = DtdProcessing.Ignore;
            settings.XmlResolver = null;
            XPathDocument doc = new XPathDocument(XmlReader.Create(new StreamReader(dataStream), settings));
            XPathNavigator nav = doc.CreateNavigator();
            nav.MoveToRoot();
            nav.MoveToFirstChild();
            // Each TimeZone element under the TimeZones root becomes one zone. The compiled
            // string(...) expressions return an empty string rather than null for an absent child,
            // so each field is tested by its length.
            XPathNodeIterator iterator = nav.Select("/TimeZones/TimeZone");
            XPathExpression exprIndex = nav.Compile("string(Index/text())");
            XPathExpression exprDisplayName = nav.Compile("string(DisplayName/text())");
            XPathExpression exprBias = nav.Compile("string(Bias/text())");
            XPathExpression exprStandardName = nav.Compile("string(StandardName/text())");
            XPathExpression exprStandardBias = nav.Compile("string(StandardBias/text())");
            XPathExpression exprStandardPattern = nav.Compile("string(StandardPattern/text())");
            XPathExpression exprDaylightName = nav.Compile("string(DaylightName/text())");
            XPathExpression exprDaylightBias = nav.Compile("string(DaylightBias/text())");
            XPathExpression exprDaylightPattern = nav.Compile("string(DaylightPattern/text())");

            if (iterator == null)
                throw new FormatException("XML file is not in proper format");

            while (iterator.MoveNext())
            {
                string strIndex = (string)iterator.Current.Evaluate(exprIndex);
                string strDisplayName = (string)iterator.Current.Evaluate(exprDisplayName);
                string strBias = (string)iterator.Current.Evaluate(exprBias);
                string strStandardName = (string)iterator.Current.Evaluate(exprStandardName);
                string strStandardBias = (string)iterator.Current.Evaluate(exprStandardBias);
                string strStandardPattern = (string)iterator.Current.Evaluate(exprStandardPattern);
                string strDaylightName = (string)iterator.Current.Evaluate(exprDaylightName);
                string strDaylightBias = (string)iterator.Current.Evaluate(exprDaylightBias);
                string strDaylightPattern = (string)iterator.Current.Evaluate(exprDaylightPattern);

                TimeZoneInfo zone = new TimeZoneInfo();
				// Index has no emptiness check, so an absent or non-numeric Index makes
				// Convert.ToInt32 throw FormatException and the whole import fails.
				zone.Index = Convert.ToInt32(strIndex, CultureInfo.InvariantCulture);
                zone.DisplayName = strDisplayName;
                // Empty fields are skipped so the values TimeZoneInfo's constructor set remain.
                // For example, a zone without DaylightPattern keeps its initial pattern.
                if (strBias != null && strBias.Length > 0)
                    zone.Bias = Convert.ToInt32(strBias, CultureInfo.InvariantCulture);
                if (strStandardName != null && strStandardName.Length > 0)
                    zone.StandardName = strStandardName;
                // The pattern text is the form that RecurrencePattern.ToString writes in
                // ExportToXml, read back by RecurrencePattern.Parse.
                if (strStandardPattern != null && strStandardPattern.Length > 0)
                    zone.StandardPattern = TimeZoneInfo.RecurrencePattern.Parse(strStandardPattern);
                if (strStandardBias != null && strStandardBias.Length > 0)
                    zone.BiasStandard = Convert.ToInt32(strStandardBias, CultureInfo.InvariantCulture);
                if (strDaylightName != null && strDaylightName.Length > 0)
                    zone.DaylightName = strDaylightName;
                if (strDaylightBias != null && strDaylightBias.Length > 0)
                    zone.BiasDaylight = Convert.ToInt32(strDaylightBias, CultureInfo.InvariantCulture);
                if (strDaylightPattern != null && strDaylightPattern.Length > 0)
                    zone.DaylightPattern = TimeZoneInfo.RecurrencePattern.Parse(strDaylightPattern);

                results.Add(zone);
            }

            // Sorted the same way as ImportFromRegistry, so both sources give the same order.
            results.Sort();
            return (TimeZoneInfo[])results.ToArray(typeof(TimeZoneInfo));
        }

        /// <summary>Imports the time zone information from the embedded resource</summary>
        /// <returns>Time zone list</returns>
        public static TimeZoneInfo[] ImportDefaults()
        {
            // Returns the cached array after the first successful load. If loading throws,
            // _defaults stays null and the next call tries again.
            if (_defaults != null)
                return _defaults;

            TimeZoneInfo[] returnValue = null;
            Stream stream = null;
            try
            {
                Assembly assembly = Assembly.GetExecutingAssembly();
                // The resource name is resolved against the namespace of the TimeZoneInfo type, so
                // the embedded file must sit under that namespace with the name timezones.xml.
                stream = assembly.GetManifestResourceStream(typeof(EvbeDex.Common.TimeZone.TimeZoneInfo) ,"timezones.xml");
                returnValue = ImportFromXml(stream);
                Array.Sort<TimeZoneInfo>(returnValue);
                _defaults = returnValue;
            }
			// ncrunch: no coverage start
			finally
            {
                if (stream != null) stream.Close();
            }
			// ncrunch: no coverage end
            return returnValue;
        }

        /// <summary>
        /// Parser method that imports an XML file with timezone settings
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        /// <returns></returns>
        public static TimeZoneInfo[] ImportFromXml(string fileName)
        {
			// ncrunch: no coverage start
            TimeZoneInfo[] returnValue = null;
            FileStream dataStream = null;

            try
            {
                // Opened read-only. The stream is closed in finally whether parsing succeeds or
                // throws, and any exception reaches the caller.
                dataStream = new FileStream(fileName, FileMode.Open, FileAccess.Read);
                returnValue = ImportFromXml(dataStream);
            }
            finally
            {
                if (dataStream != null) dataStream.Close();
            }
            return returnValue;
			// ncrunch: no coverage end
        }

        internal static TimeZoneInfo Fill(RegistryKey timeZoneRegistryKey)
        {
            TimeZoneInfo result = new TimeZoneInfo();

			WindowsTimeZoneRegistryFormat timeZoneRegistryFormat;
			// ncrunch: no coverage start
			timeZoneRegistryFormat = new WindowsTimeZoneRegistryFormat();
            // When Display, Dlt or Std is absent, the key's full registry path is used as the name
            // instead; a missing Index becomes 0.
            result.DisplayName = (string)timeZoneRegistryKey.GetValue("Display", timeZoneRegistryKey.Name);
            result.DaylightName = (string)timeZoneRegistryKey.GetValue("Dlt", timeZoneRegistryKey.Name);
            result.StandardName = (string)timeZoneRegistryKey.GetValue("Std", timeZoneRegistryKey.Name);
            result.Index = (int)timeZoneRegistryKey.GetValue("Index", 0);
			// ncrunch: no coverage end
            byte[] obj = (byte[])timeZoneRegistryKey.GetValue("TZI");
			// ncrunch: no coverage start
			if (obj != null && obj.Length == Marshal.SizeOf(typeof(WindowsTimeZoneRegistryFormat)))
			{
				// The byte array is pinned so the garbage collector cannot move it while
				// PtrToStructure copies the 44 bytes out; the handle is freed right after.
				GCHandle ptr = GCHandle.Alloc(obj, GCHandleType.Pinned);
				IntPtr objPtr = ptr.AddrOfPinnedObject();

				// PtrToStructure reads the fields in declaration order with Pack=2. The biases sit
				// at offsets 0, 4 and 8, StandardDate at 12 and DaylightDate at 28.
				timeZoneRegistryFormat = (WindowsTimeZoneRegistryFormat)Marshal.PtrToStructure(objPtr, typeof(WindowsTimeZoneRegistryFormat));
				ptr.Free();
			}
			// ncrunch: no coverage end
            result.Bias = timeZoneRegistryFormat.Bias;
            result.BiasStandard = timeZoneRegistryFormat.StandardBias;
            result.BiasDaylight = timeZoneRegistryFormat.DaylightBias;

            // If the TZI value was absent or had the wrong length, timeZoneRegistryFormat is still
            // the zero-initialised struct. In that case the biases are 0 and both patterns are
            // built from eight zeros.
            result.StandardPattern = new TimeZoneInfo.RecurrencePattern(timeZoneRegistryFormat.StandardDate.wYear, 
                                                            timeZoneRegistryFormat.StandardDate.wMonth, 
                                                            timeZoneRegistryFormat.StandardDate.wDayOfWeek, 
                                                            timeZoneRegistryFormat.StandardDate.wDay, 
                                                            timeZoneRegistryFormat.StandardDate.wHour, 
                                                            timeZoneRegistryFormat.StandardDate.wMinute, 
                                                            timeZoneRegistryFormat.StandardDate.wSecond, 
                                                            timeZoneRegistryFormat.StandardDate.wMilliseconds);
            result.DaylightPattern = new TimeZoneInfo.RecurrencePattern(timeZoneRegistryFormat.DaylightDate.wYear, 
                                                             timeZoneRegistryFormat.DaylightDate.wMonth, 
                                                             timeZoneRegistryFormat.DaylightDate.wDayOfWeek, 
                                                             timeZoneRegistryFormat.DaylightDate.wDay, 
                                                             timeZoneRegistryFormat.DaylightDate.wHour, 
                                                             timeZoneRegistryFormat.DaylightDate.wMinute, 
                                                             timeZoneRegistryFormat.DaylightDate.wSecond, 
                                                             timeZoneRegistryFormat.DaylightDate.wMilliseconds);

            return result;
        }

        /// <summary>Retrieves current time zone information</summary>
        /// <returns>A TimeZoneInfo object containing current timezone information.</returns>
        public static TimeZoneInfo GetCurrentTimeZone()
        {
            TimeZoneInfo returnValue = null;
            try
            {
                WindowsTimeZoneInformation info;

                // Only the filled struct is used; the TimeZoneID return value is discarded.
                GetTimeZoneInformation(out info);
				foreach (TimeZoneInfo timeZone in ImportDefaults())
				{
					// A default zone matches when its bias and both transition patterns equal the
					// machine's. Each of the standard and daylight biases must also match, unless
					// that zone's pattern for it is all zeros. The first match in the sorted list
					// wins.
					if (timeZone.Bias == info.bias 
						&& timeZone.DaylightPattern == new TimeZoneInfo.RecurrencePattern(info.daylightDate.wYear, 
						                                                                  info.daylightDate.wMonth, 
						                                                                  info.daylightDate.wDayOfWeek, 
						                                                                  info.daylightDate.wDay, 
						                                                                  info.daylightDate.wHour, 
						                                                                  info.daylightDate.wMinute, 
						                                                                  info.daylightDate.wSecond,
																						  info.daylightDate.wMilliseconds)
						&& (timeZone.BiasDaylight == info.daylightBias
						    || timeZone.DaylightPattern == new TimeZoneInfo.RecurrencePattern(0, 0, 0, 0, 0, 0, 0, 0))
						&& timeZone.StandardPattern == new TimeZoneInfo.RecurrencePattern(info.standardDate.wYear, 
						                                                                  info.standardDate.wMonth, 
						                                                                  info.standardDate.wDayOfWeek, 
						                                                                  info.standardDate.wDay, 
						                                                                  info.standardDate.wHour, 
						                                                                  info.standardDate.wMinute, 
						                                                                  info.standardDate.wSecond,
																						  info.standardDate.wMilliseconds)
						&& (timeZone.BiasStandard == info.standardBias
						    || timeZone.StandardPattern == new TimeZoneInfo.RecurrencePattern(0, 0, 0, 0, 0, 0, 0, 0)))
					{
						returnValue = timeZone;
						break;
					}
				}
            }
			// ncrunch: no coverage start Cannot reliably generate exception in advance
			catch (Exception ex)
			{
				// Any failure in the native call or in loading the defaults is swallowed here, and
				// the method falls through to the fallback below.
				string message = ex.Message;
			}
			// ncrunch: no coverage end

			if (returnValue == null)
			{
				foreach(TimeZoneInfo timeZone in ImportDefaults())
				{
                    // Fallback when nothing matched or an exception occurred: the zone whose Index
                    // is 35. The loop does not stop at the first hit, so if several entries share
                    // that index the last one wins, and if none has it the result is null.
                    if(timeZone.Index == 35)
                        returnValue = timeZone;
				}
			}
            return returnValue;
        }

        /// <summary>
        /// Gets the valid time zone.
        /// </summary>
        /// <param name="desiredTimeZoneIndex">Index of the desired time zone.</param>
        /// <param name="returnCurrentTimeZoneOnError">if set to <c>true</c> [return current time zone on error].</param>
        /// <returns></returns>
        public static TimeZoneInfo GetValidTimeZone(int desiredTimeZoneIndex, bool returnCurrentTimeZoneOnError)
        {
            // Linear search of the cached defaults; the first zone whose Index equals
            // desiredTimeZoneIndex is returned.
            foreach (TimeZoneInfo timeZone in ImportDefaults())
            {
                if (timeZone.Index == desiredTimeZoneIndex)
                    return timeZone;
            }
            
            // With no match, the result is either null or the current machine zone, which can
            // itself be null when the fallback index is absent.
            return (returnCurrentTimeZoneOnError ? GetCurrentTimeZone() : null);
        }

        public static string GetLocalTimeZoneStringWithLookup(string ids, string countryCode, string stateCode)
        {
            // Local times from the ids are returned when any id resolves. Otherwise the method
            // returns an HTML link that calls the page's PopTimeZoneWindow script.
            string timeText = GetLocalTimeZoneString(ids);
            if (timeText.HasValueTrimmed())
                return timeText;
            // The country comparison is case-sensitive, so only the lowercase codes "ca" and "us"
            // add the state code to the lookup page name. A code such as "US", or a null code,
            // takes the country-only form.
            if (countryCode.EqualsInvariant("ca") || countryCode.EqualsInvariant("us"))
                return string.Format("<a href=\"javascript:PopTimeZoneWindow('http://www.worldtimeserver.com/current_time_in_{0}-{1}.aspx')\">lookup&nbsp;time</a>", EncodeLookupUrlPart(countryCode), EncodeLookupUrlPart(stateCode));
            return string.Format("<a href=\"javascript:PopTimeZoneWindow('http://www.worldtimeserver.com/current_time_in_{0}.aspx')\">lookup&nbsp;time</a>", EncodeLookupUrlPart(countryCode));
        }

        // Percent-encodes a value for the lookup URL; the result is encoded once more
        // because the browser decodes the javascript: URL before running it.
        private static string EncodeLookupUrlPart(string value)
        {
            // Apostrophes are encoded too because the value sits inside a single-quoted JavaScript
            // string. For example, "New York" becomes "New%20York" and then "New%2520York".
            string escaped = Uri.EscapeDataString(value ?? "").Replace("'", "%27");
            return escaped.Replace("%", "%25");
        }

        public static string GetLocalTimeZoneString(string ids)
        {
            DateTime? localStartTime = null;
            DateTime? localEndTime = null;
            // A null ids value is treated as empty, and empty entries between commas are dropped.
            // Entries that are not integers, or not known indexes, are skipped below.
            string[] stringIds = (ids ?? "").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

            int numericId;
            foreach (string stringId in stringIds)
            {
                // int.TryParse accepts surrounding white space, so "3, 7" yields both 3 and 7.
                if (int.TryParse(stringId, out numericId))
                {
                    TimeZoneInfo timeZone = GetValidTimeZone(numericId, false);
                    if (timeZone != null)
                    {
                        // Each zone's current local time is computed from its own UtcNow read, and
                        // only the earliest and latest are kept.
                        DateTime localTime = timeZone.ConvertFromUtc(DateTime.UtcNow);
                        if (localStartTime == null || localStartTime.Value > localTime)
                            localStartTime = localTime;
                        if (localEndTime == null || localEndTime.Value < localTime)
                            localEndTime = localTime;
                    }
                }
            }

            // The two values are always set together, so an empty result here means no id resolved
            // to a known zone.
            if (localStartTime == null || localEndTime == null)
                return "";

            // When all ids share one offset the result is a single short time. Different offsets
            // give the range "earliest-latest" in the current culture's short time format.
            if (localStartTime.Value == localEndTime.Value)
                return localStartTime.Value.ToShortTimeString();

            return string.Format("{0}-{1}", localStartTime.Value.ToShortTimeString(), localEndTime.Value.ToShortTimeString());
        }

        public static string GetMaxHourOffset(string ids)
        {
            float? maxHourOffset = null;
            string[] stringIds = (ids ?? "").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

            int numericId;
            foreach (string stringId in stringIds)
            {
                if (int.TryParse(stringId, out numericId))
                {
                    TimeZoneInfo timeZone = GetValidTimeZone(numericId, false);
                    if (timeZone != null)
                    {
                        // The value in hours is (CurrentMinuteOffset + 420) / 60; an offset of
                        // -300 gives 2.0 and 330 gives 12.5. The largest value over all valid ids
                        // is kept.
                        if (maxHourOffset != null && (float)(timeZone.CurrentMinuteOffset + 420) / 60 <= maxHourOffset)
                            continue;
                        maxHourOffset = (float)(timeZone.CurrentMinuteOffset + 420) / 60;
                    }
                }
            }

            // "n1" gives one decimal with group separators in the current culture, for example
            // 12.5. With no valid id the text is "Unknown".
            return maxHourOffset != null ? maxHourOffset.Value.ToString("n1") : "Unknown";
        }

        public static string GetMinHourOffset(string ids)
        {
            float? minHourOffset = null;
            string[] stringIds = (ids ?? "").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

            int numericId;
            foreach (string stringId in stringIds)
            {
                if (int.TryParse(stringId, out numericId))
                {
                    TimeZoneInfo timeZone = GetValidTimeZone(numericId, false);
                    if (timeZone != null)
                    {
                        // Same computation as GetMaxHourOffset, keeping the smallest value
                        // instead.
                        if (minHourOffset != null && (float)(timeZone.CurrentMinuteOffset + 420) / 60 >= minHourOffset)
                            continue;
                        minHourOffset = (float)(timeZone.CurrentMinuteOffset + 420) / 60;
                    }
                }
            }

            // The result uses the float's default ToString, so 2 prints as "2" rather than "2.0".
            return minHourOffset != null ? minHourOffset.Value.ToString() : "Unknown";
        }

    }
}
