/*
 * An immutable activity-log entry whose TimeLabel shows the timestamp in local time as HH:mm:ss,
 * independent of culture.
 */
using System.Globalization;

namespace BelneDor.ViewModels;

public sealed record ActivityItemViewModel(DateTimeOffset Timestamp, string Message, bool IsError)
{
    public string TimeLabel => Timestamp.ToLocalTime().ToString("HH:mm:ss", CultureInfo.InvariantCulture);
}
