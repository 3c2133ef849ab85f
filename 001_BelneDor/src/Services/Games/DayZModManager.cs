/*
 * Checks the mods a DayZ server needs against the game folder and hands out a launch lease.
 * LoadCatalogAsync builds the mod list from matching operator packages in the download list, or
 * else from the signed manifest, and requires the descriptor's folder order to match it.
 * InspectCatalogAsync then judges each mod by its receipt, its file stamps and, for signed mods, a
 * fresh tree digest, and adds a core-files and build check. AcquireAsync takes the launch hold
 * before inspecting, records every mod folder's stamps, and moves the hold into the lease.
 * ValidateStillCurrent compares those stamps again just before the game starts.
 */
using BelneDor.Core.Distribution;
using BelneDor.Core.Games;
using BelneDor.Services.Api;
using BelneDor.Services.Downloads;

namespace BelneDor.Services.Games;

/// <summary>
/// One mod of the server's set as found in the game folder. A mod whose files are right but whose
/// identity files still need completing carries Health Ready with an identity error code.
/// </summary>
public sealed record DayZModInspection(ServerModEntry Mod, DayZModHealth Health, string? ErrorCode = null)
{
    /// <summary>
    /// Ready health alone is not enough here: a mod whose identity files need completing carries
    /// Ready together with an error code, and counts as not ready.
    /// </summary>
    public bool IsReady => Health == DayZModHealth.Ready && ErrorCode is null;
}

/// <summary>
/// Held from the readiness check until the game has started: mod changes in the install wait for it,
/// and the launch may go on only while the install and the checked mod files are unchanged.
/// </summary>
public sealed class DayZServerLaunchReadinessLease : IDisposable
{
    /// <summary>
    /// The validated root from AcquireAsync; ValidateStillCurrent compares it case-insensitively
    /// with the full path of the installation seen at launch time.
    /// </summary>
    private readonly string _installRoot;
    /// <summary>
    /// One entry per mod folder, holding the stamps read while the hold was already taken; for a
    /// server with no mods the list is empty and the stamp check passes.
    /// </summary>
    private readonly IReadOnlyList<(string Root, IReadOnlyList<DayZModFileProof> Files)> _mods;
    /// <summary>
    /// The hold from DayZModMutationCoordinator.AcquireLaunch; the lease owns it from AcquireAsync
    /// onward and only Dispose releases it.
    /// </summary>
    private readonly IDisposable _launch;

    internal DayZServerLaunchReadinessLease(ManagedGameLaunchDescriptor descriptor, string installRoot,
        IReadOnlyList<(string Root, IReadOnlyList<DayZModFileProof> Files)> mods, IDisposable launch)
    {
        AuthoritativeDescriptor = descriptor;
        _installRoot = installRoot;
        _mods = mods;
        _launch = launch;
    }

    /// <summary>The descriptor whose mod order the signed or operator catalog confirmed.</summary>
    public ManagedGameLaunchDescriptor AuthoritativeDescriptor { get; }

    /// <summary>
    /// Throws dayz_mod_prelaunch_not_ready if the install is no longer ready, now lies in another
    /// folder, or any mod folder's file count, lengths or write times differ from the recorded
    /// ones; content is not hashed again.
    /// </summary>
    public void ValidateStillCurrent(GameServerInstallationInspection installation)
    {
        if (!installation.IsReady ||
            !string.Equals(Path.GetFullPath(installation.InstallPath!), _installRoot, StringComparison.OrdinalIgnoreCase) ||
            _mods.Any(mod => !DayZModManager.StampsMatch(mod.Root, mod.Files)))
            throw new GameLibraryException("dayz_mod_prelaunch_not_ready");
    }

    /// <summary>
    /// Ends the hold so mod changes to this install can go ahead; the caller disposes it once the
    /// game has started or the launch is given up.
    /// </summary>
    public void Dispose() => _launch.Dispose();
}

