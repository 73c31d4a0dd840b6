/*
 * Sends headset commands by building a ProtocolData frame whose first byte is 0x14 and second byte
 * 0x01 for a setting or 0x02 for a query, wrapping its bytes in a TaskProtocolData, attaching a
 * reply handler and queuing it on Proxy.writeQueue. Only GetCallingStatus waits for its reply. The
 * other methods return right after queuing. When Proxy is null nothing is sent and the default
 * value is returned.
 */
using Lordario.Protocal.Entities;
using Lordario.Protocal.Enum;
using Lordario.Protocal.Interface;
using System;

namespace Lordario.Protocal.Headset
{
    public partial class OpenMeet : IHeadset
    {
        /// <summary>
        /// 睡眠时间
        /// </summary>
        public override bool SetSleepTime(int time)
        {
            var result = true;
            if (Proxy != null)
            {
                // The payload holds the four bytes of the int, reversed on big-endian machines so
                // it is always little-endian; 300 becomes 2C 01 00 00.
                byte[] payload = BitConverter.GetBytes(time);
                if (!BitConverter.IsLittleEndian)
                {
                    Array.Reverse(payload);
                }
                ProtocolData pd = new ProtocolData(0x14, 0X01, (ushort)Command.HEADPHONE_OUT, payload);
                TaskProtocolData taskProtocolData = new TaskProtocolData(pd.ToBytes());
                taskProtocolData.ResponseReceivedEvent += SetSleepTimeEvent;
                Proxy.writeQueue.Enqueue(taskProtocolData);
            }
            // Returns true whether or not the headset accepts the value; any reply goes only to
            // SetSleepTimeEvent.
            return result;
        }

        public override EnumHeadsetEQ GetEQ()
        {
            if (Proxy != null)
            {
                ProtocolData pd = new ProtocolData(0x14, 0x02, (ushort)Command.TONE_QUERY, null);
                TaskProtocolData taskProtocolData = new TaskProtocolData(pd.ToBytes());
                taskProtocolData.ResponseReceivedEvent += GetEQEvent;
                Proxy.writeQueue.Enqueue(taskProtocolData);
            }
            // Returns EQ as it is at the moment of the call, without waiting for this query's
            // reply.
            return EQ;
        }

        public override bool SetEQ(EnumHeadsetEQ eq)
        {
            var result = true;
            if (Proxy != null)
            {
                // Fixed 8-byte payload in which only the first byte carries the enum value; a
                // value of 3 sends 03 followed by seven zero bytes.
                byte[] payload = new byte[8];
                payload[0] = (byte)eq;
                ProtocolData pd = new ProtocolData(0x14, 0X01, (ushort)Command.TONE_SETTING, payload);
                TaskProtocolData taskProtocolData = new TaskProtocolData(pd.ToBytes());
                taskProtocolData.ResponseReceivedEvent += SetEQEvent;
                // The requested value is recorded before the request is queued.
                _setEQ = eq;
                Proxy.writeQueue.Enqueue(taskProtocolData);
            }
            return result;
        }

        public override bool GetCallingStatus()
        {
            // Stays true on timeout, a null or empty reply, or a reply whose type byte is not 0.
            var result = true;
            System.Threading.ManualResetEvent eventSignal = new System.Threading.ManualResetEvent(false);
            if (Proxy != null)
            {
                ProtocolData pd = new ProtocolData(0x14, 0x02, (ushort)Command.GET_LINEIN_MUTE, null);
                TaskProtocolData taskProtocolData = new TaskProtocolData(pd.ToBytes());
                taskProtocolData.ResponseReceivedEvent += (sender, readData) =>
                {
                    if (readData != null)
                    {
                        if (readData.Count > 0)
                        {
                            // Only the first reply frame is read: byte 0 is a type, byte 1 a
                            // status; [0,1] gives true, [0,0] false, [1,0] leaves true.
                            var readArray = ProtocolData.FromBytes(readData[0]).Value;
                            var type = readArray[0];
                            var status = readArray[1];
                            if (type == 0)
                            {
                                result = status == 1;
                            }
                        }
                    }
                    // Set runs on every path through the handler, so an unreadable reply also ends
                    // the wait.
                    eventSignal.Set();
                };
                Proxy.writeQueue.Enqueue(taskProtocolData);
                // Blocks the calling thread until the handler calls Set, for at most 8 s, the
                // request's own timeout, in case the reply is lost or cannot be read.
                eventSignal.WaitOne(System.TimeSpan.FromSeconds(8));
            }
            return result;
        }

        /// <summary>
        /// 获取麦克风静音提醒状态
        /// </summary>
        public override bool GetMicMuteAlertStatus()
        {
            var result = true;
            if (Proxy != null)
            {
                ProtocolData pd = new ProtocolData(0x14, 0x02, (ushort)Command.MIC_ALERT_GET, null);
                TaskProtocolData taskProtocolData = new TaskProtocolData(pd.ToBytes());
                taskProtocolData.ResponseReceivedEvent += GetMicMuteAlertStatusEvent;
                Proxy.writeQueue.Enqueue(taskProtocolData);
            }
            // Always true; the actual status goes only to GetMicMuteAlertStatusEvent.
            return result;
        }
    }
}
