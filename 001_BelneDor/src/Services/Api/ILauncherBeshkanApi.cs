/*
 * Defines the records a launcher gets back from a token-authenticated API, and the interface that
 * lists instances with their services, starts a session for one or more applications, reports
 * traffic and stops it. Every call takes the token and a cancellation token.
 */
namespace BelneDor.Services.Api;

public sealed record BeshkanService(Guid Id, string Name, string Protocol, string CountryCode, string Region,
    string Host, int Port, IReadOnlyList<BeshkanApplication> Applications, bool AllowUnencryptedVless = false)
{
    /// <summary>
    /// For Name "Alpha", CountryCode "DE" and Region "West", this yields "Alpha · DE · West".
    /// </summary>
    public string Label => $"{Name} · {CountryCode} · {Region}";
}

public sealed record BeshkanInstance(Guid Id, string Name, long? RemainingBytes,
    IReadOnlyList<BeshkanService> Services, bool MultiApplicationSessions = false, int MaximumApplications = 1);

public sealed record BeshkanApplicationGrant(Guid Id, IReadOnlyList<BeshkanExecutable> Executables);

public sealed class BeshkanSession
{
    public required Guid Id { get; init; }
    public required DateTimeOffset ExpiresAt { get; init; }
    public required bool Continue { get; init; }
    public required long? RemainingBytes { get; init; }
    public IReadOnlyList<BeshkanExecutable> Executables { get; init; } = [];
    public IReadOnlyList<BeshkanApplicationGrant> Applications { get; init; } = [];
    public int SelectionRevision { get; init; } = 1;
    public string? Configuration { get; init; }
    public bool AllowUnencryptedVless { get; init; }
    public long UploadedBytes { get; init; }
    public long DownloadedBytes { get; init; }
    /// <summary>
    /// Returns fixed text, so logging a session never prints its Configuration or other fields.
    /// </summary>
    public override string ToString() => "Beshkan session [private]";
}

public interface ILauncherBeshkanApi
{
    Task<IReadOnlyList<BeshkanInstance>> GetConnectionsAsync(string token, CancellationToken ct);
    Task<BeshkanSession> StartAsync(Guid instance, Guid service, Guid application, string token, CancellationToken ct);
    /// <summary>
    /// This default only handles one application with no existing session, forwarding to
    /// StartAsync. Any other input, such as two applications, gets a faulted task with
    /// LauncherApiException instead of a synchronous throw.
    /// </summary>
    public Task<BeshkanSession> StartManyAsync(Guid instance, Guid service, IReadOnlyList<Guid> applications,
        Guid? session, int selectionRevision, string token, CancellationToken ct) => applications.Count == 1 && session is null
            ? StartAsync(instance, service, applications[0], token, ct)
            : Task.FromException<BeshkanSession>(new LauncherApiException("MULTI_APPLICATION_UNAVAILABLE"));
    Task<BeshkanSession> ReportAsync(Guid session, long uploaded, long downloaded, string token, CancellationToken ct);
    Task StopAsync(Guid session, string token, CancellationToken ct);
}
