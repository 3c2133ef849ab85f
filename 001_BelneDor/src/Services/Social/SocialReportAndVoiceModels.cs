/*
 * Plain records carry a social report draft and its receipt, plus voice client settings and the
 * voice page's state with per-member entries. Only VoiceClientSettings has logic: Validate checks
 * its bounds and hands back the same instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelneDor.Services.Social;

public sealed record SocialReportDraft(
    Guid ClientRequestId,
    Guid SubjectPublicId,
    SocialReportCategory Category,
    SocialReportContext Context,
    string GameSlug,
    Guid? RoomId,
    string? MessageReference,
    DateTimeOffset? OccurredAt,
    string? Note);

public sealed record SocialReportReceipt(Guid Id, string Status);

public sealed record VoiceClientSettings(
    VoiceQualityPreset Quality,
    string? MicrophoneDeviceId,
    string? OutputDeviceId,
    bool NoiseSuppression,
    bool EchoCancellation,
    bool Muted,
    bool Deafened,
    IReadOnlyDictionary<Guid, int> MemberVolumes)
{
    public VoiceClientSettings Validate()
    {
        // A null device id passes, because a lifted comparison with null is false. Volume keys
        // must be non-empty and values run from 0 to 200 inclusive, so 200 passes and 201 throws.
        if (MicrophoneDeviceId?.Length > 256
            || OutputDeviceId?.Length > 256
            || MemberVolumes.Count > 64
            || MemberVolumes.Any(pair => pair.Key == Guid.Empty || pair.Value is < 0 or > 200))
            throw new InvalidOperationException("invalid_voice_client_settings");
        // Returning this lets a caller validate and use the settings in a single expression.
        return this;
    }
}

public sealed record VoiceWebMemberState(
    Guid PublicId,
    string Username,
    string DisplayName,
    Uri? AvatarUri,
    IReadOnlyList<SocialBadge> Badges,
    bool Speaking,
    int Volume);

/// <summary>The embedded voice page's own state; RoomId is set exactly while connected.</summary>
public sealed record VoiceWebState(
    bool Connected,
    Guid? RoomId,
    VoiceQualityPreset Quality,
    string? MicrophoneDeviceId,
    string? OutputDeviceId,
    bool Muted,
    bool Deafened,
    IReadOnlyList<VoiceWebMemberState> Members);
