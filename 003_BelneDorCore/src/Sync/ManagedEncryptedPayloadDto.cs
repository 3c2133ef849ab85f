/*
 * Holds an encrypted managed-credential envelope as Base64 strings plus metadata, and checks it
 * before use. Validate checks identifiers, version, timestamps and decoded field sizes, confirms
 * the ephemeral key is a canonical P-256 SubjectPublicKeyInfo, then rebuilds the associated data
 * from the fields and requires an exact byte match with AssociatedData. ValidateForContext adds
 * comparisons against the caller's expected service, recipient, credential and key. Rejections
 * surface as ManagedTunnelContractException with a short code, and decoded buffers are zeroed once
 * checked.
 */
using System.Text;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using BelneDor.Core.Models;

namespace BelneDor.Core.Sync;

public sealed class ManagedEncryptedPayloadDto
{
    /// <summary>
    /// Algorithm must equal this exactly, by ordinal comparison, and it is also the first field
    /// written into the associated data.
    /// </summary>
    public const string SupportedAlgorithm = "ECDH-P256-HKDF-SHA256-AES-256-GCM";
    /// <summary>
    /// Starts every canonical associated data block; its trailing newline separates it from the
    /// first length-prefixed field.
    /// </summary>
    public const string AadHeader = "LANDERIA-MANAGED-CREDENTIAL-V1\n";
    /// <summary>
    /// 384 KiB, that is 393,216 bytes, the upper bound on decoded ciphertext length.
    /// </summary>
    public const int MaximumCiphertextBytes = 384 * 1024;

    public string Algorithm { get; set; } = string.Empty;
    public Guid KeyId { get; set; }
    public Guid CredentialId { get; set; }
    public Guid ServiceInstanceId { get; set; }
    public string RecipientPublicId { get; set; } = string.Empty;
    public TunnelProtocol Protocol { get; set; }
    public int CredentialVersion { get; set; }
    public DateTimeOffset IssuedAtUtc { get; set; }
    public DateTimeOffset ExpiresAtUtc { get; set; }
    public string EphemeralPublicKeySpki { get; set; } = string.Empty;
    public string Salt { get; set; } = string.Empty;
    public string Nonce { get; set; } = string.Empty;
    public string Ciphertext { get; set; } = string.Empty;
    public string AuthenticationTag { get; set; } = string.Empty;
    public string AssociatedData { get; set; } = string.Empty;

