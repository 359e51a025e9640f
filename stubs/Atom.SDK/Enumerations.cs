// Stand-in for the Atom VPN SDK's enumerations.
namespace Atom.SDK.Core.Enumerations;

public enum VPNStatus
{
    DISCONNECTED,
    CONNECTED,
}

/// <summary>The steps a dial passes through, reported as it goes.</summary>
public enum VPNState
{
    CONNECTING,
    AUTHENTICATING,
    AUTHENTICATED,
    ASSIGNING_IP,
    GETTING_FASTEST_SERVER,
    VALIDATING,
    BUILDING_CONFIGURATION,
    INSTALLING_ADAPTER,
    GENERATING_CREDENTIALS,
    STARTING_OPENVPN,
    STARTING_STEALTH_CONTROLLER,
    OPENING_PORT,
    SETTING_CREDENTIALS,
    VERIFYING,
    CONNECTED,
    DISCONNECTING,
    DISCONNECTED,
    CANCELLING,
    RECONNECTING,
    WAITING_FOR_NETWORK,
}
