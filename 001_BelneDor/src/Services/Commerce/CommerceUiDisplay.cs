/*
 * Formats timestamps and status values for the commerce screens. Dates are shown in Tehran
 * wall-clock time, either as a Gregorian date with the invariant culture or as a Persian-calendar
 * date. The Tehran zone is resolved once, trying a Windows identifier and then an IANA identifier
 * before falling back to the local zone. Status strings are normalized and mapped to resource keys
 * per kind, and unknown kinds or values map to a shared unknown key.
 */
using System.Globalization;

namespace BelneDor.Services.Commerce;

public static class CommerceUiDisplay
{
    private static readonly PersianCalendar PersianCalendar = new();
    /// <summary>
    /// Resolved once when the class is first used; ResolveTehranTimeZone sets the fallback order.
    /// </summary>
    private static readonly TimeZoneInfo TehranTimeZone = ResolveTehranTimeZone();

    /// <summary>
    /// With relative set, a time still ahead also shows the whole minutes left, rounded up:
    /// "2024/01/01 03:30 (in 12 min)".
    /// </summary>
    public static string FormatDate(DateTimeOffset? value, bool persian, bool includeSeconds = false, bool relative = false)
    {
        if (!value.HasValue)
        {
            // A missing value is shown as an em dash in both languages.
            return "—";
        }

        // Measured against the current UTC time; a value at or before now gets no relative suffix.
        var remaining = value.Value - DateTimeOffset.UtcNow;
        if (relative && remaining > TimeSpan.Zero)
        {
            // Ceiling counts a partial minute as a whole one: 90 seconds left gives 2, and 10
            // seconds left gives 1.
            var minutes = (long)Math.Ceiling(remaining.TotalMinutes);
            // The inner call leaves relative at false, so it formats only the absolute part and
            // does not recurse again.
            return FormatDate(value, persian, includeSeconds) +
                (persian ? $" ({minutes} دقیقه دیگر)" : $" (in {minutes} min)");
        }

        // Only the DateTime part is kept, so the offset is dropped after conversion to Tehran
        // wall-clock time.
        var zone = TimeZoneInfo.ConvertTime(value.Value, TehranTimeZone).DateTime;
        if (!persian)
        {
            // The invariant culture keeps "/" and ":" exactly as written, whatever the current
            // culture is.
            return zone.ToString(
                includeSeconds ? "yyyy/MM/dd HH:mm:ss" : "yyyy/MM/dd HH:mm",
                CultureInfo.InvariantCulture);
        }

        // Year, month and day come from the Persian calendar applied to the converted time; the
        // hour, minute and second are taken directly from it.
        var year = PersianCalendar.GetYear(zone);
        var month = PersianCalendar.GetMonth(zone);
        var day = PersianCalendar.GetDayOfMonth(zone);
        var time = includeSeconds
            ? $"{zone.Hour:00}:{zone.Minute:00}:{zone.Second:00}"
            : $"{zone.Hour:00}:{zone.Minute:00}";
        // An Arabic comma separates the Persian date from the time.
        return $"{year:0000}/{month:00}/{day:00}، {time}";
    }

    public static string StatusResourceKey(string kind, string? value)
    {
        // Trimming and invariant lowercasing make " Paid " match "paid"; null becomes empty and
        // ends in the unknown key.
        var status = value?.Trim().ToLowerInvariant() ?? string.Empty;
        // The single-l spelling is folded into the double-l one, which is the only spelling the
        // switches list.
        if (status == "canceled")
        {
            status = "cancelled";
        }

        // Kind must match exactly, and one status can map differently per kind: "pending" gives
        // CommerceStatusOrderPending for an order but CommerceStatusPaymentPending for a payment.
        return kind switch
        {
            "order" => status switch
            {
                "pending" => "CommerceStatusOrderPending",
                "paid" => "CommerceStatusPaid",
                "failed" => "CommerceStatusFailed",
                "cancelled" => "CommerceStatusCancelled",
                "expired" => "CommerceStatusExpired",
                "refunded" => "CommerceStatusRefunded",
                "needs_review" => "CommerceStatusNeedsReview",
                _ => "CommerceStatusUnknown",
            },
            "payment" => status switch
            {
                "created" => "CommerceStatusCreated",
                "pending" => "CommerceStatusPaymentPending",
                "paid" or "verified" => "CommerceStatusVerified",
                "failed" => "CommerceStatusFailed",
                "cancelled" => "CommerceStatusCancelled",
                "expired" => "CommerceStatusExpired",
                "needs_review" => "CommerceStatusNeedsReview",
                _ => "CommerceStatusUnknown",
            },
            "refund" => status switch
            {
                "requested" => "CommerceStatusRefundRequested",
                "approved" => "CommerceStatusApproved",
                "manual_review" or "needs_review" => "CommerceStatusNeedsReview",
                "completed" => "CommerceStatusCompleted",
                "rejected" => "CommerceStatusRejected",
                "failed" => "CommerceStatusFailed",
                _ => "CommerceStatusUnknown",
            },
            "fulfillment" => status switch
            {
                "pending" or "reserved" => "CommerceStatusFulfillmentPending",
                "processing" or "retry_wait" or "provider_pending" => "CommerceStatusProcessing",
                "fulfilled" or "delivered" => "CommerceStatusFulfilled",
                "manual_review" => "CommerceStatusNeedsReview",
                "failed" => "CommerceStatusDeliveryFailed",
                "cancelled" => "CommerceStatusCancelled",
                _ => "CommerceStatusUnknown",
            },
            _ => "CommerceStatusUnknown",
        };
    }

    private static TimeZoneInfo ResolveTehranTimeZone()
    {
        // The Windows identifier is tried first and then the IANA one, so both naming schemes are
        // covered.
        foreach (var identifier in new[] { "Iran Standard Time", "Asia/Tehran" })
        {
            try
            {
                return TimeZoneInfo.FindSystemTimeZoneById(identifier);
            }
            catch (TimeZoneNotFoundException)
            {
            }
            catch (InvalidTimeZoneException)
            {
            }
        }

        // If neither identifier resolves, dates use the machine's local zone instead of failing.
        return TimeZoneInfo.Local;
    }
}