    /// <summary>
    /// With a null currentTime only structure and the lifetime window are checked; passing a time
    /// also rejects envelopes expired or issued too far from it.
    /// </summary>
    public void Validate(DateTimeOffset? currentTime = null)
    {
        if (!string.Equals(Algorithm, SupportedAlgorithm, StringComparison.Ordinal))
            throw Error("unsupported_envelope", "The managed payload algorithm is not supported.");
        if (KeyId == Guid.Empty) throw Error("invalid_key_id", "The managed payload key identifier is invalid.");
        if (CredentialId == Guid.Empty) throw Error("invalid_credential_id", "The managed credential identifier is invalid.");
        if (ServiceInstanceId == Guid.Empty) throw Error("invalid_service_instance_id", "The managed service identifier is invalid.");
        ManagedCredentialIdentity.ValidatePublicId(RecipientPublicId, nameof(RecipientPublicId));
        if (!Enum.IsDefined(Protocol)) throw Error("invalid_protocol", "The managed tunnel protocol is invalid.");
        if (CredentialVersion is < 1 or > 1_000_000)
            throw Error("invalid_credential_version", "The managed credential version is invalid.");
        ValidateTimestamps(currentTime);

        // Decoded key bytes are zeroed in finally whether or not the P-256 checks pass.
        var publicKey = DecodeBase64(EphemeralPublicKeySpki, 64, 256, "ephemeral_public_key_spki");
        try { ValidateP256SubjectPublicKeyInfo(publicKey); }
        finally { CryptographicOperations.ZeroMemory(publicKey); }
        // Salt, nonce, ciphertext and tag are checked only for Base64 form and decoded length.
        ValidateAndClear(Salt, 32, 32, "salt");
        ValidateAndClear(Nonce, 12, 12, "nonce");
        ValidateAndClear(Ciphertext, 1, MaximumCiphertextBytes, "ciphertext");
        ValidateAndClear(AuthenticationTag, 16, 16, "authentication_tag");
        // Ciphertext, tag and AssociatedData itself are not in the rebuilt block, so this
        // comparison binds only the metadata, key, salt and nonce.
        var actualAssociatedData = DecodeBase64(AssociatedData, 128, 8 * 1024, "associated_data");
        var expectedAssociatedData = BuildCanonicalAssociatedData();
        try
        {
            if (actualAssociatedData.Length != expectedAssociatedData.Length ||
                !CryptographicOperations.FixedTimeEquals(actualAssociatedData, expectedAssociatedData))
            {
                throw Error("associated_data_mismatch", "The managed payload metadata is not authenticated correctly.");
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(actualAssociatedData);
            CryptographicOperations.ZeroMemory(expectedAssociatedData);
        }
    }

    /// <summary>
    /// Context checks run only after Validate succeeds; a null credential or key expectation skips
    /// that comparison, while service and recipient are always compared.
    /// </summary>
    public void ValidateForContext(
        Guid expectedServiceInstanceId,
        string expectedRecipientPublicId,
        Guid? expectedCredentialId = null,
        Guid? expectedKeyId = null,
        DateTimeOffset? currentTime = null)
    {
        Validate(currentTime);
        if (ServiceInstanceId != expectedServiceInstanceId)
            throw Error("service_instance_mismatch", "The encrypted credential belongs to another service.");
        if (!string.Equals(RecipientPublicId, expectedRecipientPublicId, StringComparison.Ordinal))
            throw Error("payload_recipient_mismatch", "The encrypted credential belongs to another account.");
        if (expectedCredentialId is not null && CredentialId != expectedCredentialId.Value)
            throw Error("credential_mismatch", "The encrypted credential identifier does not match the request.");
        if (expectedKeyId is not null && KeyId != expectedKeyId.Value)
            throw Error("device_key_mismatch", "The encrypted credential targets another device key.");
    }

    public byte[] BuildCanonicalAssociatedData()
    {
        // These checks let the method run without Validate, and it never reads Ciphertext,
        // AuthenticationTag or AssociatedData, so the block can be built before those are set.
        ValidateCanonicalFieldState();
        var builder = new StringBuilder(1024);
        builder.Append(AadHeader);
        AppendAadField(builder, "algorithm", Algorithm);
        AppendAadField(builder, "key_id", KeyId.ToString("D").ToLowerInvariant());
        AppendAadField(builder, "credential_id", CredentialId.ToString("D").ToLowerInvariant());
        AppendAadField(builder, "service_instance_id", ServiceInstanceId.ToString("D").ToLowerInvariant());
        AppendAadField(builder, "recipient_public_id", RecipientPublicId);
        AppendAadField(builder, "protocol", ProtocolName(Protocol));
        AppendAadField(builder, "credential_version", CredentialVersion.ToString(System.Globalization.CultureInfo.InvariantCulture));
        AppendAadField(builder, "issued_at", FormatTimestamp(IssuedAtUtc));
        AppendAadField(builder, "expires_at", FormatTimestamp(ExpiresAtUtc));
        // Key, salt and nonce go in as their Base64 text, not decoded bytes.
        AppendAadField(builder, "ephemeral_public_key_spki", EphemeralPublicKeySpki);
        AppendAadField(builder, "salt", Salt);
        AppendAadField(builder, "nonce", Nonce);
        return Encoding.UTF8.GetBytes(builder.ToString());
    }

    /// <summary>
    /// Only OpenVpn and WireGuard have names; any other value, even a defined enum member, throws
    /// invalid_protocol.
    /// </summary>
    public static string ProtocolName(TunnelProtocol protocol) => protocol switch
    {
        TunnelProtocol.OpenVpn => "openvpn",
        TunnelProtocol.WireGuard => "wireguard",
        _ => throw Error("invalid_protocol", "The managed tunnel protocol is invalid.")
    };

    public static string FormatTimestamp(DateTimeOffset value)
    {
        // Rejects the default value, any nonzero offset and any sub-second ticks: 12:00:00.5
        // fails, while 12:00:00 at offset zero formats with a trailing Z.
        if (value == default || value.Offset != TimeSpan.Zero || value.Ticks % TimeSpan.TicksPerSecond != 0)
            throw Error("invalid_timestamp", "Managed credential timestamps must be whole UTC seconds.");
        return value.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);
    }

    public static byte[] DecodeBase64(string value, int minBytes, int maxBytes, string fieldName)
    {
        // The cap is the Base64 length of maxBytes plus four characters: for 32 it is (34 / 3) * 4
        // + 4 = 48, while 32 bytes encode to 44. Whitespace is refused because FromBase64String
        // would skip it.
        if (string.IsNullOrWhiteSpace(value) || value.Length > ((maxBytes + 2) / 3) * 4 + 4 ||
            value.Any(char.IsWhiteSpace))
        {
            throw Error("invalid_" + fieldName, "An encrypted payload field is invalid.");
        }

        try
        {
            var bytes = Convert.FromBase64String(value);
            // Re-encoding and comparing rejects input that decodes but isn't the canonical padded
            // form, so each byte sequence has one accepted string.
            if (bytes.Length < minBytes || bytes.Length > maxBytes ||
                !string.Equals(Convert.ToBase64String(bytes), value, StringComparison.Ordinal))
            {
                CryptographicOperations.ZeroMemory(bytes);
                throw Error("invalid_" + fieldName, "An encrypted payload field is invalid.");
            }

            return bytes;
        }
        catch (FormatException exception)
        {
            throw Error("invalid_" + fieldName, "An encrypted payload field is invalid.");
        }
    }

