using System.Text.Json;
using BelneDor.Services.Api;
using BelneDor.Services.Commerce;
using BelneDor.Tests.Api;
using Microsoft.AspNetCore.Http;

namespace BelneDor.Tests.Commerce;

/// <summary>
/// Drives LauncherCommerceApi against a loopback HTTPS server and checks both the parsed replies
/// and the request bodies it sent.
/// </summary>
public sealed class LauncherCommerceApiTests
{
    private static readonly string AccessToken = "psp_at_" + new string('a', 32);
    private static readonly Guid CartId = Guid.Parse("0b6f1c8e-2d4a-4e5b-9c7d-1a2b3c4d5e6f");
    private static readonly Guid OrderId = Guid.Parse("7c9e6679-7425-40de-944b-e07fc1f90ae7");

    [Fact]
    public async Task CartPricedWithCoupon_ChecksOutIntoADiscountedOrder()
    {
        // Holds the last body per path; a later request to the same path overwrites it.
        var requests = new Dictionary<string, JsonElement>();
        var coupon = false;
        var quantity = 0;
        await using var server = await LoopbackHttpsServer.StartAsync(async context =>
        {
            var body = await ReadAsync(context, requests);
            switch (context.Request.Path.Value)
            {
                case "/api/v1/cart/items":
                    quantity = body.GetProperty("quantity").GetInt32();
                    await LoopbackHttpsServer.Json(context, 200, Cart(quantity, coupon));
                    break;
                case "/api/v1/cart/coupon":
                    // The server matches "SAVE10" exactly, while the client passes " save10 ". A
                    // match therefore shows the client trimmed and upper-cased the code.
                    coupon = body.GetProperty("code").GetString() == "SAVE10";
                    await LoopbackHttpsServer.Json(context, coupon ? 200 : 422, coupon ? Cart(quantity, coupon) : "{}");
                    break;
                default:
                    // Checkout: with quantity 2 the subtotal is 2 × 150000 = 300000. The coupon
                    // takes a tenth, 30000, leaving a total of 270000.
                    var subtotal = quantity * 150000;
                    await LoopbackHttpsServer.Json(context, 201, Order("pending", subtotal, coupon ? subtotal / 10 : 0));
                    break;
            }
        });
        using var transport = server.CreateTransport();
        var api = new LauncherCommerceApi(transport);

        await api.PutCartItemAsync(AccessToken, 5, null, 2, "IRT", CancellationToken.None);
        var cart = await api.ApplyCouponAsync(AccessToken, " save10 ", CancellationToken.None);
        // The key is derived from the cart id, so a repeated checkout of the same cart sends the
        // same key.
        var order = await api.CheckoutAsync(AccessToken, "launcher-checkout:" + cart.Id.ToString("N"), CancellationToken.None);

        Assert.Equal(("SAVE10", 300000L), (cart.CouponName, cart.SubtotalMinor));
        Assert.Equal("launcher-checkout:" + CartId.ToString("N"), requests["/api/v1/cart/checkout"].GetProperty("idempotency_key").GetString());
        Assert.Equal((OrderId, "pending", 30000L, 270000L), (order.Id, order.Status, order.DiscountMinor, order.TotalMinor));
    }

    [Fact]
    public async Task PaymentThatFailsVerification_IsRetriedWithANewAttempt()
    {
        var gateway = new PaymentGatewayStandIn();
        var keys = new List<string>();
        await using var server = await LoopbackHttpsServer.StartAsync(async context =>
        {
            var path = context.Request.Path.Value!;
            if (path.EndsWith("/payments", StringComparison.Ordinal))
            {
                // Creation is told apart from verification by a path ending in /payments.
                keys.Add((await ReadAsync(context, [])).GetProperty("idempotency_key").GetString()!);
                await LoopbackHttpsServer.Json(context, 201, Attempt(gateway.NewAttemptId(), "pending"));
                return;
            }
            // Verification paths end with the attempt id followed by one more segment, so the id
            // is the second-last segment.
            var attemptId = path.Split('/')[^2];
            await LoopbackHttpsServer.Json(context, 200, Attempt(attemptId, gateway.Verify(attemptId)));
        });
        using var transport = server.CreateTransport();
        var api = new LauncherCommerceApi(transport);

        var first = await api.CreatePaymentAsync(AccessToken, OrderId, "zibal", "launcher-payment:first", CancellationToken.None);
        var failed = await api.VerifyPaymentAsync(AccessToken, first.Id, CancellationToken.None);
        // A failed attempt is not verified again. A new attempt is created for the same order
        // under a new idempotency key and gets a new id.
        var retry = await api.CreatePaymentAsync(AccessToken, OrderId, "zibal", "launcher-payment:retry", CancellationToken.None);
        gateway.MarkPaid(retry.Id);
        var paid = await api.VerifyPaymentAsync(AccessToken, retry.Id, CancellationToken.None);

        Assert.Equal("failed", failed.Status);
        Assert.NotEqual(first.Id, retry.Id);
        Assert.Equal(["launcher-payment:first", "launcher-payment:retry"], keys);
        Assert.Equal(("paid", OrderId), (paid.Status, paid.OrderId));
        // The paid attempt's provider and redirect must pass the browser policy.
        Assert.True(CommercePaymentBrowserPolicy.IsAllowed(paid.Provider, paid.RedirectUri));
    }

