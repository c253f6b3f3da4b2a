#nullable enable
using System;

namespace Renrelia.Hostpanel.Plugins.Plesk.Domain;

/// <summary>Plesk traffic-limit period semantics: monthly limits are enforced per month, counting
/// from the first calendar day of the month in UTC.</summary>
public static class PleskTrafficPeriod
{
    /// <summary>The first calendar day (UTC) of the monthly traffic period containing
    /// <paramref name="now"/>.</summary>
    public static DateOnly StartOf(DateTimeOffset now)
    {
        // Convert to UTC first: 01:00 on the 1st at +02:00 still falls in the previous UTC month.
        var utc = now.UtcDateTime;
        return new DateOnly(utc.Year, utc.Month, 1);
    }
}
