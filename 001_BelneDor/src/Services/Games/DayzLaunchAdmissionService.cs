/*
 * Writes and later removes short-lived JSON files that pass a DayZ launch grant to the game
 * through its profiles folder. DayzLaunchAdmissionService gets a grant through LauncherAuthService
 * and hands it to DayzAdmissionFileLease.Create. Create builds PSPlay/Join with an owner-only ACL,
 * writes the grant to a Guid-named file by writing a temporary file and moving it into place, and
 * returns a lease. Disposing the lease before commit deletes the file at once, while Commit
 * schedules deletion just after the grant expires. DayzExpiredHandoffCleanup sweeps expired files
 * that remain, both on every Create and on demand.
 */
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using BelneDor.Core.Games;
using BelneDor.Services.Api;
using BelneDor.Services.Downloads;
using Timer = System.Threading.Timer;

namespace BelneDor.Services.Games;

internal static class DayzExpiredHandoffCleanup
{
    /// <summary>
    /// Returns how many expired handoff files were deleted. It returns 0 when not on Windows, when
    /// Join is missing, on a network path or on a non-fixed drive, or when Join's ACL is not
    /// protected and owned by the current user.
    /// </summary>
    internal static int Run(string profilesDirectory, DateTimeOffset now)
    {
        if (!OperatingSystem.IsWindows()) return 0;
        var removed = 0;
        try
        {
            var parent = Path.GetFullPath(Path.Combine(profilesDirectory, "PSPlay", "Join"));
            if (!Directory.Exists(parent) || parent.StartsWith(@"\\", StringComparison.Ordinal) ||
                new DriveInfo(Path.GetPathRoot(parent)!).DriveType != DriveType.Fixed)
                return 0;
            LibraryPathPolicy.RejectExistingReparsePoints(parent);
            var owner = WindowsIdentity.GetCurrent().User ?? throw new UnauthorizedAccessException();
            var directorySecurity = new DirectoryInfo(parent).GetAccessControl();
            if (!directorySecurity.AreAccessRulesProtected ||
                !Equals(directorySecurity.GetOwner(typeof(SecurityIdentifier)), owner))
                return 0;
            // At most 256 entries are examined and at most 64 deleted per run. Names must be 32
            // lowercase hex digits, the Guid "N" form that Create uses for file names.
            foreach (var path in Directory.EnumerateFiles(parent, "*.json", SearchOption.TopDirectoryOnly).Take(256))
            {
                if (removed >= 64) break;
                var name = Path.GetFileNameWithoutExtension(path);
                if (name.Length != 32 || !name.All(char.IsAsciiHexDigitLower)) continue;
                // Each file is checked inside its own try, so one unreadable or malformed file
                // does not stop the sweep.
                try { if (RemoveExpired(path, owner, now)) removed++; }
                catch (Exception exception) when (exception is
                    IOException or UnauthorizedAccessException or System.Security.SecurityException or
                    JsonException or DownloadEngineException or InvalidOperationException) { }
            }
        }
        catch (Exception exception) when (exception is
            IOException or UnauthorizedAccessException or System.Security.SecurityException or DownloadEngineException or ArgumentException) { }
        return removed;
    }