    /// <summary>
    /// Either flag alone refuses the attempt.
    /// </summary>
    [Theory]
    [InlineData(true, true)]
    [InlineData(false, false)]
    public async Task MockOrUnchargeableAttemptIsRefused(bool mock, bool chargeable)
    {
        await using var server = await LoopbackHttpsServer.StartAsync(context => LoopbackHttpsServer.Json(context, 201,
            Attempt("ATTEMPT0000000000000000001", "paid", mock, chargeable)));
        using var transport = server.CreateTransport();

        var error = await Assert.ThrowsAsync<LauncherApiException>(() => new LauncherCommerceApi(transport)
            .CreatePaymentAsync(AccessToken, OrderId, "zibal", "launcher-payment:mock", CancellationToken.None));

        Assert.Equal("mock_payment_rejected", error.Code);
    }

    [Fact]
    public async Task RefundRequest_SendsAmountDestinationAndReason()
    {
        var requests = new Dictionary<string, JsonElement>();
        await using var server = await LoopbackHttpsServer.StartAsync(async context =>
        {
            var body = await ReadAsync(context, requests);
            await LoopbackHttpsServer.Json(context, 201, $$$"""
                {"data":{"id":"rf_1","status":"requested","destination":"{{{body.GetProperty("destination").GetString()}}}",
                "currency":"IRT","amount_minor":{{{body.GetProperty("amount_minor").GetInt64()}}},"created_at":"2026-01-03T09:00:00Z"}}
                """);
        });
        using var transport = server.CreateTransport();

        var refund = await new LauncherCommerceApi(transport).RequestRefundAsync(AccessToken, OrderId, 120000, "wallet",
            "  Bought twice ", "launcher-refund:first", CancellationToken.None);

        var sent = requests[$"/api/v1/orders/{OrderId}/refunds"];
        // The reason is trimmed before sending.
        Assert.Equal("Bought twice", sent.GetProperty("reason").GetString());
        Assert.Equal("launcher-refund:first", sent.GetProperty("idempotency_key").GetString());
        Assert.Equal(("requested", "wallet", 120000L), (refund.Status, refund.Destination, refund.AmountMinor));
    }

    private static async Task<JsonElement> ReadAsync(HttpContext context, Dictionary<string, JsonElement> requests)
    {
        using var document = await JsonDocument.ParseAsync(context.Request.Body);
        // Clone, because disposing the document would invalidate any element kept past this
        // handler.
        return requests[context.Request.Path.Value!] = document.RootElement.Clone();
    }

    /// <summary>
    /// Uses the same 150000 unit price as the handler, so cart and order totals agree.
    /// </summary>
    private static string Cart(int quantity, bool coupon) => $$$"""
        {"data":{"id":"{{{CartId}}}","currency":"IRT","subtotal_minor":{{{quantity * 150000}}},
        "coupon":{{{(coupon ? """{"name":"SAVE10"}""" : "null")}}},"items":[{"id":11,"quantity":{{{quantity}}},
        "unit_amount_minor":150000,"total_amount_minor":{{{quantity * 150000}}},"price_available":true,
        "product":{"id":5,"type":"digital","name_fa":"کارت هدیه","name_en":"Gift card"}}]}}
        """;

    /// <summary>
    /// total_minor is subtotal minus discount: 300000 − 30000 = 270000, the amount used in Attempt.
    /// </summary>
    private static string Order(string status, long subtotal, long discount) => $$$"""
        {"data":{"id":"{{{OrderId}}}","status":"{{{status}}}","fulfillment_status":"pending","currency":"IRT",
        "subtotal_minor":{{{subtotal}}},"discount_minor":{{{discount}}},"shipping_amount_minor":0,"total_minor":{{{subtotal - discount}}},
        "expires_at":"2026-01-03T10:00:00Z","items":[],"refunds":[],"created_at":"2026-01-03T09:00:00Z"}}
        """;

    private static string Attempt(string id, string status, bool mock = false, bool chargeable = true) => $$$"""
        {"data":{"id":"{{{id}}}","order_id":"{{{OrderId}}}","provider":"zibal","status":"{{{status}}}","currency":"IRT",
        "amount_minor":270000,"provider_payload":{"mock":{{{(mock ? "true" : "false")}}},"chargeable":{{{(chargeable ? "true" : "false")}}},
        "redirect_url":"https://gateway.zibal.ir/start/{{{id}}}"} } }
        """;
}
