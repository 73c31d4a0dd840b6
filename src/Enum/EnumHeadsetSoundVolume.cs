namespace Lordario.Protocal.Enum
{
    /// <summary>
    /// Prompt volume levels, sent as one byte. Levels chosen here.
    /// </summary>
    public enum EnumHeadsetSoundVolume
    {
        UNKNOWN = 0,
        LOW = 1,
        MEDIUM = 2,
        HIGH = 3
    }
}
