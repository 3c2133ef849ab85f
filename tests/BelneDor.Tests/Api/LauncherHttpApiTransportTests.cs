using System.Net;
using System.Security.Cryptography;
using System.Text;
using BelneDor.Services.Api;
using Microsoft.AspNetCore.Http;

namespace BelneDor.Tests.Api;

public sealed class LauncherHttpApiTransportTests
{
    private static readonly string AccessToken = "psp_at_" + new string('a', 32);

    [Fact]
    public async Task MultipartUpload_SendsFieldsAndTheVerifiedFileWithTheBearerToken()
    {
        using var workspace = WorkspaceDirectory.Create();
        var path = Path.Combine(workspace.Root, "shot.png");
        var bytes = RandomNumberGenerator.GetBytes(3000);
        await File.WriteAllBytesAsync(path, bytes);
        IFormCollection? form = null;
        byte[]? received = null;
        string? bearer = null;
        await using var server = await LoopbackHttpsServer.StartAsync(async context =>
        {
            bearer = context.Request.Headers.Authorization.ToString();
            form = await context.Request.ReadFormAsync();
            using var copy = new MemoryStream();
            await form.Files["media"]!.CopyToAsync(copy);
            received = copy.ToArray();
            await LoopbackHttpsServer.Json(context, 201, """{"data":{"id":1}}""");
        });
        using var transport = server.CreateTransport();

        var response = await transport.SendMultipartAsync(HttpMethod.Post, "tickets",
            new Dictionary<string, string> { ["subject"] = "Cannot connect" },
            [new LauncherMultipartFile("media", "shot.png", "image/png", path, bytes.Length, Convert.ToHexString(SHA256.HashData(bytes)))],
            AccessToken, 4096, CancellationToken.None);

        Assert.Equal(HttpStatusCode.Created, response.StatusCode);
        Assert.Equal("Bearer " + AccessToken, bearer);
        Assert.Equal("Cannot connect", form!["subject"]);
        Assert.Equal("shot.png", form.Files["media"]!.FileName);
        Assert.Equal("image/png", form.Files["media"]!.ContentType);
        Assert.Equal(bytes, received);
    }

    [Fact]
    public async Task MultipartUpload_RefusesAFileThatNoLongerMatchesItsSelection()
    {
        using var workspace = WorkspaceDirectory.Create();
        var path = Path.Combine(workspace.Root, "shot.png");
        await File.WriteAllBytesAsync(path, [1, 2, 3, 4]);
        var requests = 0;
        await using var server = await LoopbackHttpsServer.StartAsync(context =>
        {
            requests++;
            return LoopbackHttpsServer.Json(context, 201, "{}");
        });
        using var transport = server.CreateTransport();

        var error = await Assert.ThrowsAsync<LauncherApiException>(() => transport.SendMultipartAsync(HttpMethod.Post, "tickets",
            new Dictionary<string, string>(),
            [new LauncherMultipartFile("media", "shot.png", "image/png", path, 4, Convert.ToHexString(SHA256.HashData(new byte[] { 9, 9, 9, 9 })))],
            AccessToken, 4096, CancellationToken.None));

        Assert.Equal("multipart_file_changed", error.Code);
        // The mismatch must be caught before any request leaves the client.
        Assert.Equal(0, requests);
    }

    /// <summary>
    /// A response that declares its length and one that does not must both be caught.
    /// </summary>
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Response_OverTheCallersBoundIsRefused(bool declaresLength)
    {
        // The body is 211 bytes (9 + 200 + 2), well over the 128-byte bound passed below.
        var body = Encoding.UTF8.GetBytes("{\"data\":\"" + new string('x', 200) + "\"}");
        await using var server = await LoopbackHttpsServer.StartAsync(async context =>
        {
            context.Response.ContentType = "application/json";
            if (declaresLength)
            {
                // Without a declared length the size is unknown until the body is read, so the
                // bound has to hold while reading.
                context.Response.ContentLength = body.Length;
            }
            await context.Response.Body.WriteAsync(body);
        });
        using var transport = server.CreateTransport();

        var error = await Assert.ThrowsAsync<LauncherApiException>(() =>
            transport.SendAsync(HttpMethod.Get, "large", null, null, 128, CancellationToken.None));

        Assert.Equal("api_response_too_large", error.Code);
    }
}
