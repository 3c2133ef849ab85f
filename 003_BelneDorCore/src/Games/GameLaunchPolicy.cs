/*
 * Validates the inputs a managed game launch depends on. It checks a short-lived local join
 * handoff, the age of a server snapshot, allowed "host:port" endpoints and mod names, and the
 * local player name. Invalid input is reported by throwing GameLaunchPlanException with a machine
 * code and a message, and TryNormalize turns that into a bool and an error code. GameLaunchPolicy
 * keys endpoints as lowercased "host:port" strings so lookups ignore host case, and it keeps the
 * mod list both as a set and in its given order.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace BelneDor.Core.Games;

public sealed class DayzAdmissionHandoff
{
  private DayzAdmissionHandoff(
    string profilesDirectory,
    string selector,
    DateTimeOffset expiresAt)
  {
    ProfilesDirectory = profilesDirectory;
    Selector = selector;
    ExpiresAt = expiresAt;
  }

  public string ProfilesDirectory { get; }
  public string Selector { get; }
  public DateTimeOffset ExpiresAt { get; }

  public static DayzAdmissionHandoff Create(
    string profilesDirectory,
    string selector,
    DateTimeOffset expiresAt,
    DateTimeOffset now)
  {
    // Rejects a blank or relative directory, any control character or double quote in it, a
    // selector that is not exactly 32 lowercase hex characters, and an expiry outside (now, now +
    // 10 minutes]. For example, now + 10 minutes is accepted, while now itself or now + 10 minutes
    // 1 second throws.
    if (string.IsNullOrWhiteSpace(profilesDirectory) ||
        !Path.IsPathFullyQualified(profilesDirectory) ||
        profilesDirectory.Any(character => char.IsControl(character) || character is '"') ||
        selector is null ||
        selector.Length != 32 ||
        selector.Any(static character => !char.IsAsciiHexDigitLower(character)) ||
        expiresAt <= now ||
        expiresAt > now.AddMinutes(10))
    {
      throw new GameLaunchPlanException(
        "dayz_admission_handoff_invalid",
        "Invalid local join rendezvous.");
    }

    // GetFullPath resolves segments such as "..", so a path that collapses to the bare root is
    // still caught by the check below.
    var normalizedDirectory = Path.GetFullPath(profilesDirectory);
    var root = Path.GetPathRoot(normalizedDirectory);
    // Trailing separators are trimmed from both sides so a root written with or without its final
    // separator still compares equal, and a null root never matches.
    if (root?.TrimEnd(Path.DirectorySeparatorChar) ==
        normalizedDirectory.TrimEnd(Path.DirectorySeparatorChar))
    {
      throw new GameLaunchPlanException(
        "dayz_admission_handoff_invalid",
        "A profile directory is required.");
    }

    // The handoff keeps the normalized directory rather than the caller's string, and stores the
    // expiry in UTC.
    return new DayzAdmissionHandoff(
      normalizedDirectory,
      selector,
      expiresAt.ToUniversalTime());
  }

  /// <summary>
  /// An expiry equal to now already counts as expired, which matches the lower bound used in
  /// Create.
  /// </summary>
  public void RequireFresh(DateTimeOffset now)
  {
    if (ExpiresAt <= now)
    {
      throw new GameLaunchPlanException(
        "dayz_admission_expired",
        "Join authorization expired. Launch again.");
    }
  }

  /// <summary>
  /// Returns fixed text so that logging the object never prints the directory or the selector.
  /// </summary>
  public override string ToString() => "DayZ join rendezvous (no credentials in arguments)";
}

public sealed record GameServerEndpoint(string Host, int Port);

public sealed record ManagedGameLaunchDescriptor(
  string GameId,
  string ExecutableFileName,
  string Host,
  int Port,
  IReadOnlyList<string> Mods);

public static class GameServerSnapshotFreshnessPolicy
{
  public static readonly TimeSpan MaximumAge = TimeSpan.FromSeconds(120);

  /// <summary>
  /// Unset timestamps and a fetch time in the future are never fresh. Otherwise a snapshot is fresh
  /// up to and including 120 seconds old: 120 s old passes, 121 s fails.
  /// </summary>
  public static bool IsFresh(DateTimeOffset snapshotFetchedAt, DateTimeOffset now)
  {
    if (snapshotFetchedAt == default || now == default || snapshotFetchedAt > now)
      return false;
    return now - snapshotFetchedAt <= MaximumAge;
  }
}

public sealed class GameLaunchPolicy
{
  public GameLaunchPolicy(string gameId, string executableFileName,
    IEnumerable<GameServerEndpoint> endpoints, IEnumerable<string> allowedMods,
    bool allowAnyValidatedMod = false)
  {
    GameId = gameId; ExecutableFileName = executableFileName;
    // Endpoints are stored as Key strings in a case-insensitive set, so duplicate endpoints
    // collapse into one entry.
    Endpoints = new HashSet<string>(endpoints.Select(endpoint => Key(endpoint.Host, endpoint.Port)), StringComparer.OrdinalIgnoreCase);
    // The mods are enumerated once. AllowedMods then compares case-sensitively, while
    // RequiredModOrder keeps the given order and any duplicates.
    var mods = allowedMods.ToArray();
    AllowedMods = new HashSet<string>(mods, StringComparer.Ordinal);
    RequiredModOrder = Array.AsReadOnly(mods);
    AllowAnyValidatedMod = allowAnyValidatedMod;
  }

  public string GameId { get; }
  public string ExecutableFileName { get; }
  internal HashSet<string> Endpoints { get; }
  internal HashSet<string> AllowedMods { get; }
  internal IReadOnlyList<string> RequiredModOrder { get; }
  internal bool AllowAnyValidatedMod { get; }
  /// <summary>
  /// Lowercases the host and formats the port with the invariant culture, so ("Host", 2302) becomes
  /// "host:2302" in every locale.
  /// </summary>
  internal static string Key(string host, int port) => host.ToLowerInvariant() + ":" + port.ToString(CultureInfo.InvariantCulture);

  private static readonly GameServerEndpoint[] BriroBexDayZEndpoints =
  [
    new("203.0.113.10", 2302),
    new("203.0.113.10", 2303),
    new("203.0.113.10", 2502)
  ];

  private static readonly string[] BriroBexDayZMods = [
    "@CF", "@DF", "@DXL", "@DXB", "@DXA", "@VAT",
    "@PSE", "@PSL", "@PGA", "@BETI", "@BTAC", "@MISR", "@SJMS", "@MRM",
    "@PRSF", "@BSC", "@UST", "@CL", "@BBP", "@BCE", "@BCEC", "@DAKD",
    "@DT", "@BB", "@GBD", "@MIUF", "@NGC", "@BMBX", "@KNTZ", "@MZKH",
    "@NGS", "@PFD", "@RIS", "@ODPC", "@XSPF", "@ZSM", "@3DP", "@3DPU",
    "@ARN", "@FLIP", "@KF", "@QF", "@TorriRenBranding", "@DZCE", "@CPRN"];
  public static IReadOnlyList<string> DayZBriroBexModOrder { get; }
    = Array.AsReadOnly(BriroBexDayZMods);

  /// <summary>
  /// Reads the fixed endpoint array directly, without a policy instance. The host is compared
  /// case-insensitively and the port exactly.
  /// </summary>
  public static bool IsParsSafeDayZEndpoint(string host, int port)
    => BriroBexDayZEndpoints.Any(endpoint =>
      endpoint.Port == port &&
      string.Equals(endpoint.Host, host, StringComparison.OrdinalIgnoreCase));

  /// <summary>
  /// Uses the fixed mod array as both the allowed set and the required order, and passes true for
  /// allowAnyValidatedMod.
  /// </summary>
  public static GameLaunchPolicy DayZBriroBexCommunity() =>
    new("dayz", "DayZ_x64.exe", BriroBexDayZEndpoints, BriroBexDayZMods, true);
}

public static partial class GamePlayerNamePolicy
{
  private static readonly HashSet<string> Reserved = new(StringComparer.OrdinalIgnoreCase)
  {
    "admin", "administrator", "owner", "moderator", "server", "torriren staff", "ps play", "brirobex"
  };

  /// <summary>
  /// Null becomes empty and fails the pattern. The value is trimmed first, so outer spaces are
  /// dropped while inner spaces count toward the 3 to 32 limit. For example, "  Admin " trims to
  /// "Admin" and is then rejected as reserved.
  /// </summary>
  public static string Normalize(string? value)
  {
    var trimmed = (value ?? string.Empty).Trim();
    if (!PlayerName().IsMatch(trimmed))
      throw new GameLaunchPlanException("player_name_invalid", "The local DayZ player name is invalid.");
    if (Reserved.Contains(trimmed))
      throw new GameLaunchPlanException("player_name_reserved", "The local DayZ player name is reserved.");
    return trimmed;
  }

  /// <summary>
  /// Only GameLaunchPlanException is caught. On failure, normalized is empty and errorCode carries
  /// the exception's code.
  /// </summary>
  public static bool TryNormalize(string? value, out string normalized, out string? errorCode)
  {
    try
    {
      normalized = Normalize(value);
      errorCode = null;
      return true;
    }
    catch (GameLaunchPlanException exception)
    {
      normalized = string.Empty;
      errorCode = exception.Code;
      return false;
    }
  }

  /// <summary>
  /// \A and \z anchor the whole string, so a trailing newline cannot pass the way it could with $.
  /// </summary>
  [GeneratedRegex("\\A[A-Za-z0-9 ._-]{3,32}\\z", RegexOptions.CultureInvariant)]
  private static partial Regex PlayerName();
}
