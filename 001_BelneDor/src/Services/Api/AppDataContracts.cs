/*
 * Immutable positional records carrying notification, community and capability data for the
 * launcher; as C# records, instances compare by value rather than by reference.
 */
using System;
using System.Collections.Generic;

namespace BelneDor.Services.Api
{
    /// <summary>
    /// PublishedAt is nullable, so consumers must handle a notification that has no publication
    /// time.
    /// </summary>
    public sealed record LauncherNotificationSummary(
        Guid Id,
        string Type,
        string TitleFa,
        string TitleEn,
        string BodyFa,
        string BodyEn,
        Uri ActionUri,
        DateTimeOffset? PublishedAt,
        bool IsRead);

    public sealed record LauncherCommunitySummary(
        long Id,
        string Type,
        string NameFa,
        string NameEn,
        Uri Uri,
        string DescriptionFa,
        string DescriptionEn);

    /// <summary>
    /// Each flag is independent of the others, and Currencies is typed only as a read-only list.
    /// </summary>
    public sealed record LauncherCapabilitySummary(
        bool Otp,
        bool Password,
        bool PasswordRecovery,
        bool GuestCatalog,
        bool ChatAvailable,
        bool VoiceAvailable,
        IReadOnlyList<string> Currencies);
}
