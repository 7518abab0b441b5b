namespace Ixviro.Desktop.Models;

public enum VpnConnectionStatus
{
    Disconnected,
    Connecting,
    Connected,
}

/// <summary>
/// Immutable snapshot of the VPN connection as the daemon reports it.
/// </summary>
public sealed record VpnState(VpnConnectionStatus ConnectionStatus)
{
    public static readonly VpnState Disconnected = new(VpnConnectionStatus.Disconnected);
}