/// <summary>
/// Checks and installs the mods a DayZ server requires. The mod set comes from the server's signed
/// manifest, or, for a server published as operator-trusted, from the operator packages in the
/// download catalog; the descriptor's mod order must match it. Installed mods are recognised by
/// their receipts and file stamps, and verified content by its tree digest.
/// </summary>
public sealed partial class DayZModManager : IDayZModManagerOperations, IDayZServerLaunchReadiness
{
    /// <summary>
    /// 100,000 files and 100 × 1024³ = 107,374,182,400 bytes, the ceilings for operator content,
    /// which has no declared count or size of its own.
    /// </summary>
    private const int OperatorMaximumFiles = 100_000;
    private const long OperatorMaximumBytes = 100L * 1024 * 1024 * 1024;
    private readonly ILauncherServerModManifestApi _manifestApi;
    private readonly IGameLibraryOperations _library;
    private readonly IDayZModReceiptStore _receipts;
    private readonly IDayZModContentHasher _hasher;
    private readonly IDayZModActivator _activator;
    private readonly IDayZModMutationGuard _guard;
    private readonly IDayZCoreScriptsRepair _coreScripts;
    /// <summary>
    /// May be null; InspectModAsync then skips the identity check, so an operator mod with intact
    /// files is reported plainly Ready.
    /// </summary>
    private readonly IDayZModIdentityRepair? _identity;
    private readonly ResumablePackageDownloader? _downloader;
    private readonly OperatorTrustedZipDownloader? _operatorDownloader;
    /// <summary>
    /// When no options are passed, the constructor takes this queue's options.
    /// </summary>
    private readonly AdvancedDownloadManager? _queue;
    private readonly DownloadEngineOptions _options;

    /// <summary>
    /// Signed mod archives come through the package downloader and operator packages through the
    /// operator downloader; with a queue, every install shows as one item of the download queue.
    /// </summary>
    public DayZModManager(
        ILauncherServerModManifestApi manifestApi,
        IGameLibraryOperations library,
        ResumablePackageDownloader downloader,
        OperatorTrustedZipDownloader? operatorDownloader = null,
        AdvancedDownloadManager? queue = null)
        : this(manifestApi, library,
            new JsonDayZModReceiptStore(Path.Combine(ProductPaths.DataDirectory, "dayz-mod-receipts.json")),
            new DayZModContentHasher(), new DayZModActivator(), new DayZModMutationGuard(),
            new DayZ130PatchService(operatorDownloader, ProductPaths.DataDirectory),
            new EmbeddedDayZModIdentityRepair(new DayZModMutationGuard()),
            downloader, operatorDownloader, queue)
    {
    }

    /// <summary>
    /// Required collaborators throw ArgumentNullException when null; the downloaders, queue and
    /// identity repair may be left out.
    /// </summary>
    internal DayZModManager(
        ILauncherServerModManifestApi manifestApi,
        IGameLibraryOperations library,
        IDayZModReceiptStore receipts,
        IDayZModContentHasher hasher,
        IDayZModActivator activator,
        IDayZModMutationGuard guard,
        IDayZCoreScriptsRepair coreScripts,
        IDayZModIdentityRepair? identity = null,
        ResumablePackageDownloader? downloader = null,
        OperatorTrustedZipDownloader? operatorDownloader = null,
        AdvancedDownloadManager? queue = null,
        DownloadEngineOptions? options = null)
    {
        _manifestApi = manifestApi ?? throw new ArgumentNullException(nameof(manifestApi));
        _library = library ?? throw new ArgumentNullException(nameof(library));
        _receipts = receipts ?? throw new ArgumentNullException(nameof(receipts));
        _hasher = hasher ?? throw new ArgumentNullException(nameof(hasher));
        _activator = activator ?? throw new ArgumentNullException(nameof(activator));
        _guard = guard ?? throw new ArgumentNullException(nameof(guard));
        _coreScripts = coreScripts ?? throw new ArgumentNullException(nameof(coreScripts));
        _identity = identity;
        _downloader = downloader;
        _operatorDownloader = operatorDownloader;
        _queue = queue;
        // Options come from the argument first, then the queue, then defaults.
        _options = options ?? queue?.Options ?? new DownloadEngineOptions();
    }

    public bool IsTrustAnchorAvailable => _manifestApi.IsTrustAnchorAvailable;

