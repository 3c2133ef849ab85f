namespace BelneDor.Core.Distribution;

/// <summary>What a verified download holds. Schema 1 manifests are game packages.</summary>
public enum PackageArtifactKind
{
    GamePackage,
    /// <summary>Same value as GamePackage.</summary>
    Game = GamePackage,
    ServerMod
}

/// <summary>How a package file is transported.</summary>
public enum PackageCompression
{
    None,
    Zip
}

/// <summary>The allowlisted install step actions.</summary>
public enum PackageInstallAction
{
    ExtractZip,
    Copy,
    RegisterPortable,
    /// <summary>Same value as RegisterPortable.</summary>
    RegisterPortableExecutable = RegisterPortable
}
