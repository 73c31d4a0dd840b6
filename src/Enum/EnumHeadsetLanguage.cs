namespace Lordario.Protocal.Enum
{
    /// <summary>
    /// Prompt languages, numbered as the headset numbers them; the value travels as one byte.
    /// The numbering is chosen here, as no file of the library names it.
    /// </summary>
    public enum EnumHeadsetLanguage
    {
        UNKNOWN = 0,
        ENGLISH = 1,
        CHINESE = 2,
        JAPANESE = 3,
        KOREAN = 4,
        FRENCH = 5,
        GERMAN = 6,
        SPANISH = 7
    }
}
