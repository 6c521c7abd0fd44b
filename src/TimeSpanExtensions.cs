/*
 * Formats a TimeSpan as its nonzero parts joined by spaces.
 */
using System;
using System.Collections.Generic;

public static class TimeSpanExtensions
{
    public static string ToReadableString(this TimeSpan interval)
    {
        var parts = new List<string>();
        if (interval.Days != 0) parts.Add(string.Format("{0}d", interval.Days));
        if (interval.Hours != 0) parts.Add(string.Format("{0}h", interval.Hours));
        if (interval.Minutes != 0) parts.Add(string.Format("{0}m", interval.Minutes));
        if (interval.Seconds != 0) parts.Add(string.Format("{0}s", interval.Seconds));
        if (interval.Milliseconds != 0) parts.Add(string.Format("{0}ms", interval.Milliseconds));

        // For example, 1h 0m 5s 20ms gives "1h 5s 20ms". A zero interval gives an empty string.
        return string.Join(" ", parts);
    }
}
