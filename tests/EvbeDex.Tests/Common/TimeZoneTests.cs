/*
 * Tests the time zone importer and its zone type. They cover loading the built-in zone list,
 * writing it to XML and reading it back, reading zones from the registry, and mapping the TZ
 * environment variable to a zone index. They also cover building local time strings and hour
 * offsets from comma-separated index lists, and converting between UTC and local time around
 * daylight saving changes. Zones are looked up by numeric index. The TZ tests change a
 * process-wide variable and restore it in finally, so later tests see the machine's own zone.
 */
using System;
using System.IO;
using System.Linq;
using EvbeDex.Common.TimeZone;
using Microsoft.Win32;
using Xunit;
using TimeZoneInfo = EvbeDex.Common.TimeZone.TimeZoneInfo;

namespace EvbeDex.Tests.Common
{
    public class TimeZoneTests
    {
        /// <summary>
        /// With false, an unknown index yields null instead of a fallback zone, as the end of
        /// CurrentZoneFollowsTheMachinesZone asserts.
        /// </summary>
        private static TimeZoneInfo Zone(int index)
        {
            return TimeZoneImporter.GetValidTimeZone(index, false);
        }

        [Fact]
        public void DefaultsLoadSortedAndRoundTripThroughXml()
        {
            TimeZoneInfo[] zones = TimeZoneImporter.ImportDefaults();
            // The defaults come ordered by offset, so the first display name starts at GMT-12:00
            // and the last at GMT+13:00.
            Assert.Contains(zones, z => z.Index == 35 && z.StandardName == "Eastern Standard Time");
            Assert.StartsWith("(GMT-12:00)", zones[0].DisplayName);
            Assert.StartsWith("(GMT+13:00)", zones[zones.Length - 1].DisplayName);
            string file = Path.GetTempFileName();
            TimeZoneImporter.ExportToXml(file, zones);
            TimeZoneInfo[] copy = TimeZoneImporter.ImportFromXml(file);
            File.Delete(file);
            Assert.Equal(zones.Length, copy.Length);
            TimeZoneInfo berlin = copy.Single(z => z.Index == 110);
            // Bias is in minutes and negative east of UTC. India at +05:30 has -330 elsewhere in
            // these tests, and Berlin's -60 matches one hour east.
            Assert.Equal(-60, berlin.UTCBias);
            Assert.Equal(-60, berlin.UTCBiasDaylight);
            // Recurrence patterns are compared through their comma-separated text form.
            Assert.Equal("0,3,0,5,2,0,0,0", berlin.DaylightPattern.ToString());
            // A zone without daylight saving still has an empty pattern after the round trip.
            Assert.True(copy.Single(z => z.Index == 190).DaylightPattern.IsEmpty());
        }

        [Fact]
        public void RegistryZonesAreRead()
        {
            const string path = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Time Zones";
            // A GUID suffix keeps the key name unique, so a key left over from an earlier run
            // cannot clash with this one.
            string name = "EvbeDex Test Standard Time " + Guid.NewGuid().ToString("n");
            // Only the first four bytes of the 44-byte TZI value are set, to the bias of -330. The
            // rest stay zero, and the test expects that to give an empty daylight pattern.
            byte[] tzi = new byte[44];
            BitConverter.GetBytes(-330).CopyTo(tzi, 0);
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(path + "\\" + name))
            {
                key.SetValue("Display", "(GMT+05:30) Test");
                key.SetValue("Std", "Test Standard Time");
                key.SetValue("Dlt", "Test Daylight Time");
                // Index 999 lets Single pick out exactly the zone written here.
                key.SetValue("Index", 999);
                key.SetValue("TZI", tzi);
            }
            try
            {
                TimeZoneInfo zone = TimeZoneImporter.ImportFromRegistry().Single(z => z.Index == 999);
                Assert.Equal("(GMT+05:30) Test", zone.DisplayName);
                Assert.Equal("Test Daylight Time", zone.DaylightName);
                Assert.Equal(-330, zone.UTCBias);
                Assert.True(zone.DaylightPattern.IsEmpty());
            }
            finally
            {
                // Deleted in finally so a failed assertion does not leave the key in the machine's
                // registry.
                Registry.LocalMachine.DeleteSubKeyTree(path + "\\" + name);
            }
        }

