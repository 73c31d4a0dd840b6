/*
 * Queues read and write requests for the headset's sound type, sound volume and language onto
 * Proxy's write queue. Each request is a ProtocolData frame turned into bytes and wrapped in a
 * TaskProtocolData, and the ResponseReceivedEvent handler attached to it receives the reply.
 * Getters pass 2 as the second argument and send no value. Setters pass 1 and send a 4-byte value.
 * No method waits for a reply, so getters return UNKNOWN and setters return true whatever the
 * device answers.
 */
using Lordario.Protocal.Entities;
using Lordario.Protocal.Enum;
using Lordario.Protocal.Interface;

namespace Lordario.Protocal.Headset
{
    public partial class OpenMeet: IHeadset
    {
        public override EnumHeadsetSoundType GetSoundType()
        {
            // Returned unchanged, because the value read from the device only reaches
            // GetSoundTypeEvent.
            var soundType = EnumHeadsetSoundType.UNKNOWN;
            
            // With no Proxy, nothing is sent and UNKNOWN is returned.
            if (Proxy != null)
            {
                var protocolData = new ProtocolData(20, 2, 24);
                
                var protocolTaskData = new TaskProtocolData(protocolData.ToBytes());
                // 这里设置响应，并解析，就不等响应后再获取了
                protocolTaskData.ResponseReceivedEvent += GetSoundTypeEvent;
                Proxy.writeQueue.Enqueue(protocolTaskData);
            }

            return soundType;
        }
        public override bool SetSoundType(EnumHeadsetSoundType soundType)
        {
            // Stays true even when Proxy is null, since nothing here checks the outcome of the
            // write.
            var success = true;

            if (Proxy != null)
            {
                var valueBytes = new byte[4];
                // OFF sets byte 0 and TONE sets byte 2. Any other type sends four zero bytes.
                if (soundType == EnumHeadsetSoundType.OFF)
                {
                    valueBytes[0] = 0x01;
                }
                else if (soundType == EnumHeadsetSoundType.TONE)
                {
                    valueBytes[2] = 0x01;
                }
                var protocolData = new ProtocolData(20, 1, 28, valueBytes);
                var protocolTaskData = new TaskProtocolData(protocolData.ToBytes());
                // 这里设置响应，并解析，就不等响应后再获取了
                protocolTaskData.ResponseReceivedEvent += SetSoundTypeEvent;
                Proxy.writeQueue.Enqueue(protocolTaskData);
            }
            return success;
        }
        public override EnumHeadsetSoundVolume GetSoundVolume()
        {
            var soundVolume = EnumHeadsetSoundVolume.UNKNOWN;

            if (Proxy != null)
            {
                var protocolData = new ProtocolData(20, 2, 17);

                var protocolTaskData = new TaskProtocolData(protocolData.ToBytes());
                // 这里设置响应，并解析，就不等响应后再获取了
                protocolTaskData.ResponseReceivedEvent += GetSoundVolumeEvent;
                Proxy.writeQueue.Enqueue(protocolTaskData);
            }

            // As in GetSoundType, this is always UNKNOWN; the reply goes to GetSoundVolumeEvent.
            return soundVolume;
        }
        public override bool SetSoundVolume(EnumHeadsetSoundVolume soundVolume)
        {
            var success = true;

            if (Proxy != null)
            {
                var valueBytes = new byte[4];
                // Only the low byte of the enum value is sent, and bytes 1 to 3 stay zero.
                valueBytes[0] = (byte)soundVolume;
                var protocolData = new ProtocolData(20, 1, 21, valueBytes);
                var protocolTaskData = new TaskProtocolData(protocolData.ToBytes());
                // 这里设置响应，并解析，就不等响应后再获取了
                protocolTaskData.ResponseReceivedEvent += SetSoundVolumeEvent;
                Proxy.writeQueue.Enqueue(protocolTaskData);
            }
            return success;
        }

        public override EnumHeadsetLanguage GetLanguage()
        {
            var language = EnumHeadsetLanguage.UNKNOWN;

            if (Proxy != null)
            {
                var protocolData = new ProtocolData(20, 2, 6);
                var protocolTaskData = new TaskProtocolData(protocolData.ToBytes());
                // 这里设置响应，并解析，就不等响应后再获取了
                protocolTaskData.ResponseReceivedEvent += GetLanguageEvent;
                Proxy.writeQueue.Enqueue(protocolTaskData);
            }

            return language;
        }
    }
}
