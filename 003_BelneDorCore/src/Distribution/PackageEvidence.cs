using System.Security.Cryptography;
using System.Text.Json;

namespace BelneDor.Core.Distribution;

/// <summary>One transport file of a package, with its size, hash and download mirrors.</summary>
public sealed record PackageFile(
    string Name,
    long SizeBytes,
    string Sha256,
    IReadOnlyList<Uri> Mirrors,
    PackageCompression Compression);

/// <summary>One filesystem action of a package install.</summary>
public sealed record PackageInstallStep(
    PackageInstallAction Action,
    string Source,
    string Target);

/// <summary>Display metadata of a package's game.</summary>
public sealed record PackageGameDisplay(
    long? Id,
    string Slug,
    string PersianName,
    string EnglishName);
