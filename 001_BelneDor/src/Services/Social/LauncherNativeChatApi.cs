/*
 * Wraps the community chat HTTP API for the launcher: it lists members and conversations, pages
 * messages, sends text, sticker and media messages, marks reads, reports typing and downloads
 * attachments. Each public method checks its arguments, builds a relative path and optional UTF-8
 * JSON body, and sends it through the injected transport; media goes through the multipart
 * transport instead. ParseResponse turns every reply into a JsonDocument, rejecting malformed
 * JSON, duplicate keys and non-2xx statuses. A family of small static readers then pulls typed
 * values out of the `data` envelope. Any shape, range or consistency violation throws an
 * `invalid_chat_contract` LauncherApiException.
 */
using BelneDor.Services.Api;
using System.Globalization;
using System.Net;
using System.Text.Json;

namespace BelneDor.Services.Social;

/// <summary>
/// Implements three chat interfaces over one transport, so one instance serves directory,
/// messaging, attachment and delivery callers.
/// </summary>
public sealed class LauncherNativeChatApi : ILauncherNativeChatApi, ILauncherChatAttachmentApi, ILauncherChatDeliveryApi
{
    /// <summary>
    /// Cap passed to every transport call on how many response bytes will be read, both for JSON
    /// and for multipart replies.
    /// </summary>
    private const int MaximumResponseBytes = 2 * 1024 * 1024;
    /// <summary>
    /// Per-kind upload limits that SendMediaAsync checks against the file length and hands to the
    /// multipart transport. VideoMaximumBytes also bounds the size_bytes of every parsed
    /// attachment.
    /// </summary>
    internal const long ImageMaximumBytes = 12L * 1024 * 1024;
    internal const long VideoMaximumBytes = 100L * 1024 * 1024;
    internal const long VoiceMaximumBytes = 20L * 1024 * 1024;
    private readonly ILauncherApiTransport _transport;
    /// <summary>
    /// Set only when the transport also implements the multipart interface; while it is null, media
    /// sends throw chat_media_unavailable.
    /// </summary>
    private readonly ILauncherMultipartApiTransport? _multipart;
    /// <summary>
    /// Set only when the transport also implements attachment downloads; while it is null,
    /// DownloadAttachmentAsync throws chat_attachment_unavailable.
    /// </summary>
    private readonly ILauncherChatAttachmentTransport? _attachments;
    public LauncherNativeChatApi(ILauncherApiTransport transport)
    {
        // The optional capabilities are found by casting this one transport, so a caller enables
        // media or downloads by passing a transport that implements those interfaces.
        _transport = transport ?? throw new ArgumentNullException(nameof(transport));
        _multipart = transport as ILauncherMultipartApiTransport;
        _attachments = transport as ILauncherChatAttachmentTransport;
    }
    public async Task<LauncherChatDirectoryPage> GetMembersAsync(
        int page, int limit, string? query, string accessToken, CancellationToken cancellationToken)
    {
        // Both page and limit are checked before any request: page must be 1–100 and limit 10–100.
        // For example, limit 5 fails here and never reaches the server.
        if (page < 1 || page > 100 || limit is < 10 or > 100)
        {
            throw new LauncherApiException("invalid_chat_directory_query");
        }
        // A null query becomes empty. After trimming it may be at most 64 characters and must
        // contain no control or bidirectional formatting characters.
        string boundedQuery = (query ?? string.Empty).Trim();
        if (boundedQuery.Length > 64 || boundedQuery.Any(IsUnsafeText))
        {
            throw new LauncherApiException("invalid_chat_directory_query");
        }
        string path = $"community/members?page={page.ToString(CultureInfo.InvariantCulture)}&limit={
            limit.ToString(CultureInfo.InvariantCulture)}";
        // An empty query adds no q parameter at all, so the server gets an unfiltered listing.
        if (boundedQuery.Length > 0)
        {
            path += "&q=" + Uri.EscapeDataString(boundedQuery);
        }
        using JsonDocument document = await SendAsync(
            HttpMethod.Get, path, null, accessToken, cancellationToken).ConfigureAwait(false);
        JsonElement data = DataObject(document.RootElement);
        // The members array may not be longer than the limit that was requested.
        JsonElement values = Array(data, "members", limit);
        List<LauncherChatMember> members = new(values.GetArrayLength());
        HashSet<Guid> seen = new();
        foreach (JsonElement item in values.EnumerateArray())
        {
            // Directory entries must carry can_message; conversation members parsed elsewhere
            // default it to true.
            LauncherChatMember member = ParseMember(item, requireDirectoryFields: true);
            // A public id that appears twice in one page is treated as a contract violation rather
            // than silently dropped.
            if (!seen.Add(member.PublicId))
            {
                throw ContractError();
            }
            members.Add(member);
        }
        // The server must echo the requested page.
        int responsePage = Int32(data, "page", 1, 100);
        bool onlineAvailable = Boolean(data, "online_available");
        int? onlineCount = OptionalInt32(data, "online_count", 0, 10_000_000);
        // online_count must be present exactly when online_available is true. For example,
        // available=false with a count of 12 is rejected, and so is available=true with a missing
        // count.
        if (responsePage != page || onlineAvailable != onlineCount.HasValue)
        {
            throw ContractError();
        }
        return new LauncherChatDirectoryPage(
            members,
            responsePage,
            Boolean(data, "has_more"),
            onlineAvailable,
            onlineCount);
    }

    public async Task<LauncherChatCapabilities> GetCapabilitiesAsync(
        string accessToken,
        CancellationToken cancellationToken)
    {
        using JsonDocument document = await SendAsync(
            HttpMethod.Get,
            "community/chat/capabilities",
            null,
            accessToken,
            cancellationToken).ConfigureAwait(false);

        JsonElement data = DataObject(document.RootElement);
        // Both sub-objects are required. OptionalObject returns null for a missing or null value,
        // and that is turned into a contract error here.
        JsonElement documents = OptionalObject(data, "documents") ?? throw ContractError();
        JsonElement delivery = OptionalObject(data, "delivery") ?? throw ContractError();
        // The client accepts only one exact capability shape: formats must be ["txt","csv","pdf"]
        // in that order, max_bytes must be exactly 8 MiB, and the delivery id field must be named
        // client_request_id. Any other shape is rejected instead of being adapted to.
        JsonElement formats = Array(documents, "formats", 3);
        if (
            formats.GetArrayLength() != 3
            || !formats.EnumerateArray()
                .Select(value => value.ValueKind == JsonValueKind.String ? value.GetString() : null)
                .SequenceEqual(["txt", "csv", "pdf"], StringComparer.Ordinal)
            || Int64(documents, "max_bytes", 1, 8L * 1024 * 1024)
                != 8L * 1024 * 1024
            || String(delivery, "request_id_field", 64) != "client_request_id")
        {
            throw ContractError();
        }

        // Only the two flags vary; the rest of the reply has already been pinned to fixed values
        // above.
        return new LauncherChatCapabilities(
            Boolean(documents, "enabled"),
            Boolean(delivery, "idempotent_requests"));
    }

    public async Task<LauncherChatMessage> SendOutgoingAsync(
        ChatOutgoingRequest outgoing,
        string? materializedPayload,
        string accessToken,
        CancellationToken cancellationToken)
    {
        // The request and the token are both validated before any branch. The multipart path does
        // not go through SendAsync, so this is its only token check.
        outgoing.Validate();
        LauncherAuthTokens.ValidateToken(accessToken, "psp_at_", "access");
        string path = $"community/chat/conversations/{outgoing.ConversationId:D}/messages";
        LauncherChatMessage message;

        if (!outgoing.HasFile)
        {
            // The `(object)` cast gives both anonymous types a common type for the conditional.
            // Every kind other than sticker is sent as a plain text body, and both shapes carry
            // the request id in canonical D form.
            byte[] payload = JsonSerializer.SerializeToUtf8Bytes(
                outgoing.Kind == "sticker"
                    ? new
                    {
                        kind = "sticker",
                        sticker_pack = outgoing.StickerPack,
                        sticker_id = outgoing.StickerId,
                        client_request_id = outgoing.RequestId.ToString("D")
                    }
                    : (object)new
                    {
                        // On this branch the body is sent as is; it is not trimmed or checked
                        // again here.
                        body = outgoing.Body,
                        client_request_id = outgoing.RequestId.ToString("D")
                    });
            using JsonDocument textDocument = await SendAsync(
                HttpMethod.Post, path, payload, accessToken, cancellationToken).ConfigureAwait(false);
            message = ParseMessage(DataObject(textDocument.RootElement));
        }
        else
        {
            // A file message needs both a multipart-capable transport and a local path to the
            // materialized file; if either is missing, it fails before any upload.
            if (_multipart is null || materializedPayload is null)
            {
                throw new LauncherApiException("chat_media_unavailable");
            }

            Dictionary<string, string> fields = new(StringComparer.Ordinal)
            {
                ["kind"] = outgoing.Kind,
                ["client_request_id"] = outgoing.RequestId.ToString("D")
            };
            // An empty body is left out of the form fields rather than sent as an empty string.
            if (outgoing.Body.Length > 0)
            {
                fields["body"] = outgoing.Body;
            }
            if (outgoing.Kind == "voice")
            {
                // The null-forgiving `.Value` throws InvalidOperationException if a voice request
                // reaches this point without a duration.
                fields["duration_ms"] = outgoing.DurationMs!.Value
                    .ToString(CultureInfo.InvariantCulture);
                int[]? waveform = outgoing.Waveform;
                // A waveform is sent only when it has at least 8 samples; shorter ones are dropped
                // without an error.
                if (waveform is { Length: >= 8 })
                {
                    fields["waveform_json"] = JsonSerializer.Serialize(outgoing.Waveform);
                }
            }

            // The file part carries the declared size, the SHA-256 and the per-kind maximum from
            // the request, together with the absolute form of the materialized path.
            LauncherApiResponse response = await _multipart.SendMultipartAsync(
                HttpMethod.Post,
                path,
                fields,
                [new LauncherMultipartFile(
                    "media",
                    outgoing.FileName,
                    outgoing.MimeType,
                    Path.GetFullPath(materializedPayload),
                    outgoing.SizeBytes,
                    outgoing.Sha256,
                    ChatOutgoingRequest.MaximumBytes(outgoing.Kind))],
                accessToken,
                MaximumResponseBytes,
                cancellationToken).ConfigureAwait(false);
            using JsonDocument mediaDocument = ParseResponse(response);
            message = ParseMessage(DataObject(mediaDocument.RootElement));
        }

        // The returned message is accepted as a delivery receipt only if it echoes this request
        // id, is marked as owned by the viewer and names the request's owner as sender. A reply
        // without client_request_id parses as null and fails this check.
        if (message.ClientRequestId != outgoing.RequestId || !message.ViewerOwns
            || message.SenderPublicId != outgoing.OwnerId)
        {
            throw new LauncherApiException("invalid_chat_delivery_receipt");
        }
        return message;
    }
    public async Task<IReadOnlyList<LauncherChatConversation>> GetConversationsAsync(
        string accessToken, CancellationToken cancellationToken)
    {
        using JsonDocument document = await SendAsync(
            HttpMethod.Get, "community/chat/conversations", null,
            accessToken, cancellationToken).ConfigureAwait(false);
        // At most 500 conversations are accepted in one listing, and duplicate ids make the whole
        // list invalid.
        JsonElement values = DataArray(document.RootElement, 500);
        List<LauncherChatConversation> conversations = new(values.GetArrayLength());
        HashSet<Guid> seen = new();
        foreach (JsonElement item in values.EnumerateArray())
        {
            LauncherChatConversation conversation = ParseConversation(item);
            if (!seen.Add(conversation.Id))
            {
                throw ContractError();
            }
            conversations.Add(conversation);
        }
        return conversations;
    }

    public async Task<LauncherChatConversation> GetConversationAsync(
        Guid conversationId, string accessToken, CancellationToken cancellationToken)
    {
        // An empty Guid is rejected locally with a method-specific code before any request is
        // made.
        ValidateId(conversationId, "invalid_chat_conversation_id");
        using JsonDocument document = await SendAsync(
            HttpMethod.Get, $"community/chat/conversations/{conversationId:D}",
            null, accessToken, cancellationToken).ConfigureAwait(false);
        LauncherChatConversation conversation = ParseConversation(DataObject(document.RootElement));
        // A reply for a different conversation id is rejected instead of being returned to the
        // caller.
        return conversation.Id == conversationId ? conversation : throw ContractError();
    }
    public async Task<LauncherChatConversation> OpenDirectAsync(
        Guid publicId, string accessToken, CancellationToken cancellationToken)
    {
        ValidateId(publicId, "invalid_chat_member_id");
        // The Guid serializes in its default hyphenated form under public_id.
        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(new { public_id = publicId });
        using JsonDocument document = await SendAsync(
            HttpMethod.Post, "community/chat/direct", payload,
            accessToken, cancellationToken).ConfigureAwait(false);
        LauncherChatConversation conversation = ParseConversation(DataObject(document.RootElement));
        // The server may return an existing or a new conversation; the client requires only that
        // it is direct and includes the requested member.
        if (conversation.Kind != "direct"
            || !conversation.Members.Any(member => member.PublicId == publicId))
        {
            throw ContractError();
        }
        return conversation;
    }
    public async Task<LauncherChatMessagePage> GetMessagesAsync(
        Guid conversationId,
        int limit,
        string? before,
        string accessToken,
        CancellationToken cancellationToken)
    {
        ValidateId(conversationId, "invalid_chat_conversation_id");
        if (limit is < 1 or > 100)
        {
            throw new LauncherApiException("invalid_chat_message_limit");
        }
        // A blank or null cursor means the first page. Otherwise it is trimmed and limited to 256
        // ASCII letters, digits, '-' and '_'. For example, "abc 123" fails because of the space.
        string? cursor = string.IsNullOrWhiteSpace(before) ? null : before.Trim();
        if (cursor is not null && (cursor.Length > 256
            || cursor.Any(character => !char.IsAsciiLetterOrDigit(character)
                && character is not '-' and not '_')))
        {
            throw new LauncherApiException("invalid_chat_message_cursor");
        }
        string path = $"community/chat/conversations/{conversationId:D}/messages?limit={
            limit.ToString(CultureInfo.InvariantCulture)}&mark_read=0";
        if (cursor is not null)
        {
            path += "&before=" + Uri.EscapeDataString(cursor);
        }

        using JsonDocument document = await SendAsync(
            HttpMethod.Get,
            path,
            null,
            accessToken,
            cancellationToken).ConfigureAwait(false);

        JsonElement data = DataObject(document.RootElement);
        // The server may return fewer messages than the limit, but never more.
        JsonElement values = Array(data, "messages", limit);
        List<LauncherChatMessage> messages = new(values.GetArrayLength());
        HashSet<Guid> seen = new();
        foreach (JsonElement item in values.EnumerateArray())
        {
            LauncherChatMessage message = ParseMessage(item);
            if (!seen.Add(message.Id))
            {
                throw ContractError();
            }
            messages.Add(message);
        }
        bool hasMore = Boolean(data, "has_more");
        string? nextBefore = OptionalString(data, "next_before", 256);
        // has_more and next_before must agree. Because OptionalString turns an empty string into
        // null, has_more=true with next_before "" is rejected. The returned cursor must use the
        // same character set the client accepts as input.
        if (hasMore != (nextBefore is not null)
            || nextBefore?.Any(character => !char.IsAsciiLetterOrDigit(character)
                    && character is not '-' and not '_') == true)
        {
            throw ContractError();
        }
        // Typers and history generation default to an empty list and to 0 when the server omits
        // them.
        return new LauncherChatMessagePage(
            messages, nextBefore, hasMore, ParseTypers(data),
            HistoryGeneration(data));
    }

    public async Task<LauncherChatReadReceipt> MarkReadAsync(
        Guid conversationId,
        Guid messageId,
        string accessToken,
        CancellationToken cancellationToken)
    {
        ValidateId(conversationId, "invalid_chat_conversation_id");
        ValidateId(messageId, "invalid_chat_message_id");

        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(new { message_id = messageId });
        using JsonDocument document = await SendAsync(
            HttpMethod.Post,
            $"community/chat/conversations/{conversationId:D}/read",
            payload,
            accessToken,
            cancellationToken).ConfigureAwait(false);

        JsonElement data = DataObject(document.RootElement);
        // Any reply other than read=true is a contract error, so a returned receipt always has
        // Read set.
        if (!Boolean(data, "read"))
        {
            throw ContractError();
        }
        // unread_count is required and must be within 0–1,000,000.
        return new LauncherChatReadReceipt(true, Int32(data, "unread_count", 0, 1_000_000));
    }

    public async Task SetTypingAsync(
        Guid conversationId,
        bool typing,
        string accessToken,
        CancellationToken cancellationToken)
    {
        ValidateId(conversationId, "invalid_chat_conversation_id");
        using JsonDocument document = await SendAsync(
            HttpMethod.Put,
            $"community/chat/conversations/{conversationId:D}/typing",
            JsonSerializer.SerializeToUtf8Bytes(new { typing }),
            accessToken,
            cancellationToken).ConfigureAwait(false);
        JsonElement data = DataObject(document.RootElement);
        // The server must echo the requested typing state and report an expiry of exactly 8
        // seconds. Values from 1 to 30 pass the range check but still fail unless they equal 8.
        if (Boolean(data, "typing") != typing
            || Int32(data, "expires_in_seconds", 1, 30) != 8)
        {
            throw ContractError();
        }
    }

    /// <summary>
    /// A missing typers property yields an empty list. A non-array or more than 64 entries is a
    /// contract error.
    /// </summary>
    private static IReadOnlyList<LauncherChatTyper> ParseTypers(JsonElement data)
    {
        if (!data.TryGetProperty("typers", out JsonElement values))
        {
            return [];
        }
        if (values.ValueKind != JsonValueKind.Array || values.GetArrayLength() > 64)
        {
            throw ContractError();
        }
        List<LauncherChatTyper> typers = [];
        HashSet<Guid> seen = [];
        foreach (JsonElement item in values.EnumerateArray())
        {
            Guid publicId = Guid(item, "public_id");
            Uri profileUrl = AbsoluteUri(item, "profile_url");
            Uri? avatarUrl = OptionalAbsoluteUri(item, "avatar_url");
            // Each typer must be unique, and its profile URL must be same-origin with no query or
            // fragment under /community/members/. These are the same rules ParseMember applies,
            // and its avatar must also pass the profile-asset check.
            if (!seen.Add(publicId) || !SocialUriPolicy.IsSameOrigin(profileUrl)
                || !string.IsNullOrEmpty(profileUrl.Query)
                || !string.IsNullOrEmpty(profileUrl.Fragment)
                || !profileUrl.AbsolutePath.StartsWith(
                    "/community/members/", StringComparison.Ordinal)
                || !SocialUriPolicy.IsSafeProfileAsset(avatarUrl))
            {
                throw ContractError();
            }
            typers.Add(new LauncherChatTyper(
                publicId,
                DisplayString(item, "display_name", 120),
                SocialUriPolicy.WindowsProfileAsset(avatarUrl),
                profileUrl));
        }
        return typers;
    }

    public async Task<LauncherChatMessage> SendMessageAsync(
        Guid conversationId, string body, string accessToken, CancellationToken cancellationToken)
    {
        ValidateId(conversationId, "invalid_chat_conversation_id");
        // Null becomes empty and the text is trimmed before the 1–2000 length check, so a body of
        // only spaces is rejected as empty.
        string normalized = (body ?? string.Empty).Trim();
        if (normalized.Length is < 1 or > 2000 || normalized.Any(IsUnsafeText))
        {
            throw new LauncherApiException("invalid_chat_message");
        }
        using JsonDocument document = await SendAsync(
            HttpMethod.Post, $"community/chat/conversations/{conversationId:D}/messages",
            JsonSerializer.SerializeToUtf8Bytes(new { body = normalized }),
            accessToken, cancellationToken).ConfigureAwait(false);
        // Unlike SendOutgoingAsync, this sends no client_request_id and does not check the
        // returned message against the sender.
        return ParseMessage(DataObject(document.RootElement));
    }

    public async Task<LauncherChatMessage> SendStickerAsync(
        Guid conversationId,
        string pack,
        string sticker,
        string accessToken,
        CancellationToken cancellationToken)
    {
        ValidateId(conversationId, "invalid_chat_conversation_id");
        // Pack and sticker id must each be 1–32 characters of lowercase ASCII letters, digits or
        // '-'.
        ValidateStickerToken(pack);
        ValidateStickerToken(sticker);
        using JsonDocument document = await SendAsync(
            HttpMethod.Post,
            $"community/chat/conversations/{conversationId:D}/messages",
            JsonSerializer.SerializeToUtf8Bytes(
                new { kind = "sticker", sticker_pack = pack, sticker_id = sticker }),
            accessToken,
            cancellationToken).ConfigureAwait(false);
        return ParseMessage(DataObject(document.RootElement));
    }
    public async Task<LauncherChatMessage> SendMediaAsync(
        Guid conversationId,
        string kind,
        string path,
        string caption,
        int? durationMs,
        IReadOnlyList<int>? waveform,
        string accessToken,
        CancellationToken cancellationToken)
    {
        ValidateId(conversationId, "invalid_chat_conversation_id");
        // Unknown kinds and a transport without multipart support both report
        // chat_media_unavailable.
        if (kind is not ("image" or "video" or "voice") || _multipart is null)
        {
            throw new LauncherApiException("chat_media_unavailable");
        }
        // The path is resolved to an absolute path once, and that same path is used for the size
        // check, the hash and the upload.
        string fullPath = Path.GetFullPath(path);
        FileInfo file = new(fullPath);
        long maxBytes = kind switch
        {
            "image" => ImageMaximumBytes,
            "video" => VideoMaximumBytes,
            "voice" => VoiceMaximumBytes,
            _ => throw new LauncherApiException("chat_media_unavailable")
        };
        // The file must exist and hold between 1 byte and the limit for its kind. For example, a
        // 15 MiB image fails the 12 MiB limit, but the same file would pass as a 100 MiB video.
        if (!file.Exists || file.Length < 1 || file.Length > maxBytes)
        {
            throw new LauncherApiException("invalid_chat_media");
        }
        // The MIME type comes only from the lowercased extension and the kind. For example,
        // "clip.WEBM" becomes video/webm when sent as video and audio/webm when sent as voice,
        // while ".gif" is rejected for every kind.
        string extension = file.Extension.ToLowerInvariant();
        string mimeType = kind switch
        {
            "image" when extension is ".jpg" or ".jpeg" => "image/jpeg",
            "image" when extension == ".png" => "image/png",
            "image" when extension == ".webp" => "image/webp",
            "video" when extension == ".mp4" => "video/mp4",
            "video" when extension == ".webm" => "video/webm",
            "voice" when extension == ".wav" => "audio/wav",
            "voice" when extension == ".webm" => "audio/webm",
            "voice" when extension == ".ogg" => "audio/ogg",
            "voice" when extension == ".mp3" => "audio/mpeg",
            "voice" when extension == ".m4a" => "audio/mp4",
            _ => throw new LauncherApiException("invalid_chat_media")
        };

        // The caption follows the same text rules as SendMessageAsync, except that it may be
        // empty.
        string normalizedCaption = (caption ?? string.Empty).Trim();
        if (normalizedCaption.Length > 2000 || normalizedCaption.Any(IsUnsafeText))
        {
            throw new LauncherApiException("invalid_chat_message");
        }
        Dictionary<string, string> fields = new(StringComparer.Ordinal)
        {
            ["kind"] = kind
        };
        if (normalizedCaption.Length > 0)
        {
            fields["body"] = normalizedCaption;
        }
        if (kind == "voice")
        {
            // A null duration fails the `not >= 250` arm, so voice needs a duration from 250 ms to
            // 600,000 ms.
            if (durationMs is not >= 250 or > 600_000)
            {
                throw new LauncherApiException("invalid_chat_voice");
            }
            fields["duration_ms"] = durationMs.Value.ToString(CultureInfo.InvariantCulture);
            // Only the first 64 samples are kept, and each is clamped to 0–100. For example, [-5,
            // 120, 40] becomes [0, 100, 40]. The result is sent only if at least 8 samples remain.
            int[] safeWaveform = (waveform ?? [])
                .Take(64)
                .Select(value => Math.Clamp(value, 0, 100))
                .ToArray();
            if (safeWaveform.Length >= 8)
            {
                fields["waveform_json"] = JsonSerializer.Serialize(safeWaveform);
            }
        }

        string sha256;
        // FileShare.Read lets other readers open the file but blocks writers while it is being
        // hashed.
        using (FileStream stream = new(
            fullPath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read))
        {
            // The digest is sent as lowercase hexadecimal, 64 characters for SHA-256.
            sha256 = Convert.ToHexString(System.Security.Cryptography.SHA256
                .HashData(stream)).ToLowerInvariant();
        }

        using JsonDocument document = ParseResponse(await _multipart.SendMultipartAsync(
            HttpMethod.Post,
            $"community/chat/conversations/{conversationId:D}/messages",
            fields,
            new[] { new LauncherMultipartFile("media", file.Name, mimeType, fullPath, file.Length, sha256, maxBytes) },
            accessToken,
            MaximumResponseBytes,
            cancellationToken).ConfigureAwait(false));
        // Media replies are parsed as messages without the receipt check that SendOutgoingAsync
        // applies.
        return ParseMessage(DataObject(document.RootElement));
    }
    /// <summary>
    /// This is not async: it validates synchronously, so bad arguments throw before a Task exists,
    /// and then it returns the transport's download task directly.
    /// </summary>
    public Task DownloadAttachmentAsync(
        LauncherChatAttachment attachment, string destinationPath, string accessToken,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(attachment);
        LauncherAuthTokens.ValidateToken(accessToken, "psp_at_", "access");
        // The attachment URI must pass the chat-attachment policy, and the destination must be a
        // fully qualified path.
        if (_attachments is null || !SocialUriPolicy.IsSafeChatAttachment(attachment.ContentUri)
            || string.IsNullOrWhiteSpace(destinationPath)
            || !Path.IsPathFullyQualified(destinationPath))
        {
            throw new LauncherApiException("chat_attachment_unavailable");
        }
        // Documents get extra checks: both the server's download name and the local file name must
        // suit the declared MIME type, and the size must be 1 byte to 8 MiB.
        if (attachment.Kind == "document")
        {
            ChatDocumentPolicy.ValidateName(
                attachment.DownloadName ?? string.Empty, attachment.MimeType);
            ChatDocumentPolicy.ValidateName(
                Path.GetFileName(destinationPath), attachment.MimeType);
            if (attachment.SizeBytes is < 1 or > 8L * 1024 * 1024)
            {
                throw ContractError();
            }
        }
        // Content URLs must live under /api/v1/. That prefix is removed, so "/api/v1/a/b" becomes
        // "a/b", because the transport expects paths relative to the API root.
        if (!attachment.ContentUri.AbsolutePath.StartsWith(
                "/api/v1/", StringComparison.Ordinal))
        {
            throw new LauncherApiException("invalid_chat_attachment");
        }
        string relativePath = attachment.ContentUri.AbsolutePath["/api/v1/".Length..];
        return _attachments.DownloadChatAttachmentAsync(
            relativePath,
            accessToken,
            attachment.MimeType,
            attachment.SizeBytes,
            Path.GetFullPath(destinationPath),
            cancellationToken);
    }

    /// <summary>
    /// The body is parsed as strict JSON before the status is examined. A non-JSON error body
    /// surfaces as chat_api_rejected (auth_required for 401) without a server code. On success the
    /// caller owns and must dispose the returned document; on failure it is disposed here.
    /// </summary>
    private async Task<JsonDocument> SendAsync(
        HttpMethod method,
        string path,
        byte[]? body,
        string accessToken,
        CancellationToken cancellationToken)
    {
        // The token is checked here, before any network call, for every JSON request.
        LauncherAuthTokens.ValidateToken(accessToken, "psp_at_", "access");
        return ParseResponse(await _transport.SendAsync(
            method,
            path,
            body,
            accessToken,
            MaximumResponseBytes,
            cancellationToken).ConfigureAwait(false));
    }

    private static LauncherChatConversation ParseConversation(JsonElement item)
    {
        // Only direct, group and lobby conversations are accepted; any other kind is a contract
        // error.
        string kind = String(item, "kind", 16);
        if (kind is not ("direct" or "group" or "lobby"))
        {
            throw ContractError();
        }
        JsonElement values = Array(item, "members", 64);
        List<LauncherChatMember> members = new(values.GetArrayLength());
        HashSet<Guid> seen = [];
        foreach (JsonElement value in values.EnumerateArray())
        {
            LauncherChatMember member = ParseMember(value, requireDirectoryFields: false);
            if (!seen.Add(member.PublicId))
            {
                throw ContractError();
            }
            members.Add(member);
        }
        // A conversation needs at least one member, and exactly one of them must be the viewer.
        // Zero or two self entries are both rejected.
        if (members.Count == 0 || members.Count(member => member.ViewerIsSelf) is not 1)
        {
            throw ContractError();
        }
        // Defaults for omitted fields: unread 0, can_manage false, and can_send true unless the
        // viewer's own member entry is silenced. HistoryGeneration falls back to 0.
        return new LauncherChatConversation(
            Guid(item, "id"),
            kind,
            String(item, "name", 120),
            Boolean(item, "notifications_muted"),
            members,
            OptionalObject(item, "last_message") is { } last ? ParseMessage(last) : null,
            OptionalInt32(item, "unread_count", 0, 1_000_000) ?? 0,
            OptionalBoolean(item, "can_manage") is true,
            OptionalBoolean(item, "can_send") ?? !members.Any(
                member => member.ViewerIsSelf && member.Silenced),
            HistoryGeneration(item));
    }

    private static LauncherChatMember ParseMember(JsonElement item, bool requireDirectoryFields)
    {
        // A missing or empty presence counts as offline; any value outside the five known states
        // is rejected.
        string presence = OptionalString(item, "presence", 16) ?? "offline";
        if (presence is not ("offline" or "online" or "away" or "in_game" or "in_voice"))
        {
            throw ContractError();
        }
        Uri profileUrl = AbsoluteUri(item, "profile_url");
        // Profile links must be same-origin member pages with no query or fragment.
        if (!SocialUriPolicy.IsSameOrigin(profileUrl) || profileUrl.Query.Length > 0
            || profileUrl.Fragment.Length > 0
            || !profileUrl.AbsolutePath.StartsWith("/community/members/", StringComparison.Ordinal))
        {
            throw ContractError();
        }
        Uri? avatarUrl = OptionalAbsoluteUri(item, "avatar_url");
        if (avatarUrl is not null && !SocialUriPolicy.IsSafeProfileAsset(avatarUrl))
        {
            throw ContractError();
        }
        bool presenceHidden = OptionalBoolean(item, "presence_hidden") is true;
        // The game slug is validated even when it will later be discarded.
        string? gameSlug = OptionalString(item, "current_game_slug", 64);
        if (gameSlug is not null && !SocialPresenceDisplay.IsSafeGameSlug(gameSlug))
        {
            throw ContractError();
        }
        string? gameName = OptionalString(item, "current_game_name", 120);
        // Game details are exposed only while the member is in_game and has not hidden presence;
        // otherwise both are null.
        bool sharedPresence = presence is "in_game" && !presenceHidden;
        return new LauncherChatMember(
            Guid(item, "public_id"),
            Username(item, "username"),
            DisplayString(item, "display_name", 120),
            SocialUriPolicy.WindowsProfileAsset(avatarUrl),
            profileUrl,
            presence,
            OptionalBoolean(item, "launcher_online") ?? presence is "in_game",
            requireDirectoryFields ? Boolean(item, "can_message") : true,
            OptionalBoolean(item, "viewer_is_self") is true,
            presenceHidden,
            OptionalBadges(item),
            OptionalBoolean(item, "silenced") is true,
            sharedPresence ? gameSlug : null,
            sharedPresence ? gameName : null);
    }

    private static LauncherChatMessage ParseMessage(JsonElement item)
    {
        // The kind must be one of seven known message kinds.
        string kind = String(item, "kind", 16);
        if (kind is not ("text" or "system" or "image" or "video" or "voice" or "sticker"
            or "document"))
        {
            throw ContractError();
        }
        bool deleted = Boolean(item, "deleted");
        string? body = OptionalDisplayString(item, "body", 2000);
        // Only live text messages need a non-blank body. Deleted messages and other kinds may have
        // none.
        if (kind == "text" && !deleted && string.IsNullOrWhiteSpace(body))
        {
            throw ContractError();
        }
        JsonElement? sender = OptionalObject(item, "sender");
        Guid? senderPublicId = sender is null ? null : Guid(sender.Value, "public_id");
        string? senderUsername = sender is null ? null : Username(sender.Value, "username");
        string? senderDisplayName = sender is null ? null : DisplayString(sender.Value, "display_name", 120);
        // Every non-system message needs a sender object with a public id.
        if (kind != "system" && senderPublicId is null)
        {
            throw ContractError();
        }
        bool viewerOwns = Boolean(item, "viewer_owns");
        string? receiptStatus = OptionalString(item, "receipt_status", 16);
        if (receiptStatus is not (null or "sent" or "read"))
        {
            throw ContractError();
        }
        int readByCount = OptionalInt32(item, "read_by_count", 0, 64) ?? 0;
        int recipientCount = OptionalInt32(item, "recipient_count", 0, 64) ?? 0;
        // Receipt data may appear only on the viewer's own messages, and read_by_count may not
        // exceed recipient_count. For example, 3 reads out of 2 recipients is rejected.
        if ((!viewerOwns && (receiptStatus is not null || readByCount > 0 || recipientCount > 0))
            || readByCount > recipientCount)
        {
            throw ContractError();
        }
        string? stickerEmoji = null;
        if (kind == "sticker")
        {
            // Stickers need a metadata object with a display-safe emoji of up to 16 characters.
            JsonElement metadata = OptionalObject(item, "metadata")
                ?? throw ContractError();
            stickerEmoji = DisplayString(metadata, "emoji", 16);
        }
        List<LauncherChatAttachment> attachments = [];
        if (item.TryGetProperty("attachments", out JsonElement values))
        {
            // At most 4 attachments are accepted.
            if (values.ValueKind != JsonValueKind.Array || values.GetArrayLength() > 4)
            {
                throw ContractError();
            }
            foreach (JsonElement value in values.EnumerateArray())
            {
                attachments.Add(ParseAttachment(value));
            }
        }
        // A live media or document message must carry exactly one attachment of its own kind.
        // Deleted messages are exempt.
        if (!deleted && kind is "image" or "video" or "voice" or "document"
            && (attachments.Count != 1 || attachments[0].Kind != kind))
        {
            throw ContractError();
        }
        Guid id = Guid(item, "id");
        return new LauncherChatMessage(
            id,
            kind,
            body,
            deleted,
            viewerOwns,
            Timestamp(item, "created_at"),
            senderPublicId,
            senderUsername,
            senderDisplayName,
            receiptStatus,
            readByCount,
            recipientCount,
            stickerEmoji,
            attachments,
            sender is null ? [] : OptionalBadges(sender.Value),
            OptionalBoolean(item, "can_delete") is true,
            OptionalString(item, "client_request_id", 36) is { } clientRequestIdValue
                ? System.Guid.TryParseExact(clientRequestIdValue, "D", out Guid clientRequestId)
                    && clientRequestId != System.Guid.Empty
                    && clientRequestIdValue == clientRequestId.ToString("D")
                    ? clientRequestId : throw ContractError()
                : null);
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Usage", "CA1031:DoNotCatchGeneralExceptionTypes",
        Justification = "Supplementary badge data is optional; invalid badge payloads must not break chat history.")]
    private static IReadOnlyList<SocialBadge> OptionalBadges(JsonElement item)
    {
        if (!item.TryGetProperty("badges", out JsonElement badges)
            || badges.ValueKind != JsonValueKind.Array || badges.GetArrayLength() > 16)
        {
            return [];
        }
        try
        {
            return LauncherSocialApi.ParseBadges(badges);
        }
        catch (LauncherApiException)
        {
            return [];
        }
    }

    private static LauncherChatAttachment ParseAttachment(JsonElement item)
    {
        string kind = String(item, "kind", 12);
        if (kind is not ("image" or "video" or "voice" or "document"))
        {
            throw ContractError();
        }
        string mimeType = String(item, "mime_type", 96);
        // Documents are checked against the document MIME policy. Images and videos need a
        // matching type prefix. Voice needs "audio/" or exactly "video/webm".
        if (kind == "document"
            ? !ChatDocumentPolicy.IsDocumentMime(mimeType)
            : !mimeType.StartsWith(kind == "voice" ? "audio/" : kind + "/", StringComparison.Ordinal)
                && !(kind == "voice" && mimeType == "video/webm"))
        {
            throw ContractError();
        }
        // Every kind is bounded by the 100 MiB video limit here; documents are narrowed to 8 MiB
        // below.
        long size = Int64(item, "size_bytes", 1, VideoMaximumBytes);
        int? duration = OptionalInt32(item, "duration_ms", 250, 600_000);
        List<int> waveform = [];
        if (item.TryGetProperty("waveform", out JsonElement waveformValue))
        {
            if (waveformValue.ValueKind != JsonValueKind.Array || waveformValue.GetArrayLength() > 64)
            {
                throw ContractError();
            }
            foreach (JsonElement sample in waveformValue.EnumerateArray())
            {
                // Samples must be integers from 0 to 100. A fractional value such as 1.5 fails
                // TryGetInt32.
                if (sample.ValueKind != JsonValueKind.Number || !sample.TryGetInt32(out int value) || value is < 0 or > 100)
                {
                    throw ContractError();
                }
                waveform.Add(value);
            }
        }
        Uri contentUrl = AbsoluteUri(item, "content_url");
        if (!SocialUriPolicy.IsSafeChatAttachment(contentUrl))
        {
            throw ContractError();
        }
        string? downloadName = null;
        // Documents need a policy-valid download name and may not carry a duration or a waveform.
        if (kind == "document")
        {
            downloadName = String(item, "download_name", 120);
            ChatDocumentPolicy.ValidateName(downloadName, mimeType);
            if (size > 8L * 1024 * 1024 || duration is not null || waveform.Count != 0)
            {
                throw ContractError();
            }
        }
        return new LauncherChatAttachment(
            Guid(item, "id"),
            kind,
            mimeType,
            size,
            duration,
            waveform,
            contentUrl,
            downloadName);
    }

    /// <summary>
    /// Success replies must wrap their payload as {"data": {...}}; anything else is a contract
    /// error.
    /// </summary>
    private static JsonElement DataObject(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("data", out JsonElement data)
            || data.ValueKind != JsonValueKind.Object)
        {
            throw ContractError();
        }
        return data;
    }

    /// <summary>
    /// Same envelope, but the data must be an array no longer than the given maximum.
    /// </summary>
    private static JsonElement DataArray(JsonElement root, int maximum)
    {
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("data", out JsonElement data)
            || data.ValueKind != JsonValueKind.Array
            || data.GetArrayLength() > maximum)
        {
            throw ContractError();
        }
        return data;
    }

    /// <summary>
    /// The property is required, must be an array and may have at most `maximum` elements; an empty
    /// array passes.
    /// </summary>
    private static JsonElement Array(JsonElement item, string name, int maximum)
    {
        if (!item.TryGetProperty(name, out JsonElement value)
            || value.ValueKind != JsonValueKind.Array || value.GetArrayLength() > maximum)
        {
            throw ContractError();
        }
        return value;
    }

    /// <summary>
    /// A missing or null property gives null. Any other non-object value, such as a string or
    /// array, is a contract error rather than being ignored.
    /// </summary>
    private static JsonElement? OptionalObject(JsonElement item, string name)
    {
        if (!item.TryGetProperty(name, out JsonElement value)
            || value.ValueKind == JsonValueKind.Null)
        {
            return null;
        }
        return value.ValueKind == JsonValueKind.Object ? value : throw ContractError();
    }

    /// <summary>
    /// Usernames must be 3–32 ASCII letters, digits, '.' or '_'.
    /// </summary>
    private static string Username(JsonElement item, string name)
    {
        string value = String(item, name, 32);
        return value.Length >= 3 && value.All(character => char.IsAsciiLetterOrDigit(character)
            || character is '.' or '_')
            ? value : throw ContractError();
    }

    private static string DisplayString(JsonElement item, string name, int maximum)
    {
        return ValidateDisplay(String(item, name, maximum));
    }

    private static string? OptionalDisplayString(JsonElement item, string name, int maximum)
    {
        string? value = OptionalString(item, name, maximum);
        return value is null ? null : ValidateDisplay(value);
    }

    /// <summary>
    /// Rejects control characters and Unicode bidirectional marks, embeddings, overrides and
    /// isolates, which can visually reorder displayed text.
    /// </summary>
    private static string ValidateDisplay(string value)
    {
        return value.Any(IsUnsafeText) ? throw ContractError() : value;
    }

    /// <summary>
    /// Required string: must exist, be a JSON string, be 1 to maximum characters long and contain
    /// no control characters.
    /// </summary>
    private static string String(JsonElement item, string name, int maximum)
    {
        if (!item.TryGetProperty(name, out JsonElement value) || value.ValueKind != JsonValueKind.String)
        {
            throw ContractError();
        }
        string result = value.GetString() ?? string.Empty;
        return result.Length < 1 || result.Length > maximum
            || result.Any(char.IsControl) ? throw ContractError() : result;
    }

    /// <summary>
    /// Missing, null and empty string all give null. A non-string value or an over-long string is a
    /// contract error.
    /// </summary>
    private static string? OptionalString(JsonElement item, string name, int maximum)
    {
        if (!item.TryGetProperty(name, out JsonElement value) || value.ValueKind == JsonValueKind.Null)
        {
            return null;
        }
        if (value.ValueKind != JsonValueKind.String)
        {
            throw ContractError();
        }
        string result = value.GetString() ?? string.Empty;
        return result.Length > maximum || result.Any(char.IsControl)
            ? throw ContractError()
            : result.Length == 0 ? null : result;
    }

    /// <summary>
    /// Explicit null counts as missing, so it fails a required boolean.
    /// </summary>
    private static bool Boolean(JsonElement item, string name)
    {
        return OptionalBoolean(item, name) ?? throw ContractError();
    }

    private static bool? OptionalBoolean(JsonElement item, string name)
    {
        if (!item.TryGetProperty(name, out JsonElement value) || value.ValueKind == JsonValueKind.Null)
        {
            return null;
        }
        return value.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? value.GetBoolean()
            : throw ContractError();
    }

    private static int Int32(JsonElement item, string name, int minimum, int maximum)
    {
        return OptionalInt32(item, name, minimum, maximum) ?? throw ContractError();
    }

    /// <summary>
    /// Unlike OptionalInt32, there is no null case: null, missing, fractional or out-of-range
    /// values all fail.
    /// </summary>
    private static long Int64(JsonElement item, string name, long minimum, long maximum)
    {
        if (!item.TryGetProperty(name, out JsonElement value) || value.ValueKind != JsonValueKind.Number
            || !value.TryGetInt64(out long result) || result < minimum || result > maximum)
        {
            throw ContractError();
        }
        return result;
    }

    /// <summary>
    /// A missing value gives 0. An explicit null, a fractional number or a negative number is a
    /// contract error.
    /// </summary>
    private static long HistoryGeneration(JsonElement item)
    {
        if (!item.TryGetProperty("history_generation", out JsonElement value))
        {
            return 0;
        }
        if (value.ValueKind != JsonValueKind.Number
            || !value.TryGetInt64(out long generation) || generation < 0)
        {
            throw ContractError();
        }
        return generation;
    }

    /// <summary>
    /// Only whole numbers that fit in Int32 and lie within the inclusive range pass. Null and
    /// missing give null.
    /// </summary>
    private static int? OptionalInt32(JsonElement item, string name, int minimum, int maximum)
    {
        if (!item.TryGetProperty(name, out JsonElement value) || value.ValueKind == JsonValueKind.Null)
        {
            return null;
        }
        return value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out int result)
            && result >= minimum && result <= maximum
            ? result
            : throw ContractError();
    }

    /// <summary>
    /// Needs a hyphenated D-format string that is not the empty Guid. Other formats, such as braces
    /// or 32 bare digits, are rejected.
    /// </summary>
    private static Guid Guid(JsonElement item, string name)
    {
        if (!item.TryGetProperty(name, out JsonElement value) || value.ValueKind != JsonValueKind.String
            || !System.Guid.TryParseExact(value.GetString(), "D", out Guid result) || result == System.Guid.Empty)
        {
            throw ContractError();
        }
        return result;
    }

    private static DateTimeOffset Timestamp(JsonElement item, string name)
    {
        // Parsing uses the current culture, because the provider is null. RoundtripKind keeps any
        // offset or 'Z' from the string.
        if (!DateTimeOffset.TryParse(String(item, name, 64), null,
            DateTimeStyles.RoundtripKind, out DateTimeOffset result))
        {
            throw ContractError();
        }
        return result;
    }

    private static Uri AbsoluteUri(JsonElement item, string name)
    {
        return OptionalAbsoluteUri(item, name) ?? throw ContractError();
    }

    private static Uri? OptionalAbsoluteUri(JsonElement item, string name)
    {
        // URLs are read as optional strings of up to 2048 characters and must parse as absolute
        // URIs.
        string? value = OptionalString(item, name, 2048);
        if (value is null)
        {
            return null;
        }
        return Uri.TryCreate(value, UriKind.Absolute, out Uri? uri) ? uri : throw ContractError();
    }

    private static void ValidateId(Guid id, string code)
    {
        if (id == System.Guid.Empty)
        {
            throw new LauncherApiException(code);
        }
    }
    private static void ValidateStickerToken(string value)
    {
        // Lowercase ASCII letters, digits and hyphens only, 1–32 characters long.
        if (string.IsNullOrWhiteSpace(value) || value.Length > 32
            || value.Any(character => character is not (>= 'a' and <= 'z' or >= '0' and <= '9' or '-')))
        {
            throw new LauncherApiException("invalid_chat_sticker");
        }
    }

    /// <summary>
    /// Parses every reply, multipart ones included, with the rules SendAsync describes.
    /// </summary>
    private static JsonDocument ParseResponse(LauncherApiResponse response)
    {
        JsonDocument document;
        try
        {
            // Parsing is strict: trailing commas and comments are rejected, and nesting deeper
            // than 16 levels makes parsing fail.
            document = JsonDocument.Parse(response.Body, new JsonDocumentOptions
            {
                AllowTrailingCommas = false,
                CommentHandling = JsonCommentHandling.Disallow,
                MaxDepth = 16
            });
            // Duplicate property names would otherwise resolve to only one of the values, so they
            // are rejected up front.
            RejectDuplicates(document.RootElement);
        }
        catch (JsonException exception)
        {
            // An error reply whose body is not JSON still surfaces as the HTTP failure.
            throw (int)response.StatusCode is >= 200 and < 300
                ? new LauncherApiException("invalid_chat_contract", innerException: exception)
                : new LauncherApiException(
                    response.StatusCode == HttpStatusCode.Unauthorized ? "auth_required" : "chat_api_rejected",
                    response.StatusCode);
        }

        // Ownership of the document passes to the caller only on a 2xx status.
        if ((int)response.StatusCode is >= 200 and < 300)
        {
            return document;
        }
        // Only a top-level string "code" is surfaced from error bodies; any other shape gives a
        // null code.
        string? code = TryErrorCode(document.RootElement);
        document.Dispose();
        // A 401 becomes auth_required, and every other non-2xx status becomes chat_api_rejected,
        // carrying the status and any server code.
        throw new LauncherApiException(
            response.StatusCode == HttpStatusCode.Unauthorized ? "auth_required" : "chat_api_rejected",
            response.StatusCode,
            code);
    }

    private static bool IsUnsafeText(char value)
    {
        return char.IsControl(value) || value is '\u061C' or '\u200E' or '\u200F'
            or >= '\u202A' and <= '\u202E' or >= '\u2066' and <= '\u2069';
    }

    private static string? TryErrorCode(JsonElement root)
    {
        return root.ValueKind == JsonValueKind.Object
            && root.TryGetProperty("code", out JsonElement code)
            && code.ValueKind == JsonValueKind.String
            ? code.GetString()
            : null;
    }

    /// <summary>
    /// The walk recurses through every object and array, comparing names ordinally, so "a" and "A"
    /// are different names. Its depth is bounded by the parser's MaxDepth.
    /// </summary>
    private static void RejectDuplicates(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            HashSet<string> names = new(StringComparer.Ordinal);
            foreach (JsonProperty property in element.EnumerateObject())
            {
                if (!names.Add(property.Name))
                {
                    throw ContractError();
                }
                RejectDuplicates(property.Value);
            }
        }
        else if (element.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement value in element.EnumerateArray())
            {
                RejectDuplicates(value);
            }
        }
    }

    /// <summary>
    /// It returns the exception instead of throwing it, so callers can use it in throw expressions
    /// and with `??`.
    /// </summary>
    private static LauncherApiException ContractError()
    {
        return new LauncherApiException("invalid_chat_contract");
    }
}
