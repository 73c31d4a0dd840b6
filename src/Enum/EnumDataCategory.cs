/*
 * Its only value, 0x14, equals the report id EnumCommandHeader.GET gives headset commands.
 */
namespace Lordario.Protocal.Enum
{
    public enum EnumDataCategory
    {
        SYSTEM_SETTINGS = 0x14
    }
}
