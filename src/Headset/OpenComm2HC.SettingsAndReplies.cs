/*
 * Builds request frames for the headset's language and EQ settings, queues them on the proxy's
 * write queue, and handles the replies that come back, parsing them to update cached state
 * (version text, dual-connection flag, battery level, paired-device list) and raising headset
 * events. The language and EQ getters return the cached value at once; a queued request is
 * answered later through its handler, so the caller sees the value from before that reply. The
 * dual-connection set handler applies a value stored in a field only when the reply's first value
 * byte is 0x00. Many other settings methods return constants without contacting the device.
 */
using Newtonsoft.Json;
using Lordario.Protocal.Config;
using Lordario.Protocal.Entities;
using Lordario.Protocal.Enum;
using Lordario.Protocal.Interface;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Lordario.Protocal.Headset
{
    public partial class OpenComm2HC : IHeadset
    {
    /// <summary>
    /// 获取耳机语言
    /// </summary>
    /// <returns>返回语言</returns>
    public override EnumHeadsetLanguage GetLanguage()
        {
            // With no Proxy, nothing is sent and the cached Language comes back unchanged.
            if (Proxy != null)
            {
                // 00 02 06 01
                var data = new ProtocolData(0x14, 0x0002, 0x0006, null);
                var taskProtocolData = new TaskProtocolData(data.ToBytes());
                // The handler is attached before the task is enqueued, so it is already in place
                // however soon the queue processes the task.
                taskProtocolData.ResponseReceivedEvent += GetLanguageEvent;
                Proxy.writeQueue.Enqueue(taskProtocolData);
            }

            // This is the value cached before this request; the reply is handled later by
            // GetLanguageEvent, not awaited here.
            return Language;
        }

        /// <summary>
        /// 设置耳机语言
        /// </summary>
        /// <param name="language">语言</param>
        public override bool SetLanguage(EnumHeadsetLanguage language)
        {
            if (Proxy != null)
            {
                // The enum value is cast to a byte in the first payload position, with three zero
                // bytes after it, giving a 4-byte payload.
                var data1 = new byte[4] { (byte)language, 0x00, 0x00, 0x00 };
                var data = new ProtocolData(0x14, 0x0001, 0x0002, data1);
                var taskProtocolData = new TaskProtocolData(data.ToBytes());
                taskProtocolData.ResponseReceivedEvent += SetLanguageEvent;
                Proxy.writeQueue.Enqueue(taskProtocolData);
            }
            // Returns true whether or not a request was queued and whatever the device replies.
            return true;
        }

        /// <summary>
        /// Returns a constant without querying the device; the same holds for the key tone, busy
        /// light, rejection, PC audio priority and sleep time methods below.
        /// </summary>
        public override bool GetKeyToneStatus()
        {
            return true;
        }

        public override bool SetKeyToneStatus(bool isOpen)
        {
            return true;
        }

        public override bool GetBusyLightStatus()
        {
            return true;
        }

        public override bool SetBusyLightStatus(bool isOpen)
        {
            return true;
        }

        public override bool GetAutomaticRejectionStatus()
        {
            return true;
        }

        public override bool SetAutomaticRejectionStatus(bool isOpen)
        {
            return true;
        }

        public override bool GetPCAudioPriorityStatus()
        {
            return true;
        }

        public override bool SetPCAudioPriorityStatus(bool isOpen)
        {
            return true;
        }

        public override int GetSleepTime()
        {
            // Always 0; no request is built.
            return 0;
        }

        public override bool SetSleepTime(int time)
        {
            return true;
        }

        public override EnumHeadsetEQ GetEQ()
        {
            if (Proxy != null)
            {
                // 00 02 08 01
                var data = new ProtocolData(0x14, 0x0002, 0x0008, null);
                var taskProtocolData = new TaskProtocolData(data.ToBytes());
                taskProtocolData.ResponseReceivedEvent += GetEQEvent;
                Proxy.writeQueue.Enqueue(taskProtocolData);
            }

            // Returns the cached EQ, not the result of the request just queued.
            return EQ;
        }

        public override bool SetEQ(EnumHeadsetEQ eq)
        {
            bool result = true;

            if (Proxy != null)
            {
                // 设置EQ
                var data1 = new byte[8] { (byte)eq,0,0,0,0,0,0,0 };
                // The EQ payload is 8 bytes with the value in the first byte, unlike the 4-byte
                // language payload.
                var data = new ProtocolData(0x14, 0x0001, 0x000E, data1);
                var taskProtocolData = new TaskProtocolData(data.ToBytes());
                taskProtocolData.ResponseReceivedEvent += SetEQEvent;
                // The field is written before enqueueing, so it already holds this request's value
                // when the task is processed.
                _setEQ = eq;//记录本次EQ切换
                Proxy.writeQueue.Enqueue(taskProtocolData);
            }

            return result;
        }

        public override bool GetCallingStatus()
        {
            // The calling, charging and mic-mute-alert methods return false without contacting the
            // device.
            return false;
        }

        public override bool GetChargingStatus()
        {
            return false;
        }

        public override bool GetMicMuteAlertStatus()
        {
            return false;
        }

        public override bool SetMicMuteAlertStatus(bool isOpen)
        {
            return false;
        }

        public override bool Reset()
        {
            return true;
        }


        /// <summary>
        /// Empty: no prompt is played and the volume is ignored.
        /// </summary>
        public override void PlayPromptSound(EnumHeadsetSoundVolume volume)
        {

        }

        #region
        /// <summary>
        /// 耳机版本号读取回调事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="readData"></param>
        private void GetVersionEvent(object sender, List<byte[]> readData)
        {
            if (readData == null || readData.Count <= 0)
            {
                return;
            }

            // Only the first received frame is parsed; any further frames are ignored.
            var recvProtocolData = ProtocolData.FromBytes(readData[0]);
            var recvData = recvProtocolData.Value;
            // The first value byte is a status code, and only 0x00 updates the version.
            var result = recvData[0];

            if (result == 0x00)//成功
            {
                // Everything after the status byte is version text. For example, a value of 00 'A'
                // '_' '1' '.' '2' 00 00 gives content of 7 bytes.
                var content = new byte[recvData.Length - 1];
                Array.Copy(recvData, 1, content, 0, content.Length);

                // 查找 0x00 的位置并截断
                int actualLength = Array.FindLastIndex(content, x => x != 0) + 1;
                // Only trailing zero bytes are cut; FindLastIndex gives -1 when every byte is
                // zero, so the length becomes 0 and the name is empty. In the example, 7 bytes
                // shrink to 5.
                Array.Resize(ref content, actualLength);

                var versionName = Encoding.UTF8.GetString(content);
                //这里记录了原始的固定名称
                OriginalVersionName = versionName;
                if (versionName.Contains("_"))
                {
                    // Keeps the text after the first underscore only: "A_1.2" becomes "1.2", and
                    // "X_Y_1" becomes "Y_1". OriginalVersionName still holds the full text.
                    var pos = versionName.IndexOf("_");
                    versionName = versionName.Substring(pos + 1);
                }
                Version = versionName;



            }
        }

        /// <summary>
        /// 获取双连状态接收回调事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="readData"></param>
        private void GetDualConnectionStatusEvent(object sender, List<byte[]> readData)
        {
            if (readData == null || readData.Count <= 0)
            {
                return;
            }

            var recvProtocolData = ProtocolData.FromBytes(readData[0]);
            var recvData = recvProtocolData.Value;

            // Index 0 is the status and index 1 the flag, so a value shorter than two bytes on
            // success would throw here.
            var result = recvData[0]; //返回状态

                if (result == 0x00)
            {
                // Only 0x00 means off; any other byte counts as dual connection on.
                if (recvData[1] == 0x00)
                {
                    IsDualConnection = false;
                }
                else
                {
                    IsDualConnection = true;
                }
            }



        }

        /// <summary>
        /// 设置双连状态接收回调事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="readData"></param>
        private void SetDualConnectionStatusEvent(object sender, List<byte[]> readData)
        {
            if (readData == null || readData.Count <= 0)
            {
                return;
            }

            var recvProtocolData = ProtocolData.FromBytes(readData[0]);
            var recvData = recvProtocolData.Value;

            var result = recvData[0]; //返回状态

                if (result == 0x00)
            {
                // Copies the value stored in _setDualStatus; on a non-zero status IsDualConnection
                // keeps its old value.
                IsDualConnection = _setDualStatus;
            }

        }

        

        /// <summary>
        /// 获取电池电量事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="readData"></param>
        private void GetBatteryEvent(object sender, List<byte[]> readData)
        {
            if (readData == null || readData.Count <= 0)
            {
                return;
            }

            var recvProtocolData = ProtocolData.FromBytes(readData[0]);
            var recvData = recvProtocolData.Value;
            var result = recvData[0]; //返回状态

            if (result == 0x00)
            {
                var value = recvData[1];
                // Level byte 0 gives 10, 5 gives 60 and 9 gives 100; every step adds 10.
                Battery = 10 + value * 10;
            }

            // This check runs even when the status was not 0x00, using the previous Battery value.
            // Once isRemindLowBat is true, later low readings raise nothing here.
            if (Battery <= 20 && !isRemindLowBat)
            {
                log.Warn("低电量提醒 :" + Battery.ToString());
                isRemindLowBat = true;
                // One event object is raised twice, REFRESH first and then LOW_BATTERY.
                HeadsetEventData headsetEventData = new HeadsetEventData();
                headsetEventData.EventEnum = HeadsetEventEnum.REFRESH;
                OnHeadsetEvent(headsetEventData);

                headsetEventData.EventEnum = HeadsetEventEnum.LOW_BATTERY;
                OnHeadsetEvent(headsetEventData);

            }
        }

        /// <summary>
        /// 获取配对记录回调事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="readData"></param>
        private void GetHistoryPairDeviceEvent(object sender, List<byte[]> readData)
        {
            // Any exception while parsing, such as an index past the end of a short frame, is
            // swallowed, and HistoryPairHeadsets keeps its previous list.
            try
            {
                if (readData == null || readData.Count <= 0)
                { return; }

                // The whole cached list is replaced, not merged.
                HistoryPairHeadsets = ParseHistoryPairDevices(readData[0]);

            }catch(Exception)
            {
                return;
            }


        }

        /// <summary>
        /// Parses the pairing list reply that OpenComm2HC and OpenMeet share.
        /// </summary>
        internal static List<HistoryPairDevice> ParseHistoryPairDevices(byte[] readData)
        {
            List<HistoryPairDevice> historyPairDeviceList = new List<HistoryPairDevice>();

            var recvProtocolData = Entities.ProtocolData.FromBytes(readData);
            var plength = recvProtocolData.PayloadLength;//返回实际数据长度
            var recvData = recvProtocolData.Value;


                // When the value is longer than 202 bytes, the 39 bytes at indices 203 to 241 are
                // cut out. For example, a 260-byte value becomes 203 + 18 = 221 bytes before the
                // records are read.
                if (recvData.Length > 202)
                {
                    //蓝牙配对名称过长的提前处理,删除多余的长度,下面的解析固定按照50解析的
                    var gapdata = new byte[2];//空白数据
                    Array.Copy(recvData, 203, gapdata, 0, gapdata.Length);
                    recvData = recvData.Take(203).Concat(recvData.Skip(242)).ToArray();//去掉这部分数据

                }


                // Index 1 holds the record count, and the records start at index 3.
                var num = recvData[1];//实际数量

                    int pos_offset = 3; //默认是 3
                // Each record is a 6-byte address, a state byte, a name-length byte, the name
                // bytes and one skipped byte. A 10-byte name makes a 19-byte record, so the next
                // record begins 19 bytes later, at 22 for the first.
                for (int i = 0; i < num; i++)
                {
                    HistoryPairDevice historyPair = new HistoryPairDevice();

                    var macByte = new byte[6];
                    Array.Copy(recvData, pos_offset, macByte, 0, macByte.Length);
                    historyPair.MacByte = macByte;
                    pos_offset += 6;

                    var connectState = recvData[pos_offset];
                    // Only 1 marks the device connected; every other state byte means not
                    // connected.
                    if (1 == connectState)
                    {
                        historyPair.Status = true;
                    }
                    else
                    {
                        historyPair.Status = false;
                    }
                    pos_offset += 1;


                    var nameLength = recvData[pos_offset];//此时指向了名称的长度
                    pos_offset += 1;

                    var name = new byte[nameLength];
                    Array.Copy(recvData, pos_offset, name, 0, nameLength);
                    // 查找 0x00 的位置并截断
                    int actualLength = Array.FindLastIndex(name, x => x != 0) + 1;
                    // Trailing zero padding is cut off, the same way as in the version handler.
                    Array.Resize(ref name, actualLength);

                    var nameStr = System.Text.Encoding.UTF8.GetString(name);
                    historyPair.Name = nameStr;

                    // The offset always moves by the declared length, even if padding was trimmed,
                    // so the next record lines up.
                    pos_offset += nameLength;
                    pos_offset += 1;//begin
                    // Records whose name is empty after trimming are dropped, but their bytes have
                    // already been skipped, so later records still parse.
                    if (!string.IsNullOrEmpty(nameStr))
                    {
                        historyPairDeviceList.Add(historyPair);
                    }
                }

                return historyPairDeviceList;
        }

        /// <summary>
        /// 设置过PC进入配对
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="readData"></param>
        private void SetPairStatusEvent(object sender, List<byte[]> readData)
        {
            if (readData == null || readData.Count <= 0)
            {
                return;
            }

            var recvProtocolData = ProtocolData.FromBytes(readData[0]);
            var recvData = recvProtocolData.Value;
            // The status is read, but no state changes and no event is raised for this reply.
            var result = recvData[0]; //返回状态
        }

        /// <summary>
        /// 删除已配置过的设备
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="readData"></param>
        private void DeleteHistoryPairDeviceEvent(object sender, List<byte[]> readData)
        {
            if (readData == null || readData.Count <= 0)
            {
                return;
            }

            var recvProtocolData = ProtocolData.FromBytes(readData[0]);
            var recvData = recvProtocolData.Value;
            var result = recvData[0]; //返回状态

                if (0x00 == result)
            {
                // Matches on the address bytes stored in _deleteDeviceByte. If there is no match,
                // Find returns null, Remove changes nothing, and REFRESH is still raised.
                var removeValue = HistoryPairHeadsets.Find(item => item.MacByte.SequenceEqual(_deleteDeviceByte));
                HistoryPairHeadsets.Remove(removeValue);

                HeadsetEventData headsetEventData = new HeadsetEventData();
                headsetEventData.EventEnum = HeadsetEventEnum.REFRESH;
                OnHeadsetEvent(headsetEventData);
            }
        }

        /// <summary>
        /// 连接指定设备
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="readData"></param>
        private void ConnectDeviceEvent(object sender, List<byte[]> readData)
        {
            if (readData == null || readData.Count <= 0)
            {
                return;
            }

            var recvProtocolData = ProtocolData.FromBytes(readData[0]);
            var recvData = recvProtocolData.Value;
            // As with pairing, the reply is parsed but no cached state is updated.
            var result = recvData[0]; //返回状态
        }

        /// <summary>
        /// 断开连接指定设备
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="readData"></param>
        private void DisConnectDeviceEvent(object sender, List<byte[]> readData)
        {
            if (readData == null || readData.Count <= 0)
            {
                return;
            }

            var recvProtocolData = ProtocolData.FromBytes(readData[0]);
            var recvData = recvProtocolData.Value;
            var result = recvData[0]; //返回状态

            if (0x00 == result)
            {
                // An address missing from the cached list has no entry to mark.
                var cacheData = HistoryPairHeadsets.Find(item => item.MacByte.SequenceEqual(_disConnectMac));
                if (cacheData != null)
                {
                    cacheData.Status = false;
                }
                // REFRESH is raised on success even when no cached entry matched the address.
                HeadsetEventData headsetEventData = new HeadsetEventData();
                headsetEventData.EventEnum = HeadsetEventEnum.REFRESH;
                OnHeadsetEvent(headsetEventData);
            }
        }

        #endregion
    }
}
