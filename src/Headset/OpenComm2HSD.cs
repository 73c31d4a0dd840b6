/*
 * Sends headset commands through a proxy's write queue and parses the replies. Each request builds
 * a DataFrame carrying a command code, wraps it into bytes according to whether the proxy is a
 * Loop110 or a Loop120, attaches a response handler to the task, and enqueues it. Getters only
 * queue the request and return the property's current value, because the reply arrives later
 * through the handler. InitProp runs a fixed sequence of these queries, and GetDataFrame extracts
 * the frame body from raw reply bytes.
 */
using Lordario.Protocal.Entities;
using Lordario.Protocal.Utils;
using System;
using System.Collections.Generic;
using Lordario.Protocal.Interface;
using Lordario.Protocal.Dongle;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Lordario.Protocal.Enum;

namespace Lordario.Protocal.Headset
{
    /// <summary>
    /// Comm2开放式耳机
    /// </summary>
    public partial class OpenComm2HSD : IHeadset
    {
        #region VARIABLE DECLARATION

        /// <summary>
        /// Keeps the address passed to ConnectDevice after the call returns. It is assigned before
        /// the request is enqueued.
        /// </summary>
        byte[] _connectMac = null;
        byte[] _disConnectMac = null;
        byte[] _deleteDeviceByte = null;

        bool _setDualStatus = false;//设置DualStatus值,当前值放在DualStatus
        EnumHeadsetLanguage _setLang;//设置Lang值,当前值放在Lang
        EnumHeadsetEQ _setEQ;//设置EQ值,当前值放在EQ

        volatile byte[] _fileBytes;
        int countReadDataError;
        int currentIndex;

        public event EventHandler<UpgradeProgressEventParam> UpgradeProgressEvent;


        #endregion VARIABLE DECLARATION


        #region METHOD DECLARATION

        /// <summary>
        /// Queries are spaced 30 ms apart so they enter the write queue one by one. Because the
        /// method is async void, callers resume at the first await and cannot wait for the sequence
        /// to finish.
        /// </summary>
        public override async void InitProp()
        {
            GetVersion();
            await Task.Delay(30);
            GetBattery();
            await Task.Delay(30);
            // Only Loop120 proxies are asked for dual-connection status, language and EQ.
            if (Proxy is Loop120)
            {
                GetDualConnectionStatus();
                await Task.Delay(30);
                GetLanguage();
                await Task.Delay(30);
                GetEQ();
                await Task.Delay(30);
            }
            GetHistoryPairDevice();
            await Task.Delay(30);
        }

        /// <summary>
        /// 每一帧都要单独封装
        /// </summary>
        /// <param name="dataFrame"></param>
        /// <returns></returns>
        private byte[] GetWriteData(DataFrame dataFrame)
        {
            byte[] retVal = null;
            // Returns null when Proxy is neither a Loop110 nor a Loop120, including when Proxy is
            // null.
            if (Proxy is Loop110)
            {
                retVal = HidDataUtil.GetSspWriteData(0x10, dataFrame);
            }
            else if (Proxy is Loop120)
            {
                retVal = HidDataUtil.GetLoop120SspWriteData(0x10, dataFrame);
            }
            return retVal;
        }

        private DataFrame GetDataFrame(byte[] readDataByte)
        {
            if (readDataByte == null || readDataByte.Length == 0)
            {
                return null;
            }
            byte[] dataFrameArray = null;
            // A reply starting with 0xff gets a 0x11 prepended, so it has the same leading type
            // byte as other replies. For example, [0xff, a, b] becomes [0x11, 0xff, a, b].
            if (readDataByte[0] == 0xff)
            {
                dataFrameArray = HidDataUtil.ConcatArrays(new byte[] { 0x11 }, readDataByte);
            }
            else
            {
                dataFrameArray = readDataByte;
            }
                
            //获取数据体  除去第一个数据类型   因为Loop120有报文序号

            DataFrame retVal = null;
            if (Proxy is Loop110)
            {
                // For Loop110, the byte at index 4 gives the body length and the body starts at
                // index 5. A length of 6 copies bytes 5 through 10.
                byte[] datas = new byte[dataFrameArray[4]];
                Array.Copy(dataFrameArray, 5, datas, 0, datas.Length);
                retVal = DataFrame.FromBytes(datas);
            }
            else
            {
                // Any other proxy keeps everything after the first byte as the body.
                byte[] datas = new byte[dataFrameArray.Length - 1];
                Array.Copy(dataFrameArray, 1, datas, 0, dataFrameArray.Length - 1);
                retVal = DataFrame.FromBytes(datas);
            }
            return retVal;
        }