        [Fact]
        public void CurrentZoneFollowsTheMachinesZone()
        {
            string saved = Environment.GetEnvironmentVariable("TZ");
            try
            {
                Environment.SetEnvironmentVariable("TZ", "America/New_York");
                Assert.Equal(35, TimeZoneImporter.GetCurrentTimeZone().Index);
                Environment.SetEnvironmentVariable("TZ", "Europe/Berlin");
                Assert.Equal(110, TimeZoneImporter.GetCurrentTimeZone().Index);
                Environment.SetEnvironmentVariable("TZ", "Australia/Sydney");
                Assert.Equal(255, TimeZoneImporter.GetCurrentTimeZone().Index);
                Environment.SetEnvironmentVariable("TZ", "America/Sao_Paulo");
                Assert.Equal(70, TimeZoneImporter.GetCurrentTimeZone().Index);
                // A TZ name the importer cannot map falls back to index 35. With true, an unknown
                // index gives the current zone, which here is also 35.
                Environment.SetEnvironmentVariable("TZ", "Antarctica/Troll");
                Assert.Equal(35, TimeZoneImporter.GetCurrentTimeZone().Index);
                Assert.Equal(35, TimeZoneImporter.GetValidTimeZone(12345, true).Index);
            }
            finally
            {
                Environment.SetEnvironmentVariable("TZ", saved);
            }
            // Outside the TZ block, a known index comes back as it is, and with false an unknown
            // one gives null.
            Assert.Equal(190, TimeZoneImporter.GetValidTimeZone(190, true).Index);
            Assert.Null(TimeZoneImporter.GetValidTimeZone(12345, false));
        }

        [Fact]
        public void LocalTimeStringsAndOffsetsCoverTheGivenZones()
        {
            TimeZoneInfo eastern = Zone(35), india = Zone(190);
            // The local time is taken both before and after the call, so the assertion still holds
            // if the minute changes in between.
            string before = india.ConvertFromUtc(DateTime.UtcNow).ToShortTimeString();
            // The non-numeric entry x is skipped, which leaves just the single time for 190.
            string single = TimeZoneImporter.GetLocalTimeZoneString("190,x");
            Assert.True(single == before || single == india.ConvertFromUtc(DateTime.UtcNow).ToShortTimeString(), single);
            // Two zones give a range joined by a hyphen.
            Assert.Contains("-", TimeZoneImporter.GetLocalTimeZoneString("35,190"));
            Assert.Equal("", TimeZoneImporter.GetLocalTimeZoneString("12345"));
            // When the index is known, the lookup variant returns the same plain local time and
            // ignores the country and region.
            Assert.Equal(single, TimeZoneImporter.GetLocalTimeZoneStringWithLookup("190", "us", "ny"));
            // Without a usable zone it returns a lookup link built from country and region. The
            // apostrophe in the region is percent-encoded, and then its percent sign is encoded
            // again, so ' becomes %2527.
            Assert.Equal("<a href=\"javascript:PopTimeZoneWindow('http://www.worldtimeserver.com/current_time_in_us-n%2527y.aspx')\">lookup&nbsp;time</a>",
                TimeZoneImporter.GetLocalTimeZoneStringWithLookup("", "us", "n'y"));
            // With an unknown index and country fr, the region is left out of the link.
            Assert.Equal("<a href=\"javascript:PopTimeZoneWindow('http://www.worldtimeserver.com/current_time_in_fr.aspx')\">lookup&nbsp;time</a>",
                TimeZoneImporter.GetLocalTimeZoneStringWithLookup("12345", "fr", "x"));

            // Offsets are moved up by 420 minutes before being turned into hours. India's bias of
            // -330 gives (330 + 420) / 60 = 12.5. Max formats with n1 while Min uses plain
            // ToString, so each expectation copies its method's format.
            float easternHours = (eastern.CurrentMinuteOffset + 420) / 60f;
            Assert.Equal(((-india.UTCBias + 420) / 60f).ToString("n1"), TimeZoneImporter.GetMaxHourOffset("35,190"));
            Assert.Equal(easternHours.ToString(), TimeZoneImporter.GetMinHourOffset("190,35"));
            // Null or non-numeric input gives Unknown instead of an exception.
            Assert.Equal("Unknown", TimeZoneImporter.GetMaxHourOffset(null));
            Assert.Equal("Unknown", TimeZoneImporter.GetMinHourOffset("a,b"));
        }

