/*
 * Describes an outgoing chat message and checks it before sending. Validate first checks the ids,
 * the kind and the body. It then checks either the sticker tokens or, for file kinds, the file
 * name, size, hash and MIME type against per-kind limits and extension maps; voice messages get
 * extra duration and waveform checks. Non-file kinds must leave every file field unset. Each
 * failure throws LauncherApiException with a reason code.
 */
using System.IO;
using BelneDor.Services.Api;

namespace BelneDor.Services.Social;

public sealed record ChatOutgoingRequest(
    Guid OwnerId,
    Guid RequestId,
    Guid ConversationId,
    DateTimeOffset CreatedAt,
    string Kind,
    string Body,
    string? StickerPack = null,
    string? StickerId = null,
    string? FileName = null,
    string? MimeType = null,
    long SizeBytes = 0,
    string? Sha256 = null,
    int? DurationMs = null,
    int[]? Waveform = null)
{
    internal void Validate()
    {
        // The body is capped at 2000 characters and may not hold control characters or Unicode
        // bidirectional marks, embeddings or isolates. Only text messages require a non-whitespace
        // body.
        if (OwnerId == Guid.Empty || RequestId == Guid.Empty || ConversationId == Guid.Empty || Kind is not ("text" or "sticker" or "image" or "video" or "voice" or "document") || Body.Length > 2000 ||
            Body.Any(c => char.IsControl(c) || c is '\u200E' or '\u200F' or '\u061C' or >= '\u202A' and <= '\u202E' or >= '\u2066' and <= '\u2069') ||
            Kind == "text" && string.IsNullOrWhiteSpace(Body)) throw new LauncherApiException("invalid_chat_message");
        if (Kind == "sticker" && (!Token(StickerPack) || !Token(StickerId))) throw new LauncherApiException("invalid_chat_sticker");
        if (HasFile)
        {
            // A null Sha256 fails the length test, so the hash must be exactly 64 hex digits. An
            // unsupported extension makes MimeForFile throw instead of returning a mismatch.
            if (FileName is null || MimeType is null || SizeBytes is < 1 || SizeBytes > MaximumBytes(Kind) || Sha256?.Length != 64 || Sha256.Any(c => !char.IsAsciiHexDigit(c)) || FileName.Length > 120 || FileName != Path.GetFileName(FileName) ||
                FileName.Any(c => char.IsControl(c) || char.IsSurrogate(c) || char.GetUnicodeCategory(c) == System.Globalization.UnicodeCategory.Format || c is '\\' or '/' or '"' or ':') ||
                MimeForFile(Kind, FileName) != MimeType) throw new LauncherApiException("invalid_chat_media");
            // The document policy also rejects blank names, and it uses its own document error
            // code.
            if ((Kind == "document")) ChatDocumentPolicy.ValidateName(FileName, MimeType!);
            // Voice needs a duration from 250 to 600,000 ms. The waveform is optional but holds at
            // most 64 values, each from 0 to 100.
            if (Kind == "voice" && (DurationMs is not int d || d is < 250 or > 600_000 || Waveform is { Length: > 64 } || Waveform?.Any(n => n is < 0 or > 100) == true)) throw new LauncherApiException("invalid_chat_voice");
            if (Kind != "voice" && (DurationMs is not null || Waveform?.Length > 0)) throw new LauncherApiException("invalid_chat_media");
        }
        else if (FileName is not null || MimeType is not null || SizeBytes != 0 || Sha256 is not null) throw new LauncherApiException("invalid_chat_message");
    }
    public bool HasFile => Kind is "image" or "video" or "voice" or "document";
    /// <summary>
    /// Limits in bytes: 12 MiB for images, 100 MiB for video, 20 MiB for voice and 8 MiB for
    /// documents. Any other kind gets 0.
    /// </summary>
    internal static long MaximumBytes(string kind) => kind switch { "image" => 12 << 20, "video" => 100 << 20, "voice" => 20 << 20, "document" => ChatDocumentPolicy.MaximumBytes, _ => 0 };
    internal static string MimeForFile(string kind, string name)
    {
        // The extension is lowercased, so "PHOTO.JPG" maps to "image/jpeg".
        var extension = Path.GetExtension(name).ToLowerInvariant();
        return kind switch
        {
            "image" => extension switch { ".jpg" or ".jpeg" => "image/jpeg", ".png" => "image/png", ".webp" => "image/webp", _ => throw new LauncherApiException("invalid_chat_media") },
            "video" => extension switch { ".mp4" => "video/mp4", ".webm" => "video/webm", _ => throw new LauncherApiException("invalid_chat_media") },
            "voice" => extension switch { ".wav" => "audio/wav", ".webm" => "audio/webm", ".ogg" => "audio/ogg", ".mp3" => "audio/mpeg", ".m4a" => "audio/mp4", _ => throw new LauncherApiException("invalid_chat_media") },
            "document" => ChatDocumentPolicy.MimeForName(name),
            _ => throw new LauncherApiException("invalid_chat_media")
        };
    }
    /// <summary>
    /// Sticker pack and id tokens are 1 to 32 characters of lowercase ASCII letters, digits or
    /// hyphens.
    /// </summary>
    private static bool Token(string? value) => value is { Length: >= 1 and <= 32 } && value.All(c => c is >= 'a' and <= 'z' || char.IsAsciiDigit(c) || c == '-');
}
