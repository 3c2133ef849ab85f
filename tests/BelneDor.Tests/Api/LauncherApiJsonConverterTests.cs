using System.Text.Json;
using BelneDor.Services.Api;

namespace BelneDor.Tests.Api;

public sealed class LauncherApiJsonConverterTests
{
    [Theory]
    [InlineData(LauncherDevicePollStatus.Authorized, "authorized")]
    [InlineData(LauncherDownloadAccess.MemberOrEntitled, "member_or_entitled")]
    [InlineData(LauncherDownloadArtifactKind.GamePackage, "game_package")]
    [InlineData(LauncherDownloadTrustState.LocalFallback, "local_fallback")]
    [InlineData(LauncherRemoteState.ActionRequired, "action_required")]
    public void EnumsTravelUnderTheirSnakeCaseWireNames(object value, string wire)
    {
        // Both directions are checked, so a converter that writes the snake_case name but reads
        // back only the member name fails here.
        Assert.Equal($"\"{wire}\"", JsonSerializer.Serialize(value, value.GetType()));
        Assert.Equal(value, JsonSerializer.Deserialize($"\"{wire}\"", value.GetType()));
    }

    [Fact]
    public void IntegerValuesAreRefused()
    {
        // A numeric value must throw instead of quietly mapping to an enum member by its ordinal.
        Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<LauncherDownloadTrustState>("1"));
    }
}
