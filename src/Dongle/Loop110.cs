/*
 * Pairs requests queued to a USB HID dongle with replies read by a separate listener.
 * TaskWriteQueue parks a new TaskProtocolData in sameWriteList when an equal request is already
 * waiting; otherwise it moves the request to waitingReadList and calls run(this). NotifyUsb passes
 * each input report to DealReadProtocolData. That method finds the waiting task whose command or
 * Tag2, plus 0x8000, equals the reply's, answers it and its parked copies, and drops them.
 * Connection reports drive the history query, the SPP connect retries and the adding or removing
 * of the headset in Connector. Static locks guard both lists and serialize writes.
 */
using HidSharp;
using HidSharp.Reports;
using Lordario.Protocal.Config;
using Lordario.Protocal.Entities;
using Lordario.Protocal.Enum;
using Lordario.Protocal.Interface;
using Lordario.Protocal.Manager;
using Lordario.Protocal.OTA;
using Lordario.Protocal.Queue;
using Lordario.Protocal.Utils;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Lordario.Protocal.Dongle
{
    /// <summary>
    /// Loop110处理逻辑，未封装TWS
    /// </summary>
    public class Loop110 : IDongle
    {
        /// <summary>
        /// Hid标准设备
        /// </summary>
        private readonly HidDevice _hidDevice;

        private readonly ProtocalLogger log = ProtocalLogger.Instance;

        /// <summary>
        /// Static, so this lock and the two below are shared by every Loop110 instance.
        /// lockSameWrite guards sameWriteList. It also makes the duplicate check and the parking a
        /// single step with respect to the answer pass in DeleteSameWriteData.
        /// </summary>
        private static readonly object lockSameWrite = new object();
        /// <summary>
        /// Guards waitingReadList. The write loop adds to that list, and the listener thread
        /// searches it and removes from it.
        /// </summary>
        private static readonly object lockWaitingRead = new object();
        /// <summary>
        /// Held across each WriteData call. Reports from any thread, and from any instance, are
        /// therefore written one at a time, with the 30 ms gap between them.
        /// </summary>
        private static readonly object lockWriteData = new object();

        /// <summary>
        /// Requests that were not written because an equal request was already in waitingReadList.
        /// They stay here until DeleteSameWriteData hands them the reply of the written one.
        /// </summary>
        public List<TaskProtocolData> sameWriteList = new List<TaskProtocolData>();

        /// <summary>
        /// 写入队列的线程是否运行中
        /// </summary>
        private bool _isRunningTaskWriteQueue;

        /// <summary>
        /// 用于发送等待回应队列容器
        /// </summary>
        public ObservableConcurrentQueue<TaskProtocolData> writeQueue = new ObservableConcurrentQueue<TaskProtocolData>();

        /// <summary>
        /// 等待回应队列容器
        /// </summary>
        public List<TaskProtocolData> waitingReadList = new List<TaskProtocolData>();

        /// <summary>
        /// Write-only stream, opened on the first WriteData call and kept open afterwards.
        /// </summary>
        private HidStream _hidStream;

        /// <summary>
        /// 自动重置事件（线程等待用）
        /// </summary>
        private AutoResetEvent autoresetevent = new AutoResetEvent(false);

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="hidDevice"></param>
        public Loop110(HidDevice hidDevice)
        {
            // NotifyUsb opens its own stream and runs the read loop, and the write loop is started
            // before InitProp enqueues commands. The 50 ms sleep gives both tasks time to start
            // first.
            _hidDevice = hidDevice;
            CreateTime = DateTime.Now;
            Task.Run(() => NotifyUsb());
            // Subscribing before anything is enqueued makes sure the first request raises
            // ItemAdded and wakes the write loop.
            InitQueue();

            Task.Run(() => TaskWriteQueue());

            Thread.Sleep(50);
            // InitProp is async void, so the constructor returns once the version request is
            // queued. The history request follows about 30 ms later.
            InitProp();
        }

        private async void InitProp()
        {
            // Both calls only enqueue. Their results arrive later through GetVersionEvent and
            // GetHistoryPairHeadsetEvent, and the values returned here are dropped. The delays
            // only space the two enqueues apart.
            GetVersion();
            await Task.Delay(30);
            GetHistoryPairHeadset();
            await Task.Delay(30);
        }

        /// <summary>
        /// 初始化队列
        /// </summary>
        private void InitQueue()
        {
            writeQueue.ItemAdded += WriteQueue_ItemAdded;
        }

        private void WriteQueue_ItemAdded(object sender, TaskProtocolData e)
        {
            // The flag keeps the loop from blocking while items remain, and Set wakes the loop if
            // it is already waiting. An AutoResetEvent stays signaled until one WaitOne consumes
            // it, so a Set that comes while the loop is busy is not lost.
            _isRunningTaskWriteQueue = true;
            autoresetevent.Set();
        }

        /// <summary>
        /// 用任务启动队列执行
        /// </summary>
        private async void TaskWriteQueue()
        {
            // This loop never ends. In this class dequeueing happens only here, which is what lets
            // the TryDequeue after TryPeek take the same item that was peeked.
            while (true)
            {
                if (!_isRunningTaskWriteQueue)
                {
                    autoresetevent.WaitOne();
                }

                if (writeQueue.Count > 0)
                {
                    TaskProtocolData taskProtocolData;
                    // Peeking first keeps the item at the head until the duplicate check decides
                    // where it goes.
                    if (writeQueue.TryPeek(out taskProtocolData))
                    {
                        // If a matching command is already waiting, the new one is parked in
                        // sameWriteList and not written. One device round trip then answers both
                        // of them. The check and the parking or sending hold lockSameWrite, so the
                        // listener's answer pass runs wholly before or after them.
                        lock (lockSameWrite)
                        if (CheckIsExistWaitingWriteData(taskProtocolData))
                        {
                            TaskProtocolData dequeueItem;
                            if (writeQueue.TryDequeue(out dequeueItem))
                            {
                                // Parked items are never written. They get their reply only from
                                // DeleteSameWriteData.
                                sameWriteList.Add(dequeueItem);
                            }
                        }
                        else
                        {
                            // The task is listed as waiting before run writes it, so a reply that
                            // comes back quickly still finds its entry.
                            lock (lockWaitingRead) waitingReadList.Add(taskProtocolData);

                            TaskProtocolData dequeueItem;
                            writeQueue.TryDequeue(out dequeueItem);
                            // Runs on this loop's thread, so the next queued item is looked at
                            // only after run returns.
                            taskProtocolData.run(this);
                        }
                    }
                }
                else
                {
                    // An item may be added between the Count check and this line. ItemAdded has
                    // then already signaled autoresetevent, so the next WaitOne returns at once
                    // and the item is still handled.
                    _isRunningTaskWriteQueue = false;
                }
            }
        }

        /// <summary>
        /// 检查等待回应队列中是否存在相同数据
        /// </summary>
        /// <param name="taskProtocolData"></param>
        /// <returns></returns>
        private bool CheckIsExistWaitingWriteData(TaskProtocolData taskProtocolData)
        {
            // Returns true when an unfinished waiting task matches the new one. For report 0x10
            // the match is on the DataFrame Command after the five-byte header; for other reports
            // it is on ProtocolData110 Tag1 and Tag2. Finished tasks are skipped, so a request
            // whose wait has ended is written again.
            bool isExistWaitingWriteData = false;
            byte[] writeData = taskProtocolData.WriteData;
            byte reportId = writeData[0];
            // The loop iterates over a snapshot, taken under lockWaitingRead, because the reader
            // thread removes entries from waitingReadList while this runs.
            List<TaskProtocolData> waitingReadListCopy;
            lock (lockWaitingRead) waitingReadListCopy = new List<TaskProtocolData>(waitingReadList);
            if (0x10 == reportId)
            {
                // The frame starts at index 5. The buffer is one byte shorter than the report, so
                // the Length − 5 copied bytes leave four zero bytes at its end. For a 64-byte
                // report, bytes 5 to 63 land at 0 to 58 of a 63-byte array.
                byte[] realData = new byte[writeData.Length - 1];
                Array.Copy(writeData, 5, realData, 0, writeData.Length - 5);
                DataFrame dataFrame = DataFrame.FromBytes(realData);
                foreach (TaskProtocolData task in waitingReadListCopy)
                {
                    byte[] waitingTaskWriteData = task.WriteData;
                    byte[] waitingRealData = new byte[waitingTaskWriteData.Length - 1];
                    Array.Copy(waitingTaskWriteData, 5, waitingRealData, 0, waitingTaskWriteData.Length - 5);
                    DataFrame waitingDataFrame = DataFrame.FromBytes(waitingRealData);
                    if (waitingDataFrame != null && waitingDataFrame.Command == dataFrame.Command && !task.IsFinish)
                    {
                        isExistWaitingWriteData = true;
                        break;
                    }
                }
            }
            else
            {
                ProtocolData110 protocolData = ProtocolData110.FromBytes(writeData);
                // A write that does not parse as ProtocolData110 is never treated as a duplicate
                // and is written normally.
                if (protocolData == null)
                {
                    return isExistWaitingWriteData;
                }
                foreach (TaskProtocolData task in waitingReadListCopy)
                {
                    ProtocolData110 waitingData = ProtocolData110.FromBytes(task.WriteData);
                    if (waitingData != null && waitingData.Tag1 == protocolData.Tag1 && protocolData.Tag2 == waitingData.Tag2 && !task.IsFinish)
                    {
                        isExistWaitingWriteData = true;
                        break;
                    }
                }
            }
            return isExistWaitingWriteData;
        }

        /// <summary>
        /// 删除相同的写入队列
        /// </summary>
        /// <param name="readDataTask"></param>
        private void DeleteSameWriteData(TaskProtocolData readDataTask)
        {
            // Runs after a reply has completed a task. Each parked task is answered if it has the
            // answered task's report id and also its Command (report 0x10) or its Tag1 and Tag2
            // (other reports). Answered means it gets the answered task's ReadData and its
            // OnResponseSameTask is called.
            lock (lockSameWrite)
            {

                byte[] writeData = readDataTask.WriteData;
                byte reportId = writeData[0];
                // Parsed from the answered task's own write bytes, not from the reply, so parked
                // requests are compared request to request.
                ProtocolData110 readProtocolData = ProtocolData110.FromBytes(writeData);
                List<TaskProtocolData> deleteSameWriteDataTasks = new List<TaskProtocolData>();
                foreach (var task in sameWriteList)
                {
                    byte[] taskWriteData = task.WriteData;
                    byte taskReportId = taskWriteData[0];
                    if (reportId == taskReportId)
                    {
                        if (0x10 == reportId)
                        {
                            byte[] realData = new byte[writeData.Length - 1];
                            Array.Copy(writeData, 5, realData, 0, writeData.Length - 5);
                            DataFrame dataFrame = DataFrame.FromBytes(realData);

                            byte[] taskRealData = new byte[taskWriteData.Length - 1];
                            Array.Copy(taskWriteData, 5, taskRealData, 0, taskWriteData.Length - 5);

                            DataFrame taskDataFrame = DataFrame.FromBytes(taskRealData);

                            if (taskDataFrame.Command == dataFrame.Command)
                            {
                                task.ReadData = readDataTask.ReadData;
                                task.OnResponseSameTask();
                                deleteSameWriteDataTasks.Add(task);
                            }
                        }
                        else
                        {
                            ProtocolData110 taskProtocolData = ProtocolData110.FromBytes(task.WriteData);
                            if (taskProtocolData.Tag1 == readProtocolData.Tag1 && taskProtocolData.Tag2 == readProtocolData.Tag2)
                            {
                                task.ReadData = readDataTask.ReadData;
                                task.OnResponseSameTask();
                                deleteSameWriteDataTasks.Add(task);
                            }
                        }
                    }
                }
                // Removal happens after the scan, because a List cannot change while foreach walks
                // it.
                foreach (var item in deleteSameWriteDataTasks)
                {
                    sameWriteList.Remove(item);
                }
            }
        }

        /// <summary>
        /// 删除等待回应
        /// </summary>
        /// <param name="readDataTask"></param>
        private void DeleteWaitReadData(TaskProtocolData readDataTask)
        {
            lock (lockWaitingRead)
            {
                waitingReadList.Remove(readDataTask);
            }
        }

        /// <summary>
        /// 超时删除队列数据
        /// </summary>
        /// <param name="taskProtocolData"></param>
        public override void TimeOutDeleteQueueData(TaskProtocolData taskProtocolData)
        {
            // Only the waiting entry is removed. Copies parked in sameWriteList stay there until a
            // later matching reply answers them.
            DeleteWaitReadData(taskProtocolData);
        }

        /// <summary>
        /// 连接或配对Ssp协议耳机
        /// </summary>
        /// <returns></returns>
        public override bool ConnectHeadsetSsp(byte[] mac)
        {
            // Blocks the calling thread until the response handler sets the event or 8 s pass. The
            // result is true either way.
            ManualResetEvent eventSignal = new ManualResetEvent(false);
            ProtocolData110 protocolData = new ProtocolData110(0x12, 0x10, 0x07, mac);
            TaskProtocolData taskProtocolData = new TaskProtocolData(protocolData.ToBytes());
            taskProtocolData.ResponseReceivedEvent += (object sender, List<byte[]> readData) =>
            {
                if (readData != null && readData.Count > 0)
                {
                    ProtocolData110 connectionResponseData = ProtocolData110.FromBytes(readData[0]);
                }
                eventSignal.Set();
            };
            writeQueue.Enqueue(taskProtocolData);
            eventSignal.WaitOne(TimeSpan.FromSeconds(8));
            return true;
        }

        /// <summary>
        /// 连接或配对Ssp协议耳机
        /// </summary>
        /// <returns></returns>
        public override bool ConnectHeadsetSsp(byte[] mac, int uuid)
        {
            return true;
        }

        /// <summary>
        /// 获取耳机Spp连接状态
        /// </summary>
        /// <param name="uuid"></param>
        /// <returns></returns>
        public override bool GetHeadsetSppStaus(int uuid)
        {
            // Sends a DataFrame with command 0x7001 in report 0x10, and DealReadProtocolData
            // matches its reply by command 0xF001 (0x7001 + 0x8000). Any non-empty reply sets
            // IsSppConnected. Nothing here clears it, so after a timeout the earlier value is
            // returned.
            ManualResetEvent eventSignal = new ManualResetEvent(false);
            DataFrame dataFrame = new DataFrame(0xFF, 0x01, 0x00, 0x00, 0x0A, 0x7001, null);
            TaskProtocolData taskProtocolData = new TaskProtocolData(HidDataUtil.GetSspWriteData(0x10, dataFrame));

            taskProtocolData.ResponseReceivedEvent += (object sender, List<byte[]> readData) =>
            {
                if (readData != null && readData.Count > 0)
                {
                    IsSppConnected = true;
                }
                eventSignal.Set();
            };
            writeQueue.Enqueue(taskProtocolData);
            eventSignal.WaitOne(TimeSpan.FromSeconds(2));
            return IsSppConnected;
        }

        /// <summary>
        /// 获取历史配对耳机
        /// </summary>
        /// <returns></returns>
        public override List<HistoryPairDevice> GetHistoryPairHeadset() {
            // Returns the list as it is now. The reply is parsed later by
            // GetHistoryPairHeadsetEvent, which replaces HistoryPairHeadsets, so callers see the
            // new list only on a later call.
            ProtocolData110 protocolData = new ProtocolData110(
                0x12,
                0x11,
                0x06
                , null
            );
            TaskProtocolData taskProtocolData = new TaskProtocolData(protocolData.ToBytes());
            taskProtocolData.ResponseReceivedEvent += GetHistoryPairHeadsetEvent;
            writeQueue.Enqueue(taskProtocolData);
            return HistoryPairHeadsets;
        }

        /// <summary>
        /// 获取版本信息
        /// </summary>
        /// <returns></returns>
        public override List<string> GetVersion() {
            // The returned list is always empty. Version and OriginalVersionName are filled in
            // when GetVersionEvent handles the reply.
            ProtocolData110 protocolData = new ProtocolData110(
                0x12,
                0x11,
                0x01
                , null
            );
            TaskProtocolData taskProtocolData = new TaskProtocolData(protocolData.ToBytes());
            taskProtocolData.ResponseReceivedEvent += GetVersionEvent;
            writeQueue.Enqueue(taskProtocolData);
            return new List<String>();
        }

        /// <summary>
        /// 连接设备
        /// </summary>
        /// <param name="mac"></param>
        /// <returns></returns>
        public override bool ConnectDevice(byte[] mac)
        {
            // Only queues the request, so true means queued, not connected.
            ProtocolData110 protocolData = new ProtocolData110(0x12, 0x10, 0x04, mac);
            TaskProtocolData taskProtocolData = new TaskProtocolData(protocolData.ToBytes());
            taskProtocolData.ResponseReceivedEvent += ConnectDeviceEvent;
            writeQueue.Enqueue(taskProtocolData);
            return true;
        }

        /// <summary>
        /// 断开设备
        /// </summary>
        /// <param name="mac"></param>
        /// <returns></returns>
        public override bool DisConnectDevice(byte[] mac)
        {
            // Like ConnectDevice, returns true once the request is queued.
            ProtocolData110 protocolData = new ProtocolData110(0x12, 0x10, 0x05, mac);
            TaskProtocolData taskProtocolData = new TaskProtocolData(protocolData.ToBytes());
            taskProtocolData.ResponseReceivedEvent += DisConnectDeviceEvent;
            writeQueue.Enqueue(taskProtocolData);
            return true;
        }

        /// <summary>
        /// 获取蓝牙连接状态
        /// </summary>
        /// <returns></returns>
        public override bool GetBluetoothConnectionStatus()
        {
            // Returns a fixed value without asking the dongle, as do the two auto-search methods
            // below.
            return true;
        }

        /// <summary>
        /// 获取自动搜索并连接状态
        /// </summary>
        /// <returns></returns>
        public override bool GetAutoSearchAndConnectStatus()
        {
            return false;
        }

        /// <summary>
        /// 设置自动搜索并连接状态
        /// </summary>
        /// <param name="flag"></param>
        /// <returns></returns>
        public override bool SetAutoSearchAndConnectStatus(bool flag)
        {
            return false;
        }



        /// <summary>
        /// 获取当前连接的耳机型号
        /// </summary>
        /// <returns></returns>
        public override string GetConnectedHeadsetModel()
        {
            return "";
        }

        /// <summary>
        /// 进入OTA模式
        /// </summary>
        /// <param name="mac"></param>
        /// <returns></returns>
        public override bool EnterOTAMode(byte[] mac)
        {
            // Returns as soon as the request is queued. IsOTAStart is not set here.
            ProtocolData110 protocolData = new ProtocolData110(0x12, 0x10, 0x09, mac);
            TaskProtocolData taskProtocolData = new TaskProtocolData(protocolData.ToBytes());
            taskProtocolData.ResponseReceivedEvent += EnterOTAModeEvent;
            writeQueue.Enqueue(taskProtocolData);
            return true;
        }

        /// <summary>
        /// 退出OTA模式
        /// </summary>
        /// <param name="mac"></param>
        /// <returns></returns>
        public override bool ExitOTAMode(byte[] mac)
        {
            // Cleared before the request goes out. A disconnect notice that arrives while leaving
            // OTA is then handled as a plain disconnect, not as a headset lost mid-upgrade.
            IsOTAStart = false;
            ProtocolData110 protocolData = new ProtocolData110(0x12, 0x10, 0x0A, mac);
            TaskProtocolData taskProtocolData = new TaskProtocolData(protocolData.ToBytes());
            taskProtocolData.ResponseReceivedEvent += ExitOTAModeEvent;
            writeQueue.Enqueue(taskProtocolData);
            return true;
        }

        /// <summary>
        /// 重置Dongle
        /// </summary>
        /// <returns></returns>
        public override bool Reset()
        {
            return true;
        }

        /// <summary>
        /// 连接或配对Ssp协议耳机完成后执行
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="readData"></param>
        private void ConnectHeadsetSspEvent(object sender, List<byte[]> readData)
        {
            if (readData != null && readData.Count > 0)
            {
                byte[] hexData = ProtocolData110.FromBytes(readData[0]).Value;
            }
        }

        /// <summary>
        /// 创建耳机对象
        /// </summary>
        private void CreateHeadset()
        {
            // Takes the first history entry marked connected. ConnectHeadsetSpp calls this only
            // after an SPP status request got a reply.
            HistoryPairDevice pairHeadset = HistoryPairHeadsets.FirstOrDefault(headset => headset.Status);
            Headset.OpenComm2HSD headset = new Headset.OpenComm2HSD();
            headset.Proxy = this;
            headset.Model = "110\0";
            // InitProp runs before SetHeadsetProp, which is what registers the headset in
            // Connector.
            headset.InitProp();
            SetHeadsetProp(headset, pairHeadset);
        }

        /// <summary>
        /// 设置耳机属性
        /// </summary>
        /// <param name="headset"></param>
        /// <param name="pairHeadset"></param>
        private void SetHeadsetProp(IHeadset headset, HistoryPairDevice pairHeadset)
        {
            // Copies the name and MAC to both the headset and a new HeadsetInfo. The MAC string
            // keeps the received byte order: {0xA1,0xB2,0xC3,0xD4,0xE5,0xF6} becomes
            // "A1:B2:C3:D4:E5:F6". The disconnect path in DealReadProtocolData builds its string
            // the same way.
            HeadsetInfo headsetInfo = new HeadsetInfo();
            headsetInfo.Name = pairHeadset.Name;
            headset.Name = pairHeadset.Name;

            byte[] macByte = pairHeadset.MacByte;
            headsetInfo.MacByte = macByte;
            headset.MacByte = macByte;

            byte[] btAddrReverse = new byte[macByte.Length];
            Array.Copy(macByte, btAddrReverse, macByte.Length);
            Array.Reverse(btAddrReverse);
            var mac = BitConverter.ToString(macByte).Replace("-", ":");
            headset.Mac = mac;
            headsetInfo.Mac = mac;

            headsetInfo.Model = ConnectedHeadsetModel;

            // Setting Headsetinfo marks the headset as present. While it is non-null, connect
            // notices and history replies do not start another connection.
            Headsetinfo = headsetInfo;

            Connector.Instance.AddHeadset(headset);
        }

        /// <summary>
        /// 获取历史配对耳机完成后执行
        /// </summary>
        /// <param name="readData"></param>
        private void GetHistoryPairHeadsetEvent(object sender, List<byte[]> readData)
        {
            // With no reply the list comes out empty, which also clears the earlier entries.
            List<HistoryPairDevice> pairHeadsets = new List<HistoryPairDevice>();
            /*
             03：连接状态；
			04：mac地址；
			05：mac地址；
			06：mac地址；
			07：mac地址；
			08：mac地址；
			09：mac地址；
			10：长度；
			11：ASCII 码值；
            */
            if (readData != null && readData.Count > 0)
            {
                byte[] realData = ProtocolData110.FromBytes(readData[0]).Value;
                int pos = 0;
                // Value layout as parsed: byte 0 is the entry count. Each entry then skips two
                // bytes and reads a status byte (1 means connected), six MAC bytes, a length byte
                // and that many name bytes. With one entry and a name length of 4: status at 2,
                // MAC at 3–8, length at 9, name at 10–13.
                byte pairHeadsetCount = realData[pos];

                for (int i = 0; i < pairHeadsetCount; i++)
                {
                    HistoryPairDevice headset = new HistoryPairDevice();
                    pos += 2;
                    byte status = realData[pos];
                    if (1 == status)
                    {
                        headset.Status = true;
                    }
                    else
                    {
                        headset.Status = false;
                    }
                    pos++;
                    byte[] btAddrByte = new byte[6];
                    Array.Copy(realData, pos, btAddrByte, 0, btAddrByte.Length);
                    headset.MacByte = btAddrByte;
                    pos += 6;
                    int deviceNameLength = realData[pos];
                    pos++;
                    byte[] deviceNameByte = new byte[deviceNameLength];
                    Array.Copy(realData, pos, deviceNameByte, 0, deviceNameLength);
                    // The name bytes are reversed before UTF-8 decoding, so received bytes
                    // o,l,l,e,H decode as "Hello".
                    Array.Reverse(deviceNameByte);
                    string deviceName = Encoding.UTF8.GetString(deviceNameByte);
                    headset.Name = deviceName;
                    pos += deviceNameLength;
                    pairHeadsets.Add(headset);
                }
            }

            HistoryPairHeadsets = pairHeadsets;
            if (HistoryPairHeadsets != null && HistoryPairHeadsets.Count > 0)
            {
                // Only a connected entry with one of these two exact names starts the SPP
                // connection, and only when no headset is registered yet.
                HistoryPairDevice ssphs = HistoryPairHeadsets.FirstOrDefault(x => x.Status && (x.Name.Equals("OpenComm2 by Lordario") || x.Name.Equals("OpenComm2 UC by Lordario")));
                if (Headsetinfo == null && ssphs != null)
                {
                    ConnectHeadsetSpp();
                }
            }
        }
        /// <summary>
        /// 连接耳机
        /// </summary>
        private void ConnectHeadsetSpp()
        {
            // Runs on a pool task so its blocking waits, up to 2 s per status query and 8 s per
            // connect request, stay off the caller's thread. Each of up to five rounds queries the
            // SPP status; if connected it creates the headset and stops. Otherwise it sends an SSP
            // connect to the first connected history entry and waits 2 s. Worst case is about 5 ×
            // (2 + 0.03 + 8 + 2) ≈ 60 s.
            Task.Run(async () =>
            {
                for (var i = 1; i <= 5; i++)
                {
                    var sppStatus = GetHeadsetSppStaus(0);
                    await Task.Delay(30);
                    if (sppStatus)
                    {
                        CreateHeadset();
                        break;
                    }
                    else
                    {
                        HistoryPairDevice pairHeadset = HistoryPairHeadsets.FirstOrDefault(headset => headset.Status);
                        // A headset that dropped meanwhile leaves no entry to connect to.
                        if (pairHeadset == null)
                        {
                            break;
                        }
                        ConnectHeadsetSsp(pairHeadset.MacByte);
                        await Task.Delay(2000);
                    }
                }

                // Failure is reported only when SPP never connected and no model is known. The OTA
                // restart check runs in either case.
                if (!IsSppConnected && string.IsNullOrEmpty(ConnectedHeadsetModel))
                {
                    OnConnectEventEvent(DongleConnectEnum.SPP_CONNECTED_FAIL);
                }
                CheckIsOTARestart();
            });
        }

        /// <summary>
        /// 获取版本后执行
        /// </summary>
        /// <param name="readData"></param>
        private void GetVersionEvent(object sender, List<byte[]> readData)
        {
            // Reads two 4-byte integers in the machine's byte order and joins them, second first.
            // Value bytes 01 00 00 00 02 00 00 00 on a little-endian machine give "2" + "1" =
            // "21". Fewer than eight value bytes make Array.Copy throw.
            if (readData != null && readData.Count > 0)
            {
                byte[] realData = ProtocolData110.FromBytes(readData[0]).Value;
                byte[] versionByte = new byte[4];
                byte[] verInvertByte = new byte[4];

                Array.Copy(realData, 0, versionByte, 0, 4);
                Array.Copy(realData, 4, verInvertByte, 0, 4);

                string versionStr = BitConverter.ToInt32(versionByte,0).ToString();
                string verInvertStr = BitConverter.ToInt32(verInvertByte, 0).ToString();
                this.Version = verInvertStr + versionStr;
                this.OriginalVersionName = this.Version;
            }
        }

        /// <summary>
        /// 连接设备后
        /// </summary>
        /// <param name="readData"></param>
        private void ConnectDeviceEvent(object sender, List<byte[]> readData)
        {
            if (readData != null && readData.Count > 0)
            {
                ProtocolData110 connectionResponseData = ProtocolData110.FromBytes(readData[0]);
            }
        }
        /// <summary>
        /// 断开设备后
        /// </summary>
        /// <param name="readData"></param>
        private void DisConnectDeviceEvent(object sender, List<byte[]> readData)
        {
            if (readData != null && readData.Count > 0)
            {
                ProtocolData110 connectionResponseData = ProtocolData110.FromBytes(readData[0]);
            }
        }

        /// <summary>
        /// 进入OTA模式后执行
        /// </summary>
        /// <param name="readData"></param>
        private void EnterOTAModeEvent(object sender, List<byte[]> readData)
        {
            if (readData != null && readData.Count > 0)
            {
                ProtocolData110 connectionResponseData = ProtocolData110.FromBytes(readData[0]);
            }
        }
        
        /// <summary>
        /// 退出OTA模式后执行
        /// </summary>
        /// <param name="readData"></param>
        private void ExitOTAModeEvent(object sender, List<byte[]> readData)
        {
            if (readData != null && readData.Count > 0)
            {
                ProtocolData110 connectionResponseData = ProtocolData110.FromBytes(readData[0]);
            }
        }


        /// <summary>
        /// Per instance, while the write lock is static, so each Loop110 skips the gap only on its
        /// own first write.
        /// </summary>
        private bool _isFirstWrite = true;
        /// <summary>
        /// 写入数据
        /// </summary>
        /// <param name="data"></param>
        public override void WriteData(byte[] data)
        {
            lock (lockWriteData)
            {
                try
                {
                    // The log line uses the calling method's name taken from the stack.
                    // SendOTAMessage writes are left out because that method logs them itself.
                    String methodName = new StackTrace().GetFrame(1).GetMethod().Name;
                    if (!"SendOTAMessage".Equals(methodName))
                    {
                        log.Info(methodName + " writeData:" + BitConverter.ToString(data).Replace("-", ""));
                    }
                    // _hidStream is used for writes only and opened on the first write; the
                    // listener reads from a stream of its own.
                    if (null == _hidStream)
                    {
                        _hidStream = _hidDevice.Open();
                    }
                    // Every write after the first waits 30 ms while still holding the lock, so
                    // consecutive reports are at least that far apart.
                    if (!_isFirstWrite)
                    {
                        Thread.Sleep(30);
                    }
                    else
                    {
                        _isFirstWrite = false;
                    }
                    // Up to ten attempts, 10 ms apart; setting i to 11 ends the loop after a
                    // success. If all ten fail, or Open throws, the outer catch swallows it and
                    // the caller gets no sign of the failure.
                    for (int i = 0; i < 10; i++)
                    {
                        try
                        {
                            _hidStream.Write(data);
                            i = 11;
                        }
                        catch (Exception)
                        {
                            Thread.Sleep(10);
                        }
                    }
                }
                catch (Exception)
                {
                    
                }

            }
        }

        /// <summary>
        /// 读取数据
        /// </summary>
        /// <param name="hidStream"></param>
        public override byte[] ReadData(HidStream hidStream)
        {
            // Always returns a 512-byte buffer: all zeros when hidStream is null, and whatever was
            // filled before a failing Read otherwise. A failure under a caller named TransportData
            // sets IsOTATransportReadError, which is how such a failure is reported.
            String methodName = new StackTrace().GetFrame(1).GetMethod().Name;
            var resposeData = new byte[512];
            try
            {
                if (null != hidStream)
                {
                    hidStream.Read(resposeData);
                }
            }
            catch (Exception)
            {
                if ("TransportData".Equals(methodName))
                {
                    IsOTATransportReadError = true;
                }
            }
            if (!"SendOTAMessage".Equals(methodName))
            {
                log.Info(methodName + " readData:" + BitConverter.ToString(resposeData).Replace("-", ""));
            }
            return resposeData;
        }


        /// <summary>
        /// Usb监听
        /// </summary>
        private async Task NotifyUsb()
        {
            // ReadTimeout is set to -1 so reads wait without limit. A HidSharp input receiver
            // reads reports in the background; its WaitHandle is signaled when reports are queued,
            // and TryRead drains them one by one into the same buffer. If TryOpen fails, the
            // method returns and no reply ever reaches waitingReadList.
            var reportDescriptor = _hidDevice.GetReportDescriptor();

            if (_hidDevice.TryOpen(out HidStream hidStream))
            {
                hidStream.ReadTimeout = -1;
                using (hidStream)
                {
                    var buffer = new byte[_hidDevice.GetMaxInputReportLength()];

                    var inputReceiver = reportDescriptor.CreateHidDeviceInputReceiver();

                    inputReceiver.Start(hidStream);

                    var lastMessageTicks = Environment.TickCount;

                    while (true)
                    {
                        if (inputReceiver.WaitHandle.WaitOne(-1))
                        {
                            lastMessageTicks = Environment.TickCount;

                            if (!inputReceiver.IsRunning) { break; } // This inputReceiver was stopped.

                            try
                            {
                                Report report;
                                // The buffer is reused for every report, so anything kept after
                                // DealReadProtocolData returns must be copied, as the partial
                                // 0x7004 path does.
                                while (inputReceiver.TryRead(buffer, 0, out report))
                                {
                                    var reportID = buffer[0];
                                    var result = BitConverter.ToString(buffer).Replace("-", "");
                                    log.Info("Loop110监听到数据:" + result);
                                    try
                                    {
                                        // Errors from one report are swallowed here so the loop
                                        // keeps listening.
                                        DealReadProtocolData(buffer);
                                    }
                                    catch (Exception ex)
                                    {

                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine((string.Format("Error: {0}", ex)));
                            }
                        }
                    }
                }
            }
        }


        /// <summary>
        /// 处理读取协议返回数据
        /// </summary>
        /// <param name="readData"></param>
        private void DealReadProtocolData(byte[] readData)
        {
            try
            {
                // Report 0x11 carries one or more DataFrames; other reports are parsed as
                // ProtocolData110. Any exception, such as one from a short report, is logged and
                // the report is dropped.
                byte reportId = readData[0];
                if (0x11 == reportId)
                {
                    List<DataFrame> resultDataFrames = GetDealReadDataFrame(readData);
                    foreach (DataFrame inputDataFrame in resultDataFrames)
                    {
                        ushort command = inputDataFrame.Command;
                        // These two commands go to DeviceUpgradeController instead of being
                        // matched against waitingReadList.
                        if (0x8642 == command || 0x4003 == command)
                        {
                            DeviceUpgradeController.Instance.HandleOTAMessage(inputDataFrame);
                        }
                        else
                        {
                            TaskProtocolData task = null;
                            // A reply matches the first waiting task whose written Command plus
                            // 0x8000 equals its own, so a request for 0x7001 is answered by
                            // 0xF001. A reply with no match is dropped.
                            lock (lockWaitingRead)
                            foreach (TaskProtocolData taskProtocolData in waitingReadList)
                            {
                                byte[] waitingTaskWriteData = taskProtocolData.WriteData;
                                byte[] waitingRealData = new byte[waitingTaskWriteData.Length - 1];
                                Array.Copy(waitingTaskWriteData, 5, waitingRealData, 0, waitingTaskWriteData.Length - 5);
                                DataFrame waitingDataFrame = DataFrame.FromBytes(waitingRealData);
                                if (waitingDataFrame != null && waitingDataFrame.Command + 0x8000 == inputDataFrame.Command)
                                {
                                    task = taskProtocolData;
                                    break;
                                }
                            }
                            if (task != null)
                            {
                                // Command 0x7004 answers in pages: payload[1] is the current
                                // status and payload[2] the page count. Until the status equals
                                // count + 1 (4 when there are 3 pages), a copy of the whole report
                                // is added to the task and the method returns. Returning also
                                // skips any later frames in this report.
                                if (inputDataFrame.Command - 0x8000 == 0x7004)
                                {
                                    byte[] payload = inputDataFrame.Payload;
                                    int currentStatus = payload[1];
                                    int totalPageCount = payload[2];
                                    if (currentStatus != (totalPageCount + 1))
                                    {
                                        byte[] resultByte = new byte[readData.Length];
                                        Array.Copy(readData, resultByte, readData.Length);
                                        task.AddReadData(resultByte);
                                        return;
                                    }
                                }
                                // The reply is rebuilt as a report 0x11: bytes 5A A5, then a
                                // 16-bit length with the high byte first. On a little-endian
                                // machine GetBytes(12) gives 0C 00, so bytes 3 and 4 become 00 0C.
                                int payloadLength = inputDataFrame.ToBytes().Length;
                                byte[] lengthByte = BitConverter.GetBytes(payloadLength);
                                task.OnResponse(HidDataUtil.ConcatArrays(new byte[][] { new byte[]{
                                        0x11,
                                        0x5A,
                                        0xA5,
                                        lengthByte[1],
                                        lengthByte[0]
                                    }, inputDataFrame.ToBytes() }));
                                // The waiting entry is removed first; parked copies are then
                                // answered from this task.
                                DeleteWaitReadData(task);
                                DeleteSameWriteData(task);
                            }
                        }
                    }

                }
                else
                {                    
                    // For other reports, Tag1 0x12 with ReportId 0x13 is an unsolicited connection
                    // notice, not a reply. In it, Value bytes 0–5 are the MAC and byte 6 is the
                    // status.
                    ProtocolData110 protocolData = ProtocolData110.FromBytes(readData);
                    int tag1 = protocolData.Tag1;
                    if (0x12 == tag1 && 0x13 == protocolData.ReportId)
                    {
                        byte[] protocolDataValue = protocolData.Value;
                        int connectStatus = protocolDataValue[6];
                        byte[] macByte = new byte[6];
                        Array.Copy(protocolDataValue, 0, macByte, 0, macByte.Length);
                        log.Info("loop110监听耳机连接状态:" + connectStatus.ToString());
                        // Status values other than 1 and 0 are ignored.
                        if (connectStatus == 1)
                        {
                            // With no headset registered, a connect notice triggers a new history
                            // query, whose handler may start ConnectHeadsetSpp.
                            if (Headsetinfo == null)
                            {
                                GetHistoryPairHeadset();
                            }
                        }
                        else if (connectStatus == 0)
                        {
                            log.Info("loop110断开耳机连接");
                            // The removal key is the registered headset's MAC when there is one.
                            // Otherwise it is the MAC from the notice, in the same colon form.
                            string mac = BitConverter.ToString(macByte).Replace("-", ":");
                            if (this.Headsetinfo != null)
                            {
                                mac = this.Headsetinfo.Mac;
                            }

                            HistoryPairDevice headset = HistoryPairHeadsets.Find(device => device.MacByte.SequenceEqual(macByte));

                            if (headset != null)
                            {
                                headset.Status = false;
                            }

                            // During an upgrade that is not restarting, a headset that Connector
                            // still finds is recorded in IsOTADisconnectHeadset and
                            // OTADisconnectHeadsetMacByte before it is removed.
                            if (IsOTAStart && !IsOTAReStart)
                            {
                                StackResult<IHeadset> otaStackResult = Connector.Instance.GetHeadset(mac);
                                if (otaStackResult.Success)
                                {
                                    IHeadset headsetOTA = otaStackResult.Data;
                                    UpgradeProgressEventParam upgradeProgressEventParam = new UpgradeProgressEventParam(UpgradeErrorCode.DONGLE_DISCONNECTED, 0, "");
                                    IsOTADisconnectHeadset = true;
                                    OTADisconnectHeadsetMacByte = headsetOTA.MacByte;
                                }
                            }
                            // Clearing this state means the next connect notice sees Headsetinfo
                            // null and queries the history again.
                            this.IsSppConnected = false;
                            this.Headsetinfo = null;
                            Connector.Instance.RemoveHeadset(mac);
                        }
                    }
                    else
                    {
                        TaskProtocolData task = null;
                        lock (lockWaitingRead)
                        foreach (TaskProtocolData taskProtocolData in waitingReadList)
                        {
                            ProtocolData110 waitingData = ProtocolData110.FromBytes(taskProtocolData.WriteData);
                            // A match needs the same Tag1 and a reply Tag2 equal to the written
                            // Tag2 plus 0x8000, so a written 0x0001 is answered by 0x8001.
                            if (waitingData != null && waitingData.Tag1 == protocolData.Tag1 && waitingData.Tag2 + 0x8000 == protocolData.Tag2)
                            {
                                task = taskProtocolData;
                                break;
                            }                            
                        }
                        if (task != null)
                        {
                            // A reply split into several packages is only accumulated here. The
                            // task stays in waitingReadList, and only a single-package reply
                            // completes it in this branch.
                            if (protocolData.TotalPackageNumber > 1)
                            {
                                task.AddReadData(protocolData.ToBytes());
                            }
                            else
                            {
                                task.OnResponse(protocolData.ToBytes());
                                DeleteWaitReadData(task);
                                DeleteSameWriteData(task);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                log.Error("Loop110 DealReadProtocolData Error: " + e.Message);
            }
        }

        /// <summary>
        /// 检查是否等待OTA重新开始
        /// </summary>
        private async void CheckIsOTARestart()
        {
            // Moves the upgrade controller from WAIT_RE_START to RE_START and leaves any other
            // stage alone. Called at the end of every ConnectHeadsetSpp run, connected or not.
            DeviceUpgradeController deviceUpgradeController = DeviceUpgradeController.Instance;
            if (DeviceUpgradeStageEnum.WAIT_RE_START == deviceUpgradeController.DeviceUpgradeStage)
            {
                deviceUpgradeController.DeviceUpgradeStage = DeviceUpgradeStageEnum.RE_START;
            }
        }

        /// <summary>
        /// 获取要处理读取返回的数据
        /// </summary>
        /// <param name="readData"></param>
        /// <returns></returns>
        List<DataFrame> GetDealReadDataFrame(byte[] readData)
        {
            var realDataFrames = new List<DataFrame>();
            try
            {
                // Bytes 3 and 4 hold a 16-bit length, high byte first. Packing them low byte first
                // into an int gives that value on a little-endian machine, so 00 0C reads as 12.
                byte[] realDataPayloadLengthByte = new byte[] { readData[4], readData[3], 0x00, 0x00 };
                int realDataPayloadLength = BitConverter.ToInt32(realDataPayloadLengthByte, 0);
                int initIndex = 5;
                // Frames start at index 5, and the loop runs while the start index is below that
                // length. Each frame is its own byte 3 plus 8 bytes long. With a length of 12 and
                // byte 8 equal to 2, one 10-byte frame is read and the next start, 15, ends the
                // loop.
                while (initIndex < realDataPayloadLength)
                {
                    int payloadLengthIndex = initIndex + 3;
                    int dataLength = readData[payloadLengthIndex] + 8;
                    byte[] realByte = new byte[dataLength];
                    Array.Copy(readData, initIndex, realByte, 0, realByte.Length);
                    DataFrame resultDataFrame = DataFrame.FromBytes(realByte);
                    // A frame that fails to parse is skipped but still advances the index. A frame
                    // length that runs past the buffer throws, and the frames parsed before it are
                    // returned.
                    if (resultDataFrame != null)
                    {
                        realDataFrames.Add(resultDataFrame);
                    }
                    initIndex += dataLength;
                }
            }
            catch (System.Exception ex)
            {
            }
            return realDataFrames;
        }

        /// <summary>
        /// 处理OTA过程中转发过来的消息
        /// </summary>
        /// <param name="data"></param>
        private void HandleOtaMessage(byte[] data)
        {
            try
            {
                // Forwards to the headset registered under Headsetinfo.Mac. With no headset or no
                // Connector entry nothing happens, and errors are only logged.
                if (Headsetinfo != null)
                {
                    StackResult<IHeadset> stackResult = Connector.Instance.GetHeadset(this.Headsetinfo.Mac);
                    if (stackResult.Success && stackResult.Data != null)
                    {
                        stackResult.Data.HandleOTAMessage(data);
                    }
                }
            }
            catch (Exception e)
            {
                log.Error(e.Message);
            }
        }

        /// <summary>
        /// 获取Mac地址
        /// </summary>
        /// <returns></returns>
        public override byte[] GetBluetoothAddr()
        {
            return new byte[6];
        }

        /// <summary>
        /// 停止升级
        /// </summary>
        public void StopUpgrade(UpgradeProgressEventParam param)
        {
            try
            {
                int stopResult=HidDfu.hidDfuStop(40000);
                log.Info("stopCode:" + stopResult.ToString());
                // Disconnect is tried only when hidDfuStop returns 0. In every case, finally frees
                // PinnedArray if it is still allocated.
                if (stopResult == 0)
                {
                    int disConnectResult=HidDfu.hidDfuDisconnect();
                    log.Info("DisconnectCode:" + disConnectResult.ToString());
                }                
            }
            catch (Exception e)
            {
                log.Error(e.Message);
            }
            finally
            {
                if (this.PinnedArray.IsAllocated)
                {
                    PinnedArray.Free();
                }
            }
        }

        public void StartUpgradeBeta(string secretKey)
        {
        }

        /// <summary>
        /// 开始搜索
        /// </summary>
        /// <returns></returns>
        public override bool StartScan()
        {
            // Scanning and pairing send nothing to this dongle, and these methods return false.
            return false;
        }

        /// <summary>
        /// 停止搜索
        /// </summary>
        /// <returns></returns>
        public override bool StopScan()
        {
            return false;
        }

        /// <summary>
        /// 开启配对耳机连接
        /// </summary>
        /// <param name="mac"></param>
        /// <returns></returns>
        public override bool PairHeadset(byte[] mac)
        {
            return false;
        }

        /// <summary>
        /// 获取工作模式
        /// </summary>
        /// <returns></returns>
        public override EnumDongleWorkMode GetWorkMode()
        {
            ProtocolData110 protocolData = new ProtocolData110(0x12, 0x11, 0x08, null);
            TaskProtocolData taskProtocolData = new TaskProtocolData(protocolData.ToBytes());
            ManualResetEvent eventSignal = new ManualResetEvent(false);
            taskProtocolData.ResponseReceivedEvent += (object sender, List<byte[]> readData) =>
            {
                if (readData != null && readData.Count > 0)
                {
                    // Bit 0 of the first value byte selects CALL and takes priority, bit 1 selects
                    // MUSIC, and otherwise the mode is NORMAL. So 0x03 gives CALL, 0x02 MUSIC and
                    // 0x04 NORMAL. The binary-string test checks those same two bits.
                    byte[] hexData = ProtocolData110.FromBytes(readData[0]).Value;
                    byte workMode = hexData[0];
                    log.Info("GetWorkMode: " + workMode.ToString());
                    string binary = Convert.ToString(workMode, 2).PadLeft(8, '0');
                    log.Info("GetWorkMode binary: " + binary);
                    if (binary[binary.Length-1]=='1')
                    {
                        WorkMode = EnumDongleWorkMode.CALL;
                    }
                    else if (binary[binary.Length - 2] == '1')
                    {
                        WorkMode = EnumDongleWorkMode.MUSIC;
                    }
                    else
                    {
                        WorkMode = EnumDongleWorkMode.NORMAL;
                    }
                }  
                eventSignal.Set();
            };
            writeQueue.Enqueue(taskProtocolData);
            // Waits up to 8 s, the request's own timeout, so a lost reply does not block forever.
            // It must not be called from the NotifyUsb thread.
            eventSignal.WaitOne(TimeSpan.FromSeconds(8));
            // After a timeout this is the WorkMode from an earlier call.
            return WorkMode;
        }

        /// <summary>
        /// 发送OTA协议
        /// </summary>
        /// <param name="dataFrame"></param>
        public override DataFrame SendOTAMessage(DataFrame dataFrame)
        {
            // Writes straight to the device, bypassing writeQueue and waitingReadList, so no task
            // waits for a reply. Replies with command 0x8642 or 0x4003 reach
            // DeviceUpgradeController through the listener. Always returns null.
            byte[] writeData = HidDataUtil.GetSspWriteData(0x10, dataFrame);
            log.Info("writeData:" + BitConverter.ToString(writeData).Replace("-", ""));
            WriteData(writeData);
            return null;
        }


        private HidStream _otaHidStream;
        /// <summary>
        /// This opens a separate stream for each transfer, writes one report, does one blocking
        /// read of 512 bytes and then closes, also when the write or read throws. The reply is
        /// discarded.
        /// </summary>
        public override void OTATransferData(DataFrame dataFrame)
        {
            if (null == _otaHidStream)
            {
                // Because finally resets the field, a new stream is opened on every call. If Open
                // throws, nothing is left to close.
                _otaHidStream = _hidDevice.Open();
            }
            try
            {
                byte[] writeData = HidDataUtil.GetSspWriteData(0x10, dataFrame);
                _otaHidStream.Write(writeData);
                var resposeData = new byte[512];
                // Blocks until a report arrives or the stream's read timeout expires.
                _otaHidStream.Read(resposeData);
            }
            finally
            {
                _otaHidStream.Close();
                _otaHidStream = null;
            }
        }

        /// <summary>
        /// OTA Open Meet
        /// </summary>
        /// <param name="data"></param>
        /// <param name="isClose"></param>
        public override void OTAOpenMeetTransferData(byte[] data, bool isClose)
        {
        }

        /// <summary>
        /// 删除历史配对耳机
        /// </summary>
        /// <param name="mac"></param>
        /// <returns></returns>
        public override bool DeleteHistoryPairHeadset(byte[] mac)
        {
            return false;
        }

        /// <summary>
        /// 获取遥控状态
        /// </summary>
        /// <returns></returns>
        public override bool GetRemoteControlStatus()
        {
            return false;
        }

        /// <summary>
        /// 设置遥控状态
        /// </summary>
        /// <param name="isOpen"></param>
        /// <returns></returns>
        public override bool SetRemoteControlStatus(bool isOpen)
        {
            return false;
        }

        /// <summary>
        /// 获取铃声状态
        /// </summary>
        /// <returns></returns>
        public override bool GetRingtoneStatus()
        {
            return false;
        }

        /// <summary>
        /// 设置铃声状态
        /// </summary>
        /// <param name="isOpen"></param>
        /// <returns></returns>
        public override bool SetRingtoneStatus(bool isOpen)
        {
            return false;
        }

        /// <summary>
        /// 发送OTA进度
        /// </summary>
        /// <param name="upgradeProgressEventParam"></param>
        public override void SendOTAProgress(UpgradeProgressEventParam upgradeProgressEventParam)
        {
        }

        /// <summary>
        /// 释放针对错误码的GC
        /// </summary>
        public override void FreeGCHandle()
        {
            // The same guarded free as at the end of StopUpgrade.
            if (this.PinnedArray.IsAllocated)
            {
                PinnedArray.Free();
            }
        }

        /// <summary>
        /// 退出升级
        /// </summary>
        public void ExitStopUpgrade()
        {
        }

        /// <summary>
        /// 断开Spp耳机
        /// </summary>
        /// <param name="mac"></param>
        /// <param name="uuid"></param>
        /// <returns></returns>
        public override bool DisConnectHeadsetSpp(byte[] mac, int uuid)
        {
            // Returns true without sending anything to the dongle.
            return true;
        }
    }
}
