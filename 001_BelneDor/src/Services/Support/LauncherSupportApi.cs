using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using BelneDor.Services.Api;

namespace BelneDor.Services.Support;

public sealed partial class LauncherSupportApi : ILauncherSupportApi
{
    /// <summary>
    /// Cap on the size of any JSON reply, 2 * 1024 * 1024 = 2,097,152 bytes, handed to both
    /// transports; attachment downloads use SupportAttachmentSelection.MaximumBytes instead.
    /// </summary>
    private const int MaximumJsonResponseBytes = 2 * 1024 * 1024;

    /// <summary>
    /// Plain transport used for every JSON request (list, get, close) and for raw attachment
    /// downloads.
    /// </summary>
    private readonly ILauncherApiTransport _transport;
    /// <summary>
    /// Multipart transport used only by ticket creation and replies, the two calls that can carry
    /// files.
    /// </summary>
    private readonly ILauncherMultipartApiTransport _multipart;

    public LauncherSupportApi(
        ILauncherApiTransport transport,
        ILauncherMultipartApiTransport multipart)
    {
        // Both transports are required up front, so no method ever has to check them for null
        // later.
        _transport = transport ?? throw new ArgumentNullException(nameof(transport));
        _multipart = multipart ?? throw new ArgumentNullException(nameof(multipart));
    }

    public async Task<IReadOnlyList<SupportTicket>> GetTicketsAsync(
        string accessToken,
        CancellationToken cancellationToken)
    {
        using var document = await SendJsonAsync(
            HttpMethod.Get,
            "tickets",
            null,
            accessToken,
            cancellationToken).ConfigureAwait(false);
        // The list must sit under "data" as an array of at most 100 tickets; a longer array fails
        // the whole call instead of being truncated.
        var data = RequiredArray(document.RootElement, "data", 100);
        var tickets = new List<SupportTicket>(data.GetArrayLength());
        var seen = new HashSet<Guid>();
        foreach (var element in data.EnumerateArray())
        {
            // List entries are parsed without messages, so a listed ticket always has an empty
            // message list even if the server sent one.
            var ticket = ParseTicket(element, includeMessages: false);
            // HashSet.Add returns false on a repeated id, and a single duplicate rejects the whole
            // response rather than being dropped.
            if (!seen.Add(ticket.Id))
            {
                throw ContractError();
            }
            tickets.Add(ticket);
        }
        return tickets;
    }

    public async Task<SupportTicket> GetTicketAsync(
        Guid ticketId,
        string accessToken,
        CancellationToken cancellationToken)
    {
        // An empty id is refused before any request is made, as a draft error rather than a server
        // error.
        ValidateId(ticketId);
        using var document = await SendJsonAsync(
            HttpMethod.Get,
            $"tickets/{ticketId:D}",
            null,
            accessToken,
            cancellationToken).ConfigureAwait(false);
        // The detail view parses messages, so here the "messages" array is mandatory.
        var ticket = ParseTicket(RequiredObject(document.RootElement, "data"), true);
        // The server must echo the requested id; a reply describing some other ticket is treated
        // as a broken response.
        if (ticket.Id != ticketId)
        {
            throw ContractError();
        }
        return ticket;
    }

