using System.Security.Cryptography;
using System.Text.Json;
using BelneDor.Core.Distribution;

namespace BelneDor.Core.Security;

public sealed partial class PsGuardPolicyParser
{
    /// <summary>
    /// Verifies one envelope {domain, key_id, signed_payload_base64, signed_payload_sha256,
    /// signature_ed25519} and returns the policy only when it was issued for this release and is
    /// valid at now. The digest and the Ed25519 signature are checked against the transmitted
    /// payload octets, the bytes of an <see cref="UnsignedGuardPolicyDraft"/>, before they are
    /// parsed.
    /// </summary>
    public VerifiedGuardPolicy Parse(byte[] raw, GuardReleaseIdentity release, DateTimeOffset now)
    {
        // Two bytes is the size of the smallest JSON object, "{}".
        if (raw.Length is < 2 or > MaximumEnvelopeBytes) throw Error("psguard_policy_size");
        try
        {
            using var document = JsonDocument.Parse(raw, Options());
            JsonElement root = document.RootElement;
            Exact(root, "domain", "key_id", "signed_payload_base64", "signed_payload_sha256", "signature_ed25519");
            // The envelope fields sit outside the signed bytes. The domain is checked again as
            // protocolLabel inside the payload.
            if (Text(root, "domain") != Domain) throw Error("psguard_policy_invalid");
            // Checked before any decoding, so a wrong key fails early with its own code.
            if (!string.Equals(Text(root, "key_id"), publishingKeyId, StringComparison.Ordinal))
                throw Error("psguard_policy_key");
            byte[] payload = Base64(Text(root, "signed_payload_base64"), MaximumEnvelopeBytes);
            byte[] signature = [];
            try
            {
                string payloadSha256 = Hash(Text(root, "signed_payload_sha256"));
                byte[] actualHash = SHA256.HashData(payload);
                byte[] expectedHash = Convert.FromHexString(payloadSha256);
                try
                {
                    // The digest is checked before the verifier runs and fails with its own code.
                    if (!CryptographicOperations.FixedTimeEquals(actualHash, expectedHash))
                        throw Error("psguard_policy_hash");
                }
                finally
                {
                    Array.Clear(actualHash);
                    Array.Clear(expectedHash);
                }
                // Decoding accepts up to 64 bytes, so the exact length is checked next.
                signature = Base64(Text(root, "signature_ed25519"), 64);
                // FixedTimeEquals above returns false on a length mismatch, so a short digest
                // cannot pass.
                if (signature.Length != 64 || !verifier.Verify(payload, signature))
                    throw Error("psguard_policy_signature");
                return ParsePayload(payload, payloadSha256, release, now);
            }
            finally
            {
                Array.Clear(payload);
                Array.Clear(signature);
            }
        }
        catch (Exception exception) when (exception is JsonException or FormatException or DownloadManifestException)
        {
            throw Error("psguard_policy_invalid");
        }
    }

