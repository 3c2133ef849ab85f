/*
 * Validates chat document attachments, which may only be plain text, CSV or PDF. MimeForName maps
 * a file extension to one of those three types, ValidateName checks that a file name is one plain
 * name of up to 120 characters whose extension matches the declared type, and HasSafeResponseType
 * checks that a download response's content type matches the expected document type exactly.
 */
using System.IO;
using System.Text.Json;
using BelneDor.Services.Api;

namespace BelneDor.Services.Social;

internal static class ChatDocumentPolicy
{
    /// <summary>
    /// 8 &lt;&lt; 20 is 8 MiB, or 8,388,608 bytes.
    /// </summary>
    public const long MaximumBytes = 8 << 20;
    public static bool IsDocumentMime(string mime) => mime is "text/plain" or "text/csv" or "application/pdf";
    public static string MimeForName(string name) => Path.GetExtension(name).ToLowerInvariant() switch
    {
        ".txt" => "text/plain",
        ".csv" => "text/csv",
        ".pdf" => "application/pdf",
        _ => throw new LauncherApiException("invalid_chat_document")
    };
    public static void ValidateName(string name, string mime)
    {
        // Unsupported extensions make MimeForName throw before the comparison. So "notes.txt"
        // passes with "text/plain", and "a/b.txt" or "notes.txt" declared as "text/csv" is
        // rejected.
        if (string.IsNullOrWhiteSpace(name) || name.Length > 120 || name != Path.GetFileName(name) || name.Any(c => char.IsControl(c) || char.IsSurrogate(c) || char.GetUnicodeCategory(c) == System.Globalization.UnicodeCategory.Format || c is '\\' or '/' or '"' or ':') || MimeForName(name) != mime) throw new LauncherApiException("invalid_chat_document");
    }
    public static bool HasSafeResponseType(System.Net.Http.Headers.MediaTypeHeaderValue? type, string expected)
    {
        if (type?.MediaType != expected || !IsDocumentMime(expected)) return false;
        if (expected == "application/pdf") return type.Parameters.Count == 0;
        // Text types need exactly one parameter, charset, equal to UTF-8 in any case with quotes
        // trimmed. So "text/csv; charset=\"utf-8\"" passes, but a bare "text/csv" fails.
        return type.Parameters.Count == 1 && string.Equals(type.Parameters.First().Name, "charset", StringComparison.OrdinalIgnoreCase) && string.Equals(type.CharSet?.Trim('"'), "UTF-8", StringComparison.OrdinalIgnoreCase);
    }
}
