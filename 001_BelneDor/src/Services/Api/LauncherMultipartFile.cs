/*
 * Describes one multipart upload file with its expected length, SHA-256 and a 5 MiB default cap.
 */
namespace BelneDor.Services.Api;

public sealed record LauncherMultipartFile(
    string FieldName,
    string FileName,
    string ContentType,
    string Path,
    long ExpectedLength,
    string ExpectedSha256,
    long MaximumBytes = 5L * 1024 * 1024);