    private static bool RemoveExpired(string path, SecurityIdentifier owner, DateTimeOffset now)
    {
        LibraryPathPolicy.RejectExistingReparsePoints(path);
        // Opens the path itself with the listed access, share and flag values; the checks below
        // run against this one handle, so the file that is inspected is the one that is deleted.
        using var handle = CreateFileW(path,
            0x80000000 | 0x00010000 | 0x00020000, 1, IntPtr.Zero, 3,
            0x00200000, IntPtr.Zero);
        if (handle.IsInvalid) return false;
        var buffer = new StringBuilder(32768);
        var length = GetFinalPathNameByHandleW(handle, buffer, (uint)buffer.Capacity, 0);
        // Rejects the file if the final path cannot be read or overflows the buffer, if file
        // information is unavailable, or if any of the attribute bits in the 0x410 mask are set.
        if (length == 0 || length >= buffer.Capacity ||
            !GetFileInformationByHandle(handle, out var information) ||
            (information.Attributes & 0x410) != 0) return false;
        // GetFinalPathNameByHandleW returns a path with the \\?\ prefix. Stripping it allows an
        // ordinal, case-insensitive comparison with the requested full path, and any redirection
        // shows up as a mismatch.
        var final = buffer.ToString().StartsWith(@"\\?\", StringComparison.Ordinal) ? buffer.ToString()[4..] : buffer.ToString();
        if (!string.Equals(final, Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase)) return false;
        using var stream = new FileStream(handle, FileAccess.Read);
        // A valid handoff body is between 2 and 4096 bytes; anything outside that range is left
        // untouched.
        if (stream.Length is < 2 or > 4096) return false;
        var security = stream.GetAccessControl();
        if (!security.AreAccessRulesProtected || !Equals(security.GetOwner(typeof(SecurityIdentifier)), owner))
            return false;
        // Every ACL entry must be an Allow rule for the owner or LocalSystem, which matches the
        // ACL that Create writes. Any other entry keeps the file.
        foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier)))
        {
            if (rule.AccessControlType != AccessControlType.Allow ||
                (!Equals(rule.IdentityReference, owner) &&
                 !Equals(rule.IdentityReference, new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null))))
                return false;
        }
        var bytes = new byte[(int)stream.Length];
        try
        {
            stream.ReadExactly(bytes);
            // The extra ReadByte confirms that nothing was appended after the length was taken.
            if (stream.ReadByte() != -1) return false;
            using var document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 2 });
            var root = document.RootElement;
            var expected = new HashSet<string>(StringComparer.Ordinal)
            { "schema_version", "grant_id", "secret", "server_id", "steam_id", "expires_at" };
            if (root.ValueKind != JsonValueKind.Object) return false;
            // Remove fails for a name that is unknown or repeated, and the Count check afterwards
            // catches missing names, so the object must hold exactly these six properties.
            foreach (var property in root.EnumerateObject())
                if (!expected.Remove(property.Name)) return false;
            if (expected.Count != 0 || !root.GetProperty("schema_version").TryGetInt32(out var schema) || schema != 1)
                return false;
            var grantText = Text(root, "grant_id");
            var serverText = Text(root, "server_id");
            var secret = Text(root, "secret");
            var steamText = Text(root, "steam_id");
            var expiresText = Text(root, "expires_at");
            // Each field must match the form that Create writes. expires_at must have a zero UTC
            // offset and must not be later than now, so a grant that is still valid keeps its
            // file.
            if (!Guid.TryParseExact(grantText, "D", out var grantId) || grantId == Guid.Empty ||
                !Guid.TryParseExact(serverText, "D", out var serverId) || serverId == Guid.Empty ||
                secret == null || secret.Length != 64 || !secret.All(char.IsAsciiHexDigitLower) ||
                steamText == null || steamText.Length != 17 || !steamText.All(char.IsAsciiDigit) ||
                expiresText == null || expiresText.Length > 40 ||
                !DateTimeOffset.TryParse(expiresText, CultureInfo.InvariantCulture, DateTimeStyles.None, out var expiresAt) ||
                expiresAt.Offset != TimeSpan.Zero || expiresAt > now) return false;
            var disposition = new FileDisposition { DeleteFile = 1 };
            // Deletion goes through the open handle, which marks the file for deletion once the
            // handle closes; the call's result is the method's result.
            return SetFileInformationByHandle(handle, 4, ref disposition, 1);
        }
        finally { Array.Clear(bytes); }
    }

    private static string? Text(JsonElement value, string name)
    {
        // GetProperty would throw for a missing name, but the caller has already confirmed all six
        // names are present. A value that is not a string returns null, which then fails
        // validation.
        var property = value.GetProperty(name);
        return property.ValueKind == JsonValueKind.String ? property.GetString() : null;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct FileDisposition { public byte DeleteFile; }

    [StructLayout(LayoutKind.Sequential)]
    private struct FileInformation
    {
        public uint Attributes;
        public System.Runtime.InteropServices.ComTypes.FILETIME Created;
        public System.Runtime.InteropServices.ComTypes.FILETIME Accessed;
        public System.Runtime.InteropServices.ComTypes.FILETIME Written;
        public uint Volume, SizeHigh, SizeLow, Links, IndexHigh, IndexLow;
    }

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFileW(
        string path, uint access, uint share, nint security, uint creation, uint flags, nint template);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern uint GetFinalPathNameByHandleW(
        Microsoft.Win32.SafeHandles.SafeFileHandle handle,
        StringBuilder path,
        uint length,
        uint flags);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandle(
        Microsoft.Win32.SafeHandles.SafeFileHandle handle,
        out FileInformation information);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetFileInformationByHandle(
        Microsoft.Win32.SafeHandles.SafeFileHandle handle,
        int infoClass,
        ref FileDisposition info,
        uint size);
}