    public async Task<SupportTicket> CreateTicketAsync(
        SupportTicketDraft draft,
        string accessToken,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(draft);
        // Subject, body and attachments are validated before trimming and before anything goes
        // over the network.
        SupportContractPolicy.ValidateDraft(draft.Subject, draft.Body, draft.Attachments);
        var fields = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["subject"] = draft.Subject.Trim(),
            ["category"] = SupportContractPolicy.Department(draft.Department),
            ["priority"] = SupportContractPolicy.Priority(draft.Priority),
            ["body"] = draft.Body.Trim()
        };
        using var document = await SendMultipartAsync(
            "tickets",
            fields,
            draft.Attachments,
            accessToken,
            cancellationToken).ConfigureAwait(false);
        // A created ticket is parsed with messages, so the server must return at least an empty
        // "messages" array.
        return ParseTicket(RequiredObject(document.RootElement, "data"), includeMessages: true);
    }

    public async Task<SupportMessage> ReplyAsync(
        SupportReplyDraft draft,
        string accessToken,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(draft);
        ValidateId(draft.TicketId);
        // Replies validate only the body and files; the ticket id was checked just above.
        SupportContractPolicy.ValidateReply(draft.Body, draft.Attachments);
        var fields = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["body"] = draft.Body.Trim()
        };
        using var document = await SendMultipartAsync(
            $"tickets/{draft.TicketId:D}/messages",
            fields,
            draft.Attachments,
            accessToken,
            cancellationToken).ConfigureAwait(false);
        // The message is parsed against draft.TicketId, so every attachment path in it must point
        // under this ticket.
        return ParseMessage(RequiredObject(document.RootElement, "data"), draft.TicketId);
    }

    public async Task<SupportTicket> CloseAsync(
        Guid ticketId,
        string accessToken,
        CancellationToken cancellationToken)
    {
        ValidateId(ticketId);
        // The close call is a PUT with a literal two-byte "{}" body.
        using var document = await SendJsonAsync(
            HttpMethod.Put,
            $"tickets/{ticketId:D}/close",
            "{}"u8.ToArray(),
            accessToken,
            cancellationToken).ConfigureAwait(false);
        var ticket = ParseTicket(RequiredObject(document.RootElement, "data"), false);
        // Besides matching the id, the returned ticket must already have status "closed"; any
        // other status means the close did not take.
        if (ticket.Id != ticketId || ticket.Status != "closed")
        {
            throw ContractError();
        }
        return ticket;
    }

    public async Task<byte[]> DownloadAttachmentAsync(
        SupportAttachment attachment,
        string accessToken,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(attachment);
        // The path and size come from a parsed response, but they are checked again here so that
        // only paths of the exact attachment shape and sizes from 1 byte to 5 MiB are ever
        // requested.
        if (!DownloadPath().IsMatch(attachment.DownloadApiPath)
            || attachment.SizeBytes is < 1 or > SupportAttachmentSelection.MaximumBytes)
        {
            throw ContractError();
        }
        var response = await _transport.SendAsync(
            HttpMethod.Get,
            attachment.DownloadApiPath,
            null,
            accessToken,
            (int)SupportAttachmentSelection.MaximumBytes,
            cancellationToken).ConfigureAwait(false);
        EnsureSuccess(response);
        // A body that is shorter or longer than the size the server declared fails before any
        // hashing is done.
        if (response.Body.Length != attachment.SizeBytes)
        {
            throw ContractError();
        }
        // Hex output is lowercased to match RequiredHash, which also lowercases the expected
        // value, so a server sending uppercase hex still compares equal.
        var hash = Convert.ToHexString(SHA256.HashData(response.Body)).ToLowerInvariant();
        // FixedTimeEquals returns false for inputs of different lengths, and RequiredHash has
        // already fixed the expected value at 64 characters.
        if (!CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(hash),
            Encoding.ASCII.GetBytes(attachment.Sha256)))
        {
            throw ContractError();
        }
        return response.Body;
    }

    private async Task<JsonDocument> SendMultipartAsync(
        string path,
        IReadOnlyDictionary<string, string> fields,
        IReadOnlyList<SupportAttachmentSelection> attachments,
        string accessToken,
        CancellationToken cancellationToken)
    {
        // Each selected file becomes one form part named "attachments[]", together with its
        // recorded size, hash and the per-file byte cap.
        var files = attachments.Select(attachment => new LauncherMultipartFile(
            "attachments[]",
            attachment.FileName,
            attachment.ContentType,
            attachment.Path,
            attachment.SizeBytes,
            attachment.Sha256,
            SupportAttachmentSelection.MaximumBytes)).ToList();
        // Multipart requests are always POST; the reply is capped like any other JSON response.
        var response = await _multipart.SendMultipartAsync(
            HttpMethod.Post,
            path,
            fields,
            files,
            accessToken,
            MaximumJsonResponseBytes,
            cancellationToken).ConfigureAwait(false);
        EnsureSuccess(response);
        // ParseJson returns a document the caller owns and must dispose, which every public method
        // does with using.
        return ParseJson(response.Body);
    }

    private async Task<JsonDocument> SendJsonAsync(
        HttpMethod method,
        string path,
        byte[]? body,
        string accessToken,
        CancellationToken cancellationToken)
    {
        // This sends the optional body unchanged: GET calls pass null and the close call passes
        // "{}".
        var response = await _transport.SendAsync(
            method,
            path,
            body,
            accessToken,
            MaximumJsonResponseBytes,
            cancellationToken).ConfigureAwait(false);
        EnsureSuccess(response);
        return ParseJson(response.Body);
    }

    /// <summary>
    /// Any 2xx status passes; every other status becomes a LauncherApiException carrying the status
    /// and, if present, the server's "code" string.
    /// </summary>
    private static void EnsureSuccess(LauncherApiResponse response)
    {
        var code = (int)response.StatusCode;
        if (code is >= 200 and < 300)
        {
            return;
        }
        string? serverCode = null;
        try
        {
            // A non-JSON or empty error body throws JsonException, which is swallowed so that the
            // status code still gets reported.
            using var document = JsonDocument.Parse(response.Body);
            // Only a string "code" property at the root is used; a numeric code or a non-object
            // root leaves serverCode null.
            if (document.RootElement.TryGetProperty("code", out var codeElement)
                && codeElement.ValueKind == JsonValueKind.String)
            {
                serverCode = codeElement.GetString();
            }
        }
        catch (JsonException)
        {
        }
        throw new LauncherApiException(
            response.StatusCode == HttpStatusCode.Unauthorized ? "auth_required" : "support_request_failed",
            response.StatusCode,
            serverCode);
    }

    private static JsonDocument ParseJson(byte[] body)
    {
        try
        {
            // Strict parsing: depth is capped at 32, and trailing commas and comments make the
            // body invalid.
            var document = JsonDocument.Parse(body, new JsonDocumentOptions
            {
                MaxDepth = 32,
                AllowTrailingCommas = false,
                CommentHandling = JsonCommentHandling.Disallow
            });
            // Only an object root is accepted, because every reader below starts with
            // TryGetProperty.
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                // The document is disposed before throwing, since no caller will ever receive it.
                document.Dispose();
                throw ContractError();
            }
            return document;
        }
        catch (JsonException exception)
        {
            // Malformed JSON surfaces with the same "invalid_support_response" code as a contract
            // error, with the parser error kept as the inner exception.
            throw new LauncherApiException("invalid_support_response", null, null, exception);
        }
    }

    private static SupportTicket ParseTicket(JsonElement element, bool includeMessages)
    {
        var id = RequiredGuid(element, "id");
        // Enum fields must match one of the listed lowercase strings exactly; "Open" or "OPEN" are
        // rejected.
        var department = RequiredEnum(element, "category", "technical", "sales", "finance", "general", "billing", "network", "download", "account");
        var status = RequiredEnum(element, "status", "open", "waiting_support", "waiting_customer", "resolved", "closed");
        var priority = RequiredEnum(element, "priority", "low", "normal", "high");
        var messages = Array.Empty<SupportMessage>() as IReadOnlyList<SupportMessage>;
        if (includeMessages)
        {
            // Up to 500 messages are allowed; message ids must be unique within the ticket, or the
            // whole ticket is rejected.
            var messageArray = RequiredArray(element, "messages", 500);
            var parsed = new List<SupportMessage>(messageArray.GetArrayLength());
            var identifiers = new HashSet<long>();
            foreach (var item in messageArray.EnumerateArray())
            {
                var message = ParseMessage(item, id);
                if (!identifiers.Add(message.Id))
                {
                    throw ContractError();
                }
                parsed.Add(message);
            }
            messages = parsed;
        }
        var createdAt = RequiredTimestamp(element, "created_at");
        return new SupportTicket(
            id,
            RequiredString(element, "subject", 200),
            department,
            status,
            priority,
            OptionalInt(element, "messages_count", 0, 100000),
            OptionalTimestamp(element, "last_activity_at") ?? createdAt,
            OptionalTimestamp(element, "closed_at"),
            createdAt,
            messages);
    }

    private static SupportMessage ParseMessage(JsonElement element, Guid ticketId)
    {
        var messageId = RequiredLong(element, "id");
        var author = RequiredObject(element, "author");
        // At most two attachments are accepted per message.
        var attachmentsElement = RequiredArray(element, "attachments", 2);
        var attachments = new List<SupportAttachment>(attachmentsElement.GetArrayLength());
        foreach (var item in attachmentsElement.EnumerateArray())
        {
            var downloadPath = RequiredString(item, "download_api_path", 240);
            // The prefix is built from the ticket and message ids, e.g. ticket 0f…, message 42
            // gives "tickets/0f…/messages/42/attachments/", so a message cannot point at another
            // ticket's or another message's files.
            var expectedPrefix = $"tickets/{ticketId:D}/messages/{messageId.ToString(CultureInfo.InvariantCulture)}/attachments/";
            if (!downloadPath.StartsWith(expectedPrefix, StringComparison.Ordinal))
            {
                throw ContractError();
            }
            attachments.Add(new SupportAttachment(
                RequiredFileName(item, "name"),
                RequiredString(item, "mime_type", 120),
                RequiredLong(item, "size_bytes", 1, SupportAttachmentSelection.MaximumBytes),
                RequiredHash(item, "sha256"),
                downloadPath));
        }
        return new SupportMessage(
            messageId,
            OptionalGuid(author, "public_id"),
            OptionalString(author, "name", 120) ?? string.Empty,
            RequiredText(element, "body", 5000),
            attachments,
            RequiredTimestamp(element, "created_at"));
    }

    private static JsonElement RequiredObject(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Object)
        {
            throw ContractError();
        }
        return value;
    }

    /// <summary>
    /// The length cap is checked together with presence and kind, so an oversized array fails the
    /// same way a missing one does.
    /// </summary>
    private static JsonElement RequiredArray(JsonElement element, string name, int maximum)
    {
        if (!element.TryGetProperty(name, out var value)
            || value.ValueKind != JsonValueKind.Array
            || value.GetArrayLength() > maximum)
        {
            throw ContractError();
        }
        return value;
    }

    /// <summary>
    /// All single-line strings go through here: the value must be a JSON string that is not empty
    /// or whitespace-only, fits within maximum, and has no control characters.
    /// </summary>
    private static string RequiredString(JsonElement element, string name, int maximum)
    {
        if (!element.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String)
        {
            throw ContractError();
        }
        var text = value.GetString() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(text) || text.Length > maximum || text.Any(char.IsControl))
        {
            throw ContractError();
        }
        return text;
    }

    /// <summary>
    /// Only an absent or null property yields null; a present value of any other kind still goes
    /// through RequiredString and fails there.
    /// </summary>
    private static string? OptionalString(JsonElement element, string name, int maximum)
    {
        if (!element.TryGetProperty(name, out var value) || value.ValueKind == JsonValueKind.Null)
        {
            return null;
        }
        return RequiredString(element, name, maximum);
    }

    /// <summary>
    /// Same rules as RequiredString except that CR, LF and tab are allowed, so multi-line bodies
    /// pass.
    /// </summary>
    private static string RequiredText(JsonElement element, string name, int maximum)
    {
        if (!element.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String)
        {
            throw ContractError();
        }
        var text = value.GetString() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(text) || text.Length > maximum
            || text.Any(character => char.IsControl(character)
                && character != '\r' && character != '\n' && character != '\t'))
        {
            throw ContractError();
        }
        return text;
    }

    private static string RequiredFileName(JsonElement element, string name)
    {
        var value = RequiredString(element, name, 120);
        // Path.GetFileName strips directory parts, so "logs/a.txt" gives "a.txt", the two differ,
        // and the name is rejected.
        if (!string.Equals(value, Path.GetFileName(value), StringComparison.Ordinal)
            || value.Any(character => char.IsSurrogate(character) || char.GetUnicodeCategory(character) == UnicodeCategory.Format || character is '"' or '/' or '\\'))
        {
            throw ContractError();
        }
        return value;
    }

    private static string RequiredEnum(JsonElement element, string name, params string[] values)
    {
        // Enum values are capped at 32 characters and compared ordinally, which means
        // case-sensitively.
        var value = RequiredString(element, name, 32);
        if (!values.Contains(value, StringComparer.Ordinal))
        {
            throw ContractError();
        }
        return value;
    }

    private static Guid RequiredGuid(JsonElement element, string name)
    {
        // Only the hyphenated 36-character "D" form is accepted, and the all-zero GUID counts as
        // invalid.
        if (!Guid.TryParseExact(RequiredString(element, name, 36), "D", out var value) || value == Guid.Empty)
        {
            throw ContractError();
        }
        return value;
    }

    private static Guid? OptionalGuid(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var value) || value.ValueKind == JsonValueKind.Null)
        {
            return null;
        }
        return RequiredGuid(element, name);
    }

    /// <summary>
    /// The default range of 1..long.MaxValue makes ids strictly positive; non-integer numbers such
    /// as 1.5 fail TryGetInt64.
    /// </summary>
    private static long RequiredLong(
        JsonElement element,
        string name,
        long minimum = 1,
        long maximum = long.MaxValue)
    {
        if (!element.TryGetProperty(name, out var value)
            || value.ValueKind != JsonValueKind.Number
            || !value.TryGetInt64(out var integer)
            || integer < minimum
            || integer > maximum)
        {
            throw ContractError();
        }
        return integer;
    }

    private static int? OptionalInt(
        JsonElement element,
        string name,
        int minimum,
        int maximum)
    {
        // Absent or null means "not sent"; a string or a number outside the range is still an
        // error.
        if (!element.TryGetProperty(name, out var value) || value.ValueKind == JsonValueKind.Null)
        {
            return null;
        }
        if (value.ValueKind != JsonValueKind.Number
            || !value.TryGetInt32(out var integer)
            || integer < minimum
            || integer > maximum)
        {
            throw ContractError();
        }
        return integer;
    }

    private static DateTimeOffset RequiredTimestamp(JsonElement element, string name)
    {
        // The timestamp string is parsed with the invariant culture and RoundtripKind, and it is
        // limited to 64 characters.
        if (!DateTimeOffset.TryParse(
            RequiredString(element, name, 64),
            CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind,
            out var value))
        {
            throw ContractError();
        }
        return value;
    }

    private static DateTimeOffset? OptionalTimestamp(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var value) || value.ValueKind == JsonValueKind.Null)
        {
            return null;
        }
        return RequiredTimestamp(element, name);
    }

    private static string RequiredHash(JsonElement element, string name)
    {
        // The value is lowercased before checking, so uppercase hex is accepted but always stored
        // in lowercase.
        var value = RequiredString(element, name, 64).ToLowerInvariant();
        // Exactly 64 hex digits are required, which is the hex length of a 32-byte SHA-256 digest.
        if (value.Length != 64 || value.Any(character => !char.IsAsciiHexDigit(character)))
        {
            throw ContractError();
        }
        return value;
    }

    private static void ValidateId(Guid id)
    {
        if (id == Guid.Empty)
        {
            // Caller-supplied ids fail as a draft error, not as invalid_support_response, because
            // no request has been made yet.
            throw new SupportDraftException("support_ticket_invalid");
        }
    }

    /// <summary>
    /// A new exception is built on each call; it shares its code with ParseJson's malformed-JSON
    /// error.
    /// </summary>
    private static LauncherApiException ContractError() => new("invalid_support_response");

    [GeneratedRegex(
        @"\Atickets/[0-9a-f]{8}-[0-9a-f]{4}-[1-5][0-9a-f]{3}-[89ab][0-9a-f]{3}-[0-9a-f]{12}/messages/[1-9][0-9]*/attachments/[01]\z",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex DownloadPath();
}

public sealed record SupportAttachmentSelection(
    string Path,
    string FileName,
    string ContentType,
    long SizeBytes,
    string Sha256)
{
    /// <summary>
    /// 5 * 1024 * 1024 = 5,242,880 bytes, the per-file limit shared by uploads, downloads and
    /// parsed attachment sizes.
    /// </summary>
    public const long MaximumBytes = 5242880;

    /// <summary>
    /// Extension lookup ignores case, so ".PNG" maps to "image/png"; any extension not listed is
    /// refused.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Types =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [".jpg"] = "image/jpeg",
            [".jpeg"] = "image/jpeg",
            [".png"] = "image/png",
            [".zip"] = "application/zip",
            [".rar"] = "application/vnd.rar",
            [".txt"] = "text/plain",
            [".log"] = "text/plain",
            [".json"] = "application/json"
        };

    /// <summary>
    /// Reads the file as it is now: full path, name, content type from the extension, size and
    /// lowercase SHA-256. An unlisted extension or a file over MaximumBytes is refused.
    /// </summary>
    public static SupportAttachmentSelection FromPath(string path)
    {
        // The path is made absolute, so the stored Path does not depend on the current directory
        // later; FileInfo.Extension keeps the dot, and a file without an extension yields an empty
        // string that no entry matches.
        var file = new FileInfo(System.IO.Path.GetFullPath(path));
        if (!Types.TryGetValue(file.Extension, out var contentType))
        {
            throw new SupportDraftException("support_attachment_type");
        }
        // FileShare.Read lets others read the file but not write to it while it is open, so the
        // size and hash below describe the same bytes.
        using var stream = new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The size is checked before hashing, so an oversized file is never read.
        if (stream.Length > MaximumBytes)
        {
            throw new SupportDraftException("support_attachment_size");
        }
        // The hash covers the whole stream from its start and is stored as lowercase hex, the form
        // DownloadAttachmentAsync compares against.
        var sha256 = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
        return new SupportAttachmentSelection(file.FullName, file.Name, contentType, stream.Length, sha256);
    }
}
