using System;
using System.Globalization;

namespace GarleZa.Persistence;

/// <summary>
/// Human label for a save's last-modified time. Under an hour it counts minutes; beyond that,
/// recency is measured in whole calendar days in the given time zone, with hours for the same day.
/// </summary>
public static class LastPlayedLabel
{
    public static string Format(DateTime lastWriteUtc, DateTime nowUtc, TimeZoneInfo? zone = null)
    {
        zone ??= TimeZoneInfo.Local;
        var age = nowUtc - lastWriteUtc;
        // A write time later than now gives a negative age and also lands here.
        if (age < TimeSpan.FromMinutes(1)) return Loc.T("Just now");
        if (age < TimeSpan.FromHours(1)) return Loc.F("{0} min ago", (int)age.TotalMinutes);

        var then = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(lastWriteUtc, DateTimeKind.Utc), zone).Date;
        var now = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(nowUtc, DateTimeKind.Utc), zone).Date;
        // Counts calendar-date changes, not 24-hour spans. For example, 22:00 to 00:30 the next
        // day is 2.5 h but shows "Yesterday".
        var days = (int)Math.Round((now - then).TotalDays);
        // Same date, and age is at least an hour here, so 3 h 50 min shows "3 h ago".
        if (days <= 0) return Loc.F("{0} h ago", (int)age.TotalHours);
        if (days == 1) return Loc.T("Yesterday");
        if (days < 7) return Loc.F("{0} days ago", days);
        // Beyond a week, show the date, adding the year only when it differs from now's.
        return then.Year != now.Year
            ? then.ToString("MMM d, yyyy", CultureInfo.InvariantCulture)
            : then.ToString("MMM d", CultureInfo.InvariantCulture);
    }
}