public sealed class DayzLaunchAdmissionService : IDayzLaunchAdmissionService
{
    private readonly LauncherAuthService _auth;
    private readonly ILauncherDayzAdmissionApi _api;
    private readonly string? _profilesDirectory;
    private readonly Func<DateTimeOffset>? _clock;

    public DayzLaunchAdmissionService(
        LauncherAuthService auth,
        ILauncherDayzAdmissionApi api,
        string? profilesDirectory = null,
        Func<DateTimeOffset>? clock = null)
    {
        _auth = auth;
        _api = api;
        _profilesDirectory = profilesDirectory;
        _clock = clock;
    }

    public int CleanupExpiredHandoffs()
    {
        // If no profiles directory was injected, the user's Documents/DayZ is used, the same
        // default as PrepareAsync.
        var profiles = _profilesDirectory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "DayZ");
        return DayzExpiredHandoffCleanup.Run(profiles, (_clock ?? (() => DateTimeOffset.UtcNow))());
    }

    public async Task<DayzAdmissionFileLease> PrepareAsync(
        Guid serverId,
        CancellationToken cancellationToken)
    {
        // The time is taken before the network call, and Create checks the grant's expiry against
        // that moment.
        var now = (_clock ?? (() => DateTimeOffset.UtcNow))();
        var grant = await _auth.RevalidateAndExecuteAsync(
            (token, cancellation) => _api.IssueDayzLaunchGrantAsync(serverId, token, cancellation),
            cancellationToken).ConfigureAwait(false);
        // A grant issued for a different server is refused before any file is written.
        if (grant.ServerId != serverId) throw new GameLibraryException("dayz_admission_handoff_failed");
        return DayzAdmissionFileLease.Create(_profilesDirectory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "DayZ"), grant, now);
    }
}

public sealed class DayzAdmissionFileLease : IDisposable
{
    private readonly string _path;
    private readonly SecurityIdentifier _owner;
    private readonly object _sync = new();
    private Timer? _cleanup;
    private bool _committed;
    private bool _disposed;

