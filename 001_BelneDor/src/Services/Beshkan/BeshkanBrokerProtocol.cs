using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;

namespace BelneDor.Services.Beshkan;

internal static class BeshkanBrokerProtocol
{
    internal const string CoreSha256 = "870e576ab40e5f17c7e6c608a3d676193cc3984abf510972d2f0fbd00d226750";
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    internal static string Root => Path.Combine(ProductPaths.DataDirectory, "Beshkan", "Sessions");
    internal static string CorePath => Path.Combine(AppContext.BaseDirectory, "core", "psplay-route.exe");
    internal static string SessionDirectory(Guid id) => Path.Combine(Root, id.ToString("N"));
    // Only paths below the session root are accepted, and no part of them may be a reparse point.
    internal static void CheckPath(string path)
    {
        // The trailing separator stops a sibling such as "Sessions2" from passing the prefix test.
        var full = Path.GetFullPath(path); var root = Path.GetFullPath(Root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("beshkan_request_invalid");
        // This walks every ancestor up to the volume root, including those above Root. Ancestors
        // that do not exist are skipped.
        for (FileSystemInfo? item = File.Exists(full) ? new FileInfo(full) : new DirectoryInfo(full); item is not null; item = item is FileInfo file ? file.Directory : ((DirectoryInfo)item).Parent)
            if (item.Exists && (item.Attributes & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("beshkan_request_invalid");
    }
    internal static void WriteProtected<T>(string path, T value)
    {
        CheckPath(path);
        // Both the plaintext and the sealed buffer are zeroed even when the write fails.
        var plain = JsonSerializer.SerializeToUtf8Bytes(value, Json); var sealedBytes = DpapiCurrentUserProtector.Protect(plain, "PS Play Beshkan session");
        try { AtomicWrite(path, sealedBytes); } finally { Array.Clear(plain); Array.Clear(sealedBytes); }
    }
    internal static T ReadProtected<T>(string path)
    {
        CheckPath(path);
        // The size is bounded to 1 byte through 128 KiB before anything is read or decrypted.
        var length = new FileInfo(path).Length; if (length is < 1 or > 131072) throw new InvalidDataException("beshkan_request_invalid");
        var sealedBytes = File.ReadAllBytes(path); var plain = DpapiCurrentUserProtector.Unprotect(sealedBytes);
        try { return JsonSerializer.Deserialize<T>(plain, Json) ?? throw new InvalidDataException("beshkan_request_invalid"); }
        finally { Array.Clear(sealedBytes); Array.Clear(plain); }
    }
    internal static void AtomicWrite(string path, byte[] bytes)
    {
        CheckPath(path);
        // The temp name is unique in the same directory, and CreateNew never opens an existing
        // file. The ACL is set before the move, and finally removes the temp if the move failed.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) stream.Write(bytes);
            CurrentUserAcl.ApplyToFile(temporary); File.Move(temporary, path, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
    internal static BeshkanBrokerStatus ReadStatus(string directory)
    {
        var path = Path.Combine(directory, "status.json"); CheckPath(path);
        // status.json is plain JSON, not DPAPI-sealed, and is capped at 8 KiB.
        var length = new FileInfo(path).Length; if (length is < 1 or > 8192) throw new InvalidDataException("beshkan_status_invalid");
        return JsonSerializer.Deserialize<BeshkanBrokerStatus>(File.ReadAllBytes(path), Json) ?? throw new InvalidDataException("beshkan_status_invalid");
    }
    internal static void ValidateLease(BeshkanBrokerLease lease, Guid id, DateTimeOffset now, BeshkanTraffic traffic)
    {
        // The heartbeat must lie between 10 s in the past and 5 s in the future. A Stop flag is
        // honoured only from a lease that passes this check.
        if (lease.Id != id || lease.HeartbeatAt > now.AddSeconds(5) || lease.HeartbeatAt < now.AddSeconds(-10)) throw new InvalidOperationException("beshkan_launcher_disconnected");
        if (lease.Stop) throw new InvalidOperationException("beshkan_disconnected");
        if (lease.SelectionRevision is < 1 or > 1000000) throw new InvalidOperationException("beshkan_selection_invalid");
        // Expiry must be in the future and at most 3 minutes ahead.
        if (lease.ExpiresAt <= now || lease.ExpiresAt > now.AddMinutes(3)) throw new InvalidOperationException("beshkan_lease_expired");
        // && binds tighter than ||, so long.MaxValue is exempt only from the upper bound of 1000
        // TiB (1,099,511,627,776,000 bytes). The quota is exhausted once the total reaches the
        // limit.
        if (lease.LimitBytes <= 0 || lease.LimitBytes > 1000L * 1024 * 1024 * 1024 * 1024 && lease.LimitBytes != long.MaxValue || traffic.TotalBytes >= lease.LimitBytes) throw new InvalidOperationException("beshkan_quota_exhausted");
    }
    // Runs elevated: keeps one Core alive while the launcher and its lease stay valid, and reports status once a second.
    internal static async Task<int> ExecuteAsync(string requestPath)
    {
        BeshkanBrokerRequest? request = null; string? directory = null; BeshkanCoreChild? child = null; var last = new BeshkanTraffic(0, 0);
        var revision = 1; var code = "beshkan_start_failed";
        try
        {
            try
            {
                using var identity = WindowsIdentity.GetCurrent();
                // Returns 60 before any directory is known, so no status file is written.
                if (!new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator)) return 60;
                request = ReadProtected<BeshkanBrokerRequest>(requestPath); directory = SessionDirectory(request.Id);
                // The request must sit at exactly its own session's request.bin, tying the file to
                // its Id.
                if (request.Schema != 1 || request.Id == Guid.Empty || !string.Equals(Path.GetFullPath(requestPath), Path.Combine(directory, "request.bin"), StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("beshkan_request_invalid");
                using var parent = Process.GetProcessById(request.ParentPid);
                void Validate()
                {
                    // The start time is checked as well as the PID, so a reused PID does not count
                    // as the launcher.
                    if (parent.HasExited || parent.StartTime.ToUniversalTime().Ticks != request!.ParentStartTicks) throw new InvalidOperationException("beshkan_launcher_disconnected");
                    ValidateLease(ReadProtected<BeshkanBrokerLease>(Path.Combine(directory!, "lease.bin")), request.Id, DateTimeOffset.UtcNow, child?.Last ?? last);
                }
                Validate();
                // DNS is captured once before the first Core and reused for every rebuilt config,
                // including replacements.
                IPAddress[] nativeDns = BeshkanNetworkIsolation.CaptureDnsAddresses();
                child = new BeshkanCoreChild((paths, port) => BeshkanNetworkIsolation.ProtectNativeDns(BeshkanCoreConfiguration.Build(request!.Configuration, paths, port, true, request.AllowUnencryptedVless, true), nativeDns), Validate);
                await child.StartAsync(request.ExecutablePaths, CancellationToken.None).ConfigureAwait(false);
                using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
                do
                {
                    Validate();
                    var lease = ReadProtected<BeshkanBrokerLease>(Path.Combine(directory, "lease.bin"));
                    if (lease.SelectionRevision != revision)
                    {
                        // Revisions must advance by exactly one. A skipped or repeated revision
                        // ends the session.
                        if (lease.SelectionRevision != revision + 1 || lease.ExecutablePaths is null) throw new InvalidOperationException("beshkan_selection_invalid");
                        // "starting" carries the new revision before the swap begins.
                        WriteStatus(directory, request.Id, "starting", "", child.Last, lease.SelectionRevision);
                        await child.ReplacePathsAsync(lease.ExecutablePaths, CancellationToken.None).ConfigureAwait(false);
                        revision = lease.SelectionRevision;
                    }
                    last = await child.ReadAsync(CancellationToken.None).ConfigureAwait(false);
                    // The lease is rechecked against traffic just read, so crossing the quota ends
                    // the loop within a tick.
                    ValidateLease(lease, request.Id, DateTimeOffset.UtcNow, last);
                    WriteStatus(directory, request.Id, "running", "", last, revision);
                }
                while (await timer.WaitForNextTickAsync().ConfigureAwait(false));
            }
            catch (Exception ex)
            {
                // beshkan_ messages pass through as the status code. Any other exception type
                // keeps beshkan_start_failed.
                if (ex is InvalidOperationException && ex.Message.StartsWith("beshkan_", StringComparison.Ordinal)) code = ex.Message;
                else if (ex is HttpRequestException or OperationCanceledException or InvalidDataException) code = "beshkan_meter_unavailable";
            }
        }
        finally
        {
            if (child is not null)
            {
                // A failed stop overrides whatever code ended the session.
                try { await child.DisposeAsync().ConfigureAwait(false); } catch { code = "beshkan_stop_pending"; }
                last = child.Last;
            }
            if (directory is not null && request is not null)
            {
                try { WriteStatus(directory, request.Id, "stopped", code, last, revision); } catch { }
                // The request file is removed so it does not outlive the session, even after a
                // failure.
                try { File.Delete(Path.Combine(directory, "request.bin")); } catch { }
            }
        }
        // Only a launcher-requested stop exits with 0.
        return code == "beshkan_disconnected" ? 0 : 61;
    }
    private static void WriteStatus(string directory, Guid id, string state, string code, BeshkanTraffic traffic, int selectionRevision = 1) =>
        AtomicWrite(Path.Combine(directory, "status.json"), JsonSerializer.SerializeToUtf8Bytes(new BeshkanBrokerStatus(id, state, code, traffic.UploadedBytes, traffic.DownloadedBytes, DateTimeOffset.UtcNow, selectionRevision), Json));
    internal static async Task VerifyCoreAsync(CancellationToken cancellationToken)
    {
        await using var core = await OpenVerifiedCoreAsync(cancellationToken).ConfigureAwait(false);
    }
    // The returned stream stays open with read sharing only, so the verified file cannot be swapped while it runs.
    internal static async Task<FileStream> OpenVerifiedCoreAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(CorePath)) throw new InvalidOperationException("beshkan_core_missing");
        var file = new FileStream(CorePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        try
        {
            var hash = await SHA256.HashDataAsync(file, cancellationToken).ConfigureAwait(false);
            if (!string.Equals(Convert.ToHexString(hash), CoreSha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("beshkan_core_invalid");
            return file;
        }
        catch { await file.DisposeAsync().ConfigureAwait(false); throw; }
    }
    /// <summary>
    /// UTF-8 without a BOM keeps the first bytes on stdin part of the config.
    /// </summary>
    internal static ProcessStartInfo CoreStartInfo(string command) => new(CorePath)
    {
        UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden, WorkingDirectory = Path.GetDirectoryName(CorePath),
        RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardInputEncoding = new UTF8Encoding(false),
        ArgumentList = { command, "-c", "stdin" }
    };
}
