using System.Text.Json;
using System.Text.Json.Serialization;

namespace BelneDor.Services.Api;

/// <summary>Launcher-safe executable declaration. The server never supplies paths.</summary>
public sealed record BeshkanExecutable(string FileName, string Role, bool Required);

/// <summary>Displayable Beshkan catalog entry with launcher-owned executable filenames.</summary>
public sealed record BeshkanApplication(
    Guid Id,
    string Slug,
    string NameFa,
    string NameEn,
    IReadOnlyList<BeshkanExecutable> Executables)
{
    /// <summary>
    /// Display bindings that fall back to ToString show NameFa.
    /// </summary>
    public override string ToString() => NameFa;
}
