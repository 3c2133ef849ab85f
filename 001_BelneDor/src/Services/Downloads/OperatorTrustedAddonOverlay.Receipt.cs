using System.Text.Json;

namespace BelneDor.Services.Downloads;

internal static partial class OperatorTrustedAddonOverlay
{
    /// <summary>
    /// The add-on receipt in target, or null when there is none. A receipt of another game or
    /// target, or one whose lists do not fit together, is refused. Schema 1 receipts (no saved
    /// originals) are read only with allowLegacy.
    /// </summary>
    public static Receipt? ReadReceipt(string gameRoot, string target, OperatorTrustedZipPackage package, bool allowLegacy)
    {
        var path = Resolve(target, OperatorTrustedZipInstaller.AddonReceiptFileName);
        if (!File.Exists(path)) return null;
        Receipt? receipt;
        try
        {
            if (new FileInfo(path).Length is < 2 or > MaximumReceiptBytes) throw new DownloadEngineException("game_addon_receipt_invalid");
            receipt = JsonSerializer.Deserialize<Receipt>(File.ReadAllBytes(path), JsonOptions);
        }
        catch (JsonException error) { throw new DownloadEngineException("game_addon_receipt_invalid", false, error); }
        if (receipt is null || receipt.Schema is not (1 or 2) || receipt.Schema == 1 && !allowLegacy ||
            !string.Equals(receipt.GameSlug, package.GameSlug, StringComparison.Ordinal) ||
            !string.Equals(receipt.AddonTargetRelativePath, package.AddonTargetRelativePath, StringComparison.OrdinalIgnoreCase) ||
            receipt.OwnedFiles is null)
            throw new DownloadEngineException("game_addon_receipt_invalid");
        var owned = new HashSet<string>(receipt.OwnedFiles, StringComparer.OrdinalIgnoreCase);
        var originals = receipt.OriginalFiles ?? [];
        // Saved originals belong to owned files and need the folder they were saved in.
        if (originals.Any(file => !owned.Contains(file)) || originals.Length > 0 && receipt.OriginalsRelativePath is null ||
            receipt.OriginalsRelativePath is { } saved && !saved.StartsWith($".psplay-addon-originals/{receipt.ArtifactId:N}/", StringComparison.Ordinal))
            throw new DownloadEngineException("game_addon_receipt_invalid");
        foreach (var file in receipt.OwnedFiles) Resolve(target, file);
        if (receipt.OriginalsRelativePath is { } relative) Resolve(gameRoot, relative);
        return receipt with { OriginalFiles = originals };
    }
}
