/*
 * Stand-in for Windows' kernel32.dll: GetTimeZoneInformation only, describing this machine's
 * zone (TZ, or /etc/localtime) through libc in TIME_ZONE_INFORMATION's terms: the bias in
 * minutes (UTC = local + bias), the zone names, and for a zone with daylight saving time the
 * daylight bias and the two changes of the current year as month / day of week / week of the
 * month (5 for the last) / local hour, as Windows gives them.
 */
#include <stdint.h>
#include <string.h>
#include <time.h>

typedef struct {
    uint16_t wYear, wMonth, wDayOfWeek, wDay, wHour, wMinute, wSecond, wMilliseconds;
} SYSTEMTIME;

typedef struct {
    int32_t Bias;
    uint16_t StandardName[32];
    SYSTEMTIME StandardDate;
    int32_t StandardBias;
    uint16_t DaylightName[32];
    SYSTEMTIME DaylightDate;
    int32_t DaylightBias;
} TIME_ZONE_INFORMATION;

#define TIME_ZONE_ID_UNKNOWN 0
#define TIME_ZONE_ID_STANDARD 1
#define TIME_ZONE_ID_DAYLIGHT 2

static long offset_at(time_t t)
{
    struct tm local;
    localtime_r(&t, &local);
    return local.tm_gmtoff;
}

static void widen(uint16_t *to, const char *from)
{
    int i = 0;
    for (; from && from[i] && i < 31; i++)
        to[i] = (unsigned char)from[i];
    to[i] = 0;
}

/* The local wall time, in the offset in force just before the change at t, as Windows' rule. */
static void rule(SYSTEMTIME *date, time_t t, long before)
{
    static const int days[] = { 31, 28, 31, 30, 31, 30, 31, 31, 30, 31, 30, 31 };
    time_t wall = t + before;
    struct tm at;
    gmtime_r(&wall, &at);
    int monthDays = days[at.tm_mon] + (at.tm_mon == 1 && (at.tm_year + 1900) % 4 == 0);
    date->wYear = 0;
    date->wMonth = at.tm_mon + 1;
    date->wDayOfWeek = at.tm_wday;
    date->wDay = at.tm_mday + 7 > monthDays ? 5 : (at.tm_mday - 1) / 7 + 1;
    date->wHour = at.tm_hour;
    date->wMinute = at.tm_min;
    date->wSecond = 0;
    date->wMilliseconds = 0;
}

uint32_t GetTimeZoneInformation(TIME_ZONE_INFORMATION *info)
{
    memset(info, 0, sizeof *info);
    tzset();
    time_t now = time(NULL);
    struct tm today;
    localtime_r(&now, &today);
    struct tm january = { 0 };
    january.tm_year = today.tm_year;
    january.tm_mday = 1;
    time_t start = timegm(&january) - 86400, end = start + 368 * 86400;

    /* Find the changes of offset in the year, hour by hour, then to the second. */
    time_t changes[2];
    int count = 0;
    long standard = offset_at(start), daylight = standard;
    for (time_t t = start; t < end && count < 2; t += 3600) {
        if (offset_at(t + 3600) != offset_at(t)) {
            time_t low = t, high = t + 3600;
            while (high - low > 1) {
                time_t mid = low + (high - low) / 2;
                if (offset_at(mid) == offset_at(low)) low = mid; else high = mid;
            }
            changes[count++] = high;
        }
    }
    if (count == 2) {
        long a = offset_at(changes[0]), b = offset_at(changes[1]);
        standard = a < b ? a : b;
        daylight = a < b ? b : a;
        for (int i = 0; i < 2; i++) {
            if (offset_at(changes[i]) == daylight)
                rule(&info->DaylightDate, changes[i], standard);
            else
                rule(&info->StandardDate, changes[i], daylight);
        }
        info->DaylightBias = -(int32_t)((daylight - standard) / 60);
    } else {
        standard = offset_at(now);
    }
    info->Bias = -(int32_t)(standard / 60);
    widen(info->StandardName, tzname[0]);
    widen(info->DaylightName, count == 2 ? tzname[1] : "");
    if (count != 2)
        return TIME_ZONE_ID_UNKNOWN;
    return offset_at(now) == daylight ? TIME_ZONE_ID_DAYLIGHT : TIME_ZONE_ID_STANDARD;
}
