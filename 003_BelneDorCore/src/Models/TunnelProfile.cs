using System.Text.Json.Serialization;

namespace BelneDor.Core.Models;

public sealed class TunnelEndpoint
{
  public string Host { get; set; } = string.Empty;
  public int Port { get; set; }
  public string Transport { get; set; } = string.Empty;
  public override string ToString() => $"{(Host.Contains(':', StringComparison.Ordinal) ? "[" + Host + "]" : Host)}:{Port} ({Transport})";
}

public sealed class TunnelProfile
{
  public Guid Id { get; set; } = Guid.NewGuid();
  public string Name { get; set; } = "Tunnel";
  public TunnelProtocol Protocol { get; set; }
  public ProtocolCapabilityState Capability { get; set; } = ProtocolCapabilityState.NeedsBroker;
  public DateTimeOffset ImportedAtUtc { get; set; } = DateTimeOffset.UtcNow;
  public List<TunnelEndpoint> Endpoints { get; set; } = [];
  [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
  public string SensitiveConfiguration { get; set; } = string.Empty;
  public bool IsManaged { get; set; }
  public Guid? ManagedCredentialId { get; set; }
  public Guid? ManagedServiceInstanceId { get; set; }
  public Guid? ManagedDeviceKeyId { get; set; }
  public int? ManagedCredentialVersion { get; set; }
  public string? ManagedRecipientPublicId { get; set; }
  [JsonIgnore]
  public string ProtocolLabel => Protocol switch { TunnelProtocol.OpenVpn => "OpenVPN", _ => "WireGuard" };
  [JsonIgnore]
  public string EndpointLabel => Endpoints.Count == 0 ? "—" : string.Join(", ", Endpoints.Take(3).Select(endpoint => endpoint.ToString()));
  public override string ToString() => $"{ProtocolLabel} tunnel '{Name}' ({Endpoints.Count} endpoint(s); configuration redacted)";
}

public sealed class TunnelConfigurationException : Exception
{
  public TunnelConfigurationException(string code, string message) : base(message) => Code = code;
  public string Code { get; }
}
