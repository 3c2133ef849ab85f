using System.Security.Cryptography;
using System.Text.Json;
using BelneDor.Core.Models;
using BelneDor.Core.Sync;
using BelneDor.Services.Api;

namespace BelneDor.Tests.Routes;

/// <summary>
/// ImportAndStoreAsync registers the device key, fetches the envelope sealed to it, opens and
/// parses it (DecryptAndParse) and stores the profile. The key store sets Windows ACLs and the
/// tunnel store seals with DPAPI, both Windows-only, so only the opening and parsing run here.
/// </summary>
public sealed class ManagedTunnelImportTests
{
    private const string Recipient = "player-0001";
    /// <summary>
    /// A fixed clock passed as currentTime keeps the envelope window (Now - 1 min to Now + 10 min)
    /// from depending on when the test runs.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2025, 5, 1, 12, 0, 0, TimeSpan.Zero);
    private static readonly Guid ServiceId = Guid.NewGuid();
    private static readonly Guid CredentialId = Guid.NewGuid();
    private static readonly Guid KeyId = Guid.NewGuid();

    [Fact]
    public void ManagedCredentialOpensToAManagedWireGuardProfile()
    {
        using var device = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        using var material = Material(device);

        var profile = ManagedCredentialProvisioningService.DecryptAndParse(
            Seal(device), material, ServiceId, CredentialId, Recipient, "Frankfurt · EU", currentTime: Now);

        // The profile takes its Id from the credential and keeps the device key id it was sealed
        // to.
        Assert.Equal((TunnelProtocol.WireGuard, true, CredentialId, KeyId), (profile.Protocol, profile.IsManaged, profile.Id, profile.ManagedDeviceKeyId));
        // The single endpoint comes from the configuration's "Endpoint = wg.example.com:51820"
        // line and is shown as UDP.
        Assert.Equal("wg.example.com:51820 (udp)", Assert.Single(profile.Endpoints).ToString());
        // The name comes from the argument, not from the configuration.
        Assert.Equal("Frankfurt · EU", profile.Name);
    }

    [Fact]
    public void AnEnvelopeWhoseHeaderWasAlteredDoesNotOpen()
    {
        using var device = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        using var material = Material(device);
        var envelope = Seal(device);
        // Changing a header field and rebuilding AssociatedData from it keeps the envelope
        // self-consistent. The tag still covers the original header, so opening must fail
        // authentication rather than any format check.
        envelope.CredentialVersion = 2;
        envelope.AssociatedData = Convert.ToBase64String(envelope.BuildCanonicalAssociatedData());

        var error = Assert.Throws<LauncherApiException>(() => ManagedCredentialProvisioningService.DecryptAndParse(
            envelope, material, ServiceId, CredentialId, Recipient, "Frankfurt · EU", currentTime: Now));

        Assert.Equal("managed_credential_authentication_failed", error.Code);
    }

    private static ManagedDeviceKeyMaterial Material(ECDiffieHellman device)
    {
        var spki = device.ExportSubjectPublicKeyInfo();
        // The key fingerprint is the lowercase hex SHA-256 of the SPKI, 64 characters.
        return new ManagedDeviceKeyMaterial(Recipient, KeyId, Convert.ToHexString(SHA256.HashData(spki)).ToLowerInvariant(),
            device.ExportPkcs8PrivateKey(), spki, Now);
    }

    /// <summary>What the server sends: the credential sealed to the device key with an ephemeral P-256 key.</summary>
    private static ManagedEncryptedPayloadDto Seal(ECDiffieHellman device)
    {
        using var ephemeral = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var envelope = new ManagedEncryptedPayloadDto
        {
            Algorithm = ManagedEncryptedPayloadDto.SupportedAlgorithm,
            KeyId = KeyId,
            CredentialId = CredentialId,
            ServiceInstanceId = ServiceId,
            RecipientPublicId = Recipient,
            Protocol = TunnelProtocol.WireGuard,
            CredentialVersion = 1,
            IssuedAtUtc = Now.AddMinutes(-1),
            ExpiresAtUtc = Now.AddMinutes(10),
            EphemeralPublicKeySpki = Convert.ToBase64String(ephemeral.ExportSubjectPublicKeyInfo()),
            Salt = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)),
            Nonce = Convert.ToBase64String(RandomNumberGenerator.GetBytes(12))
        };
        // Random 32-byte base64 values stand in the WireGuard key fields; only their presence is
        // parsed.
        static string Key() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        // The plaintext repeats the envelope's credential, service, recipient, protocol and
        // version.
        var plaintext = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object>
        {
            ["schema"] = "psplay.managed-credential.v1",
            ["credential_id"] = CredentialId.ToString("D"),
            ["service_instance_id"] = ServiceId.ToString("D"),
            ["recipient_public_id"] = Recipient,
            ["protocol"] = "wireguard",
            ["credential_version"] = 1,
            ["configuration"] = $"[Interface]\nPrivateKey = {Key()}\nAddress = 10.8.0.2/32\n[Peer]\nPublicKey = {Key()}\nAllowedIPs = 0.0.0.0/0\nEndpoint = wg.example.com:51820\n"
        });
        // The same associated-data bytes feed the encryption and are stored in the envelope, which
        // binds the header to the tag.
        var associatedData = envelope.BuildCanonicalAssociatedData();
        // This is the sender side of ECDH (ephemeral private key with device public key). The
        // device opens it with its private key and the ephemeral public key, and gets the same
        // secret.
        var key = ManagedCredentialProvisioningService.DeriveKeyForTest(ephemeral, device.PublicKey, Convert.FromBase64String(envelope.Salt));
        var ciphertext = new byte[plaintext.Length];
        var tag = new byte[16];
        using (var gcm = new AesGcm(key, tag.Length))
            gcm.Encrypt(Convert.FromBase64String(envelope.Nonce), plaintext, ciphertext, tag, associatedData);
        envelope.Ciphertext = Convert.ToBase64String(ciphertext);
        envelope.AuthenticationTag = Convert.ToBase64String(tag);
        envelope.AssociatedData = Convert.ToBase64String(associatedData);
        return envelope;
    }
}
