using System.Text.Json;
using System.Threading.Channels;
using BelneDor.Services.Social;
using BelneDor.Tests.Api;

namespace BelneDor.Tests.Social;

public sealed class SocialPresencePublisherTests
{
    [Fact]
    public async Task TurningAwayIsSentAsHeartbeatWithHigherSequence()
    {
        using var workspace = WorkspaceDirectory.Create();
        var heartbeats = Channel.CreateUnbounded<(int Sequence, string State)>();
        await using var server = await LoopbackHttpsServer.StartAsync(async context =>
        {
            using var body = await JsonDocument.ParseAsync(context.Request.Body);
            var sequence = body.RootElement.GetProperty("sequence").GetInt32();
            var state = body.RootElement.GetProperty("state").GetString()!;
            heartbeats.Writer.TryWrite((sequence, state));
            // The reply echoes the state and sequence it received.
            await LoopbackHttpsServer.Json(context, 200, JsonSerializer.Serialize(new
            {
                data = new { id = Guid.NewGuid(), state, sequence, last_seen_at = DateTimeOffset.UtcNow.ToString("O") }
            }));
        });
        using var transport = server.CreateTransport();
        var presence = new SocialPresenceStateController();
        // Each read is bounded, so a missing heartbeat fails the test instead of hanging it.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));

        await using (new SocialPresencePublisher(
            new SignedInSession(),
            presence,
            new ProtectedSocialPresenceSequenceStore(Path.Combine(workspace.Root, "sequence.bin"), new PlainProtector()),
            new LauncherSocialRealtimeApi(transport),
            TimeSpan.FromMinutes(5)))
        {
            // The first heartbeat arrives without any state change and reports online.
            var first = await heartbeats.Reader.ReadAsync(timeout.Token);
            presence.SetAway(true);
            var away = await heartbeats.Reader.ReadAsync(timeout.Token);

            Assert.Equal("online", first.State);
            Assert.Equal("away", away.State);
            // Only an increase is required, not a step of exactly one.
            Assert.True(away.Sequence > first.Sequence);
        }
    }

    private sealed class PlainProtector : ISocialPresenceStateProtector
    {
        public byte[] Protect(byte[] plain) => plain.ToArray();

        public byte[] Unprotect(byte[] protectedBytes) => protectedBytes.ToArray();
    }
}
