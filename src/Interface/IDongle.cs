/*
 * Abstract base for a dongle device. It holds connection, identity, OTA and settings state as
 * public fields, and declares the transport, connection, scan, pairing, settings and OTA
 * operations that subclasses must implement. Subclasses and callers read and write the fields
 * directly. Subclasses raise the three events through the protected On helpers, which do nothing
 * when no handler is attached. Setting Headsetinfo stamps ConnectHeadsetDatetime, and setting
 * HistoryPairHeadsets reorders the list so that entries whose Status is true come first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using HidSharp;
using Newtonsoft.Json;
using Lordario.Protocal.Entities;
using Lordario.Protocal.Enum;

namespace Lordario.Protocal.Interface
{
    /// <summary>
    /// Dongle 接口类
    /// </summary>
    public abstract class IDongle : IDevice
    {
        /// <summary>
        /// 蓝牙是否连接成功 true:成功 false：失败
        /// </summary>
        public bool IsBluetoothConnected;

        /// <summary>
        /// spp是否连接成功 true:成功 false：失败
        /// </summary>
        public bool IsSppConnected;

        /// <summary>
        /// 音频链路UUID
        /// </summary>
        public int Uuid;

        /// <summary>
        /// 连接耳机型号名称
        /// </summary>
        public string ConnectedHeadsetModel;

        /// <summary>
        /// 连接耳机型号Byte Mac
        /// </summary>
        public byte[] ConnectedHeadsetMacByte;
        /// <summary>
        /// dongle序列号
        /// </summary>
        public string Sn;
        /// <summary>
        /// 产品名称
        /// </summary>
        public string ProductName;
        /// <summary>
        /// 版本号
        /// </summary>
        public string Version;
        /// <summary>
        /// 原始版本号
        /// </summary>
        public string OriginalVersionName;
        public ushort ProductId;
        /// <summary>
        /// Mac地址
        /// </summary>
        public byte[] MacByte;
        /// <summary>
        /// A GCHandle stays allocated until Free is called on it, so whatever code allocates this
        /// public handle needs a matching release. FreeGCHandle below is the abstract hook named
        /// for that.
        /// </summary>
        public GCHandle PinnedArray;
        /// <summary>
        /// Dongle创建时间
        /// </summary>
        public DateTime CreateTime;
        /// <summary>
        /// 当前连接耳机时间
        /// </summary>
        public DateTime ConnectHeadsetDatetime;
        /// <summary>
        /// 工作模式
        /// </summary>
        public EnumDongleWorkMode WorkMode;
        /// <summary>
        /// Backing field for Headsetinfo. Inside this class it is written only through that
        /// property's setter, so every write also updates the timestamp.
        /// </summary>
        private HeadsetInfo _headsetInfo;

        

        /// <summary>
        /// 正在OTA
        /// </summary>
        public bool IsOTAStart;

        public bool IsOTADisconnectHeadset; //主要是区分连接后发 0D 63 那一包是否已断开


        public byte[] OTADisconnectHeadsetMacByte; //断开了的耳机mac 

        /// <summary>
        /// Like the other OTA flags, this is a plain public field. Nothing in this class sets or
        /// clears it, so subclasses and callers own its lifecycle.
        /// </summary>
        public bool IsOTATransportReadError;

        /// <summary>
        /// OTA设置的文件md5
        /// </summary>
        public byte[] FileMd5;

        /// <summary>
        /// OTA设置的文件数据
        /// </summary>
        public byte[] OTAFileData;

        public bool IsOTAReStart;

        /// <summary>
        /// 是否开启自动搜索
        /// </summary>
        public bool AutoSearchAndConnectStatus;
        /// <summary>
        /// 是否开启音控
        /// </summary>
        public bool RemoteControlStatus;
        /// <summary>
        /// 是否开启铃声提醒
        /// </summary>
        public bool RingtonStatus;
        /// <summary>
        /// Backing list for HistoryPairHeadsets. It stays null until that setter runs, and it keeps
        /// the order the setter produces.
        /// </summary>
        private List<HistoryPairDevice> _historyPairDevices;


        #region 抽象方法

        /// <summary>
        /// 写数据方法
        /// </summary>
        /// <param name="data"></param>
        public abstract void WriteData(Byte[] data);

        /// <summary>
        /// 读数据方法
        /// </summary>
        /// <param name="hidStream"></param>
        public abstract Byte[] ReadData(HidStream hidStream);

        public abstract void OTATransferData(DataFrame dataFrame);

        public abstract void OTAOpenMeetTransferData(byte[] data, bool isWait);

        /// <summary>
        /// 连接耳机 
        /// </summary>
        /// <param name="mac">耳机Mac</param>
        public abstract bool ConnectHeadsetSsp(Byte[] mac);

        /// <summary>
        /// 支持多点链路连接耳机
        /// </summary>
        /// <param name="mac"></param>
        /// <param name="uuid"></param>
        /// <returns></returns>
        public abstract bool ConnectHeadsetSsp(Byte[] mac, Int32 uuid);

        public abstract bool DisConnectHeadsetSpp(Byte[] mac, Int32 uuid);

        public abstract bool GetBluetoothConnectionStatus();

        public abstract String GetConnectedHeadsetModel();

        /// <summary>
        /// 获取历史连接耳机
        /// </summary>
        /// <returns></returns>
        public abstract List<HistoryPairDevice> GetHistoryPairHeadset();

        public abstract bool GetHeadsetSppStaus(Int32 uuid);

        public abstract List<String> GetVersion();

        /// <summary>
        /// 获取是否设置上电开机自动回连功能
        /// </summary>
        /// <returns></returns>
        public abstract bool GetAutoSearchAndConnectStatus();
        /// <summary>
        /// 设置是否设置上电开机自动回连设置
        /// </summary>
        /// <returns></returns>
        public abstract bool SetAutoSearchAndConnectStatus(bool isOpen);
        /// <summary>
        /// 获取是否开启终端设备的音控功能
        /// </summary>
        /// <returns></returns>
        public abstract bool GetRemoteControlStatus();
        /// <summary>
        /// 设置是否开启终端设备的音控功能
        /// </summary>
        /// <returns></returns>
        public abstract bool SetRemoteControlStatus(bool isOpen);
        /// <summary>
        /// 获取是否开启终端设备的提示音设置
        /// </summary>
        /// <returns></returns>
        public abstract bool GetRingtoneStatus();
        /// <summary>
        /// 设置是否开启终端设备的提示音设置
        /// </summary>
        /// <returns></returns>
        public abstract bool SetRingtoneStatus(bool isOpen);

        /// <summary>
        /// 获取蓝牙地址
        /// </summary>
        /// <returns></returns>
        public abstract byte[] GetBluetoothAddr();

        /// <summary>
        /// The mac-based operations below take the device address as a raw byte array and return
        /// bool. Each subclass decides what a false result means.
        /// </summary>
        public abstract bool ConnectDevice(byte[] mac);
        public abstract bool DisConnectDevice(byte[] mac);
        public abstract bool EnterOTAMode(byte[] mac);

        public abstract bool ExitOTAMode(byte[] mac);

        public abstract bool StartScan();

        public abstract bool StopScan();

        public abstract EnumDongleWorkMode GetWorkMode();

        public abstract bool PairHeadset(byte[] mac);

        public abstract bool DeleteHistoryPairHeadset(byte[] mac);

        public abstract DataFrame SendOTAMessage(DataFrame dataFrame);

        public abstract void SendOTAProgress(UpgradeProgressEventParam upgradeProgressEventParam);

        /// <summary>
        /// Declared next to the public PinnedArray field. An implementation that pins a buffer into
        /// PinnedArray is expected to release it here, because an unfreed GCHandle keeps its target
        /// pinned and alive.
        /// </summary>
        public abstract void FreeGCHandle();

        public abstract bool Reset();

        public abstract void TimeOutDeleteQueueData(TaskProtocolData taskProtocolData);
        #endregion

        #region 事件

        /// <summary>
        /// 连接状态
        /// </summary>
        public event EventHandler<DongleConnectEnum> ConnectEvent;

        /// <summary>
        /// 配对搜索耳机事件
        /// </summary>
        public event EventHandler<HeadsetInfo> ScanHeadsetEvent;

        /// <summary>
        /// 耳机配对状态事件
        /// </summary>
        public event EventHandler<bool> HeadsetPairingResultEvent;

        /// <summary>
        /// The null-conditional invoke makes raising the event with no subscribers a no-op. Because
        /// the method is protected virtual, subclasses call it to raise ConnectEvent and may
        /// override it to add work around the raise.
        /// </summary>
        protected virtual void OnConnectEventEvent(DongleConnectEnum dongleConnectEnum)
        {
            ConnectEvent?.Invoke(this, dongleConnectEnum);
        }

        /// <summary>
        /// Same pattern as OnConnectEventEvent, called once for each scanned headset.
        /// </summary>
        protected virtual void OnScanHeadsetEvent(HeadsetInfo headsetInfo)
        {
            ScanHeadsetEvent?.Invoke(this, headsetInfo);
        }

        protected virtual void OnHeadsetPairingResultEvent(bool status)
        {
            HeadsetPairingResultEvent?.Invoke(this, status);
        }
        #endregion

        #region 属性
        /// <summary>
        /// 连接耳机信息
        /// </summary>
        public HeadsetInfo Headsetinfo
        {
            get { return _headsetInfo; }
            set
            {
                _headsetInfo = value;
                // Every assignment resets the timestamp to the current local time, including null
                // or the same object again. ConnectHeadsetDatetime therefore reflects the latest
                // set, not the first.
                ConnectHeadsetDatetime = DateTime.Now;
            }
        }


        public List<HistoryPairDevice> HistoryPairHeadsets
        {
            get { return _historyPairDevices;}
            set
            {
                // This is a stable partition: items whose Status is true come first, then the
                // rest, and each group keeps its input order. For example, [A false, B true, C
                // false] is stored as [B, A, C]. ToList builds a new list, so later edits to the
                // caller's list don't reach the stored one. A null value throws
                // ArgumentNullException from Where.
                _historyPairDevices = value.Where(x => x.Status).Concat(value.Where(x => !x.Status)).ToList();
            }
        }
        #endregion
    }
}
