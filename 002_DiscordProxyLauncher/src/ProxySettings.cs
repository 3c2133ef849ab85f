/*
 * Holds the upstream proxy address and credentials plus a chosen executable path. Validate
 * enforces the limits the SOCKS5 handshake depends on, and Clone gives the bridge and each
 * connection their own copy. The file also defines the exception types the protocol code throws,
 * which the bridge uses to pick status messages and reply codes.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

namespace DiscordProxyLauncher
{
    internal sealed class ProxySettings
    {
        /// <summary>
        /// Fields start as empty strings rather than null, so a new instance can be cloned and
        /// validated. Validate still rejects the empty host and credentials.
        /// </summary>
        public ProxySettings()
        {
            UpstreamHost = string.Empty;
            Username = string.Empty;
            Password = string.Empty;
            DiscordPath = string.Empty;
        }

        public string UpstreamHost { get; set; }
        public int UpstreamPort { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string DiscordPath { get; set; }

        /// <summary>
        /// All members are strings or an int, so the copy does not change when setters are later
        /// called on the original.
        /// </summary>
        public ProxySettings Clone()
        {
            return new ProxySettings
            {
                UpstreamHost = UpstreamHost,
                UpstreamPort = UpstreamPort,
                Username = Username,
                Password = Password,
                DiscordPath = DiscordPath
            };
        }

        public void Validate()
        {
            string host = (UpstreamHost ?? string.Empty).Trim();
            // 253 characters is the longest text form of a DNS name.
            if (host.Length == 0 || host.Length > 253)
            {
                throw new InvalidOperationException("آدرس سرور پراکسی معتبر نیست.");
            }
            IPAddress ipAddress;
            UriHostNameType hostType = Uri.CheckHostName(host);
            bool ipLiteral = IPAddress.TryParse(host, out ipAddress);
            if (!ipLiteral && hostType == UriHostNameType.Unknown)
            {
                throw new InvalidOperationException("آدرس سرور پراکسی معتبر نیست.");
            }

            if (UpstreamPort < 1 || UpstreamPort > 65535)
            {
                throw new InvalidOperationException("پورت پراکسی باید بین 1 و 65535 باشد.");
            }

            // Lengths are counted in UTF-8 bytes, because each field is sent with a single length
            // byte. For example, 100 two-byte characters is 200 bytes and passes, while 128 of
            // them is 256 bytes and fails.
            byte[] usernameBytes = Encoding.UTF8.GetBytes(Username ?? string.Empty);
            byte[] passwordBytes = Encoding.UTF8.GetBytes(Password ?? string.Empty);
            if (usernameBytes.Length < 1 || usernameBytes.Length > 255)
            {
                throw new InvalidOperationException("نام کاربری باید بین 1 و 255 بایت باشد.");
            }
            if (passwordBytes.Length < 1 || passwordBytes.Length > 255)
            {
                throw new InvalidOperationException("رمز عبور باید بین 1 و 255 بایت باشد.");
            }

            // An empty path is allowed. Only the file name is compared; whether the file exists is
            // not checked.
            if (!string.IsNullOrWhiteSpace(DiscordPath) &&
                !string.Equals(Path.GetFileName(DiscordPath), "Discord.exe", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("فایل انتخاب‌شده باید Discord.exe باشد.");
            }
        }
    }

    internal class ProxyProtocolException : Exception
    {
        public ProxyProtocolException(string message)
            : base(message)
        {
        }
    }

    internal sealed class ProxyAuthenticationException : Exception
    {
        public ProxyAuthenticationException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// This derives from ProxyProtocolException, so handlers for that type also catch it. The
    /// bridge checks for this exact type to send reply code 8.
    /// </summary>
    internal sealed class UnsupportedAddressTypeException : ProxyProtocolException
    {
        public UnsupportedAddressTypeException(string message)
            : base(message)
        {
        }
    }
}