    private static VerifiedGuardPolicy ParsePayload(byte[] payload, string payloadSha256, GuardReleaseIdentity release, DateTimeOffset now)
    {
        using var document = JsonDocument.Parse(payload, Options());
        JsonElement root = document.RootElement;
        Exact(root, "schema", "protocolLabel", "gameSlug", "artifactId", "releaseVersion", "executableRelativePath",
            "signedReleaseManifestSha256", "archiveSha256", "manifestEvidenceType", "runtimeExecutableRelativePath",
            "revision", "issuedAt", "expiresAt", "files", "runtimeModules");
        if (Integer(root, "schema") != 2 || Text(root, "protocolLabel") != Domain) throw Error("psguard_policy_invalid");

        string gameSlug = Text(root, "gameSlug");
        if (!Slug().IsMatch(gameSlug)) throw Error("psguard_policy_invalid");
        if (!Guid.TryParseExact(Text(root, "artifactId"), "D", out Guid artifactId) || artifactId == Guid.Empty)
            throw Error("psguard_policy_invalid");
        string version = Text(root, "releaseVersion");
        if (!SemanticVersionComparer.IsValid(version)) throw Error("psguard_policy_invalid");
        string executable = PathValue(Text(root, "executableRelativePath"));
        string? manifestSha256 = NullableHash(root, "signedReleaseManifestSha256");
        string archiveSha256 = Hash(Text(root, "archiveSha256"));
        // The evidence type must agree with the manifest hash: null means "operator_catalog", and
        // a value means "signed_manifest".
        if (Text(root, "manifestEvidenceType") != (manifestSha256 is null ? "operator_catalog" : "signed_manifest"))
            throw Error("psguard_policy_invalid");
        // The policy binds one exact release; hashes compare without case as both sides are hex.
        if (gameSlug != release.GameSlug || artifactId != release.ArtifactId || version != release.Version
            || executable != release.ExecutableRelativePath
            || !string.Equals(manifestSha256, release.SignedReleaseManifestSha256, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(archiveSha256, release.ArchiveSha256, StringComparison.OrdinalIgnoreCase))
            throw Error("psguard_policy_release_mismatch");

        int revision = Integer(root, "revision");
        if (revision < 1) throw Error("psguard_policy_invalid");
        // As in the draft, times are UTC and an expiry falls after the issue time and within 90
        // days of it; a null expiry never expires. A policy issued after now is not valid yet.
        DateTimeOffset issuedAt = Timestamp(root, "issuedAt");
        // A null expiry becomes DateTimeOffset.MaxValue, which is never at or before now.
        DateTimeOffset expiresAt = Required(root, "expiresAt").ValueKind == JsonValueKind.Null
            ? DateTimeOffset.MaxValue
            : Timestamp(root, "expiresAt");
        // Unlike the mod set, no clock skew is allowed. Issued at T, an expiry at T+90 days is
        // accepted and one at T+90 days plus one second is rejected.
        if (issuedAt > now || expiresAt <= now
            || (expiresAt != DateTimeOffset.MaxValue && (expiresAt <= issuedAt || expiresAt - issuedAt > TimeSpan.FromDays(90))))
            throw Error("psguard_policy_expired");

        IReadOnlyList<GuardProtectedFile> files = ParseFiles(Required(root, "files"));
        // Ignores case, matching the duplicate check in ParseFiles.
        bool Listed(string path) => files.Any(file => string.Equals(file.Path, path, StringComparison.OrdinalIgnoreCase));
        // The main executable must be a protected file, but only the runtime executable must end
        // in .exe.
        if (!Listed(executable)) throw Error("psguard_policy_executable_missing");
        // A null runtime path means the process runs from the main executable.
        string runtimeExecutable = executable;
        if (Required(root, "runtimeExecutableRelativePath").ValueKind != JsonValueKind.Null)
        {
            runtimeExecutable = PathValue(Text(root, "runtimeExecutableRelativePath"));
            if (!Listed(runtimeExecutable) || !runtimeExecutable.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                throw Error("psguard_policy_runtime_process");
        }
        IReadOnlyList<GuardRuntimeModuleRule> modules = ParseModules(Required(root, "runtimeModules"), Listed);
        return new VerifiedGuardPolicy(
            new GuardReleaseIdentity(gameSlug, artifactId, version, executable, manifestSha256, archiveSha256),
            revision, expiresAt, files, payloadSha256, modules, runtimeExecutable);
    }

    private static IReadOnlyList<GuardProtectedFile> ParseFiles(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.Array || element.GetArrayLength() is < 1 or > MaximumFiles)
            throw Error("psguard_policy_files");
        var files = new List<GuardProtectedFile>();
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long total = 0;
        foreach (JsonElement item in element.EnumerateArray())
        {
            Exact(item, "path", "sizeBytes", "sha256");
            string path = PathValue(Text(item, "path"));
            if (!paths.Add(path)) throw Error("psguard_policy_duplicate_file");
            // Each size is an int and the running total is a long, so the sum cannot overflow. The
            // total is checked after every addition.
            int size = Integer(item, "sizeBytes");
            total += size;
            if (size < 1 || size > MaximumFileBytes || total > MaximumTotalBytes) throw Error("psguard_policy_files");
            files.Add(new GuardProtectedFile(path, size, Hash(Text(item, "sha256"))));
        }
        return files.AsReadOnly();
    }

    /// <summary>
    /// Module rules name protected .exe or .dll files, and two rules may not share a file name,
    /// since the running process reports modules by name.
    /// </summary>
    private static IReadOnlyList<GuardRuntimeModuleRule> ParseModules(JsonElement element, Func<string, bool> listed)
    {
        // An empty module list is accepted.
        if (element.ValueKind != JsonValueKind.Array || element.GetArrayLength() > MaximumRuntimeModules)
            throw Error("psguard_policy_modules");
        var modules = new List<GuardRuntimeModuleRule>();
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (JsonElement item in element.EnumerateArray())
        {
            Exact(item, "path", "requiredAfterStart");
            string path = PathValue(Text(item, "path"));
            JsonElement required = Required(item, "requiredAfterStart");
            // The extension is lowercased first, so ".DLL" passes. Names compare without folders,
            // so "a/x.dll" and "b/X.dll" collide.
            if (!listed(path) || Path.GetExtension(path).ToLowerInvariant() is not (".exe" or ".dll")
                || !names.Add(Path.GetFileName(path))
                || required.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                throw Error("psguard_policy_modules");
            // GetBoolean is called only after the value kind was checked to be true or false.
            modules.Add(new GuardRuntimeModuleRule(path, required.GetBoolean()));
        }
        return modules.AsReadOnly();
    }
}
