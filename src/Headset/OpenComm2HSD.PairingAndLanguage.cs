/*
 * Sends pairing, dual-connection and language commands to the headset. Each public method builds a
 * DataFrame from fixed header bytes, a command code and an optional payload, wraps it with
 * GetWriteData into a TaskProtocolData, attaches a matching response handler, and puts it on
 * Proxy.writeQueue. Replies reach those handlers later rather than coming back as return values.
 * When Proxy is null nothing is queued, and the bool methods still return true.
 */
using System;
using Lordario.Protocal.Entities;
using Lordario.Protocal.Interface;
using Lordario.Protocal.Utils;

namespace Lordario.Protocal.Headset
{
    public partial class OpenComm2HSD : IHeadset
    {
        /// <summary>
        /// 删除耳机历史配对记录
        /// </summary>
        /// <param name="mac">需要根据mac地址删除，若不需要区分具体设备，则传入null，此时将删除耳机的所有历史配对记录</param>
        /// <returns></returns>
        public override bool DeleteHistoryPairDevice(byte[] mac)
        {
            // Nothing below changes this value, so the caller gets true whether or not a request
            // was queued.
            var result = true;
            if (Proxy != null)
            {
                // The payload is the single byte 0x01 followed by the bytes of mac, joined by
                // HidDataUtil.ConcatArrays.
                byte[] deleteMessage = new byte[1];
                deleteMessage[0] = 0x01;
                var dataFrame = new DataFrame(0xFF, 0x01, 0x00, 0x00, 0x0A, 0x7003,
                    HidDataUtil.ConcatArrays(new[] { deleteMessage, mac }));

                var queueData = new TaskProtocolData(GetWriteData(dataFrame));
                queueData.ResponseReceivedEvent += DeleteHistoryPairDeviceEvent;
                // The target address is stored before the request is enqueued, so it is already
                // set when DeleteHistoryPairDeviceEvent handles the reply.
                _deleteDeviceByte = mac;
                Proxy.writeQueue.Enqueue(queueData); //放入写队列
            }

            return result;
        }

        /// <summary>
        /// 设置耳机配对状态（耳机Pairing功能）
        /// </summary>
        /// <param name="isOpen">开启/关闭配对状态</param>
        /// <returns></returns>
        public override bool SetPairStatus(bool isOpen)
        {
            var result = true;
            if (Proxy != null)
            {
                DataFrame playerdataFrame;
                // Only opening pairing sends command 0x7005. Its fourth header byte is 0x01, where
                // the other commands here use 0x00.
                if (isOpen)
                {
                    playerdataFrame = new DataFrame(0xFF, 0x01, 0x00, 0x01, 0x0A, 0x7005, new byte[] { 0x01 });
                }
                else
                {
                    // Closing pairing returns at once and sends no frame.
                    return true;
                }

                var queueData = new TaskProtocolData(GetWriteData(playerdataFrame));
                queueData.ResponseReceivedEvent += SetPairStatusEvent;
                Proxy.writeQueue.Enqueue(queueData); //放入写队列
            }

            return result;
        }

        /// <summary>
        /// 获取耳机双连接状态
        /// </summary>
        /// <returns></returns>
        public override bool GetDualConnectionStatus()
        {
            var result = true;
            if (Proxy != null)
            {
                var dataFrame = new DataFrame(0xFF, 0x01, 0x00, 0x00, 0x0A, 0x700D, null);
                var queueData = new TaskProtocolData(GetWriteData(dataFrame));
                queueData.ResponseReceivedEvent += GetDualConnectionStatusEvent;
                Proxy.writeQueue.Enqueue(queueData); //放入写队列
            }

            return result;
        }

        /// <summary>
        /// 设置耳机双连接状态
        /// </summary>
        /// <param name="isOpen"></param>
        /// <returns></returns>
        public override bool SetDualConnectionStatus(bool isOpen)
        {
            var result = true;
            if (Proxy != null)
            {
                _setDualStatus = isOpen;
                // A new byte array starts as 0x00, so false sends payload {0x00} and true sends
                // {0x01}.
                byte[] dualIsOpen = new byte[1];
                if (isOpen)
                {
                    dualIsOpen[0] = 0x01;
                }

                var dataFrame = new DataFrame(0xFF, 0x01, 0x00, 0x00, 0x0A, 0x700E, dualIsOpen);
                var queueData = new TaskProtocolData(GetWriteData(dataFrame));
                queueData.ResponseReceivedEvent += SetDualConnectionStatusEvent;
                Proxy.writeQueue.Enqueue(queueData); //放入写队列
                // IsDualConnection takes the requested value as soon as the request is queued,
                // without waiting for SetDualConnectionStatusEvent to run.
                this.IsDualConnection = this._setDualStatus;
            }

            return result;
        }

        /// <summary>
        /// 获取耳机语言，更新Headset.Language属性值
        /// </summary>
        /// <returns>耳机语言</returns>
        public override Enum.EnumHeadsetLanguage GetLanguage()
        {
            if (Proxy != null)
            {
                var dataFrame = new DataFrame(0xFF, 0x01, 0x00, 0x00, 0x0A, 0x7007, null);
                var queueData = new TaskProtocolData(GetWriteData(dataFrame));
                queueData.ResponseReceivedEvent += GetLanguageEvent;
                Proxy.writeQueue.Enqueue(queueData); //放入写队列
            }

            // This returns whatever Language holds when the call returns. The reply to the queued
            // 0x7007 request is handled separately by GetLanguageEvent.
            return Language;
        }
    }
}
