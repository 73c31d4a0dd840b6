/*
 * Queries and sets headset state by building a ProtocolData frame, wrapping its bytes in a
 * TaskProtocolData with a reply handler attached, and enqueuing it on Proxy.writeQueue. Every
 * request is skipped when Proxy is null. The getters do not wait for the reply: they return the
 * property value already held, while the attached handler receives the device's answer later.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Lordario.Protocal.Entities;
using Lordario.Protocal.Enum;
using Lordario.Protocal.Interface;

namespace Lordario.Protocal.Headset
{
    public partial class OpenMeet: IHeadset
    {
        private byte[] _deleteDeviceByte;
        private bool _setDualStatus;
        private EnumHeadsetEQ _setEQ;
        private volatile byte[] _fileByte;
        private int _groupSize = 0;
        private int _dataCount;
        private bool _isUpgradeCompleteRes;
        /// <summary>
        /// 升级进度
        /// </summary>
        public event EventHandler<UpgradeProgressEventParam> UpgradeProgressEvent;
        /// <summary>
        /// Only enqueues the queries in this order, one task per property; the replies arrive
        /// afterwards through each task's handler.
        /// </summary>
        public override void InitProp()
        {
            GetVersion();
            GetChargingStatus();
            GetDualConnectionStatus();
            GetSoundType();
            GetSoundVolume();
            GetLanguage();
            GetKeyToneStatus();
            GetBusyLightStatus();
            GetAutomaticRejectionStatus();
            GetPCAudioPriorityStatus();
            GetSleepTime();
            GetEQ();
            GetMicMuteAlertStatus();
            GetHistoryPairDevice();
        }

        /// <summary>
        /// Battery is returned at once, so the caller gets the value held before this query's
        /// reply, not the reply itself.
        /// </summary>
        public override int GetBattery()
        {
            if (Proxy != null)
            {
                // Across these getters the first two arguments stay 0x14 and 2, and the third
                // picks the query: 3 for battery, 25 for charging, 2 for version and 4 for
                // history.
                var allData = new ProtocolData(0x14, 2, 3, null);
                var task = new TaskProtocolData(allData.ToBytes());
                task.ResponseReceivedEvent += GetBatteryEvent;
                Proxy.writeQueue.Enqueue(task);
            }

            return this.Battery;
        }

        /// <summary>
        /// The return value is the local false, whatever the device reports; the charging state
        /// comes back only through GetChargingStatusEvent.
        /// </summary>
        public override bool GetChargingStatus()
        {
            bool result = false;
            if (Proxy != null)
            {
                var allData = new ProtocolData(0x14, 2, 25, null);
                var task = new TaskProtocolData(allData.ToBytes());
                task.ResponseReceivedEvent += GetChargingStatusEvent;
                Proxy.writeQueue.Enqueue(task);
            }

            return result;
        }

        public override string GetVersion()
        {
            if (Proxy != null)
            {
                var allData = new ProtocolData(0x14, 2, 2, null);
                var task = new TaskProtocolData(allData.ToBytes());
                //设置回调函数
                task.ResponseReceivedEvent += GetVersionEvent;
                Proxy.writeQueue.Enqueue(task);
                // When a request is sent the caller gets an empty string; the stored Version is
                // returned only when Proxy is null.
                return "";
            }
            return this.Version;
        }

        public override List<HistoryPairDevice> GetHistoryPairDevice()
        {
            if (Proxy != null)
            {
                var allData = new ProtocolData(0x14, 2, 4, null);
                var task = new TaskProtocolData(allData.ToBytes());
                //设置回调函数
                task.ResponseReceivedEvent += GetHistoryPairDeviceEvent;
                Proxy.writeQueue.Enqueue(task);
            }
            return this.HistoryPairHeadsets;
        }

        /// <summary>
        /// Unlike the getters, this uses 0x01 as the second argument, with 29 to open and 35 to
        /// close. It returns true whether or not the device accepts the request.
        /// </summary>
        public override bool SetPairStatus(bool isOpen)
        {
            bool result = true;
            if (Proxy != null)
            {
                ProtocolData allData;
                if (isOpen)
                {
                     allData = new ProtocolData(0x14, 0x01, 29, null);
                }
                else
                {
                     allData = new ProtocolData(0x14, 0x01, 35, null);
                }
                var task = new TaskProtocolData(allData.ToBytes());
                //设置回调函数
                task.ResponseReceivedEvent += SetPairStatusEvent;
                Proxy.writeQueue.Enqueue(task);
            }
            return result;
        }
    }
}
