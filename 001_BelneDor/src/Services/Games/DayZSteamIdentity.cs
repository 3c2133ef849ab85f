using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace BelneDor.Services.Games;

/// <summary>
/// A Steam identity is compared only in its canonical form, the 17 ASCII digits of an individual
/// SteamID64, and only by its lowercase SHA-256 hex, so the raw id is never kept beside the hash.
/// </summary>
internal static class DayZClaimedSteamIdentityPolicy
{
    internal const ulong IndividualAccountBase = 76561197960265728UL;

    /// <summary>
    /// Null stays null: no verified identity means nothing to compare. A value that is not a
    /// canonical individual SteamID64 is refused.
    /// </summary>
    internal static string? HashCanonicalSteamId(string? steamId)
    {
        if (steamId is null) return null;
        if (steamId.Length != 17 || !steamId.All(char.IsAsciiDigit) ||
            !ulong.TryParse(steamId, NumberStyles.None, CultureInfo.InvariantCulture, out var value) ||
            value <= IndividualAccountBase || value > IndividualAccountBase + uint.MaxValue)
            throw new GameLibraryException("dayz_local_steam_identity_invalid");
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.ASCII.GetBytes(steamId)));
    }
}

/// <summary>
/// Refuses a launch when the Steam client on this machine is signed in to another account than the
/// one the server verified for this launch. Nothing is refused while either side is unknown.
/// </summary>
internal static class DayZClaimedSteamIdentityPreflight
{
    internal static void RequireNoKnownMismatch(string executablePath, string? verifiedSteamIdHash)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(executablePath);
        if (verifiedSteamIdHash is null) return;
        var decision = Decide(verifiedSteamIdHash, ReadActiveSteamId());
        if (decision.MustBlock) throw new GameLibraryException(decision.ErrorCode!);
    }

    internal static DayZLocalIdentityDecision Decide(string? verifiedSteamIdHash, string? claimedSteamId)
    {
        if (verifiedSteamIdHash is null || claimedSteamId is null)
            return new(DayZLocalIdentityDisposition.Unknown);
        return new(string.Equals(DayZClaimedSteamIdentityPolicy.HashCanonicalSteamId(claimedSteamId),
                verifiedSteamIdHash, StringComparison.Ordinal)
            ? DayZLocalIdentityDisposition.MatchingClaim
            : DayZLocalIdentityDisposition.MismatchingClaim);
    }

    /// <summary>
    /// The Steam client records its signed-in account id under ActiveProcess\ActiveUser; 0 or an
    /// unreadable value means no account is known.
    /// </summary>
    private static string? ReadActiveSteamId()
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            var accountId = Microsoft.Win32.Registry.GetValue(
                @"HKEY_CURRENT_USER\Software\Valve\Steam\ActiveProcess", "ActiveUser", null) as int?;
            return accountId is { } id && id != 0
                ? (DayZClaimedSteamIdentityPolicy.IndividualAccountBase + unchecked((uint)id)).ToString(CultureInfo.InvariantCulture)
                : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return null;
        }
    }
}

/// <summary>
/// Holds one DayZ install for the launch that carries a server-verified linked identity, so two
/// launches from the same folder cannot bind different identities at once. Without an identity
/// there is nothing to hold.
/// </summary>
internal static class DayZLinkedIdentitySynchronizer
{
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Installs = new(StringComparer.OrdinalIgnoreCase);

    internal static IDisposable? Acquire(string executablePath, string? verifiedSteamId, Action? step,
        CancellationToken cancellationToken)
    {
        if (verifiedSteamId is null) return null;
        DayZClaimedSteamIdentityPolicy.HashCanonicalSteamId(verifiedSteamId);
        var root = Path.GetDirectoryName(Path.GetFullPath(executablePath))
            ?? throw new GameLibraryException("game_working_directory_missing");
        var gate = Installs.GetOrAdd(root, static _ => new SemaphoreSlim(1, 1));
        if (!gate.Wait(TimeSpan.Zero, cancellationToken))
            throw new GameLibraryException("dayz_mod_operation_in_progress");
        try
        {
            step?.Invoke();
            return new Lease(gate);
        }
        catch
        {
            gate.Release();
            throw;
        }
    }

    private sealed class Lease(SemaphoreSlim gate) : IDisposable
    {
        private int _released;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _released, 1) == 0) gate.Release();
        }
    }
}
