namespace Lordario.Protocal.Enum
{
    /// <summary>
    /// OpenMeet command codes (Tag2). TONE_QUERY and TONE_SETTING are the EQ codes OpenComm2HC
    /// sends; the other values are chosen here, clear of the codes the headset classes use.
    /// </summary>
    public enum Command
    {
        TONE_QUERY = 0x08,
        TONE_SETTING = 0x0E,
        GET_LINEIN_MUTE = 0x1A,
        MIC_ALERT_GET = 0x1B,
        HEADPHONE_OUT = 0x1E,
        MIC_ALERT_SET = 0x1F,
        RESET = 0x20,
        PROMPT_SOUND = 0x21
    }
}
