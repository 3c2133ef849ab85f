/*
 * Keeps the launcher's auth tokens in one DPAPI-protected file under the data directory and
 * defines the typed exception that failures here are reported through.
 * ProtectedLauncherSessionStore serializes a LauncherAuthTokens to JSON, encrypts it through an
 * ILauncherSecretProtector (current-user DPAPI by default) and publishes it by moving a uniquely
 * named temporary file over the target. Load reverses this and reports any row that fails the
 * size, token, id or expiry checks as session_store_corrupt. A separate .lock file, opened without
 * sharing, is handed back by AcquireRefreshLeaseAsync as an IDisposable lease that keeps other
 * holders out until it is disposed.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace BelneDor.Services.Api;

/// <summary>Typed launcher/identity API failure.</summary>
public sealed class LauncherApiException : Exception
{
    /// <summary>
    /// The code string doubles as the exception message; the status, server code and retry delay
    /// are only carried for callers to inspect.
    /// </summary>
    public LauncherApiException(string code, HttpStatusCode? statusCode = null, string? serverCode = null, Exception? innerException = null, TimeSpan? retryAfter = null)
        : base(code, innerException)
    {
        Code = code;
        StatusCode = statusCode;
        ServerCode = serverCode;
        RetryAfter = retryAfter;
    }

    public string Code { get; }
    public HttpStatusCode? StatusCode { get; }
    public string? ServerCode { get; }
    public TimeSpan? RetryAfter { get; }
    /// <summary>
    /// True only for the unavailable, timeout and security-challenge codes; every other code,
    /// auth_required included, counts as not offline.
    /// </summary>
    public bool IsOffline => Code is "api_unavailable" or "api_timeout" or "api_security_challenge";
}

/// <summary>Current-user DPAPI adapter for encrypted launcher session rows.</summary>
internal sealed class DpapiLauncherSecretProtector : ILauncherSecretProtector
{
    /// <summary>
    /// The second argument is a fixed label passed to the shared protector; Unprotect takes no such
    /// label back.
    /// </summary>
    public byte[] Protect(byte[] plaintext) => DpapiCurrentUserProtector.Protect(plaintext, "PS Play launcher API session");

    public byte[] Unprotect(byte[] protectedBytes) => DpapiCurrentUserProtector.Unprotect(protectedBytes);
}

/// <summary>Launcher-only protected-token store with atomic next-use rotation and an OS generation lease.</summary>
internal sealed class ProtectedLauncherSessionStore : ILauncherSessionStore
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Upper bound of 128 KiB (131072 bytes), applied in Load to both the encrypted file and the
    /// decrypted JSON; an empty or larger buffer is treated as corrupt.
    /// </summary>
    private const int MaximumBytes = 128 * 1024;
    private readonly string _path;
    private readonly string _lockPath;
    private readonly ILauncherSecretProtector _protector;
    private readonly Func<DateTimeOffset> _clock;

    public ProtectedLauncherSessionStore(string? path = null, ILauncherSecretProtector? protector = null, Func<DateTimeOffset>? clock = null)
    {
        // Resolved to an absolute path once, so the lock file and temporary files always sit
        // beside the same target even if the working directory changes later.
        _path = Path.GetFullPath(path ?? Path.Combine(ProductPaths.DataDirectory, "Api", "auth-session.bin"));
        _lockPath = _path + ".lock";
        _protector = protector ?? new DpapiLauncherSecretProtector();
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    public async Task<IDisposable> AcquireRefreshLeaseAsync(CancellationToken cancellationToken)
    {
        var directory = Path.GetDirectoryName(_path) ?? throw new LauncherApiException("session_store_failed");
        Directory.CreateDirectory(directory);
        CurrentUserAcl.ApplyToDirectory(directory);
        // The 30-second deadline is measured on the injected clock rather than read from the
        // system each time.
        var deadline = _clock().AddSeconds(30);
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // FileShare.None makes this open fail with IOException while any other holder, in
                // this or another process, has the lock file open; the stream itself is the lease,
                // and disposing it releases the lock.
                var lease = new FileStream(_lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.WriteThrough);
                CurrentUserAcl.ApplyToFile(_lockPath);
                return lease;
            }
            catch (IOException) when (_clock() < deadline)
            {
                // Retries every 75 ms until the deadline; after that, the next IOException falls
                // through to the handler below and becomes session_refresh_busy.
                await Task.Delay(75, cancellationToken).ConfigureAwait(false);
            }
            catch (IOException exception)
            {
                throw new LauncherApiException("session_refresh_busy", innerException: exception);
            }
        }
    }

    public LauncherAuthTokens? Load()
    {
        if (!File.Exists(_path))
        {
            return null;
        }
        var protectedBytes = File.ReadAllBytes(_path);
        byte[] plaintext;
        // Size is checked before decryption, and the buffer is wiped before the corrupt error is
        // thrown.
        if (protectedBytes.Length is < 1 or > MaximumBytes)
        {
            Array.Clear(protectedBytes);
            throw new LauncherApiException("session_store_corrupt");
        }
        try
        {
            plaintext = _protector.Unprotect(protectedBytes);
        }
        catch (Exception exception)
        {
            // Any protector failure is reported as session_store_corrupt, with the original
            // exception kept as the inner exception.
            throw new LauncherApiException("session_store_corrupt", innerException: exception);
        }
        finally
        {
            Array.Clear(protectedBytes);
        }

        try
        {
            if (plaintext.Length is < 1 or > MaximumBytes)
            {
                throw new LauncherApiException("session_store_corrupt");
            }
            var session = JsonSerializer.Deserialize<LauncherAuthTokens>(plaintext, JsonOptions)
                ?? throw new LauncherApiException("session_store_corrupt");
            LauncherAuthTokens.ValidateToken(session.AccessToken, "psp_at_", "access");
            LauncherAuthTokens.ValidateToken(session.RefreshToken, "psp_rt_", "refresh");
            // An empty session id, or an access expiry more than two days ahead of now, marks the
            // row as corrupt; for example, at noon an expiry at noon three days later fails.
            // Already-expired access tokens still load, and refreshing them is left to the caller.
            if (session.SessionId == Guid.Empty || session.AccessExpiresAt > _clock().AddDays(2))
            {
                throw new LauncherApiException("session_store_corrupt");
            }
            return session;
        }
        catch (JsonException exception)
        {
            throw new LauncherApiException("session_store_corrupt", innerException: exception);
        }
        finally
        {
            // The plaintext is wiped on every exit, including success, after the session object
            // has been built from it.
            Array.Clear(plaintext);
        }
    }

    public void Save(LauncherAuthTokens session)
    {
        // Validation runs before any directory or file work, so if it throws, the existing file is
        // left untouched.
        session.Validate(_clock());
        var directory = Path.GetDirectoryName(_path) ?? throw new LauncherApiException("session_store_failed");
        Directory.CreateDirectory(directory);
        CurrentUserAcl.ApplyToDirectory(directory);
        var plaintext = JsonSerializer.SerializeToUtf8Bytes(session, JsonOptions);
        var protectedBytes = _protector.Protect(plaintext);
        // A unique temporary name per call keeps concurrent saves from colliding, and CreateNew
        // refuses to reuse an existing file.
        var temporaryPath = _path + "." + Guid.NewGuid().ToString("N") + ".new";
        try
        {
            using (var stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 16 * 1024, FileOptions.WriteThrough))
            {
                stream.Write(protectedBytes);
                // The data is forced to disk before the move, so the move publishes a fully
                // flushed file.
                stream.Flush(flushToDisk: true);
            }
            CurrentUserAcl.ApplyToFile(temporaryPath);
            // Overwrite swaps the new content in under the final name in a single move, and the
            // ACL is reapplied to the resulting file.
            File.Move(temporaryPath, _path, overwrite: true);
            CurrentUserAcl.ApplyToFile(_path);
        }
        catch (LauncherApiException)
        {
            // Failures that are already typed pass through unchanged; anything else becomes
            // session_store_failed.
            throw;
        }
        catch (Exception exception)
        {
            throw new LauncherApiException("session_store_failed", innerException: exception);
        }
        finally
        {
            Array.Clear(plaintext);
            Array.Clear(protectedBytes);
            // Once the move succeeds the temporary file no longer exists, so this only removes
            // leftovers from a failed write or move.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }

    public void Delete()
    {
        if (File.Exists(_path))
        {
            File.Delete(_path);
        }
    }
}
