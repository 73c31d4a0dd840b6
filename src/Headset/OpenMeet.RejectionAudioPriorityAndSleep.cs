/*
 * Sends automatic-rejection, PC-audio-priority and sleep-time requests to the headset by building
 * a ProtocolData frame, wrapping its bytes in a TaskProtocolData, attaching a response handler and
 * enqueuing it on Proxy.writeQueue. Get requests pass 0x0002 as the second argument and set
 * requests pass 0x0001 with a four-byte payload. No method waits for the reply, so answers arrive
 * later through the subscribed handlers.
 */
using Lordario.Protocal.Entities;
using Lordario.Protocal.Interface;

namespace Lordario.Protocal.Headset
{
    public partial class OpenMeet : IHeadset
    {
        /// <summary>
        /// 获取自动挂断接听状态
        /// </summary>
        public override bool GetAutomaticRejectionStatus()
        {
            // The result stays true in both branches, so the return value does not show whether a
            // request was queued or answered.
            bool result = true;
            // With no Proxy there is no write queue, so the request is skipped without raising an
            // error.
            if (Proxy == null)
            { }
            else
            {
                ProtocolData dataBytes = new ProtocolData(0x14, 0x0002, 0x0013);
                TaskProtocolData taskCommand = new TaskProtocolData(dataBytes.ToBytes());
                // The handler is attached before enqueuing so that it is already listening when
                // the queued task gets a response.
                taskCommand.ResponseReceivedEvent += GetAutomaticRejectionStatusEvent;
                Proxy.writeQueue.Enqueue(taskCommand);
            }
            return result;
        }
        /// <summary>
        /// 设置自动挂断接听状态
        /// </summary>
        /// <param name="isOpen">是否打开</param>
        public override bool SetAutomaticRejectionStatus(bool isOpen)
        {
            bool result = true;
            if (Proxy == null)
            { }
            else
            {
                // Only the first of the four payload bytes is set, so isOpen true gives 01 00 00
                // 00 and false gives 00 00 00 00.
                byte[] d = new byte[4];
                d[0] = (byte)(isOpen ? 0x01 : 0x00);
                ProtocolData dataBytes = new ProtocolData(0x14, 0x0001, 0x0017, d);
                TaskProtocolData taskCommand = new TaskProtocolData(dataBytes.ToBytes());
                taskCommand.ResponseReceivedEvent += SetAutomaticRejectionStatusEvent;
                Proxy.writeQueue.Enqueue(taskCommand);
            }
            return result;
        }
        /// <summary>
        /// 获取PC音频优先状态
        /// </summary>
        public override bool GetPCAudioPriorityStatus()
        {
            bool result = true;
            if (Proxy == null)
            { }
            else
            {
                ProtocolData dataBytes = new ProtocolData(0x14, 0x0002, 0x0016);
                TaskProtocolData taskCommand = new TaskProtocolData(dataBytes.ToBytes());
                taskCommand.ResponseReceivedEvent += GetPCAudioPriorityStatusEvent;
                Proxy.writeQueue.Enqueue(taskCommand);
            }
            return result;
        }
        /// <summary>
        /// 设置PC音频优先状态
        /// </summary>
        /// <param name="isOpen">是否打开</param>
        public override bool SetPCAudioPriorityStatus(bool isOpen)
        {
            bool result = true;
            if (Proxy == null)
            { }
            else
            {
                byte[] d = new byte[4];
                d[0] = (byte)(isOpen ? 0x01 : 0x00);
                // This frame has the same shape as the rejection setter and differs only in the
                // third argument.
                ProtocolData dataBytes = new ProtocolData(0x14, 0x0001, 0x001A, d);
                TaskProtocolData taskCommand = new TaskProtocolData(dataBytes.ToBytes());
                taskCommand.ResponseReceivedEvent += SetPCAudioPriorityStatusEvent;
                Proxy.writeQueue.Enqueue(taskCommand);
            }
            return result;
        }
        public override int GetSleepTime()
        {
            if (Proxy == null)
            { }
            else
            {
                ProtocolData dataBytes = new ProtocolData(0x14, 0x0002, 0x0017);
                TaskProtocolData taskCommand = new TaskProtocolData(dataBytes.ToBytes());
                taskCommand.ResponseReceivedEvent += GetSleepTimeEvent;
                Proxy.writeQueue.Enqueue(taskCommand);
            }
            // This returns the SleepTime already stored, and any value from this request arrives
            // later through GetSleepTimeEvent.
            return this.SleepTime;
        }
    }
}
