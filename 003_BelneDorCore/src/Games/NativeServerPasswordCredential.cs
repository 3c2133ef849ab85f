namespace BelneDor.Core.Games;

/// <summary>
/// One-shot legacy password capability. The password never appears in string
/// serialization; it can only produce a short-lived native launch argument.
/// </summary>
public sealed class NativeServerPasswordCredential
{
    private readonly string _password;

    private NativeServerPasswordCredential(Guid serverId, string gameId, string password, DateTimeOffset expiresAt)
    { ServerId = serverId; GameId = gameId; _password = password; ExpiresAt = expiresAt; }

    public Guid ServerId { get; }
    public string GameId { get; }
    public DateTimeOffset ExpiresAt { get; }

    /// <summary>Creates a non-persisted credential for one supported-title launch.</summary>
    public static NativeServerPasswordCredential Create(
        Guid serverId, string gameId, string password, DateTimeOffset expiresAt, DateTimeOffset now)
    {
        // Only "dayz" is accepted, with exactly 24 lowercase hex characters, a UTC expiry and a
        // lifetime of at most 90 seconds. A default now is also refused.
        if (serverId == Guid.Empty ||
            gameId != "dayz" ||
            password is not { Length: 24 } || password.Any(character => !char.IsAsciiHexDigitLower(character)) ||
            now == default || expiresAt.Offset != TimeSpan.Zero ||
            expiresAt <= now || expiresAt - now > TimeSpan.FromSeconds(90))
            throw new GameLaunchPlanException("game_server_password_invalid", "Invalid private server access response.");
        return new(serverId, gameId, password, expiresAt);
    }

    /// <summary>Rejects setup — including staging and integrity checks — that outlived the URL.</summary>
    internal void RequireFresh(DateTimeOffset now)
    {
        // An expiry more than 90 seconds ahead also fails, which catches a clock that has moved
        // backwards since creation.
        if (now == default || ExpiresAt <= now || ExpiresAt - now > TimeSpan.FromSeconds(90))
            throw new GameLaunchPlanException("game_server_password_expired", "Server access response expired. Launch again.");
    }

    /// <summary>Ensures the single-use capability has not been replayed across scope.</summary>
    internal void RequireFor(Guid expectedServerId, string expectedGameId, DateTimeOffset now)
    {
        if (expectedServerId == Guid.Empty || expectedServerId != ServerId ||
            expectedGameId != GameId)
            throw new GameLaunchPlanException("game_server_password_invalid", "Server access response does not match this launch.");
        RequireFresh(now);
    }

    /// <summary>
    /// The password only leaves this class through this argument, and only while it is still fresh.
    /// </summary>
    internal string BuildArgument(DateTimeOffset now)
    {
        RequireFresh(now);
        return "-password=" + _password;
    }

    public override string ToString() => "Native server access credential (shared password redacted)";
}
