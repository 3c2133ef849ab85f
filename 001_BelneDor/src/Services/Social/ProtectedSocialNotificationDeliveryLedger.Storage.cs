using System.Buffers;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using BelneDor.Services.Downloads;

namespace BelneDor.Services.Social;

/// <summary>The protected file: schema 2, the user's public id and up to 256 ids, newest first.</summary>
internal sealed partial class ProtectedSocialNotificationDeliveryLedger
{
    /// <summary>
    /// Null when nothing is stored, or when the file cannot be read back as this ledger (damaged,
    /// protected for another Windows user, another schema). The next claim is then a baseline that
    /// overwrites it, so a damaged ledger never replays old alerts.
    /// </summary>
    private NotificationLedgerState? Load()
    {
        if (!System.IO.File.Exists(_path))
        {
            return null;
        }

        LibraryPathPolicy.RejectExistingReparsePoints(_path);
        var stored = System.IO.File.ReadAllBytes(_path);
        if (stored.Length is < 1 or > MaximumFileBytes)
        {
            return null;
        }

        byte[]? plain = null;
        try
        {
            plain = _protector.Unprotect(stored);
            using var document = JsonDocument.Parse(plain, new JsonDocumentOptions { MaxDepth = 4 });
            var root = document.RootElement;
            RejectDuplicates(root);
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("schema", out var schema) || !schema.TryGetInt32(out var version) || version != 2 ||
                !root.TryGetProperty("user_public_id", out var user) || !Guid.TryParseExact(user.GetString(), "D", out var userPublicId) ||
                userPublicId == Guid.Empty ||
                !root.TryGetProperty("ids", out var idsElement) || idsElement.ValueKind != JsonValueKind.Array ||
                idsElement.GetArrayLength() > MaximumRememberedIds)
            {
                return null;
            }

            var ids = new List<Guid>(idsElement.GetArrayLength());
            foreach (var item in idsElement.EnumerateArray())
            {
                if (!Guid.TryParseExact(item.GetString(), "D", out var id) || id == Guid.Empty)
                {
                    return null;
                }

                ids.Add(id);
            }

            return new NotificationLedgerState(version, userPublicId, ids);
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException or CryptographicException)
        {
            // GetString on a value that is not a string throws InvalidOperationException.
            return null;
        }
        finally
        {
            if (plain is not null)
            {
                CryptographicOperations.ZeroMemory(plain);
            }
        }
    }

    /// <summary>
    /// Written to a side file first and moved over the ledger, so a crash mid-write leaves the
    /// previous ledger whole.
    /// </summary>
    private void Save(NotificationLedgerState state)
    {
        var buffer = new ArrayBufferWriter<byte>();
        using (var writer = new Utf8JsonWriter(buffer, new JsonWriterOptions { Encoder = JavaScriptEncoder.Default }))
        {
            writer.WriteStartObject();
            writer.WriteNumber("schema", state.Schema);
            writer.WriteString("user_public_id", state.UserPublicId.ToString("D"));
            writer.WriteStartArray("ids");
            foreach (var id in state.Ids)
            {
                writer.WriteStringValue(id.ToString("D"));
            }

            writer.WriteEndArray();
            writer.WriteEndObject();
        }

        var plain = buffer.WrittenSpan.ToArray();
        buffer.Clear();
        try
        {
            var protectedBytes = _protector.Protect(plain);
            var temporary = _path + ".tmp";
            foreach (var existing in new[] { temporary, _path })
            {
                if (System.IO.File.Exists(existing))
                {
                    LibraryPathPolicy.RejectExistingReparsePoints(existing);
                }
            }

            using (var stream = new System.IO.FileStream(temporary, System.IO.FileMode.Create, System.IO.FileAccess.Write,
                       System.IO.FileShare.None, 4096, System.IO.FileOptions.WriteThrough))
            {
                stream.Write(protectedBytes);
                stream.Flush(true);
            }

            System.IO.File.Move(temporary, _path, overwrite: true);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plain);
        }
    }
}
