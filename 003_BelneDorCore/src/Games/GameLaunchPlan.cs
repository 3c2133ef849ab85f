/*
 * Builds the argument list for starting an allowed game against an allowed server.
 * GameLaunchPlanParser takes either a JSON plan or a ManagedGameLaunchDescriptor, and both routes
 * pass through Create. Create checks the game id, executable name, local path, host, port and mods
 * against the injected GameLaunchPolicy. It returns an immutable GameLaunchPlan, whose With
 * methods return copies carrying a DayZ admission handoff or a short-lived server password, each
 * copy keeping the other attachment. BuildArgumentList produces separate argument strings. The
 * password argument is built at that moment, so an expired credential throws there.
 */
using System.Globalization;
using System.Text.Json;

namespace BelneDor.Core.Games;

/// <summary>
/// Immutable, already-safe command-line plan for a whitelisted game launcher.
/// Arguments are returned as separate values; no shell command string is built.
/// </summary>
public sealed class GameLaunchPlan
{
    /// <summary>
    /// The constructor is internal, so plans outside this assembly come only from the parser and
    /// the With methods.
    /// </summary>
    internal GameLaunchPlan(string gameId, string executablePath, string host, int port, IReadOnlyList<string> mods, string? playerName)
    {
        GameId = gameId; ExecutablePath = executablePath; Host = host; Port = port; Mods = mods; PlayerName = playerName;
    }

    public string GameId { get; }
    public string ExecutablePath { get; }
    public string Host { get; }
    public int Port { get; }
    public IReadOnlyList<string> Mods { get; }
    public string? PlayerName { get; }
    public DayzAdmissionHandoff? AdmissionHandoff { get; private init; }
    /// <summary>
    /// The credential is private and is exposed only through the argument it builds and its
    /// freshness check.
    /// </summary>
    private NativeServerPasswordCredential? ServerPassword { get; init; }

    /// <summary>Binds a single-use DayZ activation to this immutable launch plan.</summary>
    public GameLaunchPlan WithAdmissionHandoff(DayzAdmissionHandoff handoff)
    {
        ArgumentNullException.ThrowIfNull(handoff);
        if (!string.Equals(GameId, "dayz", StringComparison.Ordinal))
            throw new GameLaunchPlanException("dayz_admission_handoff_invalid", "Only DayZ supports this rendezvous.");
        // Copies the other attachment forward, so handoff and password can be added in either
        // order.
        return new GameLaunchPlan(GameId, ExecutablePath, Host, Port, Mods, PlayerName){AdmissionHandoff=handoff, ServerPassword=ServerPassword};
    }

    /// <summary>Binds native legacy password material to this immutable plan.</summary>
    public GameLaunchPlan WithServerPassword(Guid expectedServerId, NativeServerPasswordCredential credential, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(credential);
        // Throws if the credential belongs to another server or game, or is no longer within its
        // expiry window.
        credential.RequireFor(expectedServerId, GameId, now);
        return new GameLaunchPlan(GameId, ExecutablePath, Host, Port, Mods, PlayerName){AdmissionHandoff=AdmissionHandoff, ServerPassword=credential};
    }

    /// <summary>Preserves the hard 90-second expiry across staging/integrity checks.</summary>
    public void RequireFreshServerPassword(DateTimeOffset now) => ServerPassword?.RequireFresh(now);

    public IReadOnlyList<string> BuildArgumentList()
    {
        var arguments = new List<string>(4);
        if (PlayerName is not null)
            arguments.Add("-name=" + PlayerName);
        IEnumerable<string> qualifiedMods = string.Equals(GameId, "dayz", StringComparison.Ordinal)
            ? Mods.Select(static mod => "Resource\\" + mod) : Mods;
        arguments.Add("-mod=" + string.Join(';', qualifiedMods));
        arguments.Add("-connect=" + Host);
        arguments.Add("-port=" + Port.ToString(System.Globalization.CultureInfo.InvariantCulture));
        // The password argument re-checks freshness against the current UTC time, so a plan built
        // earlier can fail here.
        if (ServerPassword is not null)
            arguments.Add(ServerPassword.BuildArgument(DateTimeOffset.UtcNow));
        if (AdmissionHandoff is not null)
        {
            arguments.Add("-profiles=" + AdmissionHandoff.ProfilesDirectory);
            arguments.Add("-psplayJoin=" + AdmissionHandoff.Selector);
        }
        return arguments.AsReadOnly();
    }

    public override string ToString() => $"{GameId} launch plan for {Host}:{Port} ({Mods.Count} allowlisted mods; arguments separated)";
}

/// <summary>Independent whitelist for Control-generated launch commands.</summary>
public sealed partial class GameLaunchPlanParser(GameLaunchPolicy policy)
{
    private const int MaximumPlanBytes = 64 * 1024;