        [Fact]
        public void ConversionsFollowDaylightSavingChanges()
        {
            TimeZoneInfo eastern = Zone(35), sydney = Zone(255), india = Zone(190);
            // 2024-03-10 07:00 UTC is when Eastern daylight time begins.
            Assert.False(eastern.IsDaylightUtc(new DateTime(2024, 3, 10, 6, 59, 0)));
            // 06:59 UTC is 01:59 local at UTC-5, and one minute later 07:00 UTC is 03:00 local at
            // UTC-4, so local 02:xx never occurs that day.
            Assert.True(eastern.IsDaylightUtc(new DateTime(2024, 3, 10, 7, 0, 0)));
            Assert.Equal(new DateTime(2024, 3, 10, 1, 59, 0), eastern.ConvertFromUtc(new DateTime(2024, 3, 10, 6, 59, 0)));
            Assert.Equal(new DateTime(2024, 3, 10, 3, 0, 0), eastern.ConvertFromUtc(new DateTime(2024, 3, 10, 7, 0, 0)));
            // In the repeated autumn hour, 01:30 local is read as daylight time (+4 h gives 05:30
            // UTC), while 02:30 is standard time (+5 h gives 07:30 UTC).
            Assert.Equal(new DateTime(2024, 11, 3, 5, 30, 0), eastern.ConvertToUtc(new DateTime(2024, 11, 3, 1, 30, 0)));
            Assert.Equal(new DateTime(2024, 11, 3, 7, 30, 0), eastern.ConvertToUtc(new DateTime(2024, 11, 3, 2, 30, 0)));
            Assert.True(eastern.IsDaylightLocal(new DateTime(2024, 7, 1, 12, 0, 0)));
            Assert.False(eastern.IsDaylightLocal(new DateTime(2024, 12, 1, 12, 0, 0)));
            // Sydney's daylight season spans the southern summer, so January is daylight and July
            // is not. Midnight UTC in January is 11:00 local at UTC+11.
            Assert.True(sydney.IsDaylightUtc(new DateTime(2024, 1, 15)));
            Assert.False(sydney.IsDaylightUtc(new DateTime(2024, 7, 15)));
            Assert.Equal(new DateTime(2024, 1, 15, 11, 0, 0), sydney.ConvertFromUtc(new DateTime(2024, 1, 15)));
            // India has no daylight saving, so midnight UTC is always 05:30 local.
            Assert.Equal(new DateTime(2024, 7, 15, 5, 30, 0), india.ConvertFromUtc(new DateTime(2024, 7, 15)));
            Assert.False(india.IsDaylightLocal(new DateTime(2024, 7, 15)));
            // At the ends of the DateTime range, the conversions return the value unchanged
            // instead of overflowing.
            Assert.Equal(DateTime.MaxValue, india.ConvertToUtc(DateTime.MaxValue));
            Assert.Equal(DateTime.MinValue, india.ConvertFromUtc(DateTime.MinValue));

            // Parse reads the comma-separated form and ToString writes it back the same way.
            // Equality with zone 110's standard pattern shows that RecurrencePattern compares by
            // value.
            TimeZoneInfo.RecurrencePattern pattern = TimeZoneInfo.RecurrencePattern.Parse("0,10,0,5,3,0,0,0");
            Assert.Equal("0,10,0,5,3,0,0,0", pattern.ToString());
            Assert.Equal(Zone(110).StandardPattern, pattern);
            // A three-field string is rejected with ArgumentException.
            Assert.Throws<ArgumentException>(() => TimeZoneInfo.RecurrencePattern.Parse("1,2,3"));
        }
    }
}
