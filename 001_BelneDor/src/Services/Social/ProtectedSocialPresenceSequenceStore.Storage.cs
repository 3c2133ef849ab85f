using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace BelneDor.Services.Social;

/// <summary>The protected file: schema 1, the epoch id and the last reserved sequence.</summary>
public sealed partial class ProtectedSocialPresenceSequenceStore
{
    /// <summary>
    /// A missing file starts a new epoch at sequence zero, so the first reservation is one. A file
    /// that cannot be read back (damaged, protected for another Windows user, another schema)
    /// rotates to a new epoch too, rather than reusing sequences of an unknown one.
    /// </summary>
    private PresenceSequenceState LoadOrRotate()
    {
        if (!File.Exists(_path))
        {
            return NewState(0);
        }

        Downloads.LibraryPathPolicy.RejectExistingReparsePoints(_path);
        var stored = File.ReadAllBytes(_path);
        if (stored.Length is < 1 or > MaximumBytes)
        {
            return NewState(0);
        }

        byte[]? plain = null;
        try
        {
            plain = _protector.Unprotect(stored);
            using var document = JsonDocument.Parse(plain, new JsonDocumentOptions { MaxDepth = 4 });
            var root = document.RootElement;
            RejectDuplicates(root);
            if (root.ValueKind == JsonValueKind.Object &&
                root.TryGetProperty("schema", out var schema) && schema.TryGetInt32(out var version) && version == 1 &&
                root.TryGetProperty("client_presence_id", out var id) && Guid.TryParseExact(id.GetString(), "D", out var clientPresenceId) &&
                clientPresenceId != Guid.Empty &&
                root.TryGetProperty("reserved_sequence", out var sequence) && sequence.TryGetInt32(out var reserved) && reserved >= 1)
            {
                return new PresenceSequenceState(version, clientPresenceId, reserved);
            }
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException or CryptographicException)
        {
            // GetString on a value that is not a string throws InvalidOperationException.
        }
        finally
        {
            if (plain is not null)
            {
                CryptographicOperations.ZeroMemory(plain);
            }
        }

        return NewState(0);
    }

    /// <summary>
    /// Written to a side file first and moved over the state, so a crash mid-write leaves the
    /// previous state whole.
    /// </summary>
    private void Save(PresenceSequenceState state)
    {
        var plain = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object>
        {
            ["schema"] = state.Schema,
            ["client_presence_id"] = state.ClientPresenceId.ToString("D"),
            ["reserved_sequence"] = state.ReservedSequence
        });
        try
        {
            var protectedBytes = _protector.Protect(plain);
            var temporary = _path + ".tmp";
            foreach (var existing in new[] { temporary, _path })
            {
                if (File.Exists(existing))
                {
                    Downloads.LibraryPathPolicy.RejectExistingReparsePoints(existing);
                }
            }

            using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                stream.Write(protectedBytes);
                stream.Flush(true);
            }

            File.Move(temporary, _path, overwrite: true);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plain);
        }
    }
}
