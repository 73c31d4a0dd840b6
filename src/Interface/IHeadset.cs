using Lordario.Protocal.Entities;
using Lordario.Protocal.Enum;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lordario.Protocal.Interface
{
    /// <summary>
    /// Abstract base for headset models. Subclasses supply the device protocol, and this class
    /// keeps the cached settings and raises the pairing, refresh and upgrade events.
    /// </summary>
    public abstract class IHeadset : IDevice
    {
        /// <summary>
        /// 耳机连接的dongle mac
        /// </summary>
        public byte[] ConnectedDongleMacByte;
        /// <summary>
        /// 耳机绑定过的设备周围
        /// </summary>
        private List<HistoryPairDevice> _historyPairDevices;
        /// <summary>
        /// 历史配对耳机
        /// </summary>
        public List<HistoryPairDevice> HistoryPairHeadsets
        {
            // This returns the stored list itself, not a copy. Callers that add or remove items
            // skip both the sort and the REFRESH event.
            get
            {
                return _historyPairDevices;
            }
            // Assigning null throws ArgumentNullException from OrderByDescending, so the field and
            // the event stay unchanged. Setting ConnectedDongleMacByte later does not re-sort;
            // assign the list again to apply the new ranks.
            set
            {
                // The list is sorted by rank, highest first: 3 = a connected "Loop" device whose
                // MAC matches ConnectedDongleMacByte, 2 = any other connected "Loop" device, 1 =
                // any other connected device, 0 = not connected. OrderByDescending is a stable
                // sort, so devices with the same rank keep the order they were given in.
                _historyPairDevices = value.OrderByDescending(item =>
                {
                    // Name and MacByte are read without null checks, so every item must have a
                    // non-null Name, and a connected "Loop" item must also have a non-null MacByte
                    // once ConnectedDongleMacByte is set. Contains is case-sensitive, so "loop"
                    // does not count.
                    if (item.Name.Contains("Loop") && item.Status)
                    {
                        // When no dongle MAC is known, all connected "Loop" devices get rank 2 and
                        // none is lifted to the top.
                        if (ConnectedDongleMacByte != null)
                        {
                            // SequenceEqual compares the bytes in order, so the MACs match only if
                            // both arrays have the same length and byte order.
                            if (item.MacByte.SequenceEqual(ConnectedDongleMacByte))
                            {
                                return 3;
                            }
                            else
                            {
                                return 2;
                            }
                        }
                        else
                        {
                            return 2;
                        }
                    }
                    else
                    {
                        if (item.Status)
                        {
                            return 1;
                        }
                    }
                    return 0;
                }).ToList();
                // REFRESH is raised on every assignment, including an empty list or an unchanged
                // one, after the sorted list is stored, so handlers that read HistoryPairHeadsets
                // see the new order.
                HeadsetEventData headsetEvent = new HeadsetEventData();
                headsetEvent.EventEnum = HeadsetEventEnum.REFRESH;
                OnHeadsetEvent(headsetEvent);
            }
        }
        /// <summary>
        /// 初始化耳机属性
        /// </summary>
        public abstract void InitProp();
        /// <summary>
        /// 查询耳机电量
        /// </summary>
        public abstract int GetBattery();

        /// <summary>
        /// 查询固件版本号
        /// </summary>
        public abstract string GetVersion();

        /// <summary>
        /// 查询耳机充电状态
        /// </summary>
        public abstract bool GetChargingStatus();

        /// <summary>
        /// 查询历史配对设备
        /// </summary>
        public abstract List<HistoryPairDevice> GetHistoryPairDevice();

        /// <summary>
        /// 删除历史配对设备
        /// </summary>
        public abstract bool DeleteHistoryPairDevice(byte[] mac);

        /// <summary>
        /// 设置配对状态
        /// </summary>
        public abstract bool SetPairStatus(bool isOpen);

        /// <summary>
        /// 手动链接设备
        /// </summary>
        public abstract bool ConnectDevice(byte[] mac);


        /// <summary>
        /// 手动断开设备
        /// </summary>
        public abstract bool DisconnectDevice(byte[] mac);

        /// <summary>
        /// 查询耳机双连接状态
        /// </summary>
        public abstract bool GetDualConnectionStatus();

        /// <summary>
        /// 设置双连接状态
        /// </summary>
        public abstract bool SetDualConnectionStatus(bool isOpen);

        /// <summary>
        /// 查询音效
        /// </summary>
        public abstract EnumHeadsetSoundType GetSoundType();

        /// <summary>
        /// 设置音效
        /// </summary>
        public abstract bool SetSoundType(EnumHeadsetSoundType soundType);

        /// <summary>
        /// 查询提示音音量
        /// </summary>
        public abstract EnumHeadsetSoundVolume GetSoundVolume();

        /// <summary>
        /// 设置提示音音量
        /// </summary>
        public abstract bool SetSoundVolume(EnumHeadsetSoundVolume soundVolume);

        /// <summary>
        /// 查询语言
        /// </summary>
        public abstract EnumHeadsetLanguage GetLanguage();

        /// <summary>
        /// 设置语言
        /// </summary>
        public abstract bool SetLanguage(EnumHeadsetLanguage language);

        /// <summary>
        /// 查询按键音状态
        /// </summary>
        public abstract bool GetKeyToneStatus();
        /// <summary>
        /// 设置按键音状态
        /// </summary>
        public abstract bool SetKeyToneStatus(bool isOpen);

        /// <summary>
        /// 查询忙线灯状态
        /// </summary>
        public abstract bool GetBusyLightStatus();

        /// <summary>
        /// 设置忙线灯状态
        /// </summary>
        public abstract bool SetBusyLightStatus(bool isOpen);

        /// <summary>
        /// 查询自动拒接功能状态
        /// </summary>
        public abstract bool GetAutomaticRejectionStatus();

        /// <summary>
        /// 设置自动拒接功能状态
        /// </summary>
        public abstract bool SetAutomaticRejectionStatus(bool isOpen);

        /// <summary>
        /// 获取PC音频优先状态
        /// </summary>
        public abstract bool GetPCAudioPriorityStatus();

        /// <summary>
        /// 设置PC音频优先状态
        /// </summary>
        public abstract bool SetPCAudioPriorityStatus(bool isOpen);

        /// <summary>
        /// 获取休眠时间
        /// </summary>
        public abstract int GetSleepTime();

        /// <summary>
        /// 设置休眠时间
        /// </summary>
        public abstract bool SetSleepTime(int time);

        /// <summary>
        /// 获取EQ设置
        /// </summary>
        public abstract EnumHeadsetEQ GetEQ();

        /// <summary>
        /// 设置EQ
        /// </summary>
        public abstract bool SetEQ(EnumHeadsetEQ eq);

        /// <summary>
        /// 查询耳机当前设备是否连接了电话
        /// </summary>
        public abstract bool GetCallingStatus();

        /// <summary>
        /// 获得麦克风静音状态
        /// </summary>
        public abstract bool GetMicMuteAlertStatus();

        /// <summary>
        /// 设置麦克风静音状态
        /// </summary>
        public abstract bool SetMicMuteAlertStatus(bool isOpen);

        /// <summary>
        /// 播放提示音
        /// </summary>
        public abstract void PlayPromptSound(EnumHeadsetSoundVolume volume);

        /// <summary>
        /// 耳机数据通讯协议回调
        /// </summary>
        public abstract void HandleMessage(ProtocolData protocolData);

        /// <summary>
        /// 耳机OTA通讯协议回调
        /// </summary>
        public abstract void HandleOTAMessage(byte[] message);

        /// <summary>
        /// 断开当前连接，重新建立OTA通道
        /// </summary>
        public abstract void ReStartUpgrade(byte[] fileMd5);

        /// <summary>
        /// 重置
        /// </summary>
        public abstract bool Reset();

        /// <summary>
        /// 是否序正在进行有升级
        /// </summary>
        public abstract bool IsUpgrade();
        /// <summary>
        /// 配对触发事件
        /// </summary>
        public event EventHandler<HistoryPairDevice> PairingStateEvent;

        /// <summary>
        /// Subclasses raise pairing changes through this method. The null-conditional call skips
        /// the event when no handler is attached.
        /// </summary>
        protected virtual void OnPairingStateEvent(HistoryPairDevice historyPairDevice)
        {
            PairingStateEvent?.Invoke(this, historyPairDevice);
        }
        /// <summary>
        /// No method in this class raises this event. Only a derived class can raise it, and it
        /// must do so itself, because C# lets only the declaring class invoke an event directly.
        /// </summary>
        public event EventHandler<UpgradeProgressEventParam> UpgradeProgressEvent;
        public event EventHandler<HeadsetEventData> HeadsetEvent;

        /// <summary>
        /// Handlers run on whatever thread calls this method, so UI subscribers may need to switch
        /// back to their own thread.
        /// </summary>
        protected virtual void OnHeadsetEvent(HeadsetEventData headsetEvent)
        {
            HeadsetEvent?.Invoke(this, headsetEvent);
        }
        
        public dynamic Proxy { get; set; }
        /// <summary>
        /// 耳机mac地址
        /// </summary>
        public byte[] MacByte { get; set; }

        /// <summary>
        /// 耳机mac地址
        /// </summary>
        public string Mac { get; set; }

        /// <summary>
        /// OTA升级进度
        /// </summary>
        public int OTAProgress { get; set; }

        /// <summary>
        /// 耳机 Model
        /// </summary>
        public string Model { get; set; }

        /// <summary>
        /// 耳机 Sn码
        /// </summary>
        public string Sn { get; set; }

        /// <summary>
        /// 耳机名
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// 耳机固件版本
        /// </summary>
        public string Version { get; set; }

        /// <summary>
        /// 耳机固件OriginalVersion
        /// </summary>
        public string OriginalVersionName { get; set; }
        /// <summary>
        /// 耳机电量
        /// </summary>
        public int Battery { get; set; }

        /// <summary>
        /// 是否双连接
        /// </summary>
        public bool IsDualConnection { get; set; }

        /// <summary>
        /// 升级失败
        /// </summary>
        public bool UpgradeConnectError { get; set; }

        /// <summary>
        /// 音效
        /// </summary>
        public EnumHeadsetSoundType Soundtype { get; set; }

        /// <summary>
        /// 提示音音量
        /// </summary>
        public EnumHeadsetSoundVolume Soundvolume { get; set; }

        /// <summary>
        /// 语言
        /// </summary>
        public EnumHeadsetLanguage Language { get; set; }
        /// <summary>
        /// VA语言
        /// </summary>
        public string VaLanguage { get; set; }
        /// <summary>
        /// VA语言代码
        /// </summary>
        public string VaLanguageCode { get; set; }

        /// <summary>
        /// 按键音状态
        /// </summary>
        public bool IsKeyTone { get; set; }

        /// <summary>
        /// 忙线灯状态
        /// </summary>
        public bool IsBusyLight { get; set; }

        /// <summary>
        /// 自动拒接
        /// </summary>
        public bool IsAutomaticRejection { get; set; }

        /// <summary>
        /// 取消麦克风静音提醒
        /// </summary>
        public bool IsMuteReminder { get; set; }

        /// <summary>
        /// PC音频优先
        /// </summary>
        public bool IsPCAudioPriority { get; set; }

        /// <summary>
        /// 休眠时间 0 关闭休眠，耳机一直保持开机
        /// </summary>
        public int SleepTime { get; set; }

        /// <summary>
        /// 查询麦克风静音状态
        /// </summary>
        public bool MicMuteAlertStatus { get; set; }

        /// <summary>
        /// 查询EQ状态
        /// </summary>
        public EnumHeadsetEQ EQ { get; set; }

        public bool isRemindLowBat { get; set; }

    }
}
