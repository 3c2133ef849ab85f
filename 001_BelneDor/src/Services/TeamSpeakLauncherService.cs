/*
 * Locates installed voice-chat clients by scanning uninstall entries, URL-protocol handler
 * registrations and a fixed list of install folders. It then opens the community server either
 * through the shell-registered link handler or by starting a found executable directly with a
 * connection URI argument. Discovery runs on a thread-pool task, merges hits into one dictionary
 * keyed by full executable path, and ranks them by generation, source, version and path.
 * ConnectAsync tries the registered handler first only when the caller passes no client, then
 * falls back to starting an executable itself. Every result returned by ConnectAsync and
 * OpenOfficialDownloadPageAsync passes through Publish, which raises StatusChanged. The type holds
 * no mutable state besides that event.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security;
using Microsoft.Win32;

namespace BelneDor.Services;

/// <summary>
/// Finds installed TeamSpeak clients and opens the community server in one of them.
/// </summary>
public sealed class TeamSpeakLauncherService
{
    public const string CommunityHost = "ts.community.example";

    /// <summary>
    /// Legacy-scheme URI, used when no newer-scheme handler is registered, for direct launches of
    /// generation-3 clients, and as the default URI of cancelled results.
    /// </summary>
    public static readonly Uri CommunityConnectionUri = new("ts3server://ts.community.example");
    /// <summary>
    /// Newer-scheme URI, chosen when a tsserver handler is registered and for direct launches of
    /// generation-5 or generation-6 clients.
    /// </summary>
    public static readonly Uri ModernCommunityConnectionUri = new("tsserver://ts.community.example");
    /// <summary>
    /// Carried in every launch and discovery result, and opened by OpenOfficialDownloadPageAsync.
    /// </summary>
    public static readonly Uri OfficialDownloadPage = new("https://www.teamspeak.com/en/downloads/");

    /// <summary>
    /// Case-insensitive whitelist of file names; a path counts as a client only if its file name is
    /// in this set. ProbeInstallDirectory walks the set in HashSet enumeration order, which is not
    /// guaranteed to match the order written here.
    /// </summary>
    private static readonly HashSet<string> AllowedExecutableNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "TeamSpeak.exe",
        "TeamSpeakClient.exe",
        "tsclient.exe",
        "ts3client_win64.exe",
        "ts3client_win32.exe",
        "ts5client_win64.exe",
        "ts5client_win32.exe",
        "ts6client_win64.exe",
        "ts6client_win32.exe"
    };

    /// <summary>
    /// Raised by Publish once per launch result; an exception from one handler is caught and does
    /// not stop the others.
    /// </summary>
    public event EventHandler<TeamSpeakStatusChangedEventArgs>? StatusChanged;

    /// <summary>
    /// Re-reads the registry on every access; the newer scheme wins only when its open command
    /// points at a whitelisted file that exists.
    /// </summary>
    public Uri PreferredUri => IsConnectionHandlerRegistered("tsserver")
        ? ModernCommunityConnectionUri
        : CommunityConnectionUri;

    /// <summary>
    /// Accepts only the two known scheme names, case-insensitively, and rewrites them to lower case
    /// before they are used in the registry key path; any other scheme returns false without
    /// touching the registry.
    /// </summary>
    public bool IsConnectionHandlerRegistered(string scheme)
    {
        if (string.Equals(scheme, "tsserver", StringComparison.OrdinalIgnoreCase))
        {
            scheme = "tsserver";
        }
        else if (string.Equals(scheme, "ts3server", StringComparison.OrdinalIgnoreCase))
        {
            scheme = "ts3server";
        }
        else
        {
            return false;
        }

        return TryFindRegisteredHandler(scheme, out _);
    }

    public TeamSpeakLaunchCapability GetLaunchCapability(
        IReadOnlyCollection<TeamSpeakClientInstallation>? installations = null)
    {
        // True when either scheme has a handler whose command resolves to a whitelisted, existing
        // executable.
        var handlerRegistered = IsConnectionHandlerRegistered("tsserver") || IsConnectionHandlerRegistered("ts3server");
        // A null or empty collection means no fallback; otherwise any entry with a known
        // generation whose path still passes IsSafeClientPath is enough.
        var clientFallback = installations is not null && installations.Any(IsUsableClientFallback);
        return new TeamSpeakLaunchCapability(handlerRegistered, clientFallback);
    }

    public Task<TeamSpeakDiscoveryResult> DiscoverAsync(CancellationToken cancellationToken = default)
    {
        // An already-cancelled token yields a completed Cancelled result without starting any
        // work.
        if (cancellationToken.IsCancellationRequested)
        {
            return Task.FromResult(CancelledDiscovery());
        }

        // Task.Run gets CancellationToken.None, so the task never ends in the cancelled state;
        // DiscoverCore observes the token itself and reports cancellation as a Cancelled result.
        return Task.Run(() => DiscoverCore(cancellationToken), CancellationToken.None);
    }

    /// <summary>
    /// Opens the community server through the registered link handler, or starts an installed client directly.
    /// </summary>
    public async Task<TeamSpeakLaunchResult> ConnectAsync(
        TeamSpeakClientInstallation? preferredClient = null,
        CancellationToken cancellationToken = default)
    {
        if (cancellationToken.IsCancellationRequested)
        {
            return Publish(CancelledLaunch());
        }

        // Read once, so the handler lookup, the handler launch and the results below all use the
        // same scheme.
        var preferredUri = PreferredUri;
        TeamSpeakClientInstallation? registeredClient = null;
        // The handler route is taken only when the caller did not choose a client. A handler whose
        // command fails the whitelist and existence check counts as absent, which leaves
        // registeredClient null.
        if (preferredClient is null &&
            TryFindRegisteredHandler(preferredUri.Scheme, out registeredClient) &&
            registeredClient is not null)
        {
            // Shell-executes the URI so the system picks the registered application;
            // registeredClient is only reported in the result here and is not started by path.
            var handlerResult = TryLaunchRegisteredHandler(registeredClient, preferredUri, cancellationToken);
            if (handlerResult is not null && handlerResult.Success)
            {
                return Publish(handlerResult);
            }

            // If the handler launch fails, control falls through and starts registeredClient's
            // executable directly below, unless cancellation arrived in the meantime.
            if (cancellationToken.IsCancellationRequested)
            {
                return Publish(CancelledLaunch(preferredUri));
            }
        }

        // Either the caller's choice or the handler's executable; discovery runs only when neither
        // is available.
        var installation = preferredClient ?? registeredClient;
        if (installation is null)
        {
            var discovery = await DiscoverAsync(cancellationToken).ConfigureAwait(false);
            if (discovery.Code == TeamSpeakOperationCode.Cancelled)
            {
                return Publish(CancelledLaunch(preferredUri));
            }

            // A discovery error and an empty list are both reported as NotInstalled, pointing at
            // the download page.
            if (!discovery.Success || discovery.Installations.Count == 0)
            {
                var notInstalled = new TeamSpeakLaunchResult(
                    false,
                    TeamSpeakOperationCode.NotInstalled,
                    null,
                    preferredUri,
                    OfficialDownloadPage,
                    null,
                    "teamspeak_not_installed");

                Publish(notInstalled);
                return notInstalled;
            }

            // Launches the first entry in DiscoverCore's sort order.
            installation = discovery.Installations[0];
        }

        if (cancellationToken.IsCancellationRequested)
        {
            return Publish(CancelledLaunch(preferredUri));
        }

        // Re-checks every path, including caller-supplied and discovered ones, because the file
        // may have been removed since it was found.
        if (!IsSafeClientPath(installation.ExecutablePath))
        {
            var failed = new TeamSpeakLaunchResult(
                false,
                TeamSpeakOperationCode.InvalidClient,
                installation,
                preferredUri,
                OfficialDownloadPage,
                null,
                "invalid_teamspeak_executable");

            Publish(failed);
            return failed;
        }

        // An Unknown generation is rejected before any URI scheme is chosen for it.
        if (installation.Generation == TeamSpeakClientGeneration.Unknown)
        {
            var failed = new TeamSpeakLaunchResult(
                false,
                TeamSpeakOperationCode.InvalidClient,
                installation,
                preferredUri,
                OfficialDownloadPage,
                null,
                "unsupported_teamspeak_generation");

            Publish(failed);
            return failed;
        }

        // Generations 5 and 6 get the newer scheme and generation 3 the legacy one, whichever
        // handler is registered.
        var launchUri = DirectLaunchUri(installation.Generation);
        try
        {
            // With UseShellExecute false the file itself is started rather than a file
            // association. The working directory is the executable's folder, or the app's base
            // directory when the path has no directory part.
            var startInformation = new ProcessStartInfo(installation.ExecutablePath)
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(installation.ExecutablePath)
                    ?? AppContext.BaseDirectory
            };
            // ArgumentList passes the URI as exactly one argument and handles the quoting.
            startInformation.ArgumentList.Add(launchUri.OriginalString);

            // This is the last cancellation point; once Start succeeds, the launch is reported as
            // opened even if cancellation follows.
            cancellationToken.ThrowIfCancellationRequested();
            // Disposing the Process object only releases the handle; the started client keeps
            // running.
            using var process = Process.Start(startInformation);
            if (process is null)
            {
                throw new InvalidOperationException("TeamSpeak did not return a process handle.");
            }

            var opened = new TeamSpeakLaunchResult(
                true,
                TeamSpeakOperationCode.Success,
                installation,
                launchUri,
                OfficialDownloadPage,
                process.Id,
                "client_opened");

            Publish(opened);
            return opened;
        }
        catch (OperationCanceledException)
        {
            return Publish(CancelledLaunch(launchUri));
        }
        catch (Exception exception) when (IsExpectedLaunchFailure(exception))
        {
            // Only exceptions accepted by IsExpectedLaunchFailure reach here; other exception
            // types propagate out of ConnectAsync without being published.
            var failed = new TeamSpeakLaunchResult(
                false,
                TeamSpeakOperationCode.LaunchFailed,
                installation,
                launchUri,
                OfficialDownloadPage,
                null,
                exception.Message);

            Publish(failed);
            return failed;
        }
    }

    /// <summary>
    /// Completes synchronously despite the Task return type; the page URL is shell-executed, so the
    /// system's default handler for web links opens it.
    /// </summary>
    public Task<TeamSpeakLaunchResult> OpenOfficialDownloadPageAsync(CancellationToken cancellationToken = default)
    {
        if (cancellationToken.IsCancellationRequested)
        {
            return Task.FromResult(Publish(CancelledLaunch()));
        }

        try
        {
            using var process = Process.Start(new ProcessStartInfo(OfficialDownloadPage.AbsoluteUri)
            {
                UseShellExecute = true
            });

            // Process.Start can return null when no new process is started for the URL, so the
            // process id may be missing even on success.
            return Task.FromResult(Publish(new TeamSpeakLaunchResult(
                true,
                TeamSpeakOperationCode.DownloadPageOpened,
                null,
                CommunityConnectionUri,
                OfficialDownloadPage,
                process?.Id,
                null)));
        }
        catch (Exception exception) when (IsExpectedLaunchFailure(exception))
        {
            return Task.FromResult(Publish(new TeamSpeakLaunchResult(
                false,
                TeamSpeakOperationCode.DownloadPageLaunchFailed,
                null,
                CommunityConnectionUri,
                OfficialDownloadPage,
                null,
                exception.Message)));
        }
    }

    /// <summary>
    /// Runs the three discovery passes in a fixed order into one dictionary keyed by full path,
    /// case-insensitively. AddIfSafe keeps, for each path, the first entry from the best-ranked
    /// source, so duplicates collapse to one installation.
    /// </summary>
    private static TeamSpeakDiscoveryResult DiscoverCore(CancellationToken cancellationToken)
    {
        try
        {
            var found = new Dictionary<string, TeamSpeakClientInstallation>(StringComparer.OrdinalIgnoreCase);
            DiscoverFromUninstallRegistry(found, cancellationToken);
            DiscoverFromProtocolRegistry(found, cancellationToken);
            DiscoverFromStandardPaths(found, cancellationToken);

            // Sorts by the generation enum's value descending, then source rank (uninstall 0,
            // protocol 1, folder 2), then parsed version descending, then path. For example, two
            // uninstall entries of the same generation with versions 3.6.1 and 3.5.6 come out with
            // 3.6.1 first.
            IReadOnlyList<TeamSpeakClientInstallation> installations = found.Values
                .OrderByDescending(client => client.Generation)
                .ThenBy(client => SourceOrder(client.Source))
                .ThenByDescending(client => ParseVersion(client.ProductVersion))
                .ThenBy(client => client.ExecutablePath, StringComparer.OrdinalIgnoreCase)
                .ToArray();

            var anyFound = installations.Count > 0;
            return new TeamSpeakDiscoveryResult(
                anyFound,
                anyFound ? TeamSpeakOperationCode.Success : TeamSpeakOperationCode.NotInstalled,
                installations,
                OfficialDownloadPage,
                anyFound ? null : "teamspeak_not_installed");
        }
        catch (OperationCanceledException)
        {
            // Raised by the ThrowIfCancellationRequested calls inside the three discovery passes.
            return CancelledDiscovery();
        }
        catch (Exception exception) when (IsExpectedDiscoveryFailure(exception))
        {
            // Only exceptions matched by IsExpectedDiscoveryFailure become UnexpectedError
            // results; any other exception faults the returned task.
            return new TeamSpeakDiscoveryResult(
                false,
                TeamSpeakOperationCode.UnexpectedError,
                Array.Empty<TeamSpeakClientInstallation>(),
                OfficialDownloadPage,
                exception.Message);
        }
    }

    /// <summary>
    /// Scans the Uninstall subkeys in all four hive and view combinations for entries whose
    /// DisplayName contains the product name. The executable is taken from DisplayIcon or, failing
    /// that, found by probing InstallLocation.
    /// </summary>
    private static void DiscoverFromUninstallRegistry(
        Dictionary<string, TeamSpeakClientInstallation> found,
        CancellationToken cancellationToken)
    {
        foreach (var (hive, view) in RegistryLocations())
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The try covers a whole hive and view, so an exception on one entry abandons the rest
            // of that view but not the remaining views.
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(hive, view);
                using var uninstallKey = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", false);
                if (uninstallKey is null)
                {
                    continue;
                }

                foreach (var subKeyName in uninstallKey.GetSubKeyNames())
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // entry is null when the subkey no longer exists; ReadRegistryString treats a
                    // null key as having no values.
                    using var entry = uninstallKey.OpenSubKey(subKeyName, false);
                    var displayName = ReadRegistryString(entry, "DisplayName");
                    if (displayName is null || !displayName.Contains("TeamSpeak", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    var displayVersion = ReadRegistryString(entry, "DisplayVersion");
                    var installLocation = ReadRegistryString(entry, "InstallLocation");
                    // An icon value such as "C:\App\client.exe",0 is cut down to C:\App\client.exe
                    // by ExtractExecutablePath.
                    var executable = ExtractExecutablePath(ReadRegistryString(entry, "DisplayIcon"));
                    // InstallLocation is probed only when the icon-derived path fails the
                    // whitelist or existence check.
                    if (!IsSafeClientPath(executable) && !string.IsNullOrWhiteSpace(installLocation))
                    {
                        executable = ProbeInstallDirectory(installLocation);
                    }

                    // Uninstall entries have the best source rank, so they replace an earlier hit
                    // for the same path from another source.
                    AddIfSafe(found, executable, displayName, TeamSpeakDiscoverySource.UninstallRegistry, displayVersion);
                }
            }
            catch (Exception exception) when (IsExpectedDiscoveryFailure(exception))
            {
                // An unreadable registry view is skipped.
            }
        }
    }

    /// <summary>
    /// Reads the default value of each scheme's open command in every hive and view; a missing key
    /// gives a null command, which AddIfSafe ignores.
    /// </summary>
    private static void DiscoverFromProtocolRegistry(
        Dictionary<string, TeamSpeakClientInstallation> found,
        CancellationToken cancellationToken)
    {
        foreach (var (hive, view) in RegistryLocations())
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(hive, view);
                foreach (var scheme in new[] { "tsserver", "ts3server" })
                {
                    using var commandKey = baseKey.OpenSubKey(@"SOFTWARE\Classes\" + scheme + @"\shell\open\command", false);
                    var executable = ExtractExecutablePath(commandKey?.GetValue(null) as string);
                    AddIfSafe(found, executable, "TeamSpeak", TeamSpeakDiscoverySource.ProtocolRegistry, null);
                }
            }
            catch (Exception exception) when (IsExpectedDiscoveryFailure(exception))
            {
                // An unreadable registry view is skipped.
            }
        }
    }

    /// <summary>
    /// Returns a client built from the first hive and view, in RegistryLocations order, whose
    /// handler command names a whitelisted existing executable; unreadable or non-matching entries
    /// are skipped.
    /// </summary>
    private static bool TryFindRegisteredHandler(string scheme, out TeamSpeakClientInstallation? client)
    {
        client = null;
        foreach (var (hive, view) in RegistryLocations())
        {
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(hive, view);
                using var commandKey = baseKey.OpenSubKey(@"SOFTWARE\Classes\" + scheme + @"\shell\open\command", false);
                var executable = ExtractExecutablePath(commandKey?.GetValue(null) as string);
                if (!IsSafeClientPath(executable))
                {
                    continue;
                }

                // executable is non-null here because IsSafeClientPath rejects null and blank
                // paths.
                var fullPath = Path.GetFullPath(executable!);
                // The file's version resource feeds both generation inference and the reported
                // version, with the product version preferred over the file version.
                var versionInfo = FileVersionInfo.GetVersionInfo(fullPath);
                client = new TeamSpeakClientInstallation(
                    "TeamSpeak",
                    InferGeneration("TeamSpeak", fullPath, versionInfo),
                    fullPath,
                    TeamSpeakDiscoverySource.ProtocolRegistry,
                    versionInfo.ProductVersion ?? versionInfo.FileVersion);
                return true;
            }
            catch (Exception exception) when (IsExpectedDiscoveryFailure(exception))
            {
                // An unreadable registry view is skipped.
            }
        }

        return false;
    }

    private static TeamSpeakLaunchResult TryLaunchRegisteredHandler(
        TeamSpeakClientInstallation client,
        Uri uri,
        CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested)
        {
            return CancelledLaunch(uri);
        }

        try
        {
            // Shell-executing the URI lets the system start whichever application is registered
            // for the scheme.
            using var process = Process.Start(new ProcessStartInfo(uri.OriginalString)
            {
                UseShellExecute = true
            });

            return new TeamSpeakLaunchResult(
                true,
                TeamSpeakOperationCode.Success,
                client,
                uri,
                OfficialDownloadPage,
                process?.Id,
                "client_opened");
        }
        catch (Exception exception) when (IsExpectedLaunchFailure(exception))
        {
            return new TeamSpeakLaunchResult(
                false,
                TeamSpeakOperationCode.LaunchFailed,
                client,
                uri,
                OfficialDownloadPage,
                null,
                exception.Message);
        }
    }

    /// <summary>
    /// Any generation other than 5 or 6 maps to the legacy scheme.
    /// </summary>
    private static Uri DirectLaunchUri(TeamSpeakClientGeneration generation)
        => generation is TeamSpeakClientGeneration.TeamSpeak5 or TeamSpeakClientGeneration.TeamSpeak6
            ? ModernCommunityConnectionUri
            : CommunityConnectionUri;

    private static void DiscoverFromStandardPaths(
        Dictionary<string, TeamSpeakClientInstallation> found,
        CancellationToken cancellationToken)
    {
        // Per-user and machine-wide folders are combined into a fixed candidate list; Distinct
        // below drops duplicates when two special folders resolve to the same path.
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var roamingAppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);

        var candidates = new[]
        {
            Path.Combine(localAppData, "Programs", "TeamSpeak"),
            Path.Combine(localAppData, "TeamSpeak"),
            Path.Combine(localAppData, "TeamSpeak 6 Client"),
            Path.Combine(localAppData, "TeamSpeak 5 Client"),
            Path.Combine(localAppData, "TeamSpeak 3 Client"),
            Path.Combine(roamingAppData, "TeamSpeak"),
            Path.Combine(programFiles, "TeamSpeak"),
            Path.Combine(programFiles, "TeamSpeak 6 Client"),
            Path.Combine(programFiles, "TeamSpeak 5 Client"),
            Path.Combine(programFiles, "TeamSpeak 3 Client"),
            Path.Combine(programFilesX86, "TeamSpeak"),
            Path.Combine(programFilesX86, "TeamSpeak 6 Client"),
            Path.Combine(programFilesX86, "TeamSpeak 5 Client"),
            Path.Combine(programFilesX86, "TeamSpeak 3 Client")
        };

        foreach (var directory in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var executable = ProbeInstallDirectory(directory);
            AddIfSafe(found, executable, "TeamSpeak", TeamSpeakDiscoverySource.StandardPath, null);
        }
    }

    /// <summary>
    /// Returns the first whitelisted executable present in the folder, or null for a blank,
    /// malformed or missing folder. Whitespace and surrounding quotes are stripped and environment
    /// variables are expanded first, so " %LOCALAPPDATA%\App " becomes an absolute folder path.
    /// </summary>
    private static string? ProbeInstallDirectory(string? directory)
    {
        if (string.IsNullOrWhiteSpace(directory))
        {
            return null;
        }

        string fullDirectory;
        try
        {
            fullDirectory = Path.GetFullPath(Environment.ExpandEnvironmentVariables(directory.Trim().Trim('"')));
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }

        if (!Directory.Exists(fullDirectory))
        {
            return null;
        }

        foreach (var executableName in AllowedExecutableNames)
        {
            var candidate = Path.Combine(fullDirectory, executableName);
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        return null;
    }

    /// <summary>
    /// Normalises the path, picks a version (the caller's value first, then the file's product
    /// version, then its file version), infers the generation, and merges the result into found.
    /// </summary>
    private static void AddIfSafe(
        Dictionary<string, TeamSpeakClientInstallation> found,
        string? executable,
        string displayName,
        TeamSpeakDiscoverySource source,
        string? productVersion)
    {
        if (!IsSafeClientPath(executable))
        {
            return;
        }

        var fullPath = Path.GetFullPath(executable!);
        var versionInfo = FileVersionInfo.GetVersionInfo(fullPath);
        var version = !string.IsNullOrWhiteSpace(productVersion)
            ? productVersion
            : versionInfo.ProductVersion ?? versionInfo.FileVersion;

        var installation = new TeamSpeakClientInstallation(
            string.IsNullOrWhiteSpace(displayName) ? "TeamSpeak" : displayName.Trim(),
            InferGeneration(displayName, fullPath, versionInfo),
            fullPath,
            source,
            version);

        // Replaces an existing entry only when the source rank is strictly better. For example, an
        // uninstall hit (0) replaces a protocol hit (1) for the same path, but a second protocol
        // hit leaves the first in place.
        if (!found.TryGetValue(fullPath, out var existing) ||
            SourceOrder(installation.Source) < SourceOrder(existing.Source))
        {
            found[fullPath] = installation;
        }
    }

    /// <summary>
    /// A path qualifies when, after environment variables are expanded and it is made absolute, its
    /// file name is on the whitelist and the file exists; malformed paths return false instead of
    /// throwing.
    /// </summary>
    private static bool IsSafeClientPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        try
        {
            // A relative path resolves against the process's current directory.
            var fullPath = Path.GetFullPath(Environment.ExpandEnvironmentVariables(path));
            return AllowedExecutableNames.Contains(Path.GetFileName(fullPath)) && File.Exists(fullPath);
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException
                                              or PathTooLongException or SecurityException)
        {
            return false;
        }
    }

    private static bool IsUsableClientFallback(TeamSpeakClientInstallation client)
        => client.Generation != TeamSpeakClientGeneration.Unknown && IsSafeClientPath(client.ExecutablePath);

    /// <summary>
    /// Extracts the executable from a command line or icon string. A leading quoted segment is
    /// returned as-is; otherwise the text up to and including the first ".exe" is returned. For
    /// example, "C:\App\client.exe" "%1" gives C:\App\client.exe, and C:\App\client.exe,0 gives the
    /// same path.
    /// </summary>
    private static string? ExtractExecutablePath(string? commandOrIcon)
    {
        if (string.IsNullOrWhiteSpace(commandOrIcon))
        {
            return null;
        }

        var expanded = Environment.ExpandEnvironmentVariables(commandOrIcon.Trim());
        if (expanded.StartsWith('"'))
        {
            var closingQuote = expanded.IndexOf('"', 1);
            // An index of -1 (no closing quote) or 1 (empty quotes) yields no path.
            if (closingQuote <= 1)
            {
                return null;
            }

            return expanded.Substring(1, closingQuote - 1);
        }

        var extensionIndex = expanded.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        if (extensionIndex < 0)
        {
            return null;
        }

        return expanded.Substring(0, extensionIndex + 4).Trim();
    }

    /// <summary>
    /// Tests generations from newest to oldest, and a match on either the name and path text or the
    /// file's product major version decides. For example, a display name mentioning 3 with a file
    /// major version of 5 is classified as generation 5.
    /// </summary>
    private static TeamSpeakClientGeneration InferGeneration(
        string displayName,
        string executablePath,
        FileVersionInfo versionInfo)
    {
        var text = displayName + " " + executablePath;
        if (ContainsGeneration(text, 6) || versionInfo.ProductMajorPart == 6)
        {
            return TeamSpeakClientGeneration.TeamSpeak6;
        }

        if (ContainsGeneration(text, 5) || versionInfo.ProductMajorPart == 5)
        {
            return TeamSpeakClientGeneration.TeamSpeak5;
        }

        if (ContainsGeneration(text, 3) || versionInfo.ProductMajorPart == 3)
        {
            return TeamSpeakClientGeneration.TeamSpeak3;
        }

        return TeamSpeakClientGeneration.Unknown;
    }

    /// <summary>
    /// Case-insensitive substring match on three spellings; for example, a path ending in
    /// ts3client_win64.exe matches generation 3.
    /// </summary>
    private static bool ContainsGeneration(string value, int generation)
        => value.Contains($"TeamSpeak {generation}", StringComparison.OrdinalIgnoreCase)
           || value.Contains($"TeamSpeak{generation}", StringComparison.OrdinalIgnoreCase)
           || value.Contains($"ts{generation}client", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns the raw string with environment variables left unexpanded, or null for a missing
    /// key, a missing value or a non-string value; expansion happens later in the path helpers.
    /// </summary>
    private static string? ReadRegistryString(RegistryKey? key, string name)
        => key?.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;

    /// <summary>
    /// This fixed order decides which handler TryFindRegisteredHandler returns: current user before
    /// local machine, and the 64-bit view before the 32-bit view.
    /// </summary>
    private static IEnumerable<(RegistryHive Hive, RegistryView View)> RegistryLocations()
    {
        yield return (RegistryHive.CurrentUser, RegistryView.Registry64);
        yield return (RegistryHive.CurrentUser, RegistryView.Registry32);
        yield return (RegistryHive.LocalMachine, RegistryView.Registry64);
        yield return (RegistryHive.LocalMachine, RegistryView.Registry32);
    }

    /// <summary>
    /// Lower is better: uninstall entries outrank protocol entries, which outrank folder probes.
    /// </summary>
    private static int SourceOrder(TeamSpeakDiscoverySource source) => source switch
    {
        TeamSpeakDiscoverySource.UninstallRegistry => 0,
        TeamSpeakDiscoverySource.ProtocolRegistry => 1,
        _ => 2
    };

    /// <summary>
    /// Keeps only the leading digits and dots, so "3.6.2-beta" parses as 3.6.2. "5." trims to "5",
    /// which Version.TryParse rejects because it needs at least two parts, giving 0.0, as do null
    /// and non-numeric strings.
    /// </summary>
    private static Version ParseVersion(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return new Version(0, 0);
        }

        var numericPart = new string(value.TakeWhile(character => char.IsDigit(character) || character == '.').ToArray());
        return Version.TryParse(numericPart.TrimEnd('.'), out var version) ? version : new Version(0, 0);
    }

    /// <summary>
    /// Invokes each subscriber separately and synchronously on the thread that produced the result,
    /// so a throwing handler affects neither later handlers nor the returned value.
    /// </summary>
    private TeamSpeakLaunchResult Publish(TeamSpeakLaunchResult result)
    {
        var eventArguments = new TeamSpeakStatusChangedEventArgs(result);
        foreach (var Delegate in StatusChanged?.GetInvocationList()
                                 ?? Array.Empty<Delegate>())
        {
            try
            {
                ((EventHandler<TeamSpeakStatusChangedEventArgs>)Delegate)(this, eventArguments);
            }
            catch
            {
                // Presentation subscribers must not alter launch correctness.
            }
        }

        return result;
    }

    /// <summary>
    /// A cancelled discovery carries an empty installation list and no message.
    /// </summary>
    private static TeamSpeakDiscoveryResult CancelledDiscovery()
    {
        return new TeamSpeakDiscoveryResult(
            false,
            TeamSpeakOperationCode.Cancelled,
            Array.Empty<TeamSpeakClientInstallation>(),
            OfficialDownloadPage,
            null);
    }

    /// <summary>
    /// Falls back to the legacy URI when the caller passes none.
    /// </summary>
    private static TeamSpeakLaunchResult CancelledLaunch(Uri? uri = null)
    {
        return new TeamSpeakLaunchResult(
            false,
            TeamSpeakOperationCode.Cancelled,
            null,
            uri ?? CommunityConnectionUri,
            OfficialDownloadPage,
            null,
            null);
    }

    private static bool IsExpectedRegistryFailure(Exception exception)
        => exception is SecurityException or UnauthorizedAccessException or IOException;

    /// <summary>
    /// Registry access errors plus argument, file-system and Win32 errors; any other exception type
    /// is left to propagate.
    /// </summary>
    private static bool IsExpectedDiscoveryFailure(Exception exception)
        => IsExpectedRegistryFailure(exception) || exception is ArgumentException or InvalidOperationException or NotSupportedException or
               Win32Exception or FileNotFoundException or DirectoryNotFoundException;

    /// <summary>
    /// Exceptions that Process.Start and path handling can raise for a missing, inaccessible or
    /// unstartable file; other types escape the launch catch blocks.
    /// </summary>
    private static bool IsExpectedLaunchFailure(Exception exception)
        => exception is Win32Exception or InvalidOperationException or FileNotFoundException
               or DirectoryNotFoundException or UnauthorizedAccessException or SecurityException
               or NotSupportedException;
}
