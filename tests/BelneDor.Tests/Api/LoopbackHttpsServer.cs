using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using BelneDor.Services.Api;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace BelneDor.Tests.Api;

/// <summary>
/// A Kestrel HTTPS endpoint on 127.0.0.1 with a self-signed localhost certificate made for this
/// test; only the client from <see cref="CreateTransport"/> trusts it.
/// </summary>
internal sealed class LoopbackHttpsServer : IAsyncDisposable
{
    private readonly WebApplication _app;
    private readonly X509Certificate2 _certificate;

    private LoopbackHttpsServer(WebApplication app, X509Certificate2 certificate, LauncherApiOptions options)
    {
        _app = app;
        _certificate = certificate;
        Options = options;
    }

    public LauncherApiOptions Options { get; }

    public static async Task<LoopbackHttpsServer> StartAsync(RequestDelegate handler)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        // Validity starts five minutes back so a small clock difference cannot make the
        // certificate not yet valid.
        using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddHours(1));
        // The PFX round trip gives a certificate whose private key TLS on Windows can use, which a
        // freshly created ephemeral one may not be.
        var certificate = X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null);

        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseKestrelHttpsConfiguration();
        builder.WebHost.ConfigureKestrel(kestrel =>
            kestrel.Listen(IPAddress.Loopback, 0, listen => listen.UseHttps(certificate)));
        var app = builder.Build();
        app.Run(handler);
        await app.StartAsync();
        var port = new Uri(app.Services.GetRequiredService<IServer>().Features
            .Get<IServerAddressesFeature>()!.Addresses.First()).Port;
        return new LoopbackHttpsServer(app, certificate,
            LauncherApiOptions.CreateForTests($"https://localhost:{port}/api/v1/"));
    }

    /// <summary>The production transport over a client that trusts this server's certificate only.</summary>
    public LauncherHttpApiTransport CreateTransport()
    {
        var thumbprint = _certificate.GetCertHashString();
        // With no redirects, cookies or proxy, every request goes straight to this server and the
        // tests see its raw responses.
        var handler = new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            UseProxy = false,
            SslOptions =
            {
                RemoteCertificateValidationCallback = (_, presented, _, _) =>
                    presented is not null && presented.GetCertHashString() == thumbprint
            }
        };
        return new LauncherHttpApiTransport(Options, new HttpClient(handler), ownsHttp: true);
    }

    public static Task Json(HttpContext context, int status, string json)
    {
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        return context.Response.WriteAsync(json);
    }

    public async ValueTask DisposeAsync()
    {
        // The app is disposed before the certificate that its listener uses.
        await _app.DisposeAsync();
        _certificate.Dispose();
    }
}
