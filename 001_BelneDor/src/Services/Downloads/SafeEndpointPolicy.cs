using System.Net;
using System.Net.Sockets;

namespace BelneDor.Services.Downloads;

/// <summary>A download or API endpoint refused by policy; the code doubles as the message.</summary>
public sealed class DownloadSecurityException : Exception
{
    public DownloadSecurityException(string code, Exception? innerException = null)
        : base(code, innerException)
    {
        Code = code;
    }

    public string Code { get; }
}

/// <summary>
/// Admits an https endpoint only when its host passes the host policy and every address the host
/// resolves to is public, so an allowed name pointed at a loopback or private network is refused.
/// </summary>
public sealed class SafeEndpointPolicy
{
    private readonly IHostAddressResolver _resolver;
    private readonly IDownloadHostPolicy _hostPolicy;

    public SafeEndpointPolicy(IHostAddressResolver resolver, IDownloadHostPolicy hostPolicy)
    {
        _resolver = resolver ?? throw new ArgumentNullException(nameof(resolver));
        _hostPolicy = hostPolicy ?? throw new ArgumentNullException(nameof(hostPolicy));
    }

    public async Task<IReadOnlyList<IPAddress>> ResolvePublicAddressesAsync(Uri uri, CancellationToken cancellationToken)
    {
        ValidateHttpsUri(uri);
        if (!_hostPolicy.IsAllowed(uri.IdnHost))
        {
            throw new DownloadSecurityException("download_host_not_allowed");
        }
        IReadOnlyList<IPAddress> addresses = IPAddress.TryParse(uri.IdnHost, out var literal)
            ? [literal]
            : await _resolver.ResolveAsync(uri.IdnHost, cancellationToken).ConfigureAwait(false);
        if (addresses.Count == 0)
        {
            throw new DownloadSecurityException("download_host_unresolved");
        }
        // One private answer refuses the host, even when the others are public.
        if (addresses.Any(address => !IsPublic(address)))
        {
            throw new DownloadSecurityException("download_host_not_allowed");
        }
        return addresses;
    }

    /// <summary>Accepts only an absolute https URI with a host and without user information.</summary>
    public static void ValidateHttpsUri(Uri uri)
    {
        if (uri is null || !uri.IsAbsoluteUri
            || !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.Ordinal)
            || string.IsNullOrEmpty(uri.IdnHost) || uri.UserInfo.Length > 0)
        {
            throw new DownloadSecurityException("download_uri_not_allowed");
        }
    }

    private static bool IsPublic(IPAddress address)
    {
        if (address.IsIPv4MappedToIPv6)
        {
            address = address.MapToIPv4();
        }
        if (IPAddress.IsLoopback(address))
        {
            return false;
        }
        if (address.AddressFamily == AddressFamily.InterNetwork)
        {
            var bytes = address.GetAddressBytes();
            // 0/8, 10/8, 127/8, 100.64/10, 169.254/16, 172.16/12, 192.168/16, multicast and above.
            return !(bytes[0] is 0 or 10 or 127 or >= 224
                || (bytes[0] == 100 && bytes[1] is >= 64 and < 128)
                || (bytes[0] == 169 && bytes[1] == 254)
                || (bytes[0] == 172 && bytes[1] is >= 16 and < 32)
                || (bytes[0] == 192 && bytes[1] == 168));
        }
        return address.AddressFamily == AddressFamily.InterNetworkV6
            && !address.Equals(IPAddress.IPv6Any)
            && !(address.IsIPv6LinkLocal || address.IsIPv6SiteLocal || address.IsIPv6Multicast || address.IsIPv6UniqueLocal);
    }
}

/// <summary>The system resolver the program uses for every endpoint policy.</summary>
public sealed class DnsHostAddressResolver : IHostAddressResolver
{
    public async Task<IReadOnlyList<IPAddress>> ResolveAsync(string host, CancellationToken cancellationToken) =>
        await Dns.GetHostAddressesAsync(host, cancellationToken).ConfigureAwait(false);
}

public static class SafeHttpClientFactory
{
    /// <summary>
    /// Creates a client that connects only to the addresses the policy admits for the request's
    /// host, follows no redirect, sends no cookies and uses no proxy (a proxy would hide the
    /// address actually reached). It has no overall timeout; callers bound their own requests.
    /// </summary>
    public static HttpClient Create(SafeEndpointPolicy policy)
    {
        ArgumentNullException.ThrowIfNull(policy);
        var handler = new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            UseProxy = false,
            AutomaticDecompression = DecompressionMethods.None,
            ConnectCallback = async (context, cancellationToken) =>
            {
                var uri = context.InitialRequestMessage.RequestUri
                    ?? throw new DownloadSecurityException("download_uri_not_allowed");
                var addresses = await policy.ResolvePublicAddressesAsync(uri, cancellationToken).ConfigureAwait(false);
                var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
                try
                {
                    await socket.ConnectAsync(addresses.ToArray(), context.DnsEndPoint.Port, cancellationToken).ConfigureAwait(false);
                    return new NetworkStream(socket, ownsSocket: true);
                }
                catch
                {
                    socket.Dispose();
                    throw;
                }
            }
        };
        return new HttpClient(handler, disposeHandler: true) { Timeout = Timeout.InfiniteTimeSpan };
    }
}
