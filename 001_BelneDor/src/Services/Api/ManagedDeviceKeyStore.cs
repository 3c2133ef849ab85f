/*
 * Keeps at most one P-256 key-agreement pair per owner id, for up to eight owners, in a single
 * protected JSON file, and hands them out as ManagedDeviceKeyMaterial. Every public operation
 * takes the instance lock, then loads and fully validates the whole file. It works on the
 * in-memory list, rewrites the file when something changed, and blanks the loaded key strings
 * before leaving. GetOrCreate creates a key unbound, BindRegistration ties it to a key id, and
 * Remove (bound) or RemoveUnregistered (unbound) deletes it. Validation failures surface as
 * LauncherApiException with a short code.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using BelneDor.Core.Sync;

namespace BelneDor.Services.Api;

internal sealed partial class ManagedDeviceKeyStore
{
    /// <summary>
    /// Cap in bytes (256 KiB), applied on load to the protected file and to its plaintext, and on
    /// save to both again.
    /// </summary>
    private const int MaximumProtectedStoreBytes = 262_144;
    /// <summary>
    /// LoadRecords rejects a file holding more records than this, and GetOrCreate refuses to add a
    /// ninth distinct owner.
    /// </summary>
    private const int MaximumOwners = 8;
    /// <summary>
    /// Written on every save. A file carrying any other schema value fails to load as corrupt.
    /// </summary>
    private const int Schema = 1;
    private readonly string _path;
    private readonly IManagedDeviceKeyProtector _protector;
    private readonly Func<DateTimeOffset> _clock;
    /// <summary>
    /// Serialises the load-modify-save sequence of the public methods, but only among calls on this
    /// one instance.
    /// </summary>
    private readonly object _sync = new();

    public ManagedDeviceKeyStore(
        string? path = null,
        IManagedDeviceKeyProtector? protector = null,
        Func<DateTimeOffset>? clock = null)
    {
        // The path is made absolute so that SaveRecords can take its directory and create the
        // temporary file beside it. The clock is read only when a new key is created.
        _path = Path.GetFullPath(
            path ?? Path.Combine(ProductPaths.DataDirectory, "Api", "managed-device-keys.bin"));
        _protector = protector ?? new DpapiManagedDeviceKeyProtector();
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Returns the owner's stored key if one exists, bound or not. Otherwise it generates a new
    /// P-256 pair, saves it unbound and returns it. The caller owns the returned material and
    /// disposes it to zero its buffers.
    /// </summary>
    public ManagedDeviceKeyMaterial GetOrCreate(string ownerPublicId)
    {
        ValidateOwner(ownerPublicId);
        lock (_sync)
        {
            var records = LoadRecords();
            try
            {
                // SingleOrDefault never sees two matches here, because LoadRecords already rejects
                // a file that names one owner twice.
                var existing = records.SingleOrDefault(
                    record => string.Equals(record.OwnerPublicId, ownerPublicId, StringComparison.Ordinal));
                if (existing is not null)
                {
                    return Materialize(existing);
                }

                // The cap blocks only new owners. An owner already present in a full store was
                // served above.
                if (records.Count >= MaximumOwners)
                {
                    throw new LauncherApiException("managed_device_key_store_full");
                }

                using var ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
                var privateKey = ecdh.ExportPkcs8PrivateKey();
                var publicKey = ecdh.ExportSubjectPublicKeyInfo();
                try

                {
                    // The fingerprint is the lowercase hex SHA-256 of the SPKI bytes, 64
                    // characters. On the next load, ValidateRecord requires ValidateAndFingerprint
                    // to produce exactly this string.
                    var fingerprint = Convert.ToHexString(SHA256.HashData(publicKey)).ToLowerInvariant();
                    // The creation time is stored as whole Unix seconds, and the returned material
                    // is built from those seconds, so it matches what a later load reports. For
                    // example, 10:15:30.800 UTC comes back as 10:15:30.
                    var createdAt = _clock().ToUniversalTime();
                    var record = new StoredDeviceKey
                    {
                        OwnerPublicId = ownerPublicId,
                        KeyId = null,
                        Algorithm = "ECDH-P256",
                        Fingerprint = fingerprint,
                        PrivateKeyPkcs8 = Convert.ToBase64String(privateKey),
                        PublicKeySpki = Convert.ToBase64String(publicKey),
                        CreatedAtUnixSeconds = createdAt.ToUnixTimeSeconds(),
                    };
                    records.Add(record);
                    // The record is saved before any material is returned, so a failed save throws
                    // and no unsaved key is handed out.
                    SaveRecords(records);
                    // ToArray gives the material its own arrays, because privateKey and publicKey
                    // are zeroed in the finally block below.
                    return new ManagedDeviceKeyMaterial(
                        ownerPublicId,
                        keyId: null,
                        fingerprint,
                        privateKey.ToArray(),
                        publicKey.ToArray(),
                        DateTimeOffset.FromUnixTimeSeconds(record.CreatedAtUnixSeconds));
                }
                finally
                {
                    CryptographicOperations.ZeroMemory(privateKey);
                    CryptographicOperations.ZeroMemory(publicKey);
                }
            }
            finally
            {
                // Runs on every exit path, whether after a save, an early return or a throw.
                ClearRecords(records);
            }
        }
    }

    /// <summary>
    /// Ties the owner's key, identified by its fingerprint, to keyId. Binding the same id again
    /// rewrites the same content. A different id on an already-bound record is a conflict and
    /// leaves the file unchanged.
    /// </summary>
    public void BindRegistration(string ownerPublicId, string fingerprint, Guid keyId)
    {
        ValidateOwner(ownerPublicId);
        // Guid.Empty is refused here because ValidateRecord treats a stored empty key id as
        // corruption, which would make the whole file unloadable. These checks run before the
        // lock, so bad input never reads the store.
        if (!ManagedDevicePublicKeyValidator.IsFingerprint(fingerprint) || keyId == Guid.Empty)
        {
            throw new LauncherApiException("invalid_device_key_binding");
        }

        lock (_sync)
        {
            var records = LoadRecords();
            try
            {
                // Owner and fingerprint must both match. A caller holding a fingerprint other than
                // the owner's current one gets not_found instead of binding the stored key.
                var record = records.SingleOrDefault(
                    candidate => string.Equals(candidate.OwnerPublicId, ownerPublicId, StringComparison.Ordinal)
                        && string.Equals(candidate.Fingerprint, fingerprint, StringComparison.Ordinal));
                if (record is null)
                {
                    throw new LauncherApiException("managed_device_key_not_found");
                }

                if (record.KeyId is not null && record.KeyId.Value != keyId)
                {
                    throw new LauncherApiException("managed_device_key_binding_conflict");
                }

                record.KeyId = keyId;
                SaveRecords(records);
            }
            finally
            {
                ClearRecords(records);
            }
        }
    }

    /// <summary>
    /// Deletes the owner's record only if it is bound to keyId. When nothing matches, no write
    /// happens, so repeating the call is harmless.
    /// </summary>
    public void Remove(string ownerPublicId, Guid keyId)
    {
        ValidateOwner(ownerPublicId);
        if (keyId == Guid.Empty)
        {
            throw new LauncherApiException("invalid_device_key_id");
        }

        lock (_sync)
        {
            var records = LoadRecords();
            try
            {
                var removed = records.RemoveAll(
                    record => string.Equals(record.OwnerPublicId, ownerPublicId, StringComparison.Ordinal)
                        && record.KeyId == keyId) > 0;
                if (removed)
                {
                    SaveRecords(records);
                }
            }
            finally
            {
                ClearRecords(records);
            }
        }
    }

    /// <summary>
    /// Drops the owner's record if it has no key id yet, so the next GetOrCreate generates a fresh
    /// pair. A bound record is left alone.
    /// </summary>
    public void RemoveUnregistered(string ownerPublicId)
    {
        ValidateOwner(ownerPublicId);
        lock (_sync)
        {
            var records = LoadRecords();
            try
            {
                var removed = records.RemoveAll(
                    record => string.Equals(record.OwnerPublicId, ownerPublicId, StringComparison.Ordinal)
                        && record.KeyId is null) > 0;
                if (removed)
                {
                    SaveRecords(records);
                }
            }
            finally
            {
                ClearRecords(records);
            }
        }
    }

    /// <summary>
    /// Reads, unprotects and validates the whole store, and returns a mutable list that the caller
    /// may change and pass to SaveRecords. A missing file counts as an empty store; any malformed
    /// content throws managed_device_key_store_corrupt.
    /// </summary>
    private List<StoredDeviceKey> LoadRecords()
    {
        if (!File.Exists(_path))
        {
            return [];
        }

        var protectedBytes = File.ReadAllBytes(_path);
        // Size is checked before Unprotect, so an empty or oversized file is rejected without
        // being processed. The plaintext is checked again afterwards.
        if (protectedBytes.Length is 0 or > MaximumProtectedStoreBytes)
        {
            throw new LauncherApiException("managed_device_key_store_corrupt");
        }

        var plaintext = _protector.Unprotect(protectedBytes);
        try
        {
            if (plaintext.Length is 0 or > MaximumProtectedStoreBytes)
            {
                throw new LauncherApiException("managed_device_key_store_corrupt");
            }

            // The document pass enforces strict syntax (no comments, no trailing commas, depth at
            // most 8) and exact property names before typed deserialization, which by default
            // skips unknown properties.
            using var document = JsonDocument.Parse(plaintext, JsonOptions());
            RejectDuplicatesAndUnknownProperties(document.RootElement);
            var file = JsonSerializer.Deserialize<StoredDeviceKeyFile>(plaintext)
                ?? throw new LauncherApiException("managed_device_key_store_corrupt");
            // Schema must equal 1, and the list may hold at most eight records.
            if (file.Schema != Schema || file.Keys is null || file.Keys.Count > MaximumOwners)
            {
                throw new LauncherApiException("managed_device_key_store_corrupt");
            }

            // Each record is checked in full, including decoding its keys and re-deriving the
            // public key. Owner ids must also be unique, which the single-match lookups in
            // GetOrCreate and BindRegistration rely on.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var record in file.Keys)
            {
                ValidateRecord(record);
                if (!seen.Add(record.OwnerPublicId))
                {
                    throw new LauncherApiException("managed_device_key_store_corrupt");
                }
            }

            return file.Keys;
        }
        catch (JsonException exception)
        {
            throw new LauncherApiException("managed_device_key_store_corrupt", innerException: exception);
        }
        finally
        {
            // The plaintext holds every private key in base64, so both buffers are zeroed on every
            // exit.
            CryptographicOperations.ZeroMemory(plaintext);
            CryptographicOperations.ZeroMemory(protectedBytes);
        }
    }

    /// <summary>
    /// Rewrites the whole store. The protected bytes go to a new file beside the target, which then
    /// replaces it in one move, so a reader sees either the old store or the new one. Both the
    /// plaintext and the protected copy are held to the same cap LoadRecords applies.
    /// </summary>
    private void SaveRecords(List<StoredDeviceKey> records)
    {
        // _path is absolute, so a directory is expected here; the null check turns the odd case
        // into a store-failed error.
        var directory = Path.GetDirectoryName(_path)
            ?? throw new LauncherApiException("managed_device_key_store_failed");
        var plaintext = JsonSerializer.SerializeToUtf8Bytes(
            new StoredDeviceKeyFile { Schema = Schema, Keys = records });
        byte[] protectedBytes = [];
        // The temporary name is the store path plus a random 32-hex-digit suffix and .new, which
        // keeps it in the target's directory for the final move.
        var temporary = _path + "." + Guid.NewGuid().ToString("N") + ".new";
        try
        {
            protectedBytes = _protector.Protect(plaintext);
            // Both caps are checked before the directory or any file is touched, so an oversized
            // store fails and the existing file stays as it was.
            if (plaintext.Length > MaximumProtectedStoreBytes || protectedBytes.Length is 0 or > MaximumProtectedStoreBytes)
            {
                throw new LauncherApiException("managed_device_key_store_failed");
            }

            Directory.CreateDirectory(directory);
            CurrentUserAcl.ApplyToDirectory(directory);
            // CreateNew fails instead of overwriting if the name already exists. WriteThrough and
            // Flush(flushToDisk: true) push the bytes out before the move.
            using (var stream = new FileStream(
                temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 16 * 1024, FileOptions.WriteThrough))
            {
                stream.Write(protectedBytes);
                stream.Flush(flushToDisk: true);
            }

            // The ACL is applied to the temporary file before the move, and to the target again
            // after it.
            CurrentUserAcl.ApplyToFile(temporary);
            File.Move(temporary, _path, overwrite: true);
            CurrentUserAcl.ApplyToFile(_path);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plaintext);
            CryptographicOperations.ZeroMemory(protectedBytes);
            // The temporary file still exists only if something failed before or during the move.
            // Deleting it leaves no stray protected copy.
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }

    /// <summary>
    /// Hands the decoded arrays straight to the material, which then owns them and zeroes them on
    /// Dispose. LoadRecords already decoded these same strings in ValidateRecord, so decoding
    /// succeeds here.
    /// </summary>
    private static ManagedDeviceKeyMaterial Materialize(StoredDeviceKey record)
    {
        var privateKey = Convert.FromBase64String(record.PrivateKeyPkcs8);
        var publicKey = Convert.FromBase64String(record.PublicKeySpki);
        return new ManagedDeviceKeyMaterial(
            record.OwnerPublicId,
            record.KeyId,
            record.Fingerprint,
            privateKey,
            publicKey,
            DateTimeOffset.FromUnixTimeSeconds(record.CreatedAtUnixSeconds));
    }

    private static void ValidateRecord(StoredDeviceKey record)
    {
        ValidateOwner(record.OwnerPublicId);
        // The upper bound, 253,402,300,799, is the largest value
        // DateTimeOffset.FromUnixTimeSeconds accepts, so Materialize cannot throw on it; zero and
        // negative times are refused. A null key id passes, and only Guid.Empty fails.
        if (!string.Equals(record.Algorithm, "ECDH-P256", StringComparison.Ordinal)
            || !ManagedDevicePublicKeyValidator.IsFingerprint(record.Fingerprint)
            || record.KeyId == Guid.Empty
            || record.CreatedAtUnixSeconds is < 1 or > 253_402_300_799)
        {
            throw new LauncherApiException("managed_device_key_store_corrupt");
        }

        // The fingerprint is recomputed from the stored SPKI and must equal the stored one
        // exactly, so a public key and fingerprint that do not belong together are caught.
        if (!string.Equals(
            ManagedDevicePublicKeyValidator.ValidateAndFingerprint(record.PublicKeySpki),
            record.Fingerprint,
            StringComparison.Ordinal))
        {
            throw new LauncherApiException("managed_device_key_store_corrupt");
        }

        byte[] privateKey;
        byte[] publicKey;
        try
        {
            privateKey = Convert.FromBase64String(record.PrivateKeyPkcs8);
            publicKey = Convert.FromBase64String(record.PublicKeySpki);
        }
        catch (FormatException exception)
        {
            throw new LauncherApiException("managed_device_key_store_corrupt", innerException: exception);
        }

        try
        {
            // These length bounds reject clearly wrong blobs before they reach the PKCS#8
            // importer.
            if (privateKey.Length is < 100 or > 512)
            {
                throw new LauncherApiException("managed_device_key_store_corrupt");
            }

            using var ecdh = ECDiffieHellman.Create();
            ecdh.ImportPkcs8PrivateKey(privateKey, out var consumed);
            var exported = ecdh.ExportSubjectPublicKeyInfo();
            try
            {
                // Same checks as OpenPrivateKey: the blob is consumed entirely, the key is 256
                // bits, and its derived SPKI equals the stored bytes, compared in fixed time.
                if (consumed != privateKey.Length || ecdh.KeySize != 256
                    || exported.Length != publicKey.Length
                    || !CryptographicOperations.FixedTimeEquals(exported, publicKey))
                {
                    throw new LauncherApiException("managed_device_key_store_corrupt");
                }
            }
            finally
            {
                CryptographicOperations.ZeroMemory(exported);
            }
        }
        catch (CryptographicException exception)
        {
            throw new LauncherApiException("managed_device_key_store_corrupt", innerException: exception);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(privateKey);
            CryptographicOperations.ZeroMemory(publicKey);
        }
    }

    /// <summary>
    /// Converts the identity contract error into the launcher API code, so callers of the store see
    /// a single exception type.
    /// </summary>
    private static void ValidateOwner(string ownerPublicId)
    {
        try
        {
            ManagedCredentialIdentity.ValidatePublicId(ownerPublicId, "owner_public_id");
        }
        catch (ManagedTunnelContractException exception)
        {
            throw new LauncherApiException("invalid_account_identity", innerException: exception);
        }
    }

    /// <summary>
    /// Accepts only a root object with exactly schema and keys, where keys is an array and each
    /// element is an object with exactly the seven record names, none repeated. key_id must be
    /// present even when null.
    /// </summary>
    private static void RejectDuplicatesAndUnknownProperties(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object)
        {
            throw new LauncherApiException("managed_device_key_store_corrupt");
        }

        var rootNames = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in root.EnumerateObject())
        {
            if (!rootNames.Add(property.Name)
                || property.Name is not ("schema" or "keys"))
            {
                throw new LauncherApiException("managed_device_key_store_corrupt");
            }
        }

        // SetEquals catches a missing name, because the loop above rejects only extra or repeated
        // names.
        if (!rootNames.SetEquals(["schema", "keys"])
            || root.GetProperty("keys").ValueKind != JsonValueKind.Array)
        {
            throw new LauncherApiException("managed_device_key_store_corrupt");
        }

        string[] recordNames =
        [
            "owner_public_id",
            "key_id",
            "algorithm",
            "fingerprint",
            "private_key_pkcs8",
            "public_key_spki",
            "created_at_unix_seconds",
        ];
        foreach (var record in root.GetProperty("keys").EnumerateArray())
        {
            if (record.ValueKind != JsonValueKind.Object)
            {
                throw new LauncherApiException("managed_device_key_store_corrupt");
            }

            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in record.EnumerateObject())
            {
                if (!names.Add(property.Name) || !recordNames.Contains(property.Name, StringComparer.Ordinal))
                {
                    throw new LauncherApiException("managed_device_key_store_corrupt");
                }
            }

            if (!names.SetEquals(recordNames))
            {
                throw new LauncherApiException("managed_device_key_store_corrupt");
            }
        }
    }

    /// <summary>
    /// Replaces the base64 key text on each loaded record with an empty string. The string objects
    /// themselves are not altered.
    /// </summary>
    private static void ClearRecords(IEnumerable<StoredDeviceKey> records)
    {
        foreach (var record in records)
        {
            record.PrivateKeyPkcs8 = string.Empty;
            record.PublicKeySpki = string.Empty;
        }
    }

    private static JsonDocumentOptions JsonOptions()
    {
        // A depth of 8 leaves room above the file's three levels: the root object, the keys array
        // and the record objects.
        return new JsonDocumentOptions
        {
            AllowTrailingCommas = false,
            CommentHandling = JsonCommentHandling.Disallow,
            MaxDepth = 8,
        };
    }

    /// <summary>
    /// The wire shape of the store plaintext. Its JSON names must match the lists in
    /// RejectDuplicatesAndUnknownProperties.
    /// </summary>
    private sealed class StoredDeviceKeyFile
    {
        [JsonPropertyName("schema")]
        public int Schema { get; set; }

        [JsonPropertyName("keys")]
        public List<StoredDeviceKey> Keys { get; set; } = [];
    }

    /// <summary>
    /// KeyId stays null until BindRegistration sets it. Both key fields hold base64 text of the DER
    /// encodings exported in GetOrCreate.
    /// </summary>
    private sealed class StoredDeviceKey
    {
        [JsonPropertyName("owner_public_id")]
        public string OwnerPublicId { get; set; } = string.Empty;

        [JsonPropertyName("key_id")]
        public Guid? KeyId { get; set; }

        [JsonPropertyName("algorithm")]
        public string Algorithm { get; set; } = string.Empty;

        [JsonPropertyName("fingerprint")]
        public string Fingerprint { get; set; } = string.Empty;

        [JsonPropertyName("private_key_pkcs8")]
        public string PrivateKeyPkcs8 { get; set; } = string.Empty;

        [JsonPropertyName("public_key_spki")]
        public string PublicKeySpki { get; set; } = string.Empty;

        [JsonPropertyName("created_at_unix_seconds")]
        public long CreatedAtUnixSeconds { get; set; }
    }
}
