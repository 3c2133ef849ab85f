using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace BelneDor.Services.Social;

/// <summary>Staged media metadata.</summary>
public sealed record LauncherChatAttachment(
    Guid Id,
    string Kind,
    string MimeType,
    long SizeBytes,
    int? DurationMs,
    IReadOnlyList<int>? Waveform,
    Uri ContentUri,
    string? DownloadName = null);
