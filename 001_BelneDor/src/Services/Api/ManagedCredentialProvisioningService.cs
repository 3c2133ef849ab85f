/*
 * Provisions managed tunnel credentials for the signed-in account. It registers a per-account ECDH
 * P-256 device key with the launcher API, fetches an envelope encrypted to that key, and decrypts
 * it locally with ECDH, HKDF-SHA256 and AES-GCM. The JSON plaintext is checked field by field
 * against the request context, and its configuration is parsed into a TunnelProfile that is saved
 * with a version rollback check. Every server call goes through _auth.ExecuteAuthorizedAsync.
 * After each await, the account public id captured at the start is compared with the current
 * session, so a sign-in change partway through aborts before any key binding or profile is
 * written.
 */
using System.Security.Cryptography;
using System.Text.Json;
using BelneDor.Core.Models;
using BelneDor.Core.Parsing;
using BelneDor.Core.Sync;

namespace BelneDor.Services.Api;

/// <summary>
/// Decrypts managed credential envelopes locally and stores only importable profiles in the existing DPAPI path.
/// </summary>
internal sealed class ManagedCredentialProvisioningService
{
    /// <summary>
    /// HKDF info input that DecryptAndParse and DeriveKeyForTest both use; a key derived with a
    /// different info value will not decrypt the envelope.
    /// </summary>
    private const string HkdfInfo = "PSPLAY-MANAGED-CREDENTIAL-V1/AES-256-GCM";
    /// <summary>
    /// The plaintext "schema" field must equal this value exactly, or ParsePlaintext rejects the
    /// payload as a context mismatch.
    /// </summary>
    private const string PlaintextSchema = "psplay.managed-credential.v1";
    private readonly ILauncherManagedCredentialApi _api;
    private readonly LauncherAuthService _auth;
    private readonly ManagedDeviceKeyStore _deviceKeys;
    private readonly DpapiTunnelProfileStore _tunnelProfiles;
    private readonly TunnelConfigurationParser _parser;
    /// <summary>
    /// Supplies the time handed to envelope validation; it can be injected so tests control it.
    /// </summary>
    private readonly Func<DateTimeOffset> _clock;

