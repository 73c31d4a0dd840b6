namespace Lordario.Protocal.Enum
{
    /// <summary>
    /// Report id of a headset command.
    /// </summary>
    public enum EnumCommandHeader
    {
        GET = 0x14
    }

    /// <summary>
    /// Tag1 of a headset command: 1 sets, 2 gets.
    /// </summary>
    public enum EnumResponseType
    {
        NOT_ACCEPT = 1,
        ACCEPT = 2
    }

    /// <summary>
    /// Tag2 of a headset command.
    /// </summary>
    public enum EnumCommandType
    {
        GET_VERSION = 2,
        GET_BATTERY = 3,
        GET_HISTORYPAIRDEVICE = 4,
        CONNETC_DEVICE = 11,
        DISCONNETC_DEVICE = 12
    }
}