    /// <summary>
    /// Requires a ready installation, then loads and checks the catalog, then inspects each mod; no
    /// launch hold is taken, so the result can go stale at once.
    /// </summary>
    public async Task<DayZModManagerSnapshot> InspectAsync(
        Guid serverId,
        ManagedGameLaunchDescriptor descriptor,
        IReadOnlyList<LauncherDownloadSummary> downloads,
        IProgress<DayZModOperationProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var installation = RequireInstallation();
        var catalog = await LoadCatalogAsync(serverId, descriptor, downloads, progress, cancellationToken).ConfigureAwait(false);
        return await InspectCatalogAsync(catalog, installation, progress, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Inspects under a launch hold on the install, so no mod change can start before the game does,
    /// and hands the hold over in the lease only when every mod is ready.
    /// </summary>
    public async Task<DayZServerLaunchReadinessLease> AcquireAsync(
        Guid serverId,
        ManagedGameLaunchDescriptor descriptor,
        IReadOnlyList<LauncherDownloadSummary> downloads,
        string installRoot,
        CancellationToken cancellationToken)
    {
        var root = LibraryPathPolicy.ValidateRoot(installRoot);
        // Taken before the inspection, so the state that is judged ready is the same state whose
        // stamps the lease records.
        var launch = DayZModMutationCoordinator.AcquireLaunch(root);
        try
        {
            var snapshot = await InspectAsync(serverId, descriptor, downloads, null, cancellationToken).ConfigureAwait(false);
            // The snapshot must be ready and report a launch descriptor, and its install path must
            // equal the caller's root, compared case-insensitively; otherwise the hold would guard
            // a different folder from the one launched.
            if (!snapshot.IsReady || snapshot.LaunchDescriptor is null ||
                !string.Equals(snapshot.Installation.InstallPath, root, StringComparison.OrdinalIgnoreCase))
                throw new GameLibraryException("dayz_mod_prelaunch_not_ready");
            // The checked mod folders must stay as they are now until the game starts.
            var mods = snapshot.Mods
                .Select(mod => DayZResourceLayout.ResolveModReadOnly(root, mod.Mod.Folder))
                .Select(modRoot => (modRoot, ReadStamps(modRoot)))
                .ToArray();
            // On success the hold passes to the lease and is not released here.
            return new DayZServerLaunchReadinessLease(snapshot.LaunchDescriptor, root, mods, launch);
        }
        catch (DayZModManagerException exception)
        {
            // Every failure releases the hold before rethrowing; a manager error is rewrapped as
            // GameLibraryException with the same code, so callers see one exception type.
            launch.Dispose();
            throw new GameLibraryException(exception.Code, exception);
        }
        catch
        {
            launch.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Replaces InstallPath with its validated form so later path resolution and comparisons all
    /// use the same root; an install that is not ready throws its own error code, or
    /// game_server_install_not_found.
    /// </summary>
    private GameServerInstallationInspection RequireInstallation()
    {
        var installation = _library.InspectServerInstallation("dayz");
        return installation.IsReady
            ? installation with { InstallPath = LibraryPathPolicy.ValidateRoot(installation.InstallPath!) }
            : throw new DayZModManagerException(installation.ErrorCode ?? "game_server_install_not_found");
    }

    /// <summary>
    /// Manifest is null in operator mode and for a signed server without mods; Packages is empty in
    /// signed mode, because any matching package switches to operator mode.
    /// </summary>
    private sealed record ModCatalog(
        Guid ServerId,
        ManagedGameLaunchDescriptor Descriptor,
        DayZModTrustMode TrustMode,
        VerifiedServerModSet? Manifest,
        IReadOnlyList<ServerModEntry> Mods,
        IReadOnlyDictionary<Guid, OperatorTrustedZipPackage> Packages,
        string Fingerprint);

    private async Task<ModCatalog> LoadCatalogAsync(Guid serverId, ManagedGameLaunchDescriptor descriptor,
        IReadOnlyList<LauncherDownloadSummary> downloads, IProgress<DayZModOperationProgress>? progress,
        CancellationToken token)
    {
        // Only a non-empty server id and a descriptor for game id "dayz" are accepted.
        if (serverId == Guid.Empty || descriptor is null || !string.Equals(descriptor.GameId, "dayz", StringComparison.Ordinal))
            throw new DayZModManagerException("game_server_launch_config_invalid");
        ArgumentNullException.ThrowIfNull(downloads);
        progress?.Report(new DayZModOperationProgress(DayZModOperationStage.LoadingManifest, null, 0, 0, 0, 0, 0));
        // A package counts only when it is operator-trusted, is a server mod for this exact server
        // and for dayz; ordering by SortOrder fixes the mod numbering and the folder order
        // compared below.
        var packages = downloads
            .Where(item => item.TrustState == LauncherDownloadTrustState.OperatorTrusted &&
                           item.ArtifactKind == LauncherDownloadArtifactKind.ServerMod &&
                           item.OperatorTrustedPackage is { Kind: OperatorTrustedZipKind.ServerMod } package &&
                           package.GameServerId == serverId && package.GameSlug == "dayz")
            .Select(static item => item.OperatorTrustedPackage!)
            .OrderBy(static package => package.SortOrder)
            .ToArray();
        VerifiedServerModSet? manifest = null;
        IReadOnlyList<ServerModEntry> mods;
        // A single matching package is enough for operator mode, and the signed manifest is then
        // not fetched at all.
        var trustMode = packages.Length > 0 ? DayZModTrustMode.OperatorTrusted : DayZModTrustMode.Verified;
        // Packages sorted by SortOrder 5 and 2 become entries 1 and 2 in that ascending order; a
        // missing expected size becomes 0.
        if (trustMode == DayZModTrustMode.OperatorTrusted)
        {
            // An operator package carries no content hashes: the entry records what the package
            // names, and its artifact id, in lowercase hex, stands in as the path-safe slug.
            mods = packages.Select((package, index) => new ServerModEntry(index + 1, package.ArtifactId.ToString("N"),
                package.DisplayNameFa, package.DisplayNameEn ?? package.DisplayNameFa, package.ModFolder!, package.Version,
                package.ExpectedSizeBytes ?? 0, string.Empty, 0, 0, string.Empty, string.Empty, package.ArtifactId,
                package.Version, package.Channel)).ToArray();
        }
        else if (descriptor.Mods.Count == 0)
        {
            // A signed server whose descriptor lists no mods needs neither a manifest nor a trust
            // anchor, and the order check below passes on two empty lists.
            mods = Array.Empty<ServerModEntry>();
        }
        else
        {
            // Without a trust anchor the manifest could not be verified, so loading stops here.
            if (!_manifestApi.IsTrustAnchorAvailable) throw new DayZModManagerException("mod_set_trust_anchor_unavailable");
            try
            {
                manifest = await _manifestApi.GetServerModSetAsync(serverId, "dayz", token).ConfigureAwait(false);
            }
            catch (ServerModManifestException exception)
            {
                // The manifest API's error code is kept and only the exception type changes.
                throw new DayZModManagerException(exception.Code, exception);
            }
            // A manifest for another server or game is refused even though it was verified.
            if (manifest.ServerId != serverId || manifest.GameSlug != "dayz")
                throw new DayZModManagerException("mod_set_target_mismatch");
            // The receipt store sees the manifest before any of its mods is used.
            _receipts.ValidateAndRecordManifest(manifest);
            mods = manifest.Mods;
        }
        // Ordinal and position by position: a descriptor "@A","@B" against mods "@B","@A", or "@a"
        // against "@A", is a mismatch.
        if (!descriptor.Mods.SequenceEqual(mods.Select(static mod => mod.Folder), StringComparer.Ordinal))
            throw new DayZModManagerException("mod_set_launch_order_mismatch");
        // Computed over the server, descriptor, downloads, trust mode and mod list, so a change in
        // any of them gives another fingerprint.
        var fingerprint = DayZLaunchCatalogFingerprint.Compute(serverId, descriptor, downloads, trustMode, mods);
        return new ModCatalog(serverId, descriptor, trustMode, manifest, mods,
            packages.ToDictionary(static package => package.ArtifactId), fingerprint);
    }

    private async Task<DayZModManagerSnapshot> InspectCatalogAsync(ModCatalog catalog,
        GameServerInstallationInspection installation, IProgress<DayZModOperationProgress>? progress,
        CancellationToken token)
    {
        // Already validated by RequireInstallation.
        var root = installation.InstallPath!;
        var inspections = new List<DayZModInspection>(catalog.Mods.Count);
        foreach (var mod in catalog.Mods)
        {
            token.ThrowIfCancellationRequested();
            // Reported before each mod with the count finished so far: with 3 mods the reports are
            // 0, 33.3 and 66.7 percent.
            progress?.Report(new DayZModOperationProgress(DayZModOperationStage.Inspecting, mod.Slug, inspections.Count,
                catalog.Mods.Count, 0, 0, catalog.Mods.Count == 0 ? 0 : 100.0 * inspections.Count / catalog.Mods.Count));
            inspections.Add(await InspectModAsync(catalog, root, mod, token).ConfigureAwait(false));
        }
        // Counts this server's receipts whose folder is no longer in the set, comparing folder
        // names case-insensitively.
        var folders = catalog.Mods.Select(static mod => mod.Folder).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var retired = _receipts.List().Count(receipt => receipt.ServerId == catalog.ServerId && !folders.Contains(receipt.Folder));
        // The core-files and build check runs once, after all mods have been inspected.
        return new DayZModManagerSnapshot(catalog.Manifest, installation, inspections.AsReadOnly(),
            BuildError(catalog, installation, token), catalog.TrustMode, retired, catalog.Descriptor, catalog.Fingerprint);
    }

    private async Task<DayZModInspection> InspectModAsync(ModCatalog catalog, string root, ServerModEntry mod,
        CancellationToken token)
    {
        var modRoot = DayZResourceLayout.ResolveModReadOnly(root, mod.Folder);
        // A missing folder is reported before any receipt lookup.
        if (!Directory.Exists(modRoot)) return new DayZModInspection(mod, DayZModHealth.Missing);
        var receipt = _receipts.Find(catalog.ServerId, mod.Folder);
        var operatorTrusted = catalog.TrustMode == DayZModTrustMode.OperatorTrusted;
        // Operator content has no hash to check against, so without a receipt it cannot be
        // recognised and needs installing.
        if (receipt is null && operatorTrusted) return new DayZModInspection(mod, DayZModHealth.Outdated);
        // A receipt for another artifact or version means the folder holds older content.
        if (receipt is not null && (receipt.ArtifactId != mod.ArtifactId ||
                                    !string.Equals(receipt.Version, mod.Version, StringComparison.Ordinal)))
            return new DayZModInspection(mod, DayZModHealth.Outdated);
        // Stamps unchanged since the verified install stand for the content; otherwise signed
        // content is hashed again, while operator content, which has nothing to compare with,
        // counts as damaged.
        var intact = receipt?.VerifiedFiles is { } proofs &&
                     string.Equals(receipt.VerifiedInstallRoot, root, StringComparison.OrdinalIgnoreCase) &&
                     (operatorTrusted || string.Equals(receipt.ContentSha256, mod.ContentSha256, StringComparison.Ordinal)) &&
                     StampsMatch(modRoot, proofs);
        // Only signed content can be hashed again; the mod's declared file count and size are the
        // limits, so a larger tree fails early, and any refusal while hashing counts as not
        // intact.
        if (!intact && !operatorTrusted)
        {
            try
            {
                intact = Matches(await _hasher.ComputeAsync(modRoot, mod.ContentFileCount, mod.ContentSizeBytes, token)
                    .ConfigureAwait(false), mod);
            }
            catch (DayZModManagerException) { intact = false; }
        }
        // Without a receipt the content is treated as an older install; with one, changed content
        // is Corrupt.
        if (!intact) return new DayZModInspection(mod, receipt is null ? DayZModHealth.Outdated : DayZModHealth.Corrupt);
        // Only operator mods have a package entry, so signed mods never reach the identity check.
        if (_identity is not null && catalog.Packages.TryGetValue(mod.ArtifactId, out var package))
        {
            var identity = _identity.Inspect(package, root, modRoot, catalog.Descriptor.Mods, token);
            if (identity == DayZModIdentityHealth.Missing)
                return new DayZModInspection(mod, DayZModHealth.Ready, "dayz_mod_identity_missing");
            if (identity == DayZModIdentityHealth.Conflict)
                return new DayZModInspection(mod, DayZModHealth.Ready, "dayz_mod_identity_conflict");
        }
        return new DayZModInspection(mod, DayZModHealth.Ready);
    }

    /// <summary>
    /// The game must carry the core files the server needs and, for a signed set, the build it was
    /// published for; a DayZ whose 1.30 files are current counts as build 1.30.164200.
    /// </summary>
    private string? BuildError(ModCatalog catalog, GameServerInstallationInspection installation, CancellationToken token)
    {
        // Core-file problems are reported before any build check.
        var core = _coreScripts.Inspect(catalog.ServerId, installation.InstallPath!, token);
        if (core == DayZCoreScriptsHealth.Required) return "dayz_core_patch_required";
        if (core == DayZCoreScriptsHealth.Conflict) return "dayz_core_patch_conflict";
        // Operator sets and signed sets without mods carry no required build.
        if (catalog.Manifest is null) return null;
        // The version read by the 1.30 patch service is preferred; the installation's build id is
        // used only when that yields null.
        var build = DayZ130PatchService.InstalledVersion(installation.ExecutablePath) ?? installation.BuildId;
        return build is null ? "dayz_build_unknown"
            : !string.Equals(build, catalog.Manifest.RequiredGameBuild, StringComparison.Ordinal) ? "dayz_build_mismatch"
            : null;
    }

    /// <summary>
    /// Count, size and digest must all match, and only a digest made by the sha256-tree algorithm
    /// is accepted.
    /// </summary>
    private static bool Matches(DayZModContentDigest digest, ServerModEntry mod) =>
        string.Equals(mod.ContentDigestAlgorithm, DayZModContentHasher.Algorithm, StringComparison.Ordinal) &&
        digest.FileCount == mod.ContentFileCount && digest.SizeBytes == mod.ContentSizeBytes &&
        string.Equals(digest.Sha256, mod.ContentSha256, StringComparison.Ordinal);

    /// <summary>Each file of a mod folder with its length and write time, by relative path.</summary>
    private static IReadOnlyList<DayZModFileProof> ReadStamps(string modRoot)
    {
        // Stamps are kept in enumeration order; StampsMatch looks each one up by path, so that
        // order does not matter.
        LibraryPathPolicy.RejectExistingReparsePoints(modRoot);
        return Directory.EnumerateFiles(modRoot, "*", SearchOption.AllDirectories)
            .Select(path => new FileInfo(path))
            .Select(file => new DayZModFileProof(Path.GetRelativePath(modRoot, file.FullName).Replace('\\', '/'),
                file.Length, file.LastWriteTimeUtc.Ticks))
            .ToArray();
    }

    /// <summary>
    /// True when the folder holds exactly the recorded files, each with its recorded length and
    /// write time.
    /// </summary>
    internal static bool StampsMatch(string modRoot, IReadOnlyList<DayZModFileProof> proofs)
    {
        try
        {
            if (!Directory.Exists(modRoot)) return false;
            LibraryPathPolicy.RejectExistingReparsePoints(modRoot);
            // The count catches an added file; the checks per recorded file catch a removed,
            // resized or rewritten one.
            if (Directory.EnumerateFiles(modRoot, "*", SearchOption.AllDirectories).Count() != proofs.Count) return false;
            foreach (var proof in proofs)
            {
                var file = new FileInfo(LibraryPathPolicy.ResolveWithinRoot(modRoot, proof.RelativePath));
                // A file copied back with another write time fails here even if its bytes are the
                // same.
                if (!file.Exists || file.Length != proof.Length || file.LastWriteTimeUtc.Ticks != proof.LastWriteUtcTicks)
                    return false;
            }
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or DownloadEngineException)
        {
            // An I/O or access failure, or a path the path policy refuses, counts as changed, so
            // the mod is checked again instead of being trusted.
            return false;
        }
    }
}
