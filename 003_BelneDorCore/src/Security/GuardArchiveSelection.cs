/*
 * Immutable value record pairing a path, an archive entry and an optional nullable flag.
 */
namespace BelneDor.Core.Security;

public sealed record GuardArchiveSelection(
    string Path,
    string ArchiveEntry,
    bool? RequiredRuntimeModule = null);