        //1.1获取电量   0x0001   Get
        public override int GetBattery()
        {
            if (Proxy != null)
            {
                // Command 0x0302 with no payload. The returned Battery is the value already held,
                // not the answer to this request.
                DataFrame dataFrame = new DataFrame(0xff, 0x01, 0x00, 0x00, 0x0a, 0x0302,null); //发送数据转换为byte数据   
                TaskProtocolData taskData = new TaskProtocolData(GetWriteData(dataFrame));//封装为Task可执行数据
                taskData.ResponseReceivedEvent += GetBatteryEvent;
                Proxy.writeQueue.Enqueue(taskData);
            }
            return Battery;
        }

        /// <summary>
        /// 发送连接地址到耳机
        /// </summary>
        /// <param name="mac"></param>
        /// <returns></returns>
        public override bool ConnectDevice(byte[] mac)
        {
            if (Proxy != null)
            {
                _connectMac = mac;
                // A leading 0x01 marks a connect. The payload is this byte followed by the MAC, so
                // a 6-byte MAC gives 7 bytes.
                byte[] bytes1 = new byte[] { 0x01 };//链接第几段地址
                DataFrame dataFrame = new DataFrame(0xff, 0x01, 0x00, 0x00, 0x0a, 0x7002, HidDataUtil.ConcatArrays(bytes1, mac));
                TaskProtocolData taskData = new TaskProtocolData(GetWriteData(dataFrame));//封装为Task可执行数据
                taskData.ResponseReceivedEvent += ConnectDeviceEvent;
                Proxy.writeQueue.Enqueue(taskData);
            }

            // Returns true whether or not a request was queued.
            return true;
        }

        /// <summary>
        /// 断开链接耳机
        /// </summary>
        /// <param name="mac"></param>
        /// <returns></returns>
        public override bool DisconnectDevice(byte[] mac)
        {
            if (Proxy != null)
            {
                _disConnectMac = mac;
                // Uses the same 0x7002 command as ConnectDevice, with 0x00 in front of the MAC to
                // request a disconnect.
                byte[] bytes1 = new byte[] { 0x00 };
                DataFrame dataFrame = new DataFrame(0xff, 0x01, 0x00, 0x00, 0x0a, 0x7002, HidDataUtil.ConcatArrays(bytes1, mac));
                TaskProtocolData taskData = new TaskProtocolData(GetWriteData(dataFrame));//封装为Task可执行数据
                taskData.ResponseReceivedEvent += DisConnectDeviceEvent;
                Proxy.writeQueue.Enqueue(taskData);
            }

            return true;
        }

        public override string GetVersion()
        {
            if (Proxy != null)
            {
                DataFrame dataFrame = new DataFrame(0xff, 0x01, 0x00, 0x00, 0x0a, 0x7006, null); ;
                TaskProtocolData taskData = new TaskProtocolData(GetWriteData(dataFrame));//封装为Task可执行数据
                taskData.ResponseReceivedEvent += GetVersionEvent;
                Proxy.writeQueue.Enqueue(taskData);
                // Returns an empty string once the request is queued. Version is returned only
                // when there is no proxy.
                return "";
            }
            return Version;
        }

        public override List<HistoryPairDevice> GetHistoryPairDevice()
        {
            if (Proxy != null)
            {
                // Command 0x7004 with no payload. HistoryPairHeadsets is returned as it stands
                // before the reply arrives.
                DataFrame dataFrame = new DataFrame(0xff, 0x01, 0x00, 0x00, 0x0a, 0x7004, null);
                TaskProtocolData taskData = new TaskProtocolData(GetWriteData(dataFrame));//封装为Task可执行数据
                taskData.ResponseReceivedEvent += GetHistoryPairDeviceEvent;
                Proxy.writeQueue.Enqueue(taskData);
            }
            return HistoryPairHeadsets;
        }

        #endregion METHOD DECLARATION
    }
}