    /// <summary>
    /// Shows only Algorithm so logging the object never prints keys, salt or ciphertext.
    /// </summary>
    public override string ToString()
        => $"Encrypted managed payload ({Algorithm}; content redacted)";

    private void ValidateTimestamps(DateTimeOffset? currentTime)
    {
        FormatTimestamp(IssuedAtUtc);
        FormatTimestamp(ExpiresAtUtc);
        // Lifetime must be positive and at most 15 minutes: issued 12:00:00 with expiry 12:15:00
        // passes, expiry 12:15:01 fails.
        if (ExpiresAtUtc <= IssuedAtUtc ||
            ExpiresAtUtc - IssuedAtUtc > TimeSpan.FromMinutes(15))
        {
            throw Error("invalid_envelope_lifetime", "The managed credential lifetime is invalid.");
        }

        if (currentTime is null) return;
        var reference = currentTime.Value.ToUniversalTime();
        // With reference 12:00:00, issued 11:50:00 and expiring 12:05:00 passes; issued 12:06:00,
        // issued 11:44:59 or expiring 12:00:00 fails.
        if (IssuedAtUtc < reference.AddMinutes(-15) ||
            IssuedAtUtc > reference.AddMinutes(5) ||
            ExpiresAtUtc <= reference)
        {
            throw Error("expired_envelope", "The managed credential envelope is expired or not yet valid.");
        }
    }

    private void ValidateCanonicalFieldState()
    {
        if (!string.Equals(Algorithm, SupportedAlgorithm, StringComparison.Ordinal) ||
            KeyId == Guid.Empty ||
            CredentialId == Guid.Empty ||
            ServiceInstanceId == Guid.Empty ||
            CredentialVersion is < 1 or > 1_000_000)
        {
            throw Error("invalid_aad_context", "Managed credential AAD context is invalid.");
        }
        ManagedCredentialIdentity.ValidatePublicId(RecipientPublicId, nameof(RecipientPublicId));
        ProtocolName(Protocol);
        FormatTimestamp(IssuedAtUtc);
        FormatTimestamp(ExpiresAtUtc);
        // Only Base64 syntax and a 1 to 8192 byte range are checked here; exact sizes are enforced
        // in Validate.
        ValidateBase64Syntax(EphemeralPublicKeySpki, "ephemeral_public_key_spki");
        ValidateBase64Syntax(Salt, "salt");
        ValidateBase64Syntax(Nonce, "nonce");
    }

    private static void AppendAadField(StringBuilder builder, string name, string value)
    {
        // Each line is name:length:value plus newline, length being the UTF-8 byte count, so a
        // value containing ':' or a newline cannot shift field boundaries; the algorithm line is
        // algorithm:33: then the 33-character string.
        builder.Append(name);
        builder.Append(':');
        builder.Append(Encoding.UTF8.GetByteCount(value).ToString(System.Globalization.CultureInfo.InvariantCulture));
        builder.Append(':');
        builder.Append(value);
        builder.Append('\n');
    }

    private static void ValidateAndClear(string value, int minimum, int maximum, string field)
        => CryptographicOperations.ZeroMemory(DecodeBase64(value, minimum, maximum, field));

    private static void ValidateBase64Syntax(string value, string field)
        => CryptographicOperations.ZeroMemory(DecodeBase64(value, 1, 8192, field));

    private static void ValidateP256SubjectPublicKeyInfo(byte[] subjectPublicKeyInfo)
    {
        try
        {
            using var member = ECDiffieHellman.Create();
            // bytesRead must equal the input length, so trailing bytes after the key structure are
            // rejected.
            member.ImportSubjectPublicKeyInfo(subjectPublicKeyInfo, out var bytesRead);
            if (bytesRead != subjectPublicKeyInfo.Length || member.KeySize != 256)
                throw Error("invalid_ephemeral_public_key_spki", "The ephemeral device key is invalid.");
            var parameters = member.ExportParameters(false);
            // The curve OID is checked as well as size, since other 256-bit curves would pass the
            // size test.
            if (!string.Equals(parameters.Curve.Oid.Value, ECCurve.NamedCurves.nistP256.Oid.Value, StringComparison.Ordinal))
                throw Error("invalid_ephemeral_public_key_spki", "The ephemeral device key is not P-256.");
            var exported = member.ExportSubjectPublicKeyInfo();
            try
            {
                // Requiring identical re-exported bytes rejects any encoding other than the one
                // this runtime produces.
                if (exported.Length != subjectPublicKeyInfo.Length ||
                    !CryptographicOperations.FixedTimeEquals(exported, subjectPublicKeyInfo))
                {
                    throw Error("invalid_ephemeral_public_key_spki", "The ephemeral device key encoding is not canonical.");
                }
            }
            finally { CryptographicOperations.ZeroMemory(exported); }
        }
        catch (CryptographicException exception)
        {
            throw new ManagedTunnelContractException("invalid_ephemeral_public_key_spki",
                "The ephemeral device key is invalid.", exception);
        }
    }

    private static ManagedTunnelContractException Error(string code, string message)
        => new(code, message);
}
