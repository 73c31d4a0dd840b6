/*
 * Carries a headset event kind together with an equalizer setting.
 */
using Lordario.Protocal.Enum;

namespace Lordario.Protocal.Interface
{
    public class HeadsetEventData
    {
        public HeadsetEventEnum EventEnum { get; set; }

        public EnumHeadsetEQ eq { get; set; }
    }
}
