/*
 * Three dongle work modes: normal, call and music.
 */
namespace Lordario.Protocal.Enum
{
    public enum EnumDongleWorkMode
    {
        NORMAL,
        CALL,
        MUSIC
    }
}
