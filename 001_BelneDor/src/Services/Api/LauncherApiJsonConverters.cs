using System.Text.Json;
using System.Text.Json.Serialization;

namespace BelneDor.Services.Api;

// Wire names are the member names in snake_case lower, as in the client's other JSON:
// MemberOrEntitled is "member_or_entitled". Integers are refused both ways.

public sealed class LauncherDevicePollStatusJsonConverter()
    : JsonStringEnumConverter<LauncherDevicePollStatus>(JsonNamingPolicy.SnakeCaseLower, allowIntegerValues: false);

public sealed class LauncherDownloadAccessJsonConverter()
    : JsonStringEnumConverter<LauncherDownloadAccess>(JsonNamingPolicy.SnakeCaseLower, allowIntegerValues: false);

public sealed class LauncherDownloadArtifactKindJsonConverter()
    : JsonStringEnumConverter<LauncherDownloadArtifactKind>(JsonNamingPolicy.SnakeCaseLower, allowIntegerValues: false);

public sealed class LauncherDownloadTrustStateJsonConverter()
    : JsonStringEnumConverter<LauncherDownloadTrustState>(JsonNamingPolicy.SnakeCaseLower, allowIntegerValues: false);

public sealed class LauncherRemoteStateJsonConverter()
    : JsonStringEnumConverter<LauncherRemoteState>(JsonNamingPolicy.SnakeCaseLower, allowIntegerValues: false);
