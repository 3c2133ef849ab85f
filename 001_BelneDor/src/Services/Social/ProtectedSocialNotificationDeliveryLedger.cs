/*
 * Keeps, for one user at a time, a bounded newest-first list of notification ids already seen, and
 * on each Claim reports which ids on the current page are new. Claim validates the page and holds
 * an exclusive lock file next to the ledger while it loads the stored state, works out the new ids
 * and the merged list, and saves the result. When no stored state is loaded, or it belongs to a
 * different user, the call is a baseline: it records the visible ids and claims none. IO and
 * access errors become LauncherApiException codes.
 */
using System.Buffers;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using BelneDor.Services.Api;
using BelneDor.Services.Downloads;

namespace BelneDor.Services.Social;

internal sealed partial class ProtectedSocialNotificationDeliveryLedger : ISocialNotificationDeliveryLedger
{
    private const int MaximumFileBytes = 64 * 1024;
    /// <summary>
    /// Oldest ids fall off the end because the merged list keeps visible ids first.
    /// </summary>
    private const int MaximumRememberedIds = 256;
    private const int MaximumPageIds = 100;
    private readonly string _path;
    private readonly ISocialNotificationLedgerProtector _protector;

    public ProtectedSocialNotificationDeliveryLedger()
        : this(System.IO.Path.Combine(ProductPaths.DataDirectory, "social-notification-ledger.bin"),
            new DpapiSocialNotificationLedgerProtector())
    {
    }

    internal ProtectedSocialNotificationDeliveryLedger(
        string path,
        ISocialNotificationLedgerProtector protector)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new ArgumentException("A notification ledger path is required.", nameof(path));
        }

        // Resolving to a full path here gives the directory and lock paths derived in Claim a
        // fixed base.
        _path = System.IO.Path.GetFullPath(path);
        _protector = protector ?? throw new ArgumentNullException(nameof(protector));
    }

    public SocialNotificationClaimBatch Claim(
        Guid userPublicId,
        IReadOnlyList<Guid> visibleIdsNewestFirst)
    {
        if (userPublicId == Guid.Empty ||
            visibleIdsNewestFirst is null ||
            visibleIdsNewestFirst.Count > MaximumPageIds ||
            visibleIdsNewestFirst.Any(static id => id == Guid.Empty))
        {
            throw new LauncherApiException("social_notification_ledger_request_invalid");
        }

        // Distinct keeps the first occurrence of each id, so the newest-first order survives.
        var visible = visibleIdsNewestFirst.Distinct().ToArray();
        var directory = System.IO.Path.GetDirectoryName(_path);
        if (directory is null)
        {
            throw new LauncherApiException("social_notification_ledger_path_invalid");
        }

        System.IO.Directory.CreateDirectory(directory);
        LibraryPathPolicy.RejectExistingReparsePoints(directory);
        var lockPath = _path + ".lock";

        try
        {
            if (System.IO.File.Exists(lockPath))
            {
                LibraryPathPolicy.RejectExistingReparsePoints(lockPath);
            }

            // FileShare.None makes a concurrent Claim in this or another process fail with
            // IOException, which is reported as busy; the using keeps the lock until the try block
            // ends.
            using var exclusive = new System.IO.FileStream(
                lockPath,
                System.IO.FileMode.OpenOrCreate,
                System.IO.FileAccess.ReadWrite,
                System.IO.FileShare.None,
                bufferSize: 1,
                System.IO.FileOptions.WriteThrough);
            var current = Load();
            // Switching users starts a fresh baseline, so the previous user's ids are neither
            // matched nor kept.
            var baseline = current is null || current.UserPublicId != userPublicId;
            var known = baseline
                ? new HashSet<Guid>()
                : current!.Ids.ToHashSet();
            // Example: stored [A, B] and visible [C, A] claim {C}.
            var claimed = baseline
                ? new HashSet<Guid>()
                : visible.Where(id => !known.Contains(id)).ToHashSet();
            // Continuing the example gives [C, A, B], which is cut to 256 ids.
            var merged = visible
                .Concat(baseline ? Array.Empty<Guid>() : current!.Ids)
                .Distinct()
                .Take(MaximumRememberedIds)
                .ToArray();
            Save(new NotificationLedgerState(
                2,
                userPublicId,
                merged));
            return new SocialNotificationClaimBatch(baseline, claimed);
        }
        catch (LauncherApiException)
        {
            // Rethrown as is, so validation and path codes are not rewrapped by the handlers
            // below.
            throw;
        }
        catch (System.IO.IOException exception)
        {
            // This also catches the sharing violation raised while another caller holds the lock.
            throw new LauncherApiException("social_notification_ledger_busy", innerException: exception);
        }
        catch (UnauthorizedAccessException exception)
        {
            throw new LauncherApiException(
                "social_notification_ledger_unavailable",
                innerException: exception);
        }
    }

    /// <summary>
    /// Checks only the top-level member names, compared ordinally; values that are not objects pass
    /// without checks.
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
                throw new JsonException("Duplicate notification ledger member.");
            }
        }
    }

    private sealed record NotificationLedgerState(
        int Schema,
        Guid UserPublicId,
        IReadOnlyList<Guid> Ids);
}
