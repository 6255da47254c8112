/*
 * The states a hub passes through; the row template selector groups them for display.
 */
namespace UniversalBeaconLibrary
{
    public enum HubBeaconStatus
    {
        StatusReady,
        StatusConnecting,
        StatusMirror,
        StatusExtend,
        StatusDisconnecting,
        StatusDisconnected,
        StatusNeedRestart
    }
}
