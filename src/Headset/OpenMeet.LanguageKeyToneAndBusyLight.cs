/*
 * Sends headset settings requests for language, key tone and busy light by building a ProtocolData
 * frame, wrapping its bytes in a TaskProtocolData, and queuing that on Proxy.writeQueue. Every
 * method first subscribes a matching response handler to the task, then enqueues it, and returns
 * straight away. The result of each request therefore arrives later through that handler, not
 * through the return value. Set requests pass 1 as the second ProtocolData argument with a
 * four-byte payload, while get requests pass 2 with no payload.
 */
using System;
using System.Collections.Generic;
using Lordario.Protocal.Entities;
using Lordario.Protocal.Enum;
using Lordario.Protocal.Interface;

namespace Lordario.Protocal.Headset
{
    public partial class OpenMeet : IHeadset
    {
        public override bool SetLanguage(EnumHeadsetLanguage language)
        {
            bool result = true;
            // With no Proxy the method still returns true and sends nothing, so callers cannot
            // tell a skipped request from a queued one.
            if (Proxy == null)
            {
                return result;
            }
            // Only the first byte carries the value; the other three stay zero.
            byte[] sendData = new byte[4];
            sendData[0] = (byte)language;
            ProtocolData m_ProtocolData = new ProtocolData(20, 1, 2, sendData);
            TaskProtocolData m_ResponseTaskProtolData = new TaskProtocolData(m_ProtocolData.ToBytes());
            //监听数据返回
            m_ResponseTaskProtolData.ResponseReceivedEvent += new EventHandler<List<byte[]>>(SetLanguageEvent);
            // The handler is attached before queuing so that a reply arriving as soon as the
            // writer sends the task still reaches SetLanguageEvent.
            Proxy.writeQueue.Enqueue(m_ResponseTaskProtolData);
            // This is always true; success or failure is known only from the response event.
            return result;
        }

        public override bool GetKeyToneStatus()
        {
            bool result = true;
            if (Proxy == null)
            {
                return result;
            }
            // A get request has a null payload; 18 is the key-tone item, paired with 22 in
            // SetKeyToneStatus.
            ProtocolData m_ProtocolData = new ProtocolData(20, 2, 18, null);
            TaskProtocolData m_ResponseTaskProtolData = new TaskProtocolData(m_ProtocolData.ToBytes());
            //监听数据返回
            m_ResponseTaskProtolData.ResponseReceivedEvent += new EventHandler<List<byte[]>>(GetKeyToneStatusEvent);
            Proxy.writeQueue.Enqueue(m_ResponseTaskProtolData);
            return result;
        }

        public override bool SetKeyToneStatus(bool isOpen)
        {
            bool result = true;
            if (Proxy == null)
            {
                return result;
            }

            byte[] sendData = new byte[4];
            // False leaves the payload as 00 00 00 00, while true gives 01 00 00 00.
            if (isOpen)
            {
                sendData[0] = 0x01;
            }
            ProtocolData m_ProtocolData = new ProtocolData(20, 1, 22, sendData);
            TaskProtocolData m_ResponseTaskProtolData = new TaskProtocolData(m_ProtocolData.ToBytes());
            //监听数据返回
            m_ResponseTaskProtolData.ResponseReceivedEvent += new EventHandler<List<byte[]>>(SetKeyToneStatusEvent);
            Proxy.writeQueue.Enqueue(m_ResponseTaskProtolData);
            return result;
        }

        public override bool GetBusyLightStatus()
        {
            bool result = true;
            if (Proxy == null)
            {
                return result;
            }
            // Busy light is read with item 20 and written with item 24.
            ProtocolData m_ProtocolData = new ProtocolData(20, 2, 20, null);
            TaskProtocolData m_ResponseTaskProtolData = new TaskProtocolData(m_ProtocolData.ToBytes());
            //监听数据返回
            m_ResponseTaskProtolData.ResponseReceivedEvent += new EventHandler<List<byte[]>>(GetBusyLightStatusEvent);
            Proxy.writeQueue.Enqueue(m_ResponseTaskProtolData);
            return result;
        }

        public override bool SetBusyLightStatus(bool isOpen)
        {
            bool result = true;
            if (Proxy == null)
            {
                return result;
            }

            byte[] sendData = new byte[4];
            if (isOpen)
            {
                sendData[0] = 0x01;
            }
            ProtocolData m_ProtocolData = new ProtocolData(20, 1, 24, sendData);
            TaskProtocolData m_ResponseTaskProtolData = new TaskProtocolData(m_ProtocolData.ToBytes());
            //监听数据返回
            m_ResponseTaskProtolData.ResponseReceivedEvent += new EventHandler<List<byte[]>>(SetBusyLightStatusEvent);
            Proxy.writeQueue.Enqueue(m_ResponseTaskProtolData);
            return result;
        }
    }
}
