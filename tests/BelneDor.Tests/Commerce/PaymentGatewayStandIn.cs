namespace BelneDor.Tests.Commerce;

/// <summary>
/// Stands in for the payment gateway behind the commerce server: every attempt it hands out stays
/// unpaid, and verifies as failed, unless the test itself marks it paid.
/// </summary>
internal sealed class PaymentGatewayStandIn
{
    private readonly HashSet<string> _paid = new(StringComparer.Ordinal);
    private int _attempts;

    public string NewAttemptId() => "ATTEMPT" + (++_attempts).ToString("D19");

    public void MarkPaid(string attemptId) => _paid.Add(attemptId);

    public string Verify(string attemptId) => _paid.Contains(attemptId) ? "paid" : "failed";
}
