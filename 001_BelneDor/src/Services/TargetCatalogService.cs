using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BelneDor.Services.Beshkan;

namespace BelneDor.Services;

public enum CatalogFilter {
    All,
    Launchers,
    WindowsApps,
    Games
}

/// <summary>
/// One approved application. RelativePath is the executable under Root; Discord is found through
/// its newest app-* folder instead.
/// </summary>
public sealed record TargetDefinition(
    string Id,
    string NameKey,
    string Monogram,
    TargetCategory Category,
    TargetRoutingMode RoutingMode,
    Environment.SpecialFolder Root,
    string RelativePath);

/// <summary>
/// A definition plus the executable found for it on this machine, or null when not installed.
/// </summary>
public sealed class DiscoveredTarget(TargetDefinition definition, string? executablePath)
{
    /// <summary>
    /// Typed as object so that nothing but Icon itself touches the imaging types.
    /// </summary>
    private object? _icon;
    private bool _iconLoaded;

    public TargetDefinition Definition { get; } = definition;
    public string? ExecutablePath { get; } = executablePath;

    /// <summary>
    /// The executable's own icon, read on first use; null when missing or unreadable.
    /// </summary>
    public ImageSource? Icon
    {
        get
        {
            if (!_iconLoaded)
            {
                _iconLoaded = true;
                _icon = ExecutablePath is null ? null : LoadIcon(ExecutablePath);
            }
            return (ImageSource?)_icon;
        }
    }

    private static ImageSource? LoadIcon(string path)
    {
        try
        {
            using var icon = System.Drawing.Icon.ExtractAssociatedIcon(path);
            if (icon is null) return null;
            var source = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            source.Freeze();
            return source;
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            return null;
        }
    }
}

/// <summary>
/// Finds which approved applications are installed. Folders come from the given lookup, which is
/// Environment.GetFolderPath unless another is passed.
/// </summary>
public sealed class TargetCatalogService(Func<Environment.SpecialFolder, string>? folder = null)
{
    internal static readonly IReadOnlyList<TargetDefinition> Definitions =
    [
        new("discord", "TargetDiscord", "D", TargetCategory.WindowsApp, TargetRoutingMode.LaunchProxy, Environment.SpecialFolder.LocalApplicationData, "Discord"),
        new("telegram", "TargetTelegram", "T", TargetCategory.WindowsApp, TargetRoutingMode.NativeProxy, Environment.SpecialFolder.ApplicationData, "Telegram Desktop/Telegram.exe"),
        new("steam", "TargetSteam", "S", TargetCategory.Launcher, TargetRoutingMode.Tun, Environment.SpecialFolder.ProgramFilesX86, "Steam/steam.exe"),
        new("epic-games", "TargetEpicGames", "E", TargetCategory.Launcher, TargetRoutingMode.Tun, Environment.SpecialFolder.ProgramFilesX86, "Epic Games/Launcher/Portal/Binaries/Win64/EpicGamesLauncher.exe"),
        new("cs2", "TargetCs2", "CS", TargetCategory.Game, TargetRoutingMode.Tun, Environment.SpecialFolder.ProgramFilesX86, "Steam/steamapps/common/Counter-Strike Global Offensive/game/bin/win64/cs2.exe"),
        new("dota2", "TargetDota2", "D2", TargetCategory.Game, TargetRoutingMode.Tun, Environment.SpecialFolder.ProgramFilesX86, "Steam/steamapps/common/dota 2 beta/game/bin/win64/dota2.exe"),
    ];

    private readonly Func<Environment.SpecialFolder, string> _folder = folder ?? Environment.GetFolderPath;

    public IReadOnlyList<DiscoveredTarget> Discover() =>
        Definitions.Select(definition => new DiscoveredTarget(definition, Locate(definition))).ToArray();

    private string? Locate(TargetDefinition definition)
    {
        var root = _folder(definition.Root);
        // An unknown folder comes back empty, and a relative one would depend on the current
        // directory: both mean not installed.
        if (string.IsNullOrWhiteSpace(root) || !Path.IsPathFullyQualified(root)) return null;
        if (definition.Id == "discord")
            return BeshkanApplicationPathDiscovery.FindDiscord(root).FirstOrDefault();
        var path = Path.GetFullPath(Path.Combine(root, definition.RelativePath));
        return File.Exists(path) ? path : null;
    }
}
