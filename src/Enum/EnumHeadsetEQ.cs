namespace Lordario.Protocal.Enum
{
    /// <summary>
    /// Sound profiles, numbered from 1 (OpenComm2HSD sends value - 1). Names chosen here.
    /// </summary>
    public enum EnumHeadsetEQ
    {
        STANDARD = 1,
        VOCAL = 2,
        BASS = 3,
        TREBLE = 4
    }
}
