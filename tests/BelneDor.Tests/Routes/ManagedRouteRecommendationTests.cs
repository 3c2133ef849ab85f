using BelneDor.Services;
using BelneDor.Services.Api;
using BelneDor.Tests.Api;
using BelneDor.ViewModels;

namespace BelneDor.Tests.Routes;

public sealed class ManagedRouteRecommendationTests
{
    private static readonly Guid Destination = Guid.NewGuid();
    private static readonly Guid Service = Guid.NewGuid();
    private static readonly Guid Plan = Guid.NewGuid();
    private static readonly Guid Best = Guid.NewGuid();

    [Fact]
    public async Task MeasuringTheDestinationLoadsItsRoutesAndPicksTheRecommendedOneAutomatically()
    {
        // Becomes true once a POST probe-plans arrives; until then the recommendation answers
        // "unavailable" with no routes, and afterwards "ready" with two routes.
        var measured = false;
        await using var server = await LoopbackHttpsServer.StartAsync(context =>
        {
            // Strips the API prefix, so "GET /api/v1/managed-routes/destinations" gives "GET
            // destinations". A path shorter than the prefix would throw here.
            var route = context.Request.Method + " " + context.Request.Path.Value!["/api/v1/managed-routes/".Length..];
            var now = DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");
            // Uses |= so the flag stays set for every later request.
            measured |= route == "POST probe-plans";
            var recommendation = measured
                ? $"\"state\":\"ready\",\"reason\":null,\"routes\":[{Route(Guid.NewGuid(), 70, false, now)},{Route(Best, 90, true, now)}]"
                : "\"state\":\"unavailable\",\"reason\":\"no_trusted_measurement\",\"routes\":[]";
            // The recommendation route holds the destination id, which is not a constant, so it
            // needs a when guard instead of a constant pattern.
            var data = route switch
            {
                "GET destinations" => $$"""
                    [{"id":"{{Destination}}","slug":"dayz","kind":"game","name_fa":"دی‌زی","name_en":"DayZ",
                    "icon_key":null,"game_slug":"dayz","access":{"state":"available","reason":null,"service_instance_id":"{{Service}}"} }]
                    """,
                "POST probe-plans" => $$"""
                    {"id":"{{Plan}}","destination_id":"{{Destination}}","service_instance_id":"{{Service}}","status":"completed",
                    "progress":{"total":2,"finished":2,"successful":2},"requested_at":"{{now}}",
                    "expires_at":"{{DateTimeOffset.UtcNow.AddMinutes(5):yyyy-MM-dd'T'HH:mm:ss'Z'}}","completed_at":"{{now}}"}
                    """,
                _ when route == $"GET destinations/{Destination}/recommendation" => $$"""
                    {"destination":{"id":"{{Destination}}","slug":"dayz","kind":"game","name_fa":"دی‌زی","name_en":"DayZ",
                    "icon_key":null,"game_slug":"dayz"},"generated_at":"{{now}}",{{recommendation}} }
                    """,
                _ => null
            };
            // Any route not listed answers 404.
            return LoopbackHttpsServer.Json(context, data is null ? 404 : 200, "{\"data\":" + data + "}");
        });
        using var transport = server.CreateTransport();
        var client = new LauncherApiClient(transport, server.Options);
        using var auth = new LauncherAuthService(client, new SignedInStore());
        await using var routes = new ManagedRouteRecommendationViewModel(new LocalizationService(), auth, client);

        await routes.InitializeAsync();
        // Before any measurement the view model must show the unavailable state.
        Assert.True(routes.IsUnavailable);
        routes.MeasureCommand.Execute(null);
        // Execute does not await the measurement, so this polls IsBusy every 50 ms for up to 20 s.
        // If time runs out, the asserts below fail.
        for (var deadline = DateTime.UtcNow.AddSeconds(20); routes.IsBusy && DateTime.UtcNow < deadline;)
            await Task.Delay(50);

        Assert.True(routes.IsReady);
        Assert.Equal(2, routes.Routes.Count);
        Assert.True(routes.IsAutomaticRouteSelected);
        // Best is listed second but is the one flagged recommended (quality 90 against 70), so
        // automatic selection must go by the flag, not by list order.
        Assert.Equal(Best, routes.SelectedRoute?.Id);
    }

    /// <summary>
    /// Every route is identical apart from its id, quality, recommended flag and timestamps.
    /// </summary>
    private static string Route(Guid id, int quality, bool recommended, string at) => $$"""
        {"id":"{{id}}","server":{"name_fa":"فرانکفورت","name_en":"Frankfurt","zone_fa":null,"zone_en":null,"mode":"direct",
        "protocols":[],"location":{"country_code":null,"country_flag":null,"region_code":null,"name_fa":null,"name_en":null} },
        "state":"ready","reason":null,"metrics":{"latency_ms":40,"jitter_ms":2,"loss_percent":0,"quality":{{quality}} },
        "confidence":80,"freshness_seconds":5,"measured_at":"{{at}}","recommended":{{(recommended ? "true" : "false")}} }
        """;
}
