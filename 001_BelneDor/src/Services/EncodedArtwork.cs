/*
 * Holds encoded image bytes and an optional moment they stop being fresh.
 */
using BelneDor.Services.Api;

namespace BelneDor.Services;

internal sealed record EncodedArtwork(byte[] Bytes, DateTimeOffset? FreshUntil);
