/*
 * Rejects a public account identifier that is blank, outside 8 to 80 characters, or holds anything
 * but ASCII letters, digits, hyphens and underscores.
 */
namespace BelneDor.Core.Sync;

public static class ManagedCredentialIdentity
{
    public static void ValidatePublicId(string value, string field)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length is < 8 or > 80 ||
            value.Any(character => !char.IsAsciiLetterOrDigit(character) && character is not '-' and not '_'))
        {
            // The error code embeds the field name.
            throw Error("invalid_" + field, "A public account identifier is invalid.");
        }
    }

    private static ManagedTunnelContractException Error(string code, string message) =>
        new(code, message, null);
}
