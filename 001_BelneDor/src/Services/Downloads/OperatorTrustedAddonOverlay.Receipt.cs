using System.IO;
using System.Text.Json;

namespace BelneDor.Services.Downloads;

internal static partial class OperatorTrustedAddonOverlay
{
    /// <summary>
    /// Reads the add-on receipt in the target folder; null when there is none. The receipt must
    /// name this game and add-on folder and list only paths inside it. Receipts of the first
    /// schema, written before originals were kept, are read only when allowLegacy is set.
    /// </summary>
    public static Receipt? ReadReceipt(string gameRoot, string target, OperatorTrustedZipPackage package, bool allowLegacy)
    {
        var path = Resolve(target, ".psplay-addon.json");
        if (!File.Exists(path)) return null;
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length is <= 0 or > MaximumReceiptBytes) throw new DownloadEngineException("game_addon_receipt_invalid");
        Receipt? receipt;
        try { receipt = JsonSerializer.Deserialize<Receipt>(stream, JsonOptions); }
        catch (JsonException exception) { throw new DownloadEngineException("game_addon_receipt_invalid", innerException: exception); }
        if (receipt is null ||
            receipt.Schema != 2 && !(allowLegacy && receipt.Schema == 1) ||
            receipt.ArtifactId == Guid.Empty ||
            !string.Equals(receipt.GameSlug, package.GameSlug, StringComparison.Ordinal) ||
            !string.Equals(receipt.AddonTargetRelativePath, package.AddonTargetRelativePath, StringComparison.Ordinal) ||
            receipt.OwnedFiles is null || receipt.OriginalFiles is null ||
            receipt.OriginalFiles.Length > 0 && receipt.OriginalsRelativePath is null)
            throw new DownloadEngineException("game_addon_receipt_invalid");
        // Every listed path must stay inside its folder; Resolve throws for one that does not.
        foreach (var owned in receipt.OwnedFiles) Resolve(target, owned);
        if (receipt.OriginalsRelativePath is { } originals)
        {
            var originalRoot = Resolve(gameRoot, originals);
            foreach (var original in receipt.OriginalFiles) Resolve(originalRoot, original);
        }
        return receipt;
    }
}
