using System.Net;
using BelneDor.Services.Downloads;

namespace BelneDor.Tests.Api;

/// <summary>
/// Tests for SafeEndpointPolicy. A URI must be https, carry no user info and name an allowed host,
/// and every address the host resolves to must be public.
/// </summary>
public sealed class SafeEndpointPolicyTests
{
    [Theory]
    [InlineData("203.0.113.10", true)]
    [InlineData("2001:db8::10", true)]
    [InlineData("10.1.2.3", false)]
    [InlineData("127.0.0.1", false)]
    [InlineData("169.254.1.1", false)]
    [InlineData("192.168.1.1", false)]
    [InlineData("::1", false)]
    [InlineData("fd00::1", false)]
    [InlineData("::ffff:172.16.0.1", false)]
    public async Task AnAllowedHostIsAdmittedOnlyWhenItResolvesToPublicAddresses(string address, bool admitted)
    {
        var policy = new SafeEndpointPolicy(new FixedResolver(IPAddress.Parse(address)), new OneHost());
        var resolve = () => policy.ResolvePublicAddressesAsync(new Uri("https://cdn.example/file.zip"), CancellationToken.None);

        if (admitted)
        {
            Assert.Equal([IPAddress.Parse(address)], await resolve());
        }
        else
        {
            // A refused address gives the same code as a refused host name, so the caller cannot
            // tell which check failed.
            Assert.Equal("download_host_not_allowed", (await Assert.ThrowsAsync<DownloadSecurityException>(resolve)).Code);
        }
    }

    [Theory]
    [InlineData("https://other.example/file.zip", "download_host_not_allowed")]
    [InlineData("http://cdn.example/file.zip", "download_uri_not_allowed")]
    [InlineData("https://user@cdn.example/file.zip", "download_uri_not_allowed")]
    public async Task OtherHostsAndNonHttpsUrisAreRefusedBeforeResolving(string uri, string code)
    {
        // The resolver would return a public address, so any refusal in this test comes from the
        // URI or host checks alone.
        var policy = new SafeEndpointPolicy(new FixedResolver(IPAddress.Parse("203.0.113.10")), new OneHost());

        var error = await Assert.ThrowsAsync<DownloadSecurityException>(() =>
            policy.ResolvePublicAddressesAsync(new Uri(uri), CancellationToken.None));

        Assert.Equal(code, error.Code);
    }

    private sealed class FixedResolver(IPAddress address) : IHostAddressResolver
    {
        public Task<IReadOnlyList<IPAddress>> ResolveAsync(string host, CancellationToken cancellationToken) =>
            Task.FromResult<IReadOnlyList<IPAddress>>([address]);
    }

    private sealed class OneHost : IDownloadHostPolicy
    {
        /// <summary>
        /// Exact, case-sensitive match, so only this one host is allowed.
        /// </summary>
        public bool IsAllowed(string idnHost) => idnHost == "cdn.example";
    }
}
