using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using BelneDor.Services.Api;
using BelneDor.Services.Games;

namespace BelneDor.Tests.Games;

public sealed class CloudLibraryTests
{
    [Fact]
    public async Task A_game_added_to_the_cloud_library_comes_back_in_the_account_library()
    {
        // The server-side library starts with "dayz". The test adds "openfront" and expects both
        // back.
        var library = new HashSet<string> { "dayz" };
        using var server = new HttpListener();
        var port = FreePort();
        server.Prefixes.Add($"http://127.0.0.1:{port}/api/v1/");
        server.Start();
        _ = Task.Run(async () =>
        {
            while (server.IsListening)
            {
                var context = await server.GetContextAsync();
                var path = context.Request.Url!.AbsolutePath["/api/v1/".Length..];
                lock (library)
                {
                    // Only games/{slug}/library changes membership: PUT adds and any other method
                    // removes. Every response returns the full list.
                    if (path.StartsWith("games/", StringComparison.Ordinal) && path.EndsWith("/library", StringComparison.Ordinal))
                    {
                        // "games/openfront/library" splits into ["games", "openfront", "library"],
                        // so index 1 is the slug.
                        var slug = path.Split('/')[1];
                        if (context.Request.HttpMethod == "PUT") library.Add(slug); else library.Remove(slug);
                    }
                }
                context.Response.ContentType = "application/json";
                byte[] body;
                // Sorted so the published list compares in a fixed order regardless of insertion
                // order.
                lock (library) body = JsonSerializer.SerializeToUtf8Bytes(new { data = library.Order().ToArray() });
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });
        using var auth = new LauncherAuthService(DispatchProxy.Create<ILauncherIdentityApi, UnusedIdentityApi>(), new SignedInStore());
        var published = new List<IReadOnlyList<string>>();
        // Continuations run asynchronously, so the awaiting test never resumes inside the publish
        // callback.
        var both = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The last argument runs each dispatched action immediately on the calling thread.
        await using var coordinator = new LauncherCloudLibraryCoordinator(auth,
            new LauncherGameCommunityApi(new LoopbackTransport(port)),
            slugs => { published.Add(slugs); if (slugs.Count == 2) both.TrySetResult(); },
            _ => { }, action => action());

        coordinator.ChangeMembership("openfront", true);
        // Completes on the first publication holding two slugs. The timeout turns a missing
        // publication into a failure rather than a hang.
        await both.Task.WaitAsync(TimeSpan.FromSeconds(10));

        // The latest publication is the one that must reflect the server's final list.
        Assert.Equal(["dayz", "openfront"], published[^1]);
        server.Stop();
    }

    private static int FreePort()
    {
        // The socket is disposed on return, so the port is free for the HttpListener that binds it
        // next.
        using var socket = new TcpListener(IPAddress.Loopback, 0);
        socket.Start();
        return ((IPEndPoint)socket.LocalEndpoint).Port;
    }

    private sealed class LoopbackTransport(int port) : ILauncherApiTransport
    {
        private readonly HttpClient _http = new() { BaseAddress = new Uri($"http://127.0.0.1:{port}/api/v1/") };

        public async Task<LauncherApiResponse> SendAsync(HttpMethod method, string relativePath, ReadOnlyMemory<byte>? jsonBody,
            string? accessToken, int maximumResponseBytes, CancellationToken cancellationToken)
        {
            using var request = new HttpRequestMessage(method, relativePath);
            if (jsonBody is { } body) request.Content = new ByteArrayContent(body.ToArray());
            using var response = await _http.SendAsync(request, cancellationToken);
            return new LauncherApiResponse(response.StatusCode, await response.Content.ReadAsByteArrayAsync(cancellationToken), null, null);
        }
    }

    /// <summary>
    /// Any call through this proxy throws, so the test fails if sign-in is touched.
    /// </summary>
    public class UnusedIdentityApi : DispatchProxy
    {
        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) =>
            throw new InvalidOperationException("the identity API is not expected to be called");
    }
}
