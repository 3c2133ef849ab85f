/*
 * Records for a managed device key: a registration request, and a stored key descriptor. Both
 * apply the same label rules: not blank, at most 120 characters, and no unsafe characters. Both
 * also require the single supported algorithm. A registration also has its key parsed by
 * ManagedDevicePublicKeyValidator, while a descriptor only has its fingerprint's format checked.
 * Validate returns the same instance so calls can chain, and any failure throws
 * LauncherApiException with an error code.
 */
using System;
using System.Linq;
namespace BelneDor.Services.Api;

public sealed record LauncherDeviceKeyRegistration(
    string Label,
    string Algorithm,
    string PublicKeySpki)
{
    public LauncherDeviceKeyRegistration Validate()
    {
        if (string.IsNullOrWhiteSpace(Label)
            || Label.Length > 120
            || Label.Any(IsUnsafeLabelCharacter))
        {
            throw new LauncherApiException("invalid_device_key_label");
        }
        if (!string.Equals(
            Algorithm,
            ManagedDevicePublicKeyValidator.SupportedAlgorithm,
            StringComparison.Ordinal))
        {
            throw new LauncherApiException("unsupported_device_key_algorithm");
        }
        // The returned fingerprint is discarded here; the call matters only because it throws on a
        // malformed key.
        ManagedDevicePublicKeyValidator.ValidateAndFingerprint(PublicKeySpki);
        return this;
    }

    /// <summary>
    /// Rejects control characters, the bidirectional marks and the embedding, override and isolate
    /// characters, which can make a label display in a different order than it is stored.
    /// </summary>
    internal static bool IsUnsafeLabelCharacter(char value) =>
        char.IsControl(value)
        || value is '\u200E' or '\u200F' or '\u061C'
        || value is >= '\u202A' and <= '\u202E'
        || value is >= '\u2066' and <= '\u2069';

    // Keep the public key out of the record's ToString output.
    public override string ToString() =>
        $"Managed device key registration '{Label}' (public key omitted)";
}

public sealed record LauncherDeviceKeyDescriptor(
    Guid Id,
    string Label,
    string Algorithm,
    string PublicKeyFingerprint,
    string Status,
    DateTimeOffset CreatedAt,
    DateTimeOffset? LastUsedAt)
{
    public LauncherDeviceKeyDescriptor Validate()
    {
        // Every failing field gives the same error code. CreatedAt == default catches an unset
        // timestamp, and LastUsedAt is not checked, so null passes.
        if (Id == Guid.Empty
            || string.IsNullOrWhiteSpace(Label)
            || Label.Length > 120
            || Label.Any(LauncherDeviceKeyRegistration.IsUnsafeLabelCharacter)
            || !string.Equals(
                Algorithm,
                ManagedDevicePublicKeyValidator.SupportedAlgorithm,
                StringComparison.Ordinal)
            || !ManagedDevicePublicKeyValidator.IsFingerprint(PublicKeyFingerprint)
            || Status is not ("active" or "revoked")
            || CreatedAt == default)
        {
            throw new LauncherApiException("invalid_device_key_contract");
        }
        return this;
    }
}
