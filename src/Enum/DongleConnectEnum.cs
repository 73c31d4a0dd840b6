/*
 * Two dongle connection event kinds: a refresh, or a failed SPP connection.
 */
namespace Lordario.Protocal.Enum
{
    public enum DongleConnectEnum
    {
        REFRESH,
        SPP_CONNECTED_FAIL
    }
}
