/*
 * Sends pairing and dual-connection commands to the headset as system-settings protocol frames;
 * the sound type and volume members do no device I/O. Each command method builds a ProtocolData,
 * wraps its bytes in a TaskProtocolData, attaches a response handler and enqueues it on
 * Proxy.writeQueue. If Proxy is null nothing is sent, yet true is still returned, so the result
 * does not show whether the command went out. State shared with the handlers is set before or
 * right after enqueuing.
 */
using Lordario.Protocal.Entities;
using Lordario.Protocal.Enum;
using Lordario.Protocal.Interface;
using Lordario.Protocal.Utils;

namespace Lordario.Protocal.Headset
{
    public partial class OpenComm2HC : IHeadset
    {
        public override bool DeleteHistoryPairDevice(byte[] mac)
        {
            bool result = true;
            if (Proxy != null)
            {
                // The payload joins the MAC with a two-byte zero array.
                var data = new ProtocolData((byte)EnumDataCategory.SYSTEM_SETTINGS, 1, 0x09, HidDataUtil.ConcatArrays(mac, new byte[2]));
                var task = new TaskProtocolData(data.ToBytes());

                task.ResponseReceivedEvent += DeleteHistoryPairDeviceEvent;
                // The MAC is stored before the task is enqueued, so it is already set by the time
                // a response to this task can come back.
                _deleteDeviceByte = mac;
                Proxy.writeQueue.Enqueue(task);
            }
            return result;
        }

        public override bool SetPairStatus(bool isOpen)
        {
            bool result = true;
            if (Proxy != null)
            {
                ProtocolData data;
                // Opening pairing uses command 0x1D and closing uses 0x23, both with no payload.
                if (isOpen)
                {
                    data = new ProtocolData((byte)EnumDataCategory.SYSTEM_SETTINGS, 1, 0x1D);
                }
                else
                {
                    data = new ProtocolData((byte)EnumDataCategory.SYSTEM_SETTINGS, 1, 0x23);
                }
                var task = new TaskProtocolData(data.ToBytes());

                task.ResponseReceivedEvent += SetPairStatusEvent;
                Proxy.writeQueue.Enqueue(task);
            }
            return result;
        }


        public override bool GetDualConnectionStatus()
        {
            bool result = true;
            if (Proxy != null)
            {
                // This query uses 2 as the second argument, where the setters here use 1.
                var data = new ProtocolData((byte)EnumDataCategory.SYSTEM_SETTINGS, 2, 0x10);
                var task = new TaskProtocolData(data.ToBytes());
                task.ResponseReceivedEvent += GetDualConnectionStatusEvent;
                Proxy.writeQueue.Enqueue(task);
            }
            return result;
        }

        public override bool SetDualConnectionStatus(bool isOpen)
        {
            bool result = true;
            if (Proxy != null)
            {
                _setDualStatus = isOpen;
                ProtocolData data;
                if (isOpen)
                {
                    data = new ProtocolData((byte)EnumDataCategory.SYSTEM_SETTINGS, 1, 0x11);
                }
                else
                {
                    // Only the disable command carries a payload, the proxy's own MAC bytes.
                    data = new ProtocolData((byte)EnumDataCategory.SYSTEM_SETTINGS, 1, 0x10, Proxy.MacByte);
                }
                var task = new TaskProtocolData(data.ToBytes());
                task.ResponseReceivedEvent += SetDualConnectionStatusEvent;
                Proxy.writeQueue.Enqueue(task);
                // The flag changes as soon as the command is queued, before any device response.
                IsDualConnection = _setDualStatus;
            }
            return result;
        }

        public override EnumHeadsetSoundType GetSoundType()
        {
            // Nothing is read from the device.
            return EnumHeadsetSoundType.UNKNOWN;
        }
        public override bool SetSoundType(EnumHeadsetSoundType soundType)
        {
            // Nothing is sent.
            bool result = true;
            return result;
        }
        public override EnumHeadsetSoundVolume GetSoundVolume()
        {
            return EnumHeadsetSoundVolume.UNKNOWN;
        }
        public override bool SetSoundVolume(EnumHeadsetSoundVolume soundVolume)
        {
            bool result = true;
            return result;
        }
    }
}
