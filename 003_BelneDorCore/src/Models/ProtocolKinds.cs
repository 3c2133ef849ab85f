namespace BelneDor.Core.Models;

public enum ProxyProtocol
{
  Socks5,
  Http,
  Vless,
  Vmess
}

/// <summary>
/// Raw is Xray's current name for the plain TCP transport, so both names carry one value.
/// </summary>
public enum TransportKind
{
  Tcp,
  Raw = Tcp,
  WebSocket
}

public enum TransportSecurity
{
  None,
  Tls
}

public enum TunnelProtocol
{
  OpenVpn,
  WireGuard
}

/// <summary>
/// RequiresElevatedBroker and Available name the same state as NeedsBroker: every imported or
/// provisioned profile runs through the elevated broker, and TunnelConfigurationParser.RevalidateStored
/// accepts only that state, managed profiles included.
/// </summary>
public enum ProtocolCapabilityState
{
  NeedsBroker,
  RequiresElevatedBroker = NeedsBroker,
  Available = NeedsBroker,
  Ready,
  Invalid
}
