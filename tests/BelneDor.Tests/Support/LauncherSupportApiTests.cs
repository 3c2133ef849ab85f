using System.Security.Cryptography;
using BelneDor.Services.Support;
using BelneDor.Tests.Api;
using Microsoft.AspNetCore.Http;

namespace BelneDor.Tests.Support;

public sealed class LauncherSupportApiTests
{
    private static readonly string AccessToken = "psp_at_" + new string('a', 32);
    private static readonly Guid TicketId = Guid.Parse("3f2504e0-4f89-41d3-9a0c-0305e82c3301");

    [Fact]
    public async Task CreateTicket_SendsTheDraftAndItsAttachmentAsMultipart()
    {
        using var workspace = WorkspaceDirectory.Create();
        var path = Path.Combine(workspace.Root, "client.log");
        await File.WriteAllTextAsync(path, "connect failed: timeout");
        var bytes = await File.ReadAllBytesAsync(path);
        // Lowercase hex of the file's SHA-256, the form the reply's attachment carries and the
        // assertion compares.
        var sha256 = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        IFormCollection? form = null;
        byte[]? received = null;
        await using var server = await LoopbackHttpsServer.StartAsync(async context =>
        {
            form = await context.Request.ReadFormAsync();
            using var copy = new MemoryStream();
            // The attachment travels under the array-style field "attachments[]".
            await form.Files["attachments[]"]!.CopyToAsync(copy);
            received = copy.ToArray();
            await LoopbackHttpsServer.Json(context, 201, $$$"""
                {"data":{"id":"{{{TicketId}}}","subject":"Cannot connect","category":"technical","status":"open",
                "priority":"high","created_at":"2026-01-02T10:00:00Z","messages":[{"id":7,"author":{"name":"Sara"},
                "body":"It times out","created_at":"2026-01-02T10:00:00Z","attachments":[{"name":"client.log",
                "mime_type":"text/plain","size_bytes":{{{bytes.Length}}},"sha256":"{{{sha256}}}",
                "download_api_path":"tickets/{{{TicketId}}}/messages/7/attachments/0"}]}]}}
                """);
        });
        using var transport = server.CreateTransport();
        var api = new LauncherSupportApi(transport, transport);

        // Subject and body carry surrounding spaces and a trailing newline, which the form
        // assertion expects trimmed before sending.
        var ticket = await api.CreateTicketAsync(new SupportTicketDraft(
            "  Cannot connect ", SupportDepartment.Technical, SupportPriority.High, " It times out\n",
            [SupportAttachmentSelection.FromPath(path)]), AccessToken, CancellationToken.None);

        Assert.Equal(("Cannot connect", "technical", "high", "It times out"),
            (form!["subject"].ToString(), form["category"].ToString(), form["priority"].ToString(), form["body"].ToString()));
        Assert.Equal(("client.log", "text/plain"), (form.Files["attachments[]"]!.FileName, form.Files["attachments[]"]!.ContentType));
        Assert.Equal(bytes, received);
        Assert.Equal(TicketId, ticket.Id);
        // The attachment metadata, hash included, is read back from the reply.
        Assert.Equal(sha256, Assert.Single(Assert.Single(ticket.Messages).Attachments).Sha256);
    }

    [Fact]
    public async Task ReplyThenClose_PostsTheMessageAndAcceptsOnlyAClosedTicket()
    {
        var requests = new List<string>();
        string? replyBody = null;
        await using var server = await LoopbackHttpsServer.StartAsync(async context =>
        {
            requests.Add(context.Request.Method + " " + context.Request.Path);
            if (context.Request.Method == "POST")
            {
                // The reply text is expected as the form field "body", trimmed from " Still broken
                // ".
                replyBody = (await context.Request.ReadFormAsync())["body"];
                await LoopbackHttpsServer.Json(context, 201, """
                    {"data":{"id":8,"author":{"name":"Sara"},"body":"Still broken","attachments":[],"created_at":"2026-01-02T11:00:00Z"}}
                    """);
                return;
            }
            // Every non-POST request, here the close, gets a ticket whose status is closed.
            await LoopbackHttpsServer.Json(context, 200, $$$"""
                {"data":{"id":"{{{TicketId}}}","subject":"Cannot connect","category":"technical","status":"closed",
                "priority":"high","created_at":"2026-01-02T10:00:00Z","closed_at":"2026-01-02T12:00:00Z"}}
                """);
        });
        using var transport = server.CreateTransport();
        var api = new LauncherSupportApi(transport, transport);

        var message = await api.ReplyAsync(new SupportReplyDraft(TicketId, " Still broken ", []), AccessToken, CancellationToken.None);
        var ticket = await api.CloseAsync(TicketId, AccessToken, CancellationToken.None);

        // The reply is posted to the ticket's messages route and the close is a PUT, in that
        // order.
        Assert.Equal($"POST /api/v1/tickets/{TicketId}/messages", requests[0]);
        Assert.Equal($"PUT /api/v1/tickets/{TicketId}/close", requests[1]);
        Assert.Equal(("Still broken", 8L), (replyBody, message.Id));
        // A closed ticket no longer accepts replies.
        Assert.False(ticket.CanReply);
    }
}
