namespace BelneDor.Core.Routing;

/// <summary>
/// تنها سیاست دامنه برای تصمیم ایمنی حالت فقط-حساب. فعال‌سازی
/// فقط وقتی در دسترس است که هر قابلیت امنیتی موجود باشد.
/// </summary>
public static class ManagedPerAppRouteCapabilityPolicy
{
    /// <summary>
    /// Checks run in a fixed order and the first missing capability decides the reason code, so a
    /// caller sees only one missing capability even when several are absent.
    /// </summary>
    public static ManagedPerAppRouteAvailability Evaluate(
        ManagedPerAppRouteEnforcementCapabilities capabilities)
    {
        ArgumentNullException.ThrowIfNull(capabilities);

        if (!capabilities.PrivilegedBroker)
            return new ManagedPerAppRouteAvailability("unavailable", "privileged_broker_unavailable");
        if (!capabilities.ProcessIdentityBinding)
            return new ManagedPerAppRouteAvailability("unavailable", "process_identity_binding_unavailable");
        if (!capabilities.PerProcessDns)
            return new ManagedPerAppRouteAvailability("unavailable", "per_process_dns_unavailable");
        if (!capabilities.AtomicKillSwitch)
            return new ManagedPerAppRouteAvailability("unavailable", "atomic_kill_switch_unavailable");
        if (!capabilities.ManagedRouteLease)
            return new ManagedPerAppRouteAvailability("unavailable", "managed_route_lease_unavailable");

        // Only reachable when all five capabilities are present; "ready" always comes with a null
        // reason.
        return new ManagedPerAppRouteAvailability("ready", null);
    }
}

/// <summary>
/// خطای عمومی و بدون IP/کلید برای محدودیت سیاست فقط-حساب مدیریت‌شده.
/// </summary>
public sealed class ManagedPerAppRoutePolicyException : Exception
{
    /// <summary>
    /// The code doubles as the exception message, so the text carries no endpoint or key data.
    /// </summary>
    internal ManagedPerAppRoutePolicyException(string code, Exception? innerException = null)
        : base(code, innerException)
    {
        Code = code;
    }

    public string Code { get; }
}
