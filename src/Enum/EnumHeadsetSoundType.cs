namespace Lordario.Protocal.Enum
{
    /// <summary>
    /// Prompt sound types; VOICE is the all-zero payload of OpenMeet.SetSoundType.
    /// </summary>
    public enum EnumHeadsetSoundType
    {
        UNKNOWN,
        OFF,
        TONE,
        VOICE
    }
}
