/*
 * Holds the device authorization poll status; JSON goes through a custom converter, and Pending is
 * 0, the default.
 */
using System.Text.Json.Serialization;
using BelneDor.Core.Distribution;

namespace BelneDor.Services.Api;

[JsonConverter(typeof(LauncherDevicePollStatusJsonConverter))]
public enum LauncherDevicePollStatus
{
    Pending,
    Authorized
}
