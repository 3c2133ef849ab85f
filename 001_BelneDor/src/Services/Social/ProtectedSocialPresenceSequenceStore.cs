using BelneDor.Services.Api;

using System.IO;
using System.Text.Json;

namespace BelneDor.Services.Social;

/// <summary>
/// A social presence reservation is returned only after the next sequence has
/// been durably written. The caller must consume that exact reservation once,
/// rather than minting an independent epoch and sequence at send time.
/// </summary>
public sealed record SocialPresenceSequenceReservation(Guid ClientPresenceId, int Sequence);

/// <summary>
/// Persists a per-user client epoch and monotone sequence under a short
/// cross-process lock. The exclusive coordination-file handle is opened with
/// write-through semantics and held while the protected state is saved;
/// if the launcher crashes, the lock is released with the process instead of
/// leaving a fail-closed stale file. An overflowed sequence is replaced with a
/// fresh epoch at sequence one.
/// </summary>
public sealed partial class ProtectedSocialPresenceSequenceStore : ISocialPresenceSequenceStore
{
    public ProtectedSocialPresenceSequenceStore()
        : this(
            Path.Combine(ProductPaths.DataDirectory, "social-presence-sequence.bin"),
            new DpapiSocialPresenceStateProtector(),
            Guid.NewGuid)
    {
    }

    internal ProtectedSocialPresenceSequenceStore(
        string path,
        ISocialPresenceStateProtector protector,
        Func<Guid>? newId = null)
    {
        // Resolved to a full path once, so the lock file and state file stay fixed even if the
        // working directory later changes.
        _path = !string.IsNullOrWhiteSpace(path)
            ? Path.GetFullPath(path)
            : throw new ArgumentException("A social presence sequence path is required.", nameof(path));
        _protector = protector
            ?? throw new ArgumentNullException(nameof(protector));
        _newId = newId ?? Guid.NewGuid;
    }

    private const int MaximumBytes = 32 * 1024;

    private readonly string _path;
    private readonly ISocialPresenceStateProtector _protector;
    private readonly Func<Guid> _newId;

    public SocialPresenceSequenceReservation ReserveNext()
    {
        var directory = Path.GetDirectoryName(_path)
            ?? throw new LauncherApiException("social_presence_state_path_invalid");
        Directory.CreateDirectory(directory);
        Downloads.LibraryPathPolicy.RejectExistingReparsePoints(directory);

        var lockPath = _path + ".lock";
        try
        {
            // A missing lock file is created by the stream below; only an existing one is checked
            // for reparse points.
            if (File.Exists(lockPath))
            {
                Downloads.LibraryPathPolicy.RejectExistingReparsePoints(lockPath);
            }

            // FileShare.None makes any concurrent opener fail with IOException, reported as busy,
            // instead of waiting. Disposal after Save releases the lock.
            using var coordination = new FileStream(
                lockPath,
                FileMode.OpenOrCreate,
                FileAccess.ReadWrite,
                FileShare.None,
                1,
                FileOptions.WriteThrough);

            var state = LoadOrRotate();
            // At int.MaxValue a new epoch starts at sequence one, e.g. 2147483647 becomes a fresh
            // id with 1; checked guards the other branch.
            var next = state.ReservedSequence == int.MaxValue
                ? NewState()
                : state with { ReservedSequence = checked(state.ReservedSequence + 1) };

            // Persist before the reservation can enter a signed envelope. This
            // intentionally preserves a sequence gap rather than replaying one.
            Save(next);
            return new SocialPresenceSequenceReservation(
                next.ClientPresenceId,
                next.ReservedSequence);
        }
        catch (LauncherApiException)
        {
            throw;
        }
        catch (IOException exception)
        {
            // Sharing violations on the lock file arrive here.
            throw new LauncherApiException("social_presence_state_busy", innerException: exception);
        }
        catch (UnauthorizedAccessException exception)
        {
            throw new LauncherApiException("social_presence_state_unavailable", innerException: exception);
        }
    }

    private PresenceSequenceState NewState(int reservedSequence = 1)
    {
        var id = _newId();
        // An empty id is refused so every epoch differs from the default Guid.
        if (id == Guid.Empty)
        {
            throw new LauncherApiException("social_presence_state_id_invalid");
        }

        return new PresenceSequenceState(1, id, reservedSequence);
    }

    /// <summary>
    /// Only objects are checked; ordinal comparison means names differing only in case are not
    /// duplicates.
    /// </summary>
    private static void RejectDuplicates(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in element.EnumerateObject())
        {
            if (!names.Add(property.Name))
            {
                throw new JsonException("Duplicate social presence state member.");
            }
        }
    }

    private sealed record PresenceSequenceState(
        int Schema,
        Guid ClientPresenceId,
        int ReservedSequence);
}
