/*
 * Defines a Discord presence activity and a presence service that forwards it to an optional
 * official SDK runtime. The constructor fixes Capability once: a missing or zero application id is
 * reported first, then a missing runtime, otherwise ready. CreateProduction validates the
 * configuration and passes no runtime, so those instances report the runtime as missing and
 * SetPresenceAsync resolves to false. Activities are validated before anything is forwarded, and
 * disposal reaches the runtime only when one was given.
 */
using BelneDor.Services.Api;

namespace BelneDor.Services.Social;

public sealed record DiscordPresenceActivity(
    string Details,
    string State,
    string LargeImageKey,
    string LargeImageText,
    Uri Website,
    string? GameId = null,
    Guid? ServerId = null)
{
    public DiscordPresenceActivity Validate()
    {
        // Details, state and image text must be 1 to 128 characters, the image key 1 to 64, and a
        // present game id at most 64; the website must equal SocialUriPolicy.Origin exactly, and
        // ServerId is not checked.
        if (Details.Length is < 1 or > 128 || State.Length is < 1 or > 128 ||
            LargeImageKey.Length is < 1 or > 64 || LargeImageText.Length is < 1 or > 128 ||
            Website != SocialUriPolicy.Origin || GameId?.Length > 64)
            throw new InvalidOperationException("invalid_discord_presence");
        return this;
    }
}

public sealed record DiscordSocialPresenceCapability(
    bool Available,
    string ReasonCode,
    ulong? ApplicationId,
    bool OfficialRuntimeLoaded);

public interface IDiscordSocialPresence : IAsyncDisposable
{
    DiscordSocialPresenceCapability Capability { get; }

    /// <summary>False when the presence could not be shown.</summary>
    Task<bool> SetPresenceAsync(DiscordPresenceActivity activity, CancellationToken cancellationToken);

    Task ClearAsync(CancellationToken cancellationToken);
}

/// <summary>The official Discord Social SDK runtime; CreateProduction passes none.</summary>
public interface IOfficialDiscordSocialSdkRuntime : IAsyncDisposable
{
    Task<bool> SetPresenceAsync(DiscordPresenceActivity activity, CancellationToken cancellationToken);

    Task ClearAsync(CancellationToken cancellationToken);
}

public sealed class OfficialDiscordSocialPresence : IDiscordSocialPresence
{
    private readonly IOfficialDiscordSocialSdkRuntime? _runtime;

    internal OfficialDiscordSocialPresence(ulong? applicationId,
        IOfficialDiscordSocialSdkRuntime? runtime)
    {
        _runtime = runtime;
        // With an id of 0 and a runtime, the result is unavailable with reason
        // discord_application_id_missing while OfficialRuntimeLoaded is still true.
        Capability = applicationId is null or 0 ? new(false, "discord_application_id_missing", null, runtime is not null)
            : runtime is null ? new(false, "discord_official_runtime_missing", applicationId, false)
            : new(true, "ready", applicationId, true);
    }

    public static OfficialDiscordSocialPresence CreateProduction(
        LauncherDiscordPresenceConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        configuration.Validate();
        return new(configuration.ApplicationId, null);
    }

    public DiscordSocialPresenceCapability Capability { get; }

    public Task<bool> SetPresenceAsync(DiscordPresenceActivity activity,
        CancellationToken cancellationToken)
    {
        // Validation and the cancellation check run before the capability test, so an invalid
        // activity throws even when presence is unavailable.
        activity.Validate();
        cancellationToken.ThrowIfCancellationRequested();
        return Capability.Available && _runtime is not null ?
            _runtime.SetPresenceAsync(activity, cancellationToken) : Task.FromResult(false);
    }

    /// <summary>
    /// Clearing goes to the runtime whenever one exists, regardless of Capability; without one it
    /// completes at once.
    /// </summary>
    public Task ClearAsync(CancellationToken cancellationToken) =>
        _runtime?.ClearAsync(cancellationToken) ?? Task.CompletedTask;

    public async ValueTask DisposeAsync()
    {
        if (_runtime is not null) await _runtime.DisposeAsync().ConfigureAwait(false);
    }
}
