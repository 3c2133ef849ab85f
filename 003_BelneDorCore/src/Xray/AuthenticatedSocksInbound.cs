namespace BelneDor.Core.Xray;

/// <summary>
/// Describes an internal loopback SOCKS inbound protected by bridge-scoped
/// credentials.
/// </summary>
public sealed class AuthenticatedSocksInbound
{
    public AuthenticatedSocksInbound(int port, string username, string password)
    {
        Port = port;
        Username = username;
        Password = password;
    }

    public int Port { get; }

    public string Username { get; }

    public string Password { get; }

    /// <summary>
    /// Validates credential storage limits and the fixed loopback listener
    /// port without formatting or retaining secret material.
    /// </summary>
    public void Validate()
    {
        if (Port is < 1 or > 65535)
            throw new ArgumentOutOfRangeException(nameof(Port));

        ValidateCredential(Username, nameof(Username));
        ValidateCredential(Password, nameof(Password));
    }

    private static void ValidateCredential(string value, string parameterName)
    {
        if (string.IsNullOrEmpty(value))
            throw new ArgumentException("A loopback SOCKS credential is required.", parameterName);

        int byteCount = System.Text.Encoding.UTF8.GetByteCount(value);
        if (byteCount is < 1 or > 255)
        {
            throw new ArgumentOutOfRangeException(
                parameterName,
                "SOCKS credentials must be 1 to 255 UTF-8 bytes.");
        }
    }

    public override string ToString()
    {
        return $"Port={Port}, Credentials=[redacted]";
    }
}