    private DayzAdmissionFileLease(
        string path,
        DayzAdmissionHandoff handoff,
        SecurityIdentifier owner)
    {
        _path = path;
        Handoff = handoff;
        _owner = owner;
    }
    public DayzAdmissionHandoff Handoff { get; }
    public static DayzAdmissionFileLease Create(
        string profilesDirectory,
        LauncherDayzLaunchGrant grant,
        DateTimeOffset now)
    {
        if (!OperatingSystem.IsWindows()) throw new GameLibraryException("dayz_admission_handoff_failed");
        ArgumentNullException.ThrowIfNull(grant);
        // When Secret or SteamId is null, the ?.Length comparison is null != 64, which is true, so
        // the method throws before All would dereference null.
        if (grant.GrantId == Guid.Empty || grant.ServerId == Guid.Empty ||
            grant.Secret?.Length != 64 || !grant.Secret.All(char.IsAsciiHexDigitLower) ||
            grant.SteamId?.Length != 17 || !grant.SteamId.All(char.IsAsciiDigit))
            throw new GameLibraryException("dayz_admission_handoff_failed");
        var id = Guid.NewGuid().ToString("N");
        var handoff = DayzAdmissionHandoff.Create(profilesDirectory, id, grant.ExpiresAt, now);
        var profiles = handoff.ProfilesDirectory;
        // The handoff is only written on a local fixed drive; UNC paths and other drive types
        // throw.
        if (profiles.StartsWith(@"\\", StringComparison.Ordinal) ||
            new DriveInfo(Path.GetPathRoot(profiles)!).DriveType != DriveType.Fixed)
            throw new GameLibraryException("dayz_admission_handoff_failed");
        LibraryPathPolicy.RejectExistingReparsePoints(profiles);
        // Reparse points are checked before and after creation, so a link that appears in between
        // is still caught.
        Directory.CreateDirectory(profiles);
        LibraryPathPolicy.RejectExistingReparsePoints(profiles);
        var owner = WindowsIdentity.GetCurrent().User ?? throw new GameLibraryException("dayz_admission_handoff_failed");
        var pspRoot = Path.Combine(profiles, "PSPlay");
        var parent = Path.Combine(pspRoot, "Join");
        foreach (var directory in new[] { pspRoot, parent })
        {
            LibraryPathPolicy.RejectExistingReparsePoints(directory);
            Directory.CreateDirectory(directory);
            LibraryPathPolicy.RejectExistingReparsePoints(directory);
            var directoryInfo = new DirectoryInfo(directory);
            // Each folder must already be owned by the current user before ProtectDirectory
            // replaces its ACL; otherwise the method throws.
            if (!Equals(directoryInfo.GetAccessControl().GetOwner(typeof(SecurityIdentifier)), owner))
                throw new GameLibraryException("dayz_admission_handoff_failed");
            ProtectDirectory(directory, owner);
        }
        // Expired files are swept before the new one is added to the folder.
        DayzExpiredHandoffCleanup.Run(profiles, now);
        var final = Path.Combine(parent, $"{id}.json");
        var temporary = $"{final}.pending";
        var body = JsonSerializer.SerializeToUtf8Bytes(new
        {
            schema_version = 1,
            grant_id = grant.GrantId.ToString("D"),
            secret = grant.Secret,
            server_id = grant.ServerId.ToString("D"),
            steam_id = grant.SteamId,
            expires_at = grant.ExpiresAt.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture)
        });
        var moved = false;
        try
        {
            // CreateNew fails if a temporary file with this name already exists, and WriteThrough
            // together with Flush(true) pushes the bytes to disk before the move.
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write,
                       FileShare.None, 4096, FileOptions.WriteThrough))
            {
                var security = new FileSecurity();
                security.SetOwner(owner);
                // Inheritance is turned off and inherited rules are dropped, leaving only the
                // owner and LocalSystem with full control. The sweep expects exactly this ACL.
                security.SetAccessRuleProtection(true, false);
                foreach (var identity in new[]
                         {
                             owner,
                             new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null)
                         })
                    security.AddAccessRule(new FileSystemAccessRule(
                        identity,
                        FileSystemRights.FullControl,
                        AccessControlType.Allow));
                new FileInfo(temporary).SetAccessControl(security);
                stream.Write(body);
                stream.Flush(true);
            }
            LibraryPathPolicy.RejectExistingReparsePoints(parent);
            // The file is only visible under its final name once it is complete; overwrite: false
            // makes the move throw if that name already exists.
            File.Move(temporary, final, overwrite: false);
            moved = true;
            return new DayzAdmissionFileLease(final, handoff, owner);
        }
        finally
        {
            Array.Clear(body);
            // If anything failed before the move, the partly written temporary file is removed,
            // and the JSON body bytes are cleared in every case.
            if (!moved && File.Exists(temporary)) File.Delete(temporary);
        }
    }

    public void Commit(DateTimeOffset now)
    {
        lock (_sync)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(DayzAdmissionFileLease));
            Handoff.RequireFresh(now);
            _committed = true;
            // After commit, the file stays until this one-shot timer fires 5 seconds after the
            // grant expires and deletes it.
            _cleanup = new Timer(_ => RemoveOwnedFile(), null,
                Handoff.ExpiresAt - now + TimeSpan.FromSeconds(5),
                Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>
    /// Deletes the file only if it still exists, is not larger than 4096 bytes, and is owned by the
    /// same SID that created it. Any error is swallowed and the timer is released either way.
    /// </summary>
    private void RemoveOwnedFile()
    {
        lock (_sync)
        {
            try
            {
                if (File.Exists(_path))
                {
                    LibraryPathPolicy.RejectExistingReparsePoints(_path);
                    var info = new FileInfo(_path);
                    if (info.Length <= 4096 && Equals(info.GetAccessControl().GetOwner(typeof(SecurityIdentifier)), _owner))
                        File.Delete(_path);
                }
            }
            catch (Exception exception) when (exception is
                IOException or UnauthorizedAccessException or System.Security.SecurityException or DownloadEngineException) { }
            finally
            {
                _cleanup?.Dispose();
                _cleanup = null;
            }
        }
    }

    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed) return;
            _disposed = true;
            // An uncommitted lease deletes its file right away. The nested lock in RemoveOwnedFile
            // is taken again on the same thread, so it does not block.
            if (!_committed) RemoveOwnedFile();
        }
    }

    public override string ToString() => "DayZ private join handoff (secret redacted)";

    /// <summary>
    /// Replaces the folder's ACL with full control for the owner and LocalSystem only, inherited by
    /// subfolders and files, and drops all inherited rules.
    /// </summary>
    private static void ProtectDirectory(string path, SecurityIdentifier owner)
    {
        var security = new DirectorySecurity();
        security.SetOwner(owner);
        security.SetAccessRuleProtection(true, false);
        foreach (var identity in new[]
                 {
                     owner,
                     new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null)
                 })
            security.AddAccessRule(new FileSystemAccessRule(
                identity,
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow));
        new DirectoryInfo(path).SetAccessControl(security);
    }
}
