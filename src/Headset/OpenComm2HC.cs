/*
 * Sends headset commands by packing a header byte, a response type, a command code and an optional
 * payload into ProtocolData, turning it into bytes inside a TaskProtocolData, attaching the
 * method's own response handler to ResponseReceivedEvent and adding the task to Proxy.writeQueue.
 * No request method waits for a reply: getters hand back whatever value the instance already
 * holds, so an answer can only arrive through the handler attached to the task. When Proxy is null
 * nothing is queued at all. InitProp chains six of these requests to fill in the headset's
 * properties.
 */
using Lordario.Protocal.Entities;
using Lordario.Protocal.Enum;
using Lordario.Protocal.Interface;
using Lordario.Protocal.Utils;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Lordario.Protocal.Headset
{
    public partial class OpenComm2HC : IHeadset
    {
        #region 事件通知
        /// <summary>
        /// DFU 设定文件总进度
        /// </summary>
        public event EventHandler<UpgradeProgressEventParam> UpgradeProgressEvent;
        #endregion
        #region 耳机响应数据存储
        /// <summary>
        /// Set from the mac argument each time a connect request is queued, before the request is
        /// sent; a later call overwrites the earlier address.
        /// </summary>
        private byte[] _connectMac;
        private byte[] _disConnectMac;
        private byte[] _deleteDeviceByte;

        private bool _setDualStatus;

        private EnumHeadsetEQ _setEQ;
        /// <summary>
        /// 本次升级的文件数据
        /// </summary>
        private volatile Byte[] _fileBytes;
        /// <summary>
        /// 提示低电量
        /// </summary>
        public bool isRemindLowBat { get; set; }
        #endregion


        /// <summary>
        /// 初始化参数
        /// </summary>
        public override async void InitProp()
        {
            //耳机版本
            GetVersion();
            // Each request is added to the write queue 30 ms after the previous one, in the order
            // version, battery, dual connection, language, EQ, history. Because InitProp is async
            // void, it returns to its caller at this first await, so the caller cannot wait until
            // all six requests are queued.
            await Task.Delay(30);
            //电量
            GetBattery();
            await Task.Delay(30);
            //双连接状态
            GetDualConnectionStatus();
            await Task.Delay(30);
            //语言设定
            GetLanguage();
            await Task.Delay(30);
            //eq设定
            GetEQ();
            await Task.Delay(30);
            //历史连接设备
            GetHistoryPairDevice();
            await Task.Delay(30);
        }
        #region 命令
        #region 获取
        #region 获取电量
        /// <summary>
        /// 获取电量
        /// </summary>
        /// <returns></returns>
        public override int GetBattery()
        {
            // With no proxy there is no queue to write to, so the cached Battery is returned and
            // nothing is sent.
            if (Proxy == null) return Battery;
            // Battery request: GET header, ACCEPT response type, GET_BATTERY command and no
            // payload.
            ProtocolData protocolData = new ProtocolData(
                                             (byte)EnumCommandHeader.GET,
                                             (byte)EnumResponseType.ACCEPT,
                                             (ushort)EnumCommandType.GET_BATTERY,
                                             null);
            //实例化待发送任务
            TaskProtocolData task = new TaskProtocolData(protocolData.ToBytes());
            //响应监听事件
            task.ResponseReceivedEvent += GetBatteryEvent;
            // Only queued here; the answer comes later through GetBatteryEvent.
            Proxy.writeQueue.Enqueue(task);
            // Returned straight after queuing, so this is the value held before the request, not
            // the reply to it.
            return Battery;
        }
        #endregion
        #endregion
        #region 设置
        #region 链接设备
        /// <summary>
        /// 链接设备
        /// </summary>
        /// <param name="mac"></param>
        /// <returns></returns>
        public override bool ConnectDevice(byte[] mac)
        {
            // The result starts true and is never changed, so the caller learns neither whether a
            // proxy exists nor whether the headset answered.
            var result = true;
            if (Proxy == null) return result;
            // Kept on the instance only when a proxy exists; with a null proxy the stored address
            // stays as it was.
            this._connectMac = mac;
            // Connect request: GET header with NOT_ACCEPT as response type, carrying the mac bytes
            // as payload.
            var protocolData = new ProtocolData(
                                          (byte)EnumCommandHeader.GET,
                                          (byte)EnumResponseType.NOT_ACCEPT,
                                          (ushort)EnumCommandType.CONNETC_DEVICE,
                                          mac);
            //实例化待发送任务
            TaskProtocolData task = new TaskProtocolData(protocolData.ToBytes());
            //响应监听事件
            task.ResponseReceivedEvent += ConnectDeviceEvent;
            Proxy.writeQueue.Enqueue(task);

            return result;
        }
        #endregion
        #region 断开连接设备
        /// <summary>
        /// 断开连接设备
        /// </summary>
        /// <param name="mac"></param>
        /// <returns></returns>
        public override bool DisconnectDevice(byte[] mac)
        {
            var result = true;
            if (Proxy == null) return result;
            // Stored the same way as the connect address, and likewise skipped when Proxy is null.
            this._disConnectMac = mac;
            // Same header, response type and payload layout as the connect request; only the
            // command code differs.
            var protocolData = new ProtocolData(
                                          (byte)EnumCommandHeader.GET,
                                          (byte)EnumResponseType.NOT_ACCEPT,
                                          (ushort)EnumCommandType.DISCONNETC_DEVICE,
                                          mac);
            //实例化待发送任务
            TaskProtocolData task = new TaskProtocolData(protocolData.ToBytes());
            //响应监听事件
            task.ResponseReceivedEvent += DisConnectDeviceEvent;
            Proxy.writeQueue.Enqueue(task);

            return result;
        }
        #endregion

        #endregion
        #region 获取耳机版本号
        /// <summary>
        /// 获取耳机版本号
        /// </summary>
        /// <returns></returns>
        public override string GetVersion()
        {
            // With no proxy the cached Version is returned.
            if (Proxy == null) return Version;

            ProtocolData protocolData = new ProtocolData(
                                             (byte)EnumCommandHeader.GET,
                                             (byte)EnumResponseType.ACCEPT,
                                             (ushort)EnumCommandType.GET_VERSION,
                                             null);
            //实例化待发送任务
            TaskProtocolData task = new TaskProtocolData(protocolData.ToBytes());
            //响应监听事件
            task.ResponseReceivedEvent += GetVersionEvent;
            Proxy.writeQueue.Enqueue(task);
            // Unlike the other getters, once a request is queued this returns an empty string
            // instead of the cached Version; the reply reaches GetVersionEvent.
            return "";
        }
        #endregion


        #region GET历史配对设备
        /// <summary>
        /// GET  历史配对设备
        /// </summary>
        /// <returns></returns>
        public override List<HistoryPairDevice> GetHistoryPairDevice()
        {
            // Without a proxy the current HistoryPairHeadsets list is returned unchanged.
            if (Proxy == null) return HistoryPairHeadsets;
            ProtocolData protocolData = new ProtocolData(
                                             (byte)EnumCommandHeader.GET,
                                             (byte)EnumResponseType.ACCEPT,
                                             (ushort)EnumCommandType.GET_HISTORYPAIRDEVICE,
                                             null);
            //实例化待发送任务
            TaskProtocolData task = new TaskProtocolData(protocolData.ToBytes());
            //响应监听事件
            task.ResponseReceivedEvent += GetHistoryPairDeviceEvent;
            Proxy.writeQueue.Enqueue(task);
            // Returns the list held before this request has been answered.
            return HistoryPairHeadsets;
        }
        #endregion
        #endregion
        #region 事件逻辑实现
        private int countReadDataError = 0;
        private int currentIndex = 0;
        #endregion
    }
}
