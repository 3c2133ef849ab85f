/*
 * Each path is computed once, during type initialization, from the current user's local
 * application-data folder or profile folder.
 */
using System.IO;

namespace BelneDor.Services;

public static class ProductPaths
{
    public static string LegacyDataDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BelneDor");

    public static string DataDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BriroBex",
        "PS Play");

    /// <summary>
    /// Static initializers run in textual order, so DataDirectory is already set when this line
    /// reads it.
    /// </summary>
    public static string BrowserSessionsDirectory { get; } = Path.Combine(DataDirectory, "Browser Sessions");

    public static string GameLibraryDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        "Games",
        "PS Play");
}
