/*
 * Headset event kinds: a refresh, a low battery, and the charging state.
 */
namespace Lordario.Protocal.Enum
{
    public enum HeadsetEventEnum
    {
        REFRESH,
        LOW_BATTERY,
        CHARGING,
        NOT_CHARGING
    }
}