    /// <summary>
    /// Size is limited to 1–64 KiB and nesting depth to 4. All six fields must appear exactly once,
    /// and schema must be the integer 1.
    /// </summary>
    public GameLaunchPlan Parse(ReadOnlySpan<byte> utf8Json, string localExecutablePath)
    {
        if (utf8Json.Length is < 1 or > MaximumPlanBytes)
            throw Error("invalid_plan_size");
        try
        {
            using var document = JsonDocument.Parse(utf8Json.ToArray(), new JsonDocumentOptions
            {
                AllowTrailingCommas = false, CommentHandling = JsonCommentHandling.Disallow, MaxDepth = 4
            });
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) throw Error("invalid_plan");
            var names = new HashSet<string>(StringComparer.Ordinal)
            {
                "schema", "game_id", "executable_file_name", "host", "port", "mods"
            };
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in root.EnumerateObject())
            {
                // An unknown name is reported before a duplicate, so a repeated unknown name
                // yields unknown_plan_field.
                if (!names.Contains(property.Name)) throw Error("unknown_plan_field");
                if (!seen.Add(property.Name)) throw Error("duplicate_plan_field");
            }
            if (seen.Count != names.Count) throw Error("missing_plan_field");
            if (root.GetProperty("schema") is not { ValueKind: JsonValueKind.Number } schemaValue ||
                !schemaValue.TryGetInt32(out var schema) || schema != 1)
                throw Error("unsupported_plan_schema");
            var mods = ParseMods(root.GetProperty("mods"));
            // A non-integer port gets the same code as a port that is off the allowlist.
            if (root.GetProperty("port") is not { ValueKind: JsonValueKind.Number } portValue ||
                !portValue.TryGetInt32(out var port)) throw Error("server_not_allowed");
            var descriptor = new ManagedGameLaunchDescriptor(
                RequiredString(root, "game_id", 32), RequiredString(root, "executable_file_name", 255),
                RequiredString(root, "host", 253), port, mods);
            // Shares Create's checks with descriptor callers, so the JSON path adds only shape and
            // type checks.
            return Create(descriptor, localExecutablePath);
        }
        catch (JsonException)
        {
            throw Error("invalid_plan_json");
        }
    }

    /// <summary>
    /// The checks run in order: game id, executable name, local executable path, host, then
    /// endpoint against the policy, mods, and the optional player name.
    /// </summary>
    public GameLaunchPlan Create(
        ManagedGameLaunchDescriptor descriptor, string localExecutablePath, string? playerName = null)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        var gameId = RequiredBoundedValue(descriptor.GameId, "game_id", 32);
        if (!string.Equals(gameId, policy.GameId, StringComparison.Ordinal))
            throw Error("game_not_allowed");
        var executableName = ValidateExecutableFileName(RequiredBoundedValue(
            descriptor.ExecutableFileName, "executable_file_name", 255));
        var executable = ValidateLocalExecutable(localExecutablePath, executableName);
        var host = ValidateHost(RequiredBoundedValue(descriptor.Host, "host", 253));
        // The allowlist is keyed on the normalized host from ValidateHost, so "Example.COM" and
        // "example.com" look up the same endpoint.
        if (descriptor.Port is < 1 or > 65535 || !policy.Endpoints.Contains(GameLaunchPolicy.Key(host, descriptor.Port)))
            throw Error("server_not_allowed");
        var mods = ValidateMods(descriptor.Mods);
        var normalizedPlayerName = playerName is null ? null : GamePlayerNamePolicy.Normalize(playerName);
        return new GameLaunchPlan(gameId, executable, host, descriptor.Port, mods, normalizedPlayerName);
    }

    private string ValidateExecutableFileName(string value)
    {
        // The name must equal the policy's executable ignoring case and contain no path separator
        // or drive colon.
        if (!string.Equals(value, policy.ExecutableFileName, StringComparison.OrdinalIgnoreCase) ||
            value.IndexOfAny(['/', '\\', ':']) >= 0 ||
            !string.Equals(Path.GetFileName(value), value, StringComparison.Ordinal))
            throw Error("executable_not_allowed");
        return value;
    }

    private string ValidateLocalExecutable(string value, string expectedFileName)
    {
        // The path must be fully qualified, at most 32767 characters, and free of quotes and
        // unsafe characters.
        if (string.IsNullOrWhiteSpace(value) || value.Length > 32767) throw Error("invalid_executable");
        if (!Path.IsPathFullyQualified(value) ||
            value.IndexOf('"') >= 0 || value.Any(IsUnsafeCharacter)) throw Error("invalid_executable");
        string full;
        // Any exception from normalizing the path becomes invalid_executable.
        try { full = Path.GetFullPath(value); }
        catch { throw Error("invalid_executable"); }
        var root = Path.GetPathRoot(full) ?? string.Empty;
        // A colon after the root, such as an alternate data stream suffix, is refused, and the
        // file name must match the validated executable name.
        if (full[root.Length..].Contains(':') ||
            !string.Equals(Path.GetFileName(full), expectedFileName, StringComparison.OrdinalIgnoreCase))
            throw Error("invalid_executable");
        return full;
    }

    private static string ValidateHost(string value)
    {
        // Colons are refused outright, so IPv6 literals and host:port forms never pass.
        if (value.Any(IsUnsafeCharacter) || value.Contains('/') || value.Contains('\\') ||
            value.Contains(':'))
            throw Error("invalid_host");
        // IP literals come back in IPAddress's own string form. DNS names must match HostName and
        // are lowercased.
        if (System.Net.IPAddress.TryParse(value, out var address))
            return address.ToString();
        if (!HostName().IsMatch(value) || Uri.CheckHostName(value) != UriHostNameType.Dns)
            throw Error("invalid_host");
        return value.ToLowerInvariant();
    }

    private IReadOnlyList<string> ParseMods(JsonElement element)
    {
        // At most 128 entries are allowed. Non-string items fail as invalid_mod, and null strings
        // become empty and then fail the name pattern.
        if (element.ValueKind != JsonValueKind.Array || element.GetArrayLength() > 128)
            throw Error("invalid_mods");
        var values = new List<string>();
        foreach (var item in element.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.String) throw Error("invalid_mod");
            values.Add(item.GetString() ?? string.Empty);
        }
        return ValidateMods(values);
    }

    private IReadOnlyList<string> ValidateMods(IReadOnlyList<string> values)
    {
        if (values is null || values.Count > 128) throw Error("invalid_mods");
        var validated = new List<string>(values.Count);
        var unique = new HashSet<string>(StringComparer.Ordinal);
        foreach (var raw in values)
        {
            var mod = raw ?? string.Empty;
            // && binds tighter than ||. A mod fails if it breaks the pattern, if it is off the
            // policy list while AllowAnyValidatedMod is false, or if it repeats an earlier entry
            // exactly.
            if (!ModName().IsMatch(mod) ||
                !policy.AllowAnyValidatedMod && !policy.AllowedMods.Contains(mod) ||
                !unique.Add(mod)) throw Error("mod_not_allowed");
            validated.Add(mod);
        }
        return validated.AsReadOnly();
    }

    /// <summary>
    /// GetProperty cannot miss here because Parse has already checked the field set.
    /// </summary>
    private static string RequiredString(JsonElement root, string property, int maximumLength)
    {
        var value = root.GetProperty(property);
        if (value.ValueKind != JsonValueKind.String) throw Error("invalid_" + property);
        var text = value.GetString() ?? string.Empty;
        if (text.Length < 1 || text.Length > maximumLength || text.Any(IsUnsafeCharacter))
            throw Error("invalid_" + property);
        return text;
    }

    private static string RequiredBoundedValue(string value, string property, int maximumLength)
    {
        if (string.IsNullOrEmpty(value) || value.Length > maximumLength || value.Any(IsUnsafeCharacter))
            throw Error("invalid_" + property);
        return value;
    }

    /// <summary>
    /// Flags controls, whitespace other than plain space, and Unicode bidirectional marks,
    /// embeddings, overrides and isolates.
    /// </summary>
    private static bool IsUnsafeCharacter(char value) =>
        char.IsControl(value) || char.IsWhiteSpace(value) && value != ' ' ||
        value is '\u061C' or '\u200E' or '\u200F' or >= '\u202A' and <= '\u202E' or
        >= '\u2066' and <= '\u2069';

    private static GameLaunchPlanException Error(string code) => new(code, "The structured game launch plan is invalid.");
    /// <summary>
    /// A mod name is '@' followed by a letter or digit and up to 63 more of letters, digits, '.',
    /// '_' or '-', for 2–65 characters in all.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"\A@[A-Za-z0-9][A-Za-z0-9._-]{0,63}\z", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex ModName();
    /// <summary>
    /// Dot-separated labels of 1–63 characters, with no leading or trailing hyphen, totalling 1–253
    /// characters.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"\A(?=.{1,253}\z)(?:[A-Za-z0-9](?:[A-Za-z0-9-]{0,61}[A-Za-z0-9])?\.)*[A-Za-z0-9](?:[A-Za-z0-9-]{0,61}[A-Za-z0-9])?\z", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex HostName();
}

public sealed class GameLaunchPlanException(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}