    /// <summary>
    /// Only the API client and auth service are required; the key store, profile store, parser and
    /// clock fall back to default instances when null.
    /// </summary>
    public ManagedCredentialProvisioningService(
        ILauncherManagedCredentialApi api,
        LauncherAuthService auth,
        ManagedDeviceKeyStore? deviceKeys = null,
        DpapiTunnelProfileStore? tunnelProfiles = null,
        TunnelConfigurationParser? parser = null,
        Func<DateTimeOffset>? clock = null)
    {
        _api = api;
        _auth = auth;
        _deviceKeys = deviceKeys ?? new ManagedDeviceKeyStore();
        _tunnelProfiles = tunnelProfiles ?? new DpapiTunnelProfileStore();
        _parser = parser ?? new TunnelConfigurationParser();
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Returns a server descriptor for the recipient's local key. A locally bound key is reused
    /// only if the server still lists it as active, with a matching fingerprint and the ECDH-P256
    /// algorithm. Otherwise the stale binding is removed and a new key is registered. Material that
    /// was never bound is registered as it is.
    /// </summary>
    public async Task<LauncherDeviceKeyDescriptor> EnsureDeviceKeyRegisteredAsync(
        string label,
        CancellationToken cancellationToken = default)
    {
        var recipient = CurrentRecipient();
        using var local = _deviceKeys.GetOrCreate(recipient);
        // A KeyId means this material was bound to a server registration by a previous
        // RegisterMaterialAsync.
        if (local.KeyId is { } existingKeyId)
        {
            var keys = await _auth.ExecuteAuthorizedAsync(
                (accessToken, token) => _api.GetDeviceKeysAsync(accessToken, token),
                cancellationToken).ConfigureAwait(false);
            // SingleOrDefault throws if the server lists the same id twice, instead of choosing
            // one of the entries.
            var existing = keys.SingleOrDefault(item => item.Id == existingKeyId);
            if (existing is not null
                && string.Equals(existing.Status, "active", StringComparison.Ordinal)
                && string.Equals(existing.PublicKeyFingerprint, local.Fingerprint, StringComparison.Ordinal)
                && string.Equals(existing.Algorithm, "ECDH-P256", StringComparison.Ordinal))
            {
                return existing;
            }

            // The binding is removed before re-registering, so the following GetOrCreate call does
            // not return the same rejected key id.
            _deviceKeys.Remove(recipient, existingKeyId);
            return await RegisterNewDeviceKeyAsync(recipient, label, cancellationToken).ConfigureAwait(false);
        }

        return await RegisterMaterialAsync(recipient, local, label, cancellationToken).ConfigureAwait(false);
    }

    public async Task<TunnelProfile> ImportAndStoreAsync(
        Guid serviceInstanceId,
        Guid credentialId,
        string displayName,
        CancellationToken cancellationToken = default)
    {
        return await ImportAndStoreCoreAsync(
            serviceInstanceId,
            credentialId,
            displayName,
            zoneId: null,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// LAN variant of the import. The zone id is forwarded as a non-null value, which makes the
    /// core request a LAN session before storing anything.
    /// </summary>
    public async Task<TunnelProfile> ImportLanAndStoreAsync(
        Guid serviceInstanceId,
        Guid credentialId,
        Guid zoneId,
        string displayName,
        CancellationToken cancellationToken = default)
    {
        // An empty zone id is rejected here because the core treats any non-null zone id as a real
        // LAN request.
        if (zoneId == Guid.Empty)
        {
            throw new LauncherApiException("invalid_managed_lan_request");
        }

        return await ImportAndStoreCoreAsync(
            serviceInstanceId,
            credentialId,
            displayName,
            zoneId,
            cancellationToken).ConfigureAwait(false);
    }

    private async Task<TunnelProfile> ImportAndStoreCoreAsync(
        Guid serviceInstanceId,
        Guid credentialId,
        string displayName,
        Guid? zoneId,
        CancellationToken cancellationToken)
    {
        // Empty ids are refused before any network call or key work takes place.
        if (serviceInstanceId == Guid.Empty || credentialId == Guid.Empty)
        {
            throw new LauncherApiException("invalid_managed_credential_request");
        }

        ValidateDisplayName(displayName);
        var recipient = CurrentRecipient();
        // May register or replace the device key, so the local material is read again afterwards
        // rather than reusing an earlier copy.
        var descriptor = await EnsureDeviceKeyRegisteredAsync(
            Environment.MachineName + " / PS Play",
            cancellationToken).ConfigureAwait(false);
        using var local = _deviceKeys.GetOrCreate(recipient);
        // Checks that local material and server descriptor agree on both id and fingerprint.
        // Without this, the envelope could be requested for one key and decrypted with another.
        if (local.KeyId != descriptor.Id
            || !string.Equals(local.Fingerprint, descriptor.PublicKeyFingerprint, StringComparison.Ordinal))
        {
            throw new LauncherApiException("managed_device_key_binding_conflict");
        }

        var envelope = await _auth.ExecuteAuthorizedAsync(
            (accessToken, token) => _api.GetManagedCredentialEnvelopeAsync(
                serviceInstanceId,
                credentialId,
                descriptor.Id,
                accessToken,
                token),
            cancellationToken).ConfigureAwait(false);
        // Decryption only runs if the account that started the import is still the current one.
        EnsureCurrentRecipient(recipient);
        var profile = DecryptAndParse(
            envelope,
            local,
            serviceInstanceId,
            credentialId,
            recipient,
            displayName,
            _parser,
            _clock());
        EnsureCurrentRecipient(recipient);
        // For LAN imports, the profile is stored only after the LAN session is confirmed, so a
        // failed LAN request leaves the profile store unchanged.
        if (zoneId is { } selectedZoneId)
        {
            // LAN requests need an API client that also implements the LAN interface; a plain
            // credential API cannot serve them.
            if (_api is not ILauncherManagedLanApi lanApi)
            {
                throw new LauncherApiException("managed_lan_control_plane_unavailable");
            }

            var lan = await _auth.ExecuteAuthorizedAsync(
                (accessToken, token) => lanApi.RequestLanSessionAsync(
                    serviceInstanceId,
                    credentialId,
                    descriptor.Id,
                    selectedZoneId,
                    accessToken,
                    token),
                cancellationToken).ConfigureAwait(false);
            EnsureCurrentRecipient(recipient);
            // The session must be for the requested zone, want the "connected" state, and be in
            // one of the pending, provisioning or active states. Any other answer aborts the
            // import.
            if (lan.ZoneId != selectedZoneId
                || lan.DesiredState != "connected"
                || lan.State is not ("pending" or "provisioning" or "active"))
            {
                throw new LauncherApiException("managed_lan_session_mismatch");
            }
        }

        StoreManagedProfile(profile);
        return profile;
    }

    /// <summary>
    /// Revokes the device key on the server, then drops it locally. Material with no key id was
    /// never registered, so it is removed locally with no server call.
    /// </summary>
    public async Task RevokeCurrentDeviceKeyAsync(CancellationToken cancellationToken = default)
    {
        var recipient = CurrentRecipient();
        using var local = _deviceKeys.GetOrCreate(recipient);
        if (local.KeyId is not { } keyId)
        {
            _deviceKeys.RemoveUnregistered(recipient);
            return;
        }

        await _auth.ExecuteAuthorizedAsync(async (accessToken, token) =>
        {
            await _api.RevokeDeviceKeyAsync(keyId, accessToken, token).ConfigureAwait(false);
            return true;
        }, cancellationToken).ConfigureAwait(false);
        // Local removal happens only after the server revoke succeeds and the same account is
        // still signed in; a failed revoke keeps the local binding.
        EnsureCurrentRecipient(recipient);
        _deviceKeys.Remove(recipient, keyId);
    }

    /// <summary>
    /// Static core of decryption: validates the envelope against the expected context, decodes and
    /// size-checks its fields, derives the AES-256 key, and hands the authenticated plaintext to
    /// ParsePlaintext. Failures come out as LauncherApiException codes.
    /// </summary>
    internal static TunnelProfile DecryptAndParse(
        ManagedEncryptedPayloadDto envelope,
        ManagedDeviceKeyMaterial localKey,
        Guid expectedServiceInstanceId,
        Guid expectedCredentialId,
        string expectedRecipientPublicId,
        string displayName,
        TunnelConfigurationParser? parser = null,
        DateTimeOffset? currentTime = null)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        ArgumentNullException.ThrowIfNull(localKey);
        parser ??= new TunnelConfigurationParser();
        // The time is normalised to UTC before it is compared against the envelope.
        var now = (currentTime ?? DateTimeOffset.UtcNow).ToUniversalTime();
        // An envelope is always addressed to a registered key id, so unbound material cannot be
        // the recipient.
        if (localKey.KeyId is not { } localKeyId)
        {
            throw new LauncherApiException("managed_device_key_not_registered");
        }

        try
        {
            envelope.ValidateForContext(
                expectedServiceInstanceId,
                expectedRecipientPublicId,
                expectedCredentialId,
                localKeyId,
                now);
        }
        catch (ManagedTunnelContractException exception)
        {
            // The contract error code is passed through unchanged as the API exception code.
            throw new LauncherApiException(exception.Code, innerException: exception);
        }

        // Each decode enforces byte bounds. The salt and nonce must be exactly 32 and 12 bytes and
        // the tag exactly 16, so the AES-GCM call below gets the sizes it accepts.
        var peerPublicKey = ManagedEncryptedPayloadDto.DecodeBase64(
            envelope.EphemeralPublicKeySpki,
            minBytes: 64,
            maxBytes: 256,
            fieldName: "ephemeral_public_key_spki");
        var salt = ManagedEncryptedPayloadDto.DecodeBase64(
            envelope.Salt,
            minBytes: 32,
            maxBytes: 32,
            fieldName: "salt");
        var nonce = ManagedEncryptedPayloadDto.DecodeBase64(
            envelope.Nonce,
            minBytes: 12,
            maxBytes: 12,
            fieldName: "nonce");
        var ciphertext = ManagedEncryptedPayloadDto.DecodeBase64(
            envelope.Ciphertext,
            minBytes: 1,
            maxBytes: 393_216,
            fieldName: "ciphertext");
        var authenticationTag = ManagedEncryptedPayloadDto.DecodeBase64(
            envelope.AuthenticationTag,
            minBytes: 16,
            maxBytes: 16,
            fieldName: "authentication_tag");
        // The envelope metadata is fed to GCM as associated data, so changing any header field
        // causes a tag mismatch instead of a silent acceptance.
        var associatedData = envelope.BuildCanonicalAssociatedData();
        // Starts as an empty array so the finally block can zero it even when derivation never
        // runs.
        byte[] sharedSecret = [];
        var derivedKey = new byte[32];
        // GCM output has the same length as its ciphertext, so this buffer is sized exactly.
        var plaintext = new byte[ciphertext.Length];
        try
        {
            using var recipientPrivateKey = localKey.OpenPrivateKey();
            using var ephemeralPublicKey = ECDiffieHellman.Create();
            ephemeralPublicKey.ImportSubjectPublicKeyInfo(peerPublicKey, out var bytesRead);
            // Rejects trailing bytes after the SPKI structure and any curve whose key size is not
            // 256 bits, so only a P-256-sized key reaches key agreement.
            if (bytesRead != peerPublicKey.Length
                || ephemeralPublicKey.KeySize != 256)
            {
                throw new LauncherApiException("invalid_ephemeral_public_key_spki");
            }

            // The raw agreement output is the input keying material; HKDF with the envelope salt
            // and HkdfInfo turns it into the 32-byte AES-256 key.
            sharedSecret = recipientPrivateKey.DeriveRawSecretAgreement(ephemeralPublicKey.PublicKey);
            HKDF.DeriveKey(
                HashAlgorithmName.SHA256,
                sharedSecret,
                derivedKey,
                salt,
                System.Text.Encoding.UTF8.GetBytes(HkdfInfo));
            // The tag size comes from the decoded tag, which the decode step fixed at 16 bytes.
            using var gcm = new AesGcm(derivedKey, authenticationTag.Length);
            gcm.Decrypt(nonce, ciphertext, authenticationTag, plaintext, associatedData);
            return ParsePlaintext(
                plaintext,
                envelope,
                expectedServiceInstanceId,
                expectedCredentialId,
                expectedRecipientPublicId,
                displayName,
                parser);
        }
        catch (AuthenticationTagMismatchException exception)
        {
            throw new LauncherApiException("managed_credential_authentication_failed", innerException: exception);
        }
        catch (CryptographicException exception)
        {
            throw new LauncherApiException("managed_credential_decryption_failed", innerException: exception);
        }
        finally
        {
            // Every intermediate buffer, including the shared secret, derived key and plaintext,
            // is wiped whether parsing succeeds or throws.
            CryptographicOperations.ZeroMemory(peerPublicKey);
            CryptographicOperations.ZeroMemory(salt);
            CryptographicOperations.ZeroMemory(nonce);
            CryptographicOperations.ZeroMemory(ciphertext);
            CryptographicOperations.ZeroMemory(authenticationTag);
            CryptographicOperations.ZeroMemory(associatedData);
            CryptographicOperations.ZeroMemory(sharedSecret);
            CryptographicOperations.ZeroMemory(derivedKey);
            CryptographicOperations.ZeroMemory(plaintext);
        }
    }

    /// <summary>
    /// Repeats the production derivation (raw ECDH, then HKDF-SHA256 with HkdfInfo into 32 bytes)
    /// so tests can build matching envelopes. The shared secret is zeroed, and the returned key
    /// belongs to the caller.
    /// </summary>
    internal static byte[] DeriveKeyForTest(
        ECDiffieHellman privateKey,
        ECDiffieHellmanPublicKey peerPublicKey,
        ReadOnlySpan<byte> salt)
    {
        var shared = privateKey.DeriveRawSecretAgreement(peerPublicKey);
        var key = new byte[32];
        try
        {
            HKDF.DeriveKey(
                HashAlgorithmName.SHA256,
                shared,
                key,
                salt,
                System.Text.Encoding.UTF8.GetBytes(HkdfInfo));
            return key;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(shared);
        }
    }

    /// <summary>
    /// Used right after a stale binding is removed; it registers whatever material the store now
    /// returns for the recipient.
    /// </summary>
    private async Task<LauncherDeviceKeyDescriptor> RegisterNewDeviceKeyAsync(
        string recipient,
        string label,
        CancellationToken cancellationToken)
    {
        using var generated = _deviceKeys.GetOrCreate(recipient);
        return await RegisterMaterialAsync(
            recipient,
            generated,
            label,
            cancellationToken).ConfigureAwait(false);
    }

    private async Task<LauncherDeviceKeyDescriptor> RegisterMaterialAsync(
        string recipient,
        ManagedDeviceKeyMaterial local,
        string label,
        CancellationToken cancellationToken)
    {
        // The request always names ECDH-P256, and the reply is checked against the same value.
        var request = new LauncherDeviceKeyRegistration(label, "ECDH-P256", local.PublicKeySpkiBase64);
        var descriptor = await _auth.ExecuteAuthorizedAsync(
            (accessToken, token) => _api.RegisterDeviceKeyAsync(request, accessToken, token),
            cancellationToken).ConfigureAwait(false);
        // The recipient is checked before binding, so a key registered while the account changed
        // is never bound locally to the new account.
        EnsureCurrentRecipient(recipient);
        // The server must echo an active key with the same fingerprint and algorithm; otherwise
        // nothing is bound and registration fails.
        if (!string.Equals(descriptor.Status, "active", StringComparison.Ordinal)
            || !string.Equals(descriptor.PublicKeyFingerprint, local.Fingerprint, StringComparison.Ordinal)
            || !string.Equals(descriptor.Algorithm, "ECDH-P256", StringComparison.Ordinal))
        {
            throw new LauncherApiException("device_key_registration_mismatch");
        }

        // Binding the returned id is what lets later calls see local.KeyId and reuse this
        // registration.
        _deviceKeys.BindRegistration(recipient, local.Fingerprint, descriptor.Id);
        return descriptor;
    }

    /// <summary>
    /// Turns decrypted bytes into a managed TunnelProfile. Extra, duplicate or missing fields, a
    /// wrong type, or any identity value that differs from the envelope or request all reject the
    /// payload.
    /// </summary>
    private static TunnelProfile ParsePlaintext(
        byte[] plaintext,
        ManagedEncryptedPayloadDto envelope,
        Guid expectedServiceInstanceId,
        Guid expectedCredentialId,
        string expectedRecipientPublicId,
        string displayName,
        TunnelConfigurationParser parser)
    {
        // Empty plaintext and plaintext above the ciphertext ceiling are both refused before any
        // JSON parsing.
        if (plaintext.Length is > 393_216 or 0)
        {
            throw new LauncherApiException("invalid_managed_credential_plaintext");
        }

        try
        {
            // Strict parsing: trailing commas and comments are errors, and nesting deeper than 4
            // levels throws a JsonException, which is mapped below.
            using var document = JsonDocument.Parse(
                plaintext,
                new JsonDocumentOptions
                {
                    AllowTrailingCommas = false,
                    CommentHandling = JsonCommentHandling.Disallow,
                    MaxDepth = 4
                });
            var root = document.RootElement;
            var expectedNames = new[]
            {
                "schema",
                "credential_id",
                "service_instance_id",
                "recipient_public_id",
                "protocol",
                "credential_version",
                "configuration"
            };
            RequireExactPlaintextFields(root, expectedNames);
            // The conditions are checked in order and stop at the first failure. For example, a
            // payload whose credential_version is 3 while the envelope says 4 passes every earlier
            // field and then fails as a context mismatch.
            if (RequiredPlaintextString(root, "schema", 64, allowFormatting: false) != PlaintextSchema
                || RequiredPlaintextGuid(root, "credential_id") != expectedCredentialId
                || RequiredPlaintextGuid(root, "service_instance_id") != expectedServiceInstanceId
                || RequiredPlaintextString(root, "recipient_public_id", 80, allowFormatting: false)
                    != expectedRecipientPublicId
                || RequiredPlaintextString(root, "protocol", 16, allowFormatting: false)
                    != ManagedEncryptedPayloadDto.ProtocolName(envelope.Protocol)
                || RequiredPlaintextInt(root, "credential_version", 1, 1_000_000)
                    != envelope.CredentialVersion)
            {
                throw new LauncherApiException("managed_credential_context_mismatch");
            }

            // Only the configuration field may contain tab, LF and CR, since it holds multi-line
            // config text.
            var configuration = RequiredPlaintextString(
                root,
                "configuration",
                maximumLength: 393_216,
                allowFormatting: true);
            // The encoder throws on invalid data instead of substituting characters, so the parser
            // never sees silently replaced bytes.
            var configurationBytes = new System.Text.UTF8Encoding(
                encoderShouldEmitUTF8Identifier: false,
                throwOnInvalidBytes: true).GetBytes(configuration);
            try
            {
                // The limit is on bytes, not characters. For example, 100,000 three-byte
                // characters pass the character check but encode to 300,000 bytes and fail here.
                if (configurationBytes.Length > 262_144)
                {
                    throw new LauncherApiException("managed_credential_configuration_too_large");
                }

                // Any protocol other than OpenVPN is parsed as WireGuard.
                var profile = envelope.Protocol == TunnelProtocol.OpenVpn
                    ? parser.ParseOpenVpn(configurationBytes, displayName)
                    : parser.ParseWireGuard(configurationBytes, displayName);
                // The profile id is set to the credential id, which StoreManagedProfile uses to
                // detect id collisions with existing profiles.
                profile.Id = envelope.CredentialId;
                profile.ImportedAtUtc = envelope.IssuedAtUtc;
                profile.Capability = ProtocolCapabilityState.Available;
                profile.IsManaged = true;
                profile.ManagedCredentialId = envelope.CredentialId;
                profile.ManagedServiceInstanceId = envelope.ServiceInstanceId;
                profile.ManagedDeviceKeyId = envelope.KeyId;
                profile.ManagedCredentialVersion = envelope.CredentialVersion;
                profile.ManagedRecipientPublicId = envelope.RecipientPublicId;
                return profile;
            }
            finally
            {
                // The UTF-8 copy of the configuration is wiped once the parser has used it.
                CryptographicOperations.ZeroMemory(configurationBytes);
            }
        }
        catch (JsonException exception)
        {
            throw new LauncherApiException("invalid_managed_credential_plaintext", innerException: exception);
        }
        catch (System.Text.DecoderFallbackException exception)
        {
            throw new LauncherApiException("invalid_managed_credential_plaintext", innerException: exception);
        }
        catch (ManagedTunnelContractException exception)
        {
            throw new LauncherApiException("invalid_managed_credential_plaintext", innerException: exception);
        }
    }

    /// <summary>
    /// Merges the profile into the stored list. A managed profile is identified by its service
    /// instance, recipient and protocol; at most one stored entry may match that key, and no other
    /// entry may share the profile's id.
    /// </summary>
    private void StoreManagedProfile(TunnelProfile profile)
    {
        var profiles = _tunnelProfiles.Load().ToList();
        var sameIdIndex = profiles.FindIndex(candidate => candidate.Id == profile.Id);
        var matches = profiles
            .Select((candidate, index) => (candidate, index))
            .Where(item => item.candidate.IsManaged
                && item.candidate.ManagedServiceInstanceId == profile.ManagedServiceInstanceId
                && string.Equals(item.candidate.ManagedRecipientPublicId, profile.ManagedRecipientPublicId, StringComparison.Ordinal)
                && item.candidate.Protocol == profile.Protocol)
            .ToArray();
        if (matches.Length > 1)
        {
            throw new LauncherApiException("managed_profile_state_conflict");
        }

        // Fails if an existing profile already has this id but is not the matching managed slot,
        // which would otherwise leave two entries with one id.
        if (sameIdIndex >= 0 && (matches.Length == 0 || matches[0].index != sameIdIndex))
        {
            throw new LauncherApiException("managed_profile_id_conflict");
        }

        if (matches.Length == 1)
        {
            var index = matches[0].index;
            var current = profiles[index];
            // Matched entries are already managed and in the same service instance, so this really
            // asks whether the credential id changed. A new credential must carry a strictly
            // higher version: replacing credential A v3 with B v3 is rejected, while B v4 is
            // accepted.
            if ((!current.IsManaged
                    || current.ManagedCredentialId != profile.ManagedCredentialId
                    || current.ManagedServiceInstanceId != profile.ManagedServiceInstanceId)
                && current.ManagedCredentialVersion >= profile.ManagedCredentialVersion)
            {
                throw new LauncherApiException("managed_credential_rollback_rejected");
            }

            // For the same credential, an equal version replaces the entry (A v3 over A v3) and a
            // lower version is rejected (A v2 over A v3).
            if (current.ManagedCredentialVersion > profile.ManagedCredentialVersion)
            {
                throw new LauncherApiException("managed_credential_rollback_rejected");
            }

            profiles[index] = profile;
        }
        else
        {
            profiles.Add(profile);
        }

        // The whole list is written back, so entries that do not match are kept as they were.
        _tunnelProfiles.Save(profiles);
    }

    /// <summary>
    /// Reads the signed-in account's public id and validates its format. A missing session or
    /// identity is reported as auth_required.
    /// </summary>
    private string CurrentRecipient()
    {
        var recipient = _auth.CurrentSession?.Identity?.PublicId;
        if (recipient is null)
        {
            throw new LauncherApiException("auth_required");
        }

        try
        {
            ManagedCredentialIdentity.ValidatePublicId(recipient, "recipient_public_id");
        }
        catch (ManagedTunnelContractException exception)
        {
            throw new LauncherApiException("invalid_account_identity", innerException: exception);
        }

        return recipient;
    }

    /// <summary>
    /// Called after each await so that work begun for one account cannot finish under another
    /// account's session.
    /// </summary>
    private void EnsureCurrentRecipient(string expected)
    {
        if (!string.Equals(CurrentRecipient(), expected, StringComparison.Ordinal))
        {
            throw new LauncherApiException("auth_session_changed");
        }
    }

    /// <summary>
    /// Rejects blank names, names over 80 characters, control characters, slashes, and Unicode
    /// bidirectional controls (marks, embeddings, overrides and isolates).
    /// </summary>
    private static void ValidateDisplayName(string displayName)
    {
        if (string.IsNullOrWhiteSpace(displayName)
            || displayName.Length > 80
            || displayName.Any(character => char.IsControl(character)
                || character is '/' or '\\'
                || character is '\u200E' or '\u200F' or '\u061C'
                    or >= '\u202A' and <= '\u202E'
                    or >= '\u2066' and <= '\u2069'))
        {
            throw new LauncherApiException("invalid_managed_credential_name");
        }
    }

    /// <summary>
    /// The root must be an object whose property names exactly equal the expected set. Duplicates
    /// are rejected outright so that a field cannot be read twice with different values.
    /// </summary>
    private static void RequireExactPlaintextFields(JsonElement root, IReadOnlyCollection<string> expected)
    {
        if (root.ValueKind != JsonValueKind.Object)
        {
            throw new LauncherApiException("invalid_managed_credential_plaintext");
        }

        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in root.EnumerateObject())
        {
            if (!seen.Add(property.Name) || !expected.Contains(property.Name, StringComparer.Ordinal))
            {
                throw new LauncherApiException("invalid_managed_credential_plaintext");
            }
        }

        // Per-property checks reject unknown and repeated names; SetEquals then catches names that
        // are missing.
        if (!seen.SetEquals(expected))
        {
            throw new LauncherApiException("invalid_managed_credential_plaintext");
        }
    }

    /// <summary>
    /// Requires a non-empty JSON string no longer than maximumLength characters. Control characters
    /// are refused, except tab, LF and CR when allowFormatting is set.
    /// </summary>
    private static string RequiredPlaintextString(
        JsonElement root,
        string name,
        int maximumLength,
        bool allowFormatting)
    {
        if (!root.TryGetProperty(name, out var element)
            || element.ValueKind != JsonValueKind.String)
        {
            throw new LauncherApiException("invalid_managed_credential_plaintext");
        }

        // GetString is only null for JSON null, which the kind check already excludes.
        var value = element.GetString() ?? string.Empty;
        if (value.Length == 0
            || value.Length > maximumLength
            || value.Any(character => char.IsControl(character)
                && (!allowFormatting || character is not ('\t' or '\n' or '\r'))))
        {
            throw new LauncherApiException("invalid_managed_credential_plaintext");
        }

        return value;
    }

    /// <summary>
    /// Accepts only the canonical hyphenated lowercase form that Guid.ToString("D") produces. For
    /// example, "0A1B...." parses but differs from its own lowercase round-trip, so it is rejected.
    /// The all-zero GUID is also refused.
    /// </summary>
    private static Guid RequiredPlaintextGuid(JsonElement root, string name)
    {
        var text = RequiredPlaintextString(root, name, 36, allowFormatting: false);
        if (!Guid.TryParseExact(text, "D", out var value)
            || value == Guid.Empty
            || !string.Equals(text, value.ToString("D"), StringComparison.Ordinal))
        {
            throw new LauncherApiException("invalid_managed_credential_plaintext");
        }

        return value;
    }

    /// <summary>
    /// Requires a JSON number that fits an Int32 and lies within [minimum, maximum]; a value such
    /// as 2.5 fails TryGetInt32 and is rejected.
    /// </summary>
    private static int RequiredPlaintextInt(JsonElement root, string name, int minimum, int maximum)
    {
        if (!root.TryGetProperty(name, out var element)
            || element.ValueKind != JsonValueKind.Number
            || !element.TryGetInt32(out var value)
            || value < minimum
            || value > maximum)
        {
            throw new LauncherApiException("invalid_managed_credential_plaintext");
        }

        return value;
    }
}
