/*
 * Turns internal beta version strings into display labels and returns every other string
 * unchanged.
 */
using System.Text.RegularExpressions;

namespace BelneDor.Services.Updates;

/// <summary>Human-facing launcher version vocabulary.</summary>
public static partial class LauncherVersionLabel
{
    public static string Format(string version)
    {
        Match match = BetaVersion().Match(version);
        if (!match.Success)
        {
            return version;
        }
        // For example, 2.1.0-beta.3 becomes 1.0 Beta 3 and 2.1.0-beta.1 becomes plain 1.0 Beta;
        // the pattern rejects leading zeros and numbers over six digits.
        int ordinal = int.Parse(
            match.Groups[1].Value,
            System.Globalization.CultureInfo.InvariantCulture);
        return ordinal == 1
            ? "1.0 Beta"
            : "1.0 Beta " + ordinal.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    [GeneratedRegex(@"\A2\.1\.0-beta\.([1-9][0-9]{0,5})\z", RegexOptions.CultureInvariant)]
    private static partial Regex BetaVersion();
}
