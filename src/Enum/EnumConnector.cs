namespace Lordario.Protocal.Enum
{
    /// <summary>
    /// The kinds of Connector event.
    /// </summary>
    public enum EnumConnector
    {
        DONGLE_ADDED,
        DONGLE_REMOVED,
        HEADSET_ADDED,
        HEADSET_REMOVED
    }
}
