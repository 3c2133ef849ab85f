namespace BelneDor.Core.Routing;

/// <summary>The fixed kind and the bounds of a signed per-app route policy payload.</summary>
public static class ManagedPerAppRoutePolicyFactory
{
    public const string ExpectedKind = "managed_per_app_route_policy";
    public const int MaximumAssignments = 16;
    public const int MaximumRules = 64;
    public const int MaximumPortRanges = 32;
}

/// <summary>Destination rule types a per-app route may name.</summary>
public static class ManagedRouteRuleTypes
{
    public const string Host = "host";
    public const string Cidr = "cidr";
}

/// <summary>Transport protocols a destination rule may list.</summary>
public static class ManagedTransportProtocols
{
    public const string Tcp = "tcp";
    public const string Udp = "udp";
}
