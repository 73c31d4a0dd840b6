/*
 * Drives a USB HID dongle that links the host to a Bluetooth headset. It turns calls such as scan,
 * pair, connect, SPP status, settings and firmware transfer into tagged request packets. Requests
 * go into writeQueue, and a background loop moves each one into waitingReadList and runs it.
 * NotifyUsb reads every input report on its own stream, and DealReadProtocolData then answers the
 * matching waiting request, routes upgrade frames to DeviceUpgradeController, forwards headset
 * traffic or handles unsolicited notices. A request identical to one still unanswered is parked in
 * sameWriteList and gets the same reply. Methods that wait for a reply block for up to 8 s, so
 * calling them from the listener thread only ends in that timeout.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using HidSharp;
using HidSharp.Reports;
using HidSharp.Reports.Input;
using Newtonsoft.Json;
using Lordario.Protocal.Config;
using Lordario.Protocal.Entities;
using Lordario.Protocal.Enum;
using Lordario.Protocal.Headset;
using Lordario.Protocal.Interface;
using Lordario.Protocal.Manager;
using Lordario.Protocal.OTA;
using Lordario.Protocal.Queue;
using Lordario.Protocal.Utils;
using static Lordario.Protocal.Utils.HidDfu;
namespace Lordario.Protocal.Dongle
{
    /// <summary>
    /// Each instance owns one HidDevice and keeps its own queues, streams and merge buffer. The
    /// three lock objects are static, so writes and list updates are serialized across every
    /// Loop120 in the process, not just within one.
    /// </summary>
    public class Loop120 : IDongle
    {
        /// <summary>
        /// Guards sameWriteList. TaskWriteQueue holds it while checking for and parking a
        /// duplicate, and DeleteSameWriteData holds it while answering parked requests, so the two
        /// never interleave.
        /// </summary>
        private static readonly object lockSameWrite = new object();

        /// <summary>
        /// Guards waitingReadList. The writer loop adds to it, and the listener thread searches and
        /// removes from it.
        /// </summary>
        private static readonly object lockWaitingRead = new object();

        /// <summary>
        /// Serializes WriteData, so the pause and retry loop for one packet finish before the next
        /// packet starts, even when packets come from different instances.
        /// </summary>
        private static readonly object lockWriteData = new object();

        private HidDevice _hidDevice;
        
        /// <summary>
        /// Set by WriteQueue_ItemAdded and cleared by TaskWriteQueue when it finds the queue empty.
        /// While it is true, the writer loop keeps polling the queue instead of waiting on
        /// autoresetevent.
        /// </summary>
        private bool _isRunningTaskWriteQueue;

        private ProtocalLogger log = ProtocalLogger.Instance;
        
        /// <summary>
        /// Requests that duplicate one still unanswered in waitingReadList. They are not run;
        /// DeleteSameWriteData releases them when the original's reply arrives.
        /// </summary>
        public List<TaskProtocolData> sameWriteList = new List<TaskProtocolData>();
        /// <summary>
        /// Pending requests in arrival order. Enqueuing raises ItemAdded, which wakes
        /// TaskWriteQueue.
        /// </summary>
        public ObservableConcurrentQueue<TaskProtocolData> writeQueue = new ObservableConcurrentQueue<TaskProtocolData>();
        
        /// <summary>
        /// Requests that have been run and still await a reply. An entry leaves on a matching reply
        /// or through TimeOutDeleteQueueData.
        /// </summary>
        public List<TaskProtocolData> waitingReadList = new List<TaskProtocolData>();

        /// <summary>
        /// Wakes the writer loop. A Set with nobody waiting stays pending until the next WaitOne,
        /// so an item added while the loop is busy is not missed.
        /// </summary>
        private AutoResetEvent autoresetevent = new AutoResetEvent(false);

        /// <summary>
        /// Write stream, opened on the first WriteData and reused afterwards. Replies are not read
        /// from it; NotifyUsb reads them on the stream it opens itself.
        /// </summary>
        private HidStream _hidStream;

        /// <summary>
        /// Firmware-transfer stream, separate from _hidStream. OTATransferData opens and closes it
        /// on every call; OTAOpenMeetTransferData keeps it open until a call passes isClose.
        /// </summary>
        private HidStream _otaHidStream;

        /// <summary>
        /// Holds the first package of a multi-package reply while MergeProtocalData appends the
        /// values of the later packages. Only one such reply can be assembled at a time.
        /// </summary>
        private ProtocolData _mergeProtocolData;
        
        /// <summary>
        /// Lets the first WriteData call since construction skip the 30 ms pause that precedes
        /// every later write.
        /// </summary>
        private bool _isFirstWrite = true;

        public Loop120(HidDevice hidDevice)
        {
            // The device is stored before the background tasks start, because both NotifyUsb and
            // WriteData open streams from it.
            _hidDevice = hidDevice;
            CreateTime = DateTime.Now;
            // NotifyUsb runs for as long as its input receiver runs. Replies to every queued
            // request are dispatched from it; without it, waiting callers only return on their 8 s
            // timeouts.
            Task.Run(() => NotifyUsb());
            // The ItemAdded handler must be attached before anything is enqueued. Otherwise the
            // writer loop would not be woken for those items.
            InitQueue();
            // 等待加入队列的任务
            Task.Run(() => TaskWriteQueue());
            // Gives the two background tasks time to start before InitProp queues its six
            // requests. Items queued earlier are still sent, because the pending Set on
            // autoresetevent lets the loop through.
            Thread.Sleep(50);
            InitProp();
        }

        /// <summary>
        /// Queues six fire-and-forget queries and returns at once. The pairing list, Version,
        /// MacByte and the three status flags keep their earlier values until the listener handles
        /// each reply. The writer sends the queries in the order listed.
        /// </summary>
        private void InitProp()
        {
            GetHistoryPairHeadset();
            GetVersion();
            GetBluetoothAddr();
            GetAutoSearchAndConnectStatus();
            GetRemoteControlStatus();
            GetRingtoneStatus();
        }
        
        // 初始化队列
        private void InitQueue()
        {
            // Every Enqueue on writeQueue now raises WriteQueue_ItemAdded, which is how the writer
            // loop learns of new work.
            writeQueue.ItemAdded +=WriteQueue_ItemAdded;
        }

        private void WriteQueue_ItemAdded(object sender, TaskProtocolData e)
        {
            // The flag is set before signalling. If the loop clears the flag at the same moment,
            // the pending Set still lets its next WaitOne through.
            _isRunningTaskWriteQueue = true;
            autoresetevent.Set();
        }
        
        /// <summary>
        /// Sole consumer of writeQueue. It peeks at the head, then either parks the item as a
        /// duplicate or records it in waitingReadList, dequeues it and calls run. Requests leave
        /// one at a time and in order. The loop never exits and contains no await, so it keeps its
        /// pool thread busy for the life of the object.
        /// </summary>
        private async void TaskWriteQueue()
        {
            while (true)
            {
                if (!_isRunningTaskWriteQueue)
                {
                    // 无任务就一直等待
                    autoresetevent.WaitOne();
                }
                // When the queue is empty, the flag is cleared below, and the next pass blocks on
                // autoresetevent until an item is added.
                if (writeQueue.Count > 0)
                {
                    TaskProtocolData task;
                    // Peek rather than dequeue keeps the item at the head while it is classified.
                    // Only this loop dequeues, so the head cannot change in between.
                    writeQueue.TryPeek(out task);

                    // If an identical request is still awaiting its reply, this one is not sent.
                    // It is parked in sameWriteList and later gets a copy of that reply in
                    // DeleteSameWriteData. The check and the parking hold lockSameWrite, so the
                    // listener's answer pass runs wholly before or after them.
                    lock (lockSameWrite)
                    if (CheckIsExistWaitingWriteData(task))
                    {
                        // The parked request is taken off the queue without being run. Its caller
                        // learns the result only when the original's reply is copied to it.
                        writeQueue.TryDequeue(out TaskProtocolData task1);
                        // 放到相同请求队列
                        sameWriteList.Add(task1);
                        // Skips straight to the next queue item; the flag stays true, so no wait
                        // happens in between.
                        continue;
                    }
                    // 加入等待读取队列
                    lock (lockWaitingRead) waitingReadList.Add(task);
                    // 写入发送队列
                    writeQueue.TryDequeue(out TaskProtocolData task2);
                    // Runs only after the request is in waitingReadList, so a reply that arrives
                    // during or right after the write still finds its task.
                    task.run(this);
                }
                else
                {
                    // The next pass sees the cleared flag and waits for a new item.
                    _isRunningTaskWriteQueue = false;
                }
            }
        }

        /// <summary>
        /// Called by the listener after readDataTask has had OnResponse and been removed from
        /// waitingReadList. Each parked request whose key equals readDataTask's key receives
        /// readDataTask's ReadData, is notified through OnResponseSameTask and leaves
        /// sameWriteList. The key is the SSP command when the head byte is 16, and Tag1 plus Tag2
        /// otherwise, the same rule CheckIsExistWaitingWriteData uses to park requests. Requests
        /// with a different head byte never match.
        /// </summary>
        private void DeleteSameWriteData(TaskProtocolData readDataTask)
        {
            lock (lockSameWrite)
            {
                // 读取到的数据对应写命令
                var writeDatas = readDataTask.WriteData;
                var headByte = writeDatas[0];
                ProtocolData writeProtocal = ProtocolData.FromBytes(writeDatas);

                // Matches are collected first and removed after the loop, because removing from a
                // List while it is being enumerated throws.
                List<TaskProtocolData> removeTask = new List<TaskProtocolData>();
                foreach (var task in sameWriteList)
                {
                    var data = task.WriteData;
                    var head = data[0];

                    if (headByte == head)
                    {
                        // SSP命令
                        if (16 == headByte)
                        {
                            // sype 16
                            byte[] sspData = new byte[writeDatas.Length - 1];
                            // In a head-16 packet the SSP frame starts at byte 13, and the frame
                            // is parsed from the bytes copied from that offset onwards. The same
                            // offset is used wherever a request's SSP command is compared.
                            Array.Copy(writeDatas, 13, sspData, 0, writeDatas.Length - 13);
                            var writeDataFrame = DataFrame.FromBytes(sspData);
                        
                            byte[] sspData1 = new byte[data.Length - 1];
                            Array.Copy(data, 13, sspData1, 0, data.Length - 13);
                            var writeDataFrame1 = DataFrame.FromBytes(sspData1);
                            if (writeDataFrame1.Command == writeDataFrame.Command)
                            {
                                // The parked task receives the same ReadData reference as the
                                // answered task.
                                task.ReadData = readDataTask.ReadData;
                                task.OnResponseSameTask();
                                removeTask.Add(task);
                            }
                        }
                        else
                        {
                            ProtocolData data2 = ProtocolData.FromBytes(task.WriteData);
                            // For non-SSP packets a parked request matches when both Tag1 and Tag2
                            // equal those of the answered request; Value is not compared.
                            if (data2.Tag1 == writeProtocal.Tag1 &&
                                writeProtocal.Tag2 == data2.Tag2)
                            {
                                task.ReadData = readDataTask.ReadData;
                                task.OnResponseSameTask();
                                removeTask.Add(task);
                            }
                        }
                    }
                }

                foreach (var task in removeTask)
                {
                    sameWriteList.Remove(task);
                }
            }
        }
        
        /// <summary>
        /// Returns true when an unfinished request with the same key is in waitingReadList. The key
        /// is the SSP command for head byte 16 (0x10), and Tag1 plus Tag2 otherwise. A request
        /// whose packet does not parse returns false and is sent normally. The list is copied under
        /// lockWaitingRead first, because the listener thread removes entries from it.
        /// </summary>
        private bool CheckIsExistWaitingWriteData(TaskProtocolData taskProtocolData)
        {
            var res = false;
            var writeDatas = taskProtocolData.WriteData;
            var headByte = writeDatas[0];
            List<TaskProtocolData> tasks;
            lock (lockWaitingRead) tasks = new List<TaskProtocolData>(waitingReadList);
            // Head byte 16 is the value SendOTAMessage and OTATransferData pass to
            // GetLoop120SspWriteData; all other requests built in this class are ProtocolData
            // packets.
            if (16 == headByte)
            {
                // sype 16
                byte[] sspData = new byte[writeDatas.Length - 1];
                Array.Copy(writeDatas, 13, sspData, 0, writeDatas.Length - 13);
                var writeDataFrame = DataFrame.FromBytes(sspData);
                
                foreach (var task in tasks)
                {
                    var data = task.WriteData;
                    byte[] sspData1 = new byte[data.Length - 1];
                    Array.Copy(data, 13, sspData1, 0, data.Length - 13);
                    var writeDataFrame1 = DataFrame.FromBytes(sspData1);
                    // A waiting task flagged IsFinish does not count, so its key no longer blocks
                    // a new identical request.
                    if (writeDataFrame1 !=null && writeDataFrame1.Command == writeDataFrame.Command && task.IsFinish == false)
                    {
                        res = true;
                        break;
                    }
                }
            }
            else
            {
                // A request that does not parse as ProtocolData cannot be compared, so the method
                // reports no match.
                ProtocolData protocolData = ProtocolData.FromBytes(writeDatas);
                if (protocolData == null)
                {
                    return res;
                }

                foreach (var task in tasks)
                {
                    ProtocolData data = ProtocolData.FromBytes(task.WriteData);
                    if (data != null && data.Tag1 == protocolData.Tag1 && protocolData.Tag2 == data.Tag2 && task.IsFinish == false)
                    {
                        res = true;
                        break;
                    }
                }
            }
            return res;
        }
        
        /// <summary>
        /// Removes the task by reference. A task that is not in the list leaves the list unchanged,
        /// so a late reply after a timeout or a second removal is harmless here.
        /// </summary>
        private void DeleteWaitReadData(TaskProtocolData readDataTask)
        {
            lock (lockWaitingRead)
            {
                waitingReadList.Remove(readDataTask);
            }
        }
        
        /// <summary>
        /// After this removal a later identical request is no longer seen as pending, so it is sent
        /// rather than parked.
        /// </summary>
        public override void TimeOutDeleteQueueData(TaskProtocolData taskProtocolData)
        {
            DeleteWaitReadData(taskProtocolData);
        }

        public override bool ConnectHeadsetSsp(byte[] mac)
        {
            // The overload without a UUID sends nothing and reports false.
            return false;
        }

        /// <summary>
        /// The payload is the 6-byte MAC followed by the low two bytes of uuid. Blocks the caller
        /// until the response handler runs, for at most 8 s, the request's own timeout.
        /// </summary>
        public override bool ConnectHeadsetSsp(byte[] mac,Int32 uuid)
        {
            ManualResetEvent eventSignal = new ManualResetEvent(false);
            var tag2 = BitConverter.GetBytes(uuid);
            // On a little-endian host, uuid 0x1101 gives the bytes 01 11 00 00. Dropping the last
            // two leaves 01 11, so the payload is the six MAC bytes followed by 01 11.
            Array.Resize(ref tag2, tag2.Length - 2);
            var macAndUUID = HidDataUtil.ConcatArrays(mac,tag2 );
            ProtocolData protocalData =
                new ProtocolData(0x12, 0x10, 0x5, macAndUUID);

            TaskProtocolData task = new TaskProtocolData(protocalData.ToBytes());
            task.ResponseReceivedEvent += (sender, readData) =>
            {
                if (readData != null && readData.Count > 0)
                {
                    ProtocolData protocol = ProtocolData.FromBytes(readData[0]);
                    var result = protocol.Value[8];

                }
                // Set on every reply, empty or not, so the caller wakes as soon as any matching
                // reply is handled.
                eventSignal.Set();
            };
            writeQueue.Enqueue(task);
            eventSignal.WaitOne(TimeSpan.FromSeconds(8));
            return true;
        }
        /// <summary>
        /// Sends the same MAC-plus-two-byte-UUID payload as the connect request, with Tag2 0x6, and
        /// returns at once. The empty handler means the reply only clears the request from
        /// waitingReadList. The resulting link change shows up through the SPP notice handled in
        /// DealSyncProtocolData.
        /// </summary>
        public override bool DisConnectHeadsetSpp(byte[] mac,Int32 uuid)
        {
            var tag2 = BitConverter.GetBytes(uuid);
            Array.Resize(ref tag2, tag2.Length - 2);
            var macAndUUID = HidDataUtil.ConcatArrays(mac,tag2 );
            ProtocolData protocalData =
                new ProtocolData(0x12, 0x10, 0x6, macAndUUID);

            TaskProtocolData task = new TaskProtocolData(protocalData.ToBytes());
            task.ResponseReceivedEvent += (sender, readData) =>
            {
            };
            writeQueue.Enqueue(task);
            return true;
        }
        
        /// <summary>
        /// Unlike the connect request, this sends all four bytes of uuid. Value[2] == 1 means
        /// connected, and the reply also updates IsSppConnected. Blocks until the reply is handled,
        /// for at most 8 s.
        /// </summary>
        public override bool GetHeadsetSppStaus(Int32 uuid)
        {
            // Stays false on timeout, on an empty reply and when Value[2] is anything other than
            // 1. IsSppConnected changes only when a reply arrives.
            bool sppStatus = false;
            ManualResetEvent eventSignal = new ManualResetEvent(false);
            var tag2 = BitConverter.GetBytes(uuid);
            ProtocolData protocol =
                new ProtocolData(0x12, 0x11, 0x7, tag2);
            TaskProtocolData task = new TaskProtocolData(protocol.ToBytes());
            task.ResponseReceivedEvent += (sender, readData) =>
            {
                if (readData != null && readData.Count > 0)
                {
                    ProtocolData pr = ProtocolData.FromBytes(readData[0]);
                    byte[] value = pr.Value;
                    if (value[2] == 1)
                    {
                        IsSppConnected = true;
                        sppStatus = true;
                    }
                    else
                    {
                        IsSppConnected = false;
                    }
                }

                eventSignal.Set();
            };
            writeQueue.Enqueue(task);
            eventSignal.WaitOne(TimeSpan.FromSeconds(8));
            return sppStatus;
        }
        
        /// <summary>
        /// Queues the query and returns the list held now, from an earlier reply if there was one.
        /// GetHistoryPairHeadsetEvent replaces HistoryPairHeadsets with a new list when this
        /// query's reply is handled.
        /// </summary>
        public override List<HistoryPairDevice> GetHistoryPairHeadset()
        {
            ProtocolData protocol =
                new ProtocolData(0x12, 0x11, 0x6, null);
            TaskProtocolData task = new TaskProtocolData(protocol.ToBytes());
            task.ResponseReceivedEvent += GetHistoryPairHeadsetEvent;
            
            writeQueue.Enqueue(task);
            return HistoryPairHeadsets;
        }

        /// <summary>
        /// Returns an empty list at once. The version text reaches Version and OriginalVersionName
        /// when GetVersionEvent handles the reply.
        /// </summary>
        public override List<string> GetVersion()
        {
            ProtocolData protocol =
                new ProtocolData(0x12, 0x11, 0xa, null);
            TaskProtocolData task = new TaskProtocolData(protocol.ToBytes());
            task.ResponseReceivedEvent += GetVersionEvent;
            
            writeQueue.Enqueue(task);
            return new List<string>();
        }

        public override bool ConnectDevice(byte[] mac)
        {
            // The payload is the 6-byte MAC followed by two zero bytes, eight bytes in all.
            var macAndMode = HidDataUtil.ConcatArrays(mac,new byte[]{
                0x00,0x00});
            ProtocolData protocol =
                new ProtocolData(0x12, 0x10, 0x7, macAndMode);
            TaskProtocolData task = new TaskProtocolData(protocol.ToBytes());
            task.ResponseReceivedEvent += ConnectDeviceEvent;
            
            writeQueue.Enqueue(task);
            return true;
        }

        public override bool DisConnectDevice(byte[] mac)
        {
            // The payload is the 6-byte MAC alone, without the two trailing bytes that
            // ConnectDevice adds.
            ProtocolData protocol =
                new ProtocolData(0x12, 0x10, 0x8, mac);
            TaskProtocolData task = new TaskProtocolData(protocol.ToBytes());
            task.ResponseReceivedEvent += DisConnectDeviceEvent;
            
            writeQueue.Enqueue(task);
            return true;
        }

        /// <summary>
        /// The return value is a constant. The real state reaches IsBluetoothConnected when
        /// GetDongleBlueToothConnectionStausEvent handles the reply, and that handler may also
        /// start the model lookup.
        /// </summary>
        public override bool GetBluetoothConnectionStatus()
        {
            ProtocolData protocol =
                new ProtocolData(0x12, 0x11, 0x9, null);
            TaskProtocolData task = new TaskProtocolData(protocol.ToBytes());
            task.ResponseReceivedEvent += GetDongleBlueToothConnectionStausEvent;
            writeQueue.Enqueue(task);
            return false;
        }

        /// <summary>
        /// Blocks until the reply is handled, for at most 8 s. A reply other than exactly four zero bytes is decoded
        /// as the model name; otherwise the model is inferred from the name of the connected
        /// pairing entry. A non-empty model is cached under that entry's MAC and under
        /// ConnectedHeadsetMacByte, where FindConnectedHeadsetModel reads it back. An empty result
        /// leaves ConnectedHeadsetModel unchanged.
        /// </summary>
        public override string GetConnectedHeadsetModel()
        {
            ManualResetEvent eventSignal = new ManualResetEvent(false);
            ProtocolData protocol =
                new ProtocolData(0x12, 0x11, 0xc, null);
            TaskProtocolData task = new TaskProtocolData(protocol.ToBytes());
            task.ResponseReceivedEvent += (sender, readData) =>
            {
                if (readData != null && readData.Count > 0)
                {
                    ProtocolData pr = ProtocolData.FromBytes(readData[0]);
                        byte[] value = pr.Value;
                        
                        var model = "";
                        if (CheckModelName(value))
                        {
                            model = Encoding.UTF8.GetString(value);
                        }
                        else
                        {
                            // The fallback gives an empty string when no pairing entry is marked
                            // connected or its name matches none of the known names. In that case
                            // nothing below runs and ConnectedHeadsetModel keeps its value.
                            model = GetModelByHistroyDevice();
                        }
                        log.Info("---查询到耳机类型，耳机类型："+ model);
                        if (!string.IsNullOrEmpty(model))
                        {
                            if (HistoryPairHeadsets != null)
                            {
                                var headset = HistoryPairHeadsets.Find(headset => headset.Status);
                                if (headset != null)
                                {
                                    log.Info("从历史列表中获取耳机MAC, 写入耳机缓存，耳机类型："+ model + "耳机MAC: " + headset.Mac);
                                    // The model is cached under the pairing entry's MAC string,
                                    // the first of the two keys FindConnectedHeadsetModel may use.
                                    JsonFileUtil.Instance.writeToJsonFile(headset.Mac, model);
                                }
                                else
                                {
                                    log.Info("历史列表中未获取到耳机mac");
                                }
                            }
                
                            if (ConnectedHeadsetMacByte != null)
                            {
                                // This key is the MAC in received byte order, with the bytes not
                                // reversed. It is written in addition to the pairing-entry key, so
                                // the model can be found from either source of the MAC.
                                string mac = BitConverter.ToString(ConnectedHeadsetMacByte).Replace("-", ":");
                                log.Info("蓝牙连接MAC不为空, 写入耳机缓存，耳机类型："+ model + "耳机MAC: " + mac);
                                JsonFileUtil.Instance.writeToJsonFile(mac, model);
                            }
                            log.Info("GetConnectedHeadsetModelEvent : " + model);
                            // 设置耳机类型
                            ConnectedHeadsetModel = model;
                        }
                }

                eventSignal.Set();
            };
            writeQueue.Enqueue(task);
            eventSignal.WaitOne(TimeSpan.FromSeconds(8));
            // After a timeout this returns whatever ConnectedHeadsetModel already held.
            return ConnectedHeadsetModel;
        }

        /// <summary>
        /// Fire-and-forget; the constant return says nothing about the state, which reaches
        /// AutoSearchAndConnectStatus when the reply is handled.
        /// </summary>
        public override bool GetAutoSearchAndConnectStatus()
        {
            ProtocolData protocol =
                new ProtocolData(0x12, 0x11, 0x3, null);
            TaskProtocolData task = new TaskProtocolData(protocol.ToBytes());
            task.ResponseReceivedEvent += GetAutoSearchAndConnectStatusEvent;
            writeQueue.Enqueue(task);
            return true;
        }

        public override bool SetAutoSearchAndConnectStatus(bool isOpen)
        {
            // The flag travels as a 4-byte little-endian value: 01 00 00 00 for on, all zeros for
            // off. The reply handler stores Value[0] == 1, so the property reflects what the
            // dongle reports back, not the requested value.
            byte[] status = new byte[] { 0x00, 0x00, 0x00, 0x00 };
            if (isOpen)
            {
                status = new byte[] { 0x01, 0x00, 0x00, 0x00 };
            }

            ProtocolData protocol =
                new ProtocolData(0x12, 0x10, 0x3, status);
            TaskProtocolData task = new TaskProtocolData(protocol.ToBytes());
            task.ResponseReceivedEvent += SetAutoSearchAndConnectStatusEvent;
            writeQueue.Enqueue(task);
            return true;
        }

        /// <summary>
        /// Same pattern as the auto-search query, with Tag2 0x4; RemoteControlStatus is set from
        /// the reply.
        /// </summary>
        public override bool GetRemoteControlStatus()
        {
            ProtocolData protocol =
                new ProtocolData(0x12, 0x11, 0x4, null);
            TaskProtocolData task = new TaskProtocolData(protocol.ToBytes());
            task.ResponseReceivedEvent += GetRemoteControlStatusEvent;
            writeQueue.Enqueue(task);
            return true;
        }

        public override bool SetRemoteControlStatus(bool isOpen)
        {
            // Same 4-byte on/off encoding as SetAutoSearchAndConnectStatus; RemoteControlStatus
            // follows the dongle's reply.
            byte[] status = new byte[] { 0x00, 0x00, 0x00, 0x00 };
            if (isOpen)
            {
                status = new byte[] { 0x01, 0x00, 0x00, 0x00 };
            }

            ProtocolData protocol =
                new ProtocolData(0x12, 0x10, 0x4, status);
            TaskProtocolData task = new TaskProtocolData(protocol.ToBytes());
            task.ResponseReceivedEvent += SetRemoteControlStatusEvent;
            writeQueue.Enqueue(task);
            return true;
        }

        /// <summary>
        /// Same pattern as the other status queries, with Tag2 0x5; RingtonStatus is set from the
        /// reply.
        /// </summary>
        public override bool GetRingtoneStatus()
        {
            ProtocolData protocol =
                new ProtocolData(0x12, 0x11, 0x5, null);
            TaskProtocolData task = new TaskProtocolData(protocol.ToBytes());
            task.ResponseReceivedEvent += GetRingtoneStatusEvent;
            writeQueue.Enqueue(task);
            return true;
        }

        public override bool SetRingtoneStatus(bool isOpen)
        {
            // Same 4-byte on/off encoding, sent with Tag2 0xb; RingtonStatus follows the dongle's
            // reply.
            byte[] status = new byte[] { 0x00, 0x00, 0x00, 0x00 };
            if (isOpen)
            {
                status = new byte[] { 0x01, 0x00, 0x00, 0x00 };
            }

            ProtocolData protocol =
                new ProtocolData(0x12, 0x10, 0xb, status);
            TaskProtocolData task = new TaskProtocolData(protocol.ToBytes());
            task.ResponseReceivedEvent += SetRingtoneStatusEvent;
            writeQueue.Enqueue(task);
            return true;
        }

        public override bool PairHeadset(byte[] mac)
        {
            // The payload is the MAC plus two zero bytes. The pairing outcome reaches callers
            // through OnHeadsetPairingResultEvent from notices in DealSyncProtocolData: true on a
            // Bluetooth connect notice, false on a pairing-failure notice or a disconnect.
            ProtocolData protocol = new ProtocolData(0x12, 0x10, 0xd, HidDataUtil.ConcatArrays(mac, new byte[2]));
            TaskProtocolData task = new TaskProtocolData(protocol.ToBytes());
            task.ResponseReceivedEvent += PairHeadsetEvent;
            writeQueue.Enqueue(task);
            return true;
        }

        public override bool EnterOTAMode(byte[] mac)
        {
            // Only sends the request; IsOTAStart is not set here, whereas ExitOTAMode clears it.
            ProtocolData protocol = new ProtocolData(0x12, 0x10, 0x9, mac);
            TaskProtocolData task = new TaskProtocolData(protocol.ToBytes());
            task.ResponseReceivedEvent += EnterOTAModeEvent;
            writeQueue.Enqueue(task);
            return true;
        }

        public override bool ExitOTAMode(byte[] mac)
        {
            // Cleared before the request is queued, so the flag is false even if the dongle never
            // replies.
            IsOTAStart = false;
            ProtocolData protocol = new ProtocolData(0x12, 0x10, 0xa, mac);
            TaskProtocolData task = new TaskProtocolData(protocol.ToBytes());
            task.ResponseReceivedEvent += ExitOTAModeEvent;
            writeQueue.Enqueue(task);
            return true;
        }

        public override bool StartScan()
        {
            // Scan results do not come in this reply. Each found device arrives later as a notice
            // with Tag2 0x03, which DealSyncProtocolData reports through OnScanHeadsetEvent.
            ProtocolData protocol =
                new ProtocolData(0x12, 0x10, 0x1, null);
            TaskProtocolData task = new TaskProtocolData(protocol.ToBytes());
            task.ResponseReceivedEvent += StartScanEvent;
            writeQueue.Enqueue(task);
            return true;
        }
        
        public override bool StopScan()
        {
            // Only the acknowledgement is matched here; scan notices that are already in flight
            // are still reported.
            ProtocolData protocol =
                new ProtocolData(0x12, 0x10, 0x2, null);
            TaskProtocolData task = new TaskProtocolData(protocol.ToBytes());
            task.ResponseReceivedEvent += StopScanEvent;
            writeQueue.Enqueue(task);
            return true;
        }
        
        /// <summary>
        /// Blocks until the reply is handled, for at most 8 s. Bit 0 of Value[0] means CALL and wins over bit 1,
        /// which means MUSIC. For example, 3 gives "00000011" and CALL, 2 gives MUSIC, and 0 gives
        /// NORMAL.
        /// </summary>
        public override EnumDongleWorkMode GetWorkMode()
        {
            ProtocolData protocol =
                new ProtocolData(0x12, 0x11, 0x8,null);
            TaskProtocolData task = new TaskProtocolData(protocol.ToBytes());
            ManualResetEvent eventSignal = new ManualResetEvent(false);
            task.ResponseReceivedEvent += (sender, readData) =>
            {
                if (readData != null && readData.Count > 0)
                {
                    ProtocolData pr = ProtocolData.FromBytes(readData[0]);
                    byte value = pr.Value[0];
                    log.Info("GetWorkMode: " + Convert.ToString(value, 10));
                    string binaryString = Convert.ToString(value, 2).PadLeft(8, '0');
                    log.Info("GetWorkMode binary: " + binaryString);
                    // The last character of the padded string is bit 0; for example, 5 gives
                    // "00000101", whose last character is '1', so the result is CALL.
                    if (binaryString[binaryString.Length-1] == '1')
                    {
                        WorkMode = EnumDongleWorkMode.CALL;
                    }
                    else if (binaryString[binaryString.Length-2] == '1')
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
            writeQueue.Enqueue(task);
            eventSignal.WaitOne(TimeSpan.FromSeconds(8));
            return WorkMode;
        }
        
        public override bool DeleteHistoryPairHeadset(byte[] mac)
        {
            // The payload is the MAC plus two zero bytes. The local pairing list loses the entry
            // only when DeleteHistoryPairHeadsetEvent sees a success result in the reply.
            ProtocolData protocol = new ProtocolData(0x12, 0x10, 0xe, HidDataUtil.ConcatArrays(mac, new byte[2]));
            TaskProtocolData task = new TaskProtocolData(protocol.ToBytes());
            task.ResponseReceivedEvent += DeleteHistoryPairHeadsetEvent;
            writeQueue.Enqueue(task);
            return true;
        }

        /// <summary>
        /// Returns null at once. The address reaches MacByte when GetBluetoothAddrEvent handles the
        /// reply.
        /// </summary>
        public override byte[] GetBluetoothAddr()
        {
            ProtocolData protocol =
                new ProtocolData(0x12, 0x11, 0x1, null);
            TaskProtocolData task = new TaskProtocolData(protocol.ToBytes());
            task.ResponseReceivedEvent += GetBluetoothAddrEvent;
            writeQueue.Enqueue(task);

            return null;
        }

        public override bool Reset()
        {
            // No handler is attached, so the reply only removes the request from waitingReadList.
            ProtocolData protocol = new ProtocolData(0x12, 0x10, 0xc, null);
            TaskProtocolData task = new TaskProtocolData(protocol.ToBytes());
            writeQueue.Enqueue(task);
            return true;
        }

        /// <summary>
        /// Tries up to five times, 2 s apart, to reach an open SPP link. Each try first needs a
        /// model, asked from the dongle with a wait of up to 8 s, then picks the UUID, checks the
        /// link and, if it is down, requests a connect. The work runs in Task.Run because the
        /// blocking calls wait for replies that only the listener thread delivers, and this method
        /// is reached from that thread.
        /// </summary>
        private void ConnectHeadsetSpp()
        {
            Task.Run(async () =>
            {
                // Stays true only while no connect request has been issued. If a request had to be
                // sent, the headset object is left to the SPP connect notice in
                // DealSyncProtocolData, which creates it when Headsetinfo is still null.
                bool createHeadsetFlag = true;
                for (int i = 1; i <= 5; i++)
                {
                    
                    if (string.IsNullOrEmpty(ConnectedHeadsetModel))
                    {
                        // The model is fetched here and used on the next pass, 2 s later, so a
                        // model found on the fifth pass is never used for a link check.
                        GetConnectedHeadsetModel();
                    }
                    else
                    {
                        // Uuid 0xFEF0 is the default; one model string uses 0x1101 instead. The
                        // value is also stored in Uuid, so SPP disconnect notices are matched
                        // against the UUID chosen here.
                        Uuid = 0xFEF0;
                        if ("110\0".Equals(ConnectedHeadsetModel))
                        {
                            Uuid = 0x1101;
                        }
                        if (GetHeadsetSppStaus(Uuid))
                        {
                            // Leaving by break skips the 2 s delay. For example, if the link is up
                            // on the first check after the model is known, the loop ends with
                            // createHeadsetFlag still true and CreateHeadset runs at once.
                            break;
                        }
                        else
                        {
                            createHeadsetFlag = false;
                            // The MAC comes from the pairing entry marked connected, falling back
                            // to the address last reported in a Bluetooth connect notice.
                            var headset = HistoryPairHeadsets.FirstOrDefault(headset=>headset.Status);
                            byte[] mac = null;
                            if (headset == null)
                            {
                                mac = ConnectedHeadsetMacByte;
                            }
                            else
                            {
                                mac = headset.MacByte;
                            }
                            ConnectHeadsetSsp(mac,Uuid);
                        }
                    }
                    await Task.Delay(2000);
                }

                if (createHeadsetFlag)
                {
                    //创建耳机
                    CreateHeadset();
                }

                // Raised when the tries end with no SPP link but a known model. With an unknown
                // model, no failure is reported.
                if (!IsSppConnected && !string.IsNullOrEmpty(ConnectedHeadsetModel))
                {
                    OnConnectEventEvent(DongleConnectEnum.SPP_CONNECTED_FAIL);
                }
                
               
            });
        }

        #region Event

        /// <summary>
        /// The first four bytes of Value are read as an Int32 in host byte order, and only exactly
        /// 1 counts as connected. The model lookup starts only while no headset object exists.
        /// </summary>
        private void GetDongleBlueToothConnectionStausEvent(Object sender,List<byte[]> readData)
        {
            if (readData != null && readData.Count > 0)
            {
                ProtocolData protocol = ProtocolData.FromBytes(readData[0]);
                int result = BitConverter.ToInt32(protocol.Value, 0);
                IsBluetoothConnected = result == 1 ? true : false;
                if (IsBluetoothConnected && Headsetinfo == null)
                {
                    FindConnectedHeadsetModel();
                }
            }
        }

        /// <summary>
        /// Works out the connected headset's MAC string, reads the cached model for it from the
        /// JSON cache, and starts the SPP connect sequence. The MAC comes from the pairing entry
        /// marked connected or, failing that, from ConnectedHeadsetMacByte. It is called from reply
        /// and notice handlers on the listener thread, which is why ConnectHeadsetSpp moves its
        /// blocking work off that thread.
        /// </summary>
        private void FindConnectedHeadsetModel()
        {
            var headset = HistoryPairHeadsets.Find(headset => headset.Status);
            string mac = "";
            if (headset != null)
            {
                log.Warn("蓝牙已连接, 历史配对列表状态为false");
                mac = headset.Mac;
            }
            else
            {
                // On big-endian hosts the bytes are reversed in a copy before formatting;
                // ConnectedHeadsetMacByte itself is not changed.
                if (!BitConverter.IsLittleEndian)
                {
                    byte[] macBytes = new byte[ConnectedHeadsetMacByte.Length];
                    Array.Copy(ConnectedHeadsetMacByte, macBytes, ConnectedHeadsetMacByte.Length);
                    Array.Reverse(macBytes);
                    mac = BitConverter.ToString(macBytes).Replace("-", ":");
                }
                else
                {
                    mac = BitConverter.ToString(ConnectedHeadsetMacByte).Replace("-", ":");
                }
                
            }
            log.Info("蓝牙连接mac:" + mac);
            // The key must match the one GetConnectedHeadsetModel wrote. If the lookup gives null
            // or an empty string, ConnectHeadsetSpp queries the dongle for the model instead.
            ConnectedHeadsetModel = JsonFileUtil.Instance.readFromJsonFile(mac);
            log.Info("蓝牙连接ConnectedHeadsetModel:" + ConnectedHeadsetModel);
            ConnectHeadsetSpp();
        }
        
        /// <summary>
        /// Builds the headset object for one of three model strings and registers it through
        /// SetHeadsetProp. For any other model, including an empty one, nothing is created and
        /// Headsetinfo stays null, so later Bluetooth or SPP notices call this path again.
        /// </summary>
        private void CreateHeadset()
        {
            HistoryPairDevice pairHeadset =
                HistoryPairHeadsets.FirstOrDefault(headset => headset.Status);
            if (ConnectedHeadsetModel == "C610")
            {
                OpenMeet openMeet = new OpenMeet();
                openMeet.Proxy = this;
                openMeet.Model = ConnectedHeadsetModel;
                openMeet.InitProp();
                // Takes MacByte as it is now. If the dongle's address reply arrives later,
                // GetBluetoothAddrEvent copies the address onto the registered headset.
                openMeet.ConnectedDongleMacByte = MacByte;
                SetHeadsetProp(openMeet, pairHeadset);
            }
            else if (ConnectedHeadsetModel == "C120")
            {
                OpenComm2HC openComm2HC = new OpenComm2HC();
                openComm2HC.Proxy = this;
                openComm2HC.Model = ConnectedHeadsetModel;
                openComm2HC.InitProp();
                openComm2HC.ConnectedDongleMacByte = MacByte;
                SetHeadsetProp(openComm2HC, pairHeadset);
            }
            else if (ConnectedHeadsetModel == "110\0")
            {
                OpenComm2HSD openComm2 = new OpenComm2HSD();
                openComm2.Proxy = this;
                openComm2.Model = ConnectedHeadsetModel;
                openComm2.InitProp();
                openComm2.ConnectedDongleMacByte = MacByte;
                SetHeadsetProp(openComm2, pairHeadset);
            }
        }

        /// <summary>
        /// Fills the name and MAC on both the headset and a new HeadsetInfo. It prefers the pairing
        /// entry marked connected and otherwise uses ConnectedHeadsetMacByte with a fixed name for
        /// each model string. Setting Headsetinfo marks that a headset exists, which stops the
        /// creation paths elsewhere in this class. Connector then holds the headset under its MAC
        /// string.
        /// </summary>
        private void SetHeadsetProp(IHeadset headset,HistoryPairDevice pairHeadset)
        {
            string headsetName = "";
            byte[] headsetMac = ConnectedHeadsetMacByte;
            if (pairHeadset != null)
            {
                headsetName = pairHeadset.Name;
                headsetMac = pairHeadset.MacByte;
            }
            else
            {
                if ("C610".Equals(ConnectedHeadsetModel))
                {
                    headsetName = "OpenMeet by Lordario";
                }
                else if ("C120".Equals(ConnectedHeadsetModel))
                {
                    headsetName = "OpenComm2 by Lordario_II";
                }
                else if ("110\0".Equals(ConnectedHeadsetModel))
                {
                    headsetName = "OpenComm2 by Lordario";
                }
            }

            HeadsetInfo headsetInfo = new HeadsetInfo();
            headsetInfo.Name = headsetName;
            headset.Name = headsetName;
            headsetInfo.MacByte = headsetMac;
            headset.MacByte = headsetMac;
            // Formats the MAC as colon-separated hex: bytes 11 22 33 44 55 66 give
            // "11:22:33:44:55:66". Big-endian hosts get the reversed order. The string becomes the
            // key for Connector lookups through Headsetinfo.Mac.
            string mac = BitConverter.ToString(headsetMac).Replace("-", ":");
            if (!BitConverter.IsLittleEndian)
            {
                byte[] macBytes = new byte[headsetMac.Length];
                Array.Copy(headsetMac, macBytes, headsetMac.Length);
                Array.Reverse(macBytes);
                mac = BitConverter.ToString(macBytes).Replace("-", ":");
            }
            headset.Mac = mac;
            headsetInfo.Mac = mac;
            headsetInfo.Model = ConnectedHeadsetModel;
            Headsetinfo = headsetInfo;
            Connector.Instance.AddHeadset(headset);
        }
        private void ConnectDeviceEvent(object sender,List<byte[]> readData)
        {
            if (readData != null && readData.Count > 0)
            {
                ProtocolData protocol = ProtocolData.FromBytes(readData[0]);
                
                byte result = protocol.Value[6];
            }
        }

        private void DisConnectDeviceEvent(object sender,List<byte[]> readData)
        {
            if (readData != null && readData.Count > 0)
            {
                ProtocolData protocol = ProtocolData.FromBytes(readData[0]);

                byte result = protocol.Value[6];
            }
        }

        /// <summary>
        /// Value starts with the entry count. Each entry takes 40 bytes: one byte that is skipped,
        /// a status byte (1 means connected), the 6-byte MAC, a name length byte and a 31-byte name
        /// field. With two entries, the first status is at index 2, the MAC at 3–8, the length at 9
        /// and the name at 10 onwards; the second entry's status is at 42. Entries with empty names
        /// are dropped, and the whole list is replaced.
        /// </summary>
        private void GetHistoryPairHeadsetEvent(Object sender,List<byte[]> readData)
        {
            if (readData != null && readData.Count > 0)
            {
                ProtocolData protocol = ProtocolData.FromBytes(readData[0]);

                byte[] result = protocol.Value;
                List<HistoryPairDevice> historyPairDeviceList = new List<HistoryPairDevice>();
                int currentIndex = 0;
                int pairNumber = result[currentIndex];
                currentIndex += 1;
                for (int i = 0; i < pairNumber; i++)
                {
                    HistoryPairDevice historyPairDevice = new HistoryPairDevice();
                    // Steps over the byte in front of the status byte; for the first entry this
                    // moves from index 1 to 2.
                    currentIndex += 1;
                    int status = result[currentIndex];
                    if (1 == status)
                    {
                        historyPairDevice.Status = true;
                    }
                    else
                    {
                        historyPairDevice.Status = false;
                    }
                
                    currentIndex += 1;
                    byte[] macBytes = new byte[6];
                    Array.Copy(result, currentIndex, macBytes, 0, macBytes.Length);
                    historyPairDevice.MacByte = macBytes;
                    var mac = BitConverter.ToString(macBytes).Replace("-", ":");
                    if (!BitConverter.IsLittleEndian)
                    {
                        byte[] resultBytes = new byte[macBytes.Length];
                        Array.Copy(macBytes, resultBytes, macBytes.Length);
                        Array.Reverse(resultBytes);
                        mac = BitConverter.ToString(resultBytes).Replace("-", ":");
                    }
                    historyPairDevice.Mac = mac;
                    currentIndex += 6;
                    int nameLength = result[currentIndex];
                    currentIndex += 1;
                    byte[] nameBytes = new byte[nameLength];
                    Array.Copy(result, currentIndex, nameBytes, 0, nameLength);
                    // The name bytes are reversed before UTF-8 decoding, so the text is read back
                    // to front relative to the reply.
                    Array.Reverse(nameBytes);
                    string headsetName = Encoding.UTF8.GetString(nameBytes);
                    // Moves past the whole 31-byte name field whatever nameLength is, landing on
                    // the byte in front of the next entry's status.
                    currentIndex += 31;
                    if (!string.IsNullOrEmpty(headsetName))
                    {
                        historyPairDevice.Name = headsetName;
                        historyPairDeviceList.Add(historyPairDevice);
                    }
                }

                HistoryPairHeadsets = historyPairDeviceList;
            }
        }
        
        /// <summary>
        /// Does the same decoding and caching as the handler inside GetConnectedHeadsetModel, but
        /// without a wait handle.
        /// </summary>
        private void GetConnectedHeadsetModelEvent(Object sender,List<byte[]> readData)
        {
            if (readData != null && readData.Count > 0)
            {
                ProtocolData protocol = ProtocolData.FromBytes(readData[0]);

                byte[] value = protocol.Value;
                var model = "";
                if (CheckModelName(value))
                {
                    model = Encoding.UTF8.GetString(value);
                }
                else
                {
                    model = GetModelByHistroyDevice();
                }
                log.Info("---查询到耳机类型，耳机类型："+ model);
                if (!string.IsNullOrEmpty(model))
                {
                    if (HistoryPairHeadsets != null)
                    {
                        var headset = HistoryPairHeadsets.Find(headset => headset.Status);
                        if (headset != null)
                        {
                            log.Info("从历史列表中获取耳机MAC, 写入耳机缓存，耳机类型："+ model + "耳机MAC: " + headset.Mac);
                            JsonFileUtil.Instance.writeToJsonFile(headset.Mac, model);
                        }
                        else
                        {
                            log.Info("历史列表中未获取到耳机mac");
                        }
                    }
                
                    if (ConnectedHeadsetMacByte != null)
                    {
                        string mac = BitConverter.ToString(ConnectedHeadsetMacByte).Replace("-", ":");
                        log.Info("蓝牙连接MAC不为空, 写入耳机缓存，耳机类型："+ model + "耳机MAC: " + mac);
                        JsonFileUtil.Instance.writeToJsonFile(mac, model);
                    }
                    log.Info("GetConnectedHeadsetModelEvent : " + model);
                    // 设置耳机类型
                    ConnectedHeadsetModel = model;
                }
            }
        }

        /// <summary>
        /// Returns false only for exactly four zero bytes. A value of any other length, even one
        /// that is all zeros, returns true and is decoded as the model text.
        /// </summary>
        private bool CheckModelName(byte[] value)
        {
            if (Enumerable.SequenceEqual(new byte[4], value))
            {
                return false;
            }else {
                return true;
            }
        }
        
        /// <summary>
        /// Maps the name of the pairing entry marked connected to a model string. Two of the four
        /// names map to the same model. With no connected entry or an unknown name, it returns an
        /// empty string.
        /// </summary>
        private string GetModelByHistroyDevice()
        {
            var historyPairDevice = HistoryPairHeadsets.Find(device=>device.Status);
            if (historyPairDevice != null)
            {
                string name = historyPairDevice.Name;
                if ("OpenMeet by Lordario".Equals(name) || "VA by Lordario".Equals(name))
                {
                    return "C610";
                }else if ("OpenComm2 by Lordario_II".Equals(name))
                {
                    return "C120";
                }else if ("OpenComm2 by Lordario".Equals(name))
                {
                    return "110\0";
                }
                
            }
            return "";
        }
        
        private void GetVersionEvent(Object sender,List<byte[]> readData)
        {
            if (readData != null && readData.Count > 0)
            {
                ProtocolData protocol = ProtocolData.FromBytes(readData[0]);

                var value = protocol.Value;
                
                // FindLastIndex gives -1 when every byte is zero, so the length becomes 0 and the
                // version is the empty string. For example, 41 42 00 00 is trimmed to two bytes.
                int realLength = Array.FindLastIndex(value, x => x != 0) + 1;
                Array.Resize(ref value, realLength);  // 创建短数组，包含非空字节部分
                
                var strResult = Encoding.UTF8.GetString(value);
                OriginalVersionName = strResult;
                // Only the text after the first underscore is kept in Version: "X_1.0.2" gives
                // "1.0.2", and "a_b_c" gives "b_c". OriginalVersionName keeps the full text.
                if (strResult.Contains("_"))
                {
                    var index = strResult.IndexOf("_");
                    strResult = strResult.Substring(index + 1);
                }

                Version = strResult;
            }
        }
        
        /// <summary>
        /// The reply carries the MAC in Value[0..5] and a result in Value[6]. On success, the
        /// matching entry is removed from the local list and REFRESH is raised; any other result
        /// leaves the list as it is.
        /// </summary>
        private void DeleteHistoryPairHeadsetEvent(Object sender,List<byte[]> readData)
        {
            if (readData != null && readData.Count > 0)
            {
                ProtocolData protocol = ProtocolData.FromBytes(readData[0]);
                byte[] value = protocol.Value;
                
                byte[] bleAddrBytes = new byte[6];
                Array.Copy(value, 0, bleAddrBytes, 0, bleAddrBytes.Length);
                
                byte result = value[6];
                //ret=0x00：success ret =0x01：error
                if (result == 0x00)
                {
                    var historyPairDevice = HistoryPairHeadsets.FirstOrDefault(headset=>headset.MacByte.SequenceEqual(bleAddrBytes));
                    // If no entry matches, Remove(null) returns false and the list is unchanged,
                    // but REFRESH is still raised.
                    HistoryPairHeadsets.Remove(historyPairDevice);
                    OnConnectEventEvent(DongleConnectEnum.REFRESH);
                }
            }
        }
        
        /// <summary>
        /// The first six bytes of Value become MacByte. If a headset is already registered, it
        /// receives the address too, which covers a headset created before this reply arrived.
        /// </summary>
        private void GetBluetoothAddrEvent(Object sender,List<byte[]> readData)
        {
            if (readData != null && readData.Count > 0)
            {
                ProtocolData protocol = ProtocolData.FromBytes(readData[0]);
                byte[] value = protocol.Value;
                byte[] bleAddrBytes = new byte[6];
                Array.Copy(value, 0, bleAddrBytes, 0, bleAddrBytes.Length);
                MacByte = bleAddrBytes;
                if (Headsetinfo != null)
                {
                    log.Info("若获取到蓝牙地址时, Headsetinfo is not null");
                    StackResult<IHeadset> headsetResult =
                        Connector.Instance.GetHeadset(Headsetinfo.Mac);
                    if (headsetResult.Success)
                    {
                        IHeadset headset = headsetResult.Data;
                        log.Info("若获取到蓝牙地址时, 设置耳机连接dongle蓝牙地址");
                        headset.ConnectedDongleMacByte = MacByte;
                    }
                    else
                    {
                        log.Info("若获取到蓝牙地址时, 未创建耳机对象");

                    }
                }else {
                    log.Info("若获取到蓝牙地址时, Headsetinfo is null");

                }
            }
        }
        
        /// <summary>
        /// Get and Set replies carry the state the same way, so the auto-search handlers both store
        /// Value[0] == 1.
        /// </summary>
        private void GetAutoSearchAndConnectStatusEvent(Object sender,List<byte[]> readData)
        {
            if (readData != null && readData.Count > 0)
            {
                ProtocolData protocol = ProtocolData.FromBytes(readData[0]);
                byte[] value = protocol.Value;
                byte status = value[0];
                AutoSearchAndConnectStatus = status == 1;
            }
        }
        
        private void SetAutoSearchAndConnectStatusEvent(Object sender,List<byte[]> readData)
        {
            if (readData != null && readData.Count > 0)
            {
                ProtocolData protocol = ProtocolData.FromBytes(readData[0]);
                byte[] value = protocol.Value;
                byte status = value[0];
                AutoSearchAndConnectStatus = status == 1;
            }
        }
        
        /// <summary>
        /// Like the auto-search handlers, both remote-control handlers store Value[0] == 1.
        /// </summary>
        private void GetRemoteControlStatusEvent(Object sender,List<byte[]> readData)
        {
            if (readData != null && readData.Count > 0)
            {
                ProtocolData protocol = ProtocolData.FromBytes(readData[0]);
                byte[] value = protocol.Value;
                byte status = value[0];
                RemoteControlStatus = status == 1;
            }
        }
        
        private void SetRemoteControlStatusEvent(Object sender,List<byte[]> readData)
        {
            if (readData != null && readData.Count > 0)
            {
                ProtocolData protocol = ProtocolData.FromBytes(readData[0]);
                byte[] value = protocol.Value;
                byte status = value[0];
                RemoteControlStatus = status == 1;
            }
        }
        
        /// <summary>
        /// Both ringtone handlers store Value[0] == 1 in RingtonStatus.
        /// </summary>
        private void GetRingtoneStatusEvent(Object sender,List<byte[]> readData)
        {
            if (readData != null && readData.Count > 0)
            {
                ProtocolData protocol = ProtocolData.FromBytes(readData[0]);
                byte[] value = protocol.Value;
                byte status = value[0];
                RingtonStatus = status == 1;
            }
        }
        
        private void SetRingtoneStatusEvent(Object sender,List<byte[]> readData)
        {
            if (readData != null && readData.Count > 0)
            {
                ProtocolData protocol = ProtocolData.FromBytes(readData[0]);
                byte[] value = protocol.Value;
                byte status = value[0];
                RingtonStatus = status == 1;
            }
        }
        
        private void PairHeadsetEvent(Object sender,List<byte[]> readData)
        {
            if (readData != null && readData.Count > 0)
            {
                ProtocolData protocol = ProtocolData.FromBytes(readData[0]);

                byte[] value = protocol.Value;
                byte[] mac = new byte[6];
                Array.Copy(value, 0, mac, 0, mac.Length);
                byte result = value[6];
            }
        }
        
        private void EnterOTAModeEvent(Object sender,List<byte[]> readData)
        {
            if (readData != null && readData.Count > 0)
            {
                ProtocolData protocol = ProtocolData.FromBytes(readData[0]);

                byte[] value = protocol.Value;
                byte result = value[1];
            }
        }
        
        private void ExitOTAModeEvent(Object sender,List<byte[]> readData)
        {
            if (readData != null && readData.Count > 0)
            {
                ProtocolData protocol = ProtocolData.FromBytes(readData[0]);

                byte[] value = protocol.Value;
                byte result = value[1];
            }
        }
        
        private void StartScanEvent(Object sender,List<byte[]> readData)
        {
            if (readData != null && readData.Count > 0)
            {
                ProtocolData protocol = ProtocolData.FromBytes(readData[0]);

                byte[] value = protocol.Value;
                byte result = value[1];
            }
        }
        
        private void StopScanEvent(Object sender,List<byte[]> readData)
        {
            if (readData != null && readData.Count > 0)
            {
                ProtocolData protocol = ProtocolData.FromBytes(readData[0]);

                byte[] value = protocol.Value;
                byte result = value[1];
            }
        }

        #endregion

        #region Read Data

        /// <summary>
        /// Writes one packet on the shared write stream, opening it on first use. Every write after
        /// the first since construction waits 30 ms beforehand. A failed Write is retried up to 10
        /// times, 30 ms apart; after the tenth failure the packet is dropped without an exception.
        /// Exceptions outside the retry loop, such as a failed Open, are logged and not rethrown.
        /// </summary>
        public override void WriteData(byte[] data)
        {
            lock (lockWriteData)
            {
                try
                {
                    // Frame 1 of the stack trace is the direct caller. Packets sent through
                    // SendOTAMessage are not logged here, because that method logs them itself.
                    string methodName = new StackTrace().GetFrame(1).GetMethod().Name;
                    if (!"SendOTAMessage".Equals(methodName))
                    {
                        log.Info(methodName + " writeData:" + System.BitConverter.ToString(data).Replace("-", ""));
                    }
                    if(_hidStream == null)
                    {
                        // The stream is kept open after this, so later writes reuse it.
                        _hidStream = _hidDevice.Open();
                    }
                    
                    if (_isFirstWrite)
                    {
                        _isFirstWrite = false;//第一次写操作每次发送不延迟
                    }else{
                        Thread.Sleep(30);
                    }
                    
                    int index = 0;
                    while (index < 10)
                    {
                        try
                        {
                            _hidStream.Write(data);
                            // Setting index to 11 ends the loop after a successful write.
                            index = 11;
                        }
                        catch (Exception e)
                        {
                            Thread.Sleep(30);
                            index++;
                        }
                        
                    }
                }catch(Exception e)
                {
                    log.Error("Loop120 WriteData Error: " + e.Message);
                }
            }
           
        }

        /// <summary>
        /// Reads one report into a fresh 512-byte buffer and returns that buffer even when the
        /// stream is null or the read fails, so the caller sees zeros rather than null. A failed
        /// read sets IsOTATransportReadError only when the direct caller is TransportData or
        /// OTAUpgradeData.
        /// </summary>
        public override byte[] ReadData(HidStream hidStream)
        {
            string methodName = new StackTrace().GetFrame(1).GetMethod().Name;
            byte[] resultData = new byte[512];     
            try
            {
                if (null != hidStream)
                {
                    hidStream.Read(resultData);
                }
            }
            catch(Exception e)
            {
                if ("TransportData".Equals(methodName) || "OTAUpgradeData".Equals(methodName))
                {
                    IsOTATransportReadError = true;
                }
            }

            if (!"SendOTAMessage".Equals(methodName))
            {
                log.Info(methodName+ " readData:" + System.BitConverter.ToString(resultData).Replace("-", ""));
            }
      
            return resultData;
        }

        /// <summary>
        /// Reads up to 10 reports and returns the first one whose byte 0 equals messageId and whose
        /// bytes 41–42, read as a UInt16 in host byte order, equal tag2. For example, on a
        /// little-endian host the bytes 05 80 give 0x8005. It stops early on a report starting with
        /// 0, which includes the zero buffer from a failed read. It returns null when nothing
        /// matches and closes hidStream before returning.
        /// </summary>
        public byte[] ReadData(HidStream hidStream, int messageId,ushort tag2) //防止黏包，读取返回的数据不是要读取的数据
        {
            byte[] resultData = null;
            if(null == hidStream)
            {
                return resultData;
            }
            for (int i = 0; i < 10; i++) {
                byte[] readData = ReadData(hidStream);
                // The single-argument ReadData returns a 512-byte buffer, so this length check
                // holds for every report it gives back.
                if (readData.Length >= 43)
                {
                    byte[] tag2bytes = new byte[2];
                    Array.Copy(readData, 41, tag2bytes, 0, tag2bytes.Length);
                    ushort tag2Result = BitConverter.ToUInt16(tag2bytes, 0);
                    if (readData[0] == messageId && tag2Result == tag2)
                    {
                        resultData = readData;
                        break;
                    }else {
                        if (readData[0] == 0x00)
                        {
                            break;
                        }
                    }
                }
            }
            string methodName = new StackTrace().GetFrame(1).GetMethod().Name;
            if (resultData != null)
            {
                log.Info(methodName+ " readData:" + System.BitConverter.ToString(resultData).Replace("-", ""));
            }
            // The stream is closed on every path past the null check, so the caller cannot reuse
            // it.
            hidStream.Close();
            return resultData;
        }
        #endregion

        #region OTA
        
        /// <summary>
        /// Opens the firmware stream if needed, wraps the frame with head byte 0x10, writes it and
        /// reads one report to consume the reply. The finally block closes the stream and clears
        /// the field, so each call opens a new one. A failure still propagates to the caller after
        /// the close.
        /// </summary>
        public  override void OTATransferData(DataFrame dataFrame)
        {
            if (_otaHidStream == null)
            {
                _otaHidStream = _hidDevice.Open();
            }
            try
            {
                var writeData = HidDataUtil.GetLoop120SspWriteData(0x10,dataFrame);
                _otaHidStream.Write(writeData);
                byte[] resultData = new byte[512];
                _otaHidStream.Read(resultData);
            }
            finally
            {
                _otaHidStream.Close();
                _otaHidStream = null;
            }
        }
        
        /// <summary>
        /// Keeps the firmware stream open across calls so a sequence of raw packets goes through
        /// one stream. Only the call with isClose reads a reply and then closes and clears the
        /// stream, so the next sequence opens a new one.
        /// </summary>
        public override void OTAOpenMeetTransferData(byte[] data, bool isClose)
        {
            if (_otaHidStream == null)
            {
                _otaHidStream = _hidDevice.Open();
            }

            _otaHidStream.Write(data);
            if (isClose)
            {
                byte[] resultData = new byte[512];
                _otaHidStream.Read(resultData);
                _otaHidStream.Close();
                _otaHidStream = null;
            }
        }
        #endregion

        /// <summary>
        /// The listener: it opens its own stream with no read timeout and lets a
        /// HidDeviceInputReceiver collect input reports. It drains every available report and
        /// passes each to DealReadProtocolData. Exceptions from one report are swallowed so the
        /// loop keeps running. The loop ends only when the receiver stops; if TryOpen fails, the
        /// method returns without listening.
        /// </summary>
        private async Task NotifyUsb()
        {
            ReportDescriptor reportDescriptor = _hidDevice.GetReportDescriptor();
            HidStream hidStream;
            if(_hidDevice.TryOpen(out hidStream))
            {
                // With an infinite read timeout, the receiver waits as long as needed for the next
                // report instead of failing on a quiet device.
                hidStream.ReadTimeout = Timeout.Infinite;

                using (hidStream)
                {
                    byte[] inputReportBuffer =
                        new byte[_hidDevice.GetMaxInputReportLength()];
                    HidDeviceInputReceiver inputReceiver =
                        reportDescriptor.CreateHidDeviceInputReceiver();
                    inputReceiver.Start(hidStream);
                    
                    int nextStatusPrint = Environment.TickCount;
                    while (true)
                    {
                        if (inputReceiver.WaitHandle.WaitOne(Timeout.Infinite))
                        {
                            // The wait handle is also signalled when the receiver stops, so
                            // checking IsRunning here is what ends the loop.
                            if (!inputReceiver.IsRunning)
                            {
                                break;
                            }
                            try
                            {
                                Report report;
                                // The same buffer is reused for every report, so handlers must
                                // take what they need before the next TryRead overwrites it.
                                while (inputReceiver.TryRead(inputReportBuffer, 0, out report))
                                {
                                    var s = BitConverter.ToString(inputReportBuffer).Replace("-", "");
                                    log.Info("Loop120监听到数据:" + s);
                                    try
                                    {
                                        DealReadProtocolData(inputReportBuffer);
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                            catch
                            {
                            }
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Converts pairs of hex characters into bytes: "0A1F" gives 0A 1F. An odd-length string
        /// throws on the last Substring.
        /// </summary>
        private  static byte[] StringToByteArray(string hex)
        {
            int len = hex.Length;
            byte[] resultBytes = new byte[len / 2];
            for (int i = 0; i < len; i += 2)
            {
                resultBytes[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
            }
            return resultBytes;
        }
        
        /// <summary>
        /// Dispatches one input report by its first byte. A report starting with 0x11 holds SSP
        /// frames; each is sent either to DeviceUpgradeController or to the waiting request whose
        /// command plus 0x8000 equals the frame's command. Other reports are split into
        /// ProtocolData packets. Tag1 0x12 marks notices, and Tag1 0x03 marks headset traffic. Any
        /// other Tag1 is a reply, matched to the waiting request with the same Tag1 whose Tag2 plus
        /// 0x8000 equals the reply's Tag2.
        /// </summary>
        private void DealReadProtocolData(byte[] readData)
        {
            byte startByte = readData[0];
            if (0x11 == startByte)
            {
                var sspDataFrames = GetDealReadDataFrame(readData);
                foreach (var sspData in sspDataFrames)
                {
                    var command = sspData.Command;
                    // Frames with these four commands go straight to DeviceUpgradeController and
                    // are never matched against waitingReadList.
                    if (0x8642 == command
                        || 0x4003 == command
                        || 0x0d02 == command
                        || 0x0c80 == command)
                    {
                        DeviceUpgradeController.Instance.HandleOTAMessage(sspData);
                        continue;
                    }

                    TaskProtocolData task = null;
                    lock (lockWaitingRead)
                    foreach (var waitingTask in waitingReadList)
                    {
                        var data = waitingTask.WriteData;
                        byte[] sspData1 = new byte[data.Length - 1];
                        Array.Copy(data, 13, sspData1, 0, data.Length - 13);
                        var sspData2 = DataFrame.FromBytes(sspData1);
                        // Request command 0x0102, for example, is answered by frame command
                        // 0x8102. The request's frame is parsed from byte 13 of its packet, as in
                        // CheckIsExistWaitingWriteData.
                        if (sspData2 !=null && sspData2.Command + 0x8000 == sspData.Command)
                        {
                            task = waitingTask;
                            break;
                        }
                    }

                    if (task != null)
                    {
                        // 强校验
                        if (command - 0x8000 == 0x7004)
                        {
                            byte[] payload = sspData.Payload;
                            // data[0]:1 call,data[0]:2 music,data[1]:累计包数，data[2]包序号 
                            int totalPackage = payload[1];
                            // Frames of command 0xF004 (request 0x7004) come in parts; payload[1]
                            // is the part count and payload[2] the zero-based part number. With a
                            // count of 3, parts 0 and 1 are only added to the task, and part 2
                            // completes the reply, so the task stays in waitingReadList until
                            // then.
                            int packageOrder = payload[2];
                            if (totalPackage != packageOrder + 1)
                            {
                                // 多包数据，继续加入Data
                                task.AddReadData(sspData.ToBytes());
                                continue;
                            }
                        }
                        // The 0x11 head byte is put back in front of the frame, so the handler
                        // receives the same layout as the report.
                        var data = HidDataUtil.ConcatArrays(new byte[] { 0x11 }, sspData.ToBytes());
                        task.OnResponse(data);
                        // Removal from waitingReadList comes before the parked duplicates are
                        // released. A new identical request checked after this point is therefore
                        // sent rather than parked, and none is left waiting without a reply.
                        DeleteWaitReadData(task);
                        // Runs after OnResponse, so the parked duplicates copy whatever the
                        // answered task holds in ReadData at that point.
                        DeleteSameWriteData(task);
                    }
                }
            }
            else
            {
                // One report may carry several packets; GetDealReadProtocolData splits them below,
                // and this first parse only selects the path.
                ProtocolData protocolData = ProtocolData.FromBytes(readData);
                int tag1 = protocolData.Tag1;
                if (0x12 == tag1)
                {
                    // 同步事件，进行分包
                    var protocals = GetDealReadProtocolData(readData);
                    foreach (var protocol in protocals)
                    {
                        DealSyncProtocolData(protocol);
                    }
                }
                else if (0x03 == tag1)
                {
                   
                    var protocals = GetDealReadProtocolData(readData);
                    foreach (var protocol in protocals)
                    {
                        // Headset traffic is not matched against waitingReadList. It needs
                        // Headsetinfo to be set; otherwise the exception ends the handling of this
                        // report in NotifyUsb's catch.
                        var mac = Headsetinfo.Mac;
                        StackResult<IHeadset>  headsetResult = Connector.Instance.GetHeadset(mac);
                        if (headsetResult.Success)
                        {
                            headsetResult.Data.HandleMessage(protocol);
                        }
                    }
                }
                else
                {
                    var protocals = GetDealReadProtocolData(readData);
                    foreach (var protocol in protocals)
                    {
                        // Packets of a multi-package reply bypass matching here; MergeProtocalData
                        // matches the assembled reply once the last package arrives.
                        if (protocol.TotalPackageNumber > 1)
                        {
                            MergeProtocalData(protocol);
                            continue;
                        }
                        
                        TaskProtocolData task = null;
                        lock (lockWaitingRead)
                        foreach (var waitingTask in waitingReadList)
                        {
                            var data = waitingTask.WriteData;
                            var protocolData1 = ProtocolData.FromBytes(data);
                            // Request Tag2 0x0006, for example, is answered by reply Tag2 0x8006
                            // with the same Tag1.
                            if (protocolData1 != null && protocolData1.Tag1 == protocol.Tag1 &&
                                protocolData1.Tag2 + 0x8000 == protocol.Tag2)
                            {
                                task = waitingTask;
                                break;
                            }
                        }
    
                        if (task != null)
                        {
                            // The answer is passed to the task as the single packet's bytes, not
                            // the whole report.
                            task.OnResponse(protocol.ToBytes());
                            DeleteWaitReadData(task);
                            DeleteSameWriteData(task);
                        }
    
                    }
                }
            }
        }

        /// <summary>
        /// Assembles a multi-package reply. Package 1 is stored, and each later package's Value is
        /// appended to it. When the package number equals the total, the merged packet is matched
        /// like a single reply and delivered. With a total of 3, packages 1, 2 and 3 yield one
        /// reply whose Value is the three values joined.
        /// </summary>
        private void MergeProtocalData(ProtocolData protocolData)
        {
            byte packageOrder = protocolData.PackageOrder;
            // Package numbers start at 1. A later package that arrives before any package 1 finds
            // _mergeProtocolData null.
            if (1 == packageOrder)
            {
                _mergeProtocolData = protocolData;
            }
            else
            {
                byte[] value1 = _mergeProtocolData.Value;
                byte[] value2 = protocolData.Value;
                byte[] value = HidDataUtil.ConcatArrays(value1, value2);
                _mergeProtocolData.Value = value;
                // The merged packet keeps the Tag1 and Tag2 of package 1, and those are what the
                // match below uses.
                if (protocolData.TotalPackageNumber == packageOrder)
                {
                    TaskProtocolData task = null;
                    lock (lockWaitingRead)
                    foreach (var waitingTask in waitingReadList)
                    {
                        var data = waitingTask.WriteData;
                        var protocolData1 = ProtocolData.FromBytes(data);
                        if (protocolData1 != null && protocolData1.Tag1 == _mergeProtocolData.Tag1 &&
                            protocolData1.Tag2 + 0x8000 == _mergeProtocolData.Tag2)
                        {
                            task = waitingTask;
                            break;
                        }
                    }
            
                    if (task != null)
                    {
                        task.OnResponse(_mergeProtocolData.ToBytes());
                        DeleteWaitReadData(task);
                        DeleteSameWriteData(task);
                    }
                }
            }
        }

        /// <summary>
        /// Splits an SSP report into DataFrames, starting after the head byte. A frame is its
        /// fourth byte plus 8 bytes long. Another frame is read only if the byte right after a
        /// frame is 0xFF, and that byte starts the next frame. Frames that do not parse are
        /// skipped, and an exception, such as a frame running past the buffer, ends the parse with
        /// the frames found so far.
        /// </summary>
        private List<DataFrame> GetDealReadDataFrame(byte[] readData)
        {
            List<DataFrame> dataFrames = new List<DataFrame>();
            int index = 1;
            var length = readData.Length;
            var headByte = readData[0];
            try
            {
                while (readData.Length > index)
                {
                    // With index 1 and readData[4] = 12, the frame is 20 bytes, occupying indexes
                    // 1–20, and the next candidate starts at 21.
                    byte[] sspData = new byte[readData[index + 3] + 8];
                    Array.Copy(readData, index, sspData, 0, sspData.Length);
                    var dataFrame = DataFrame.FromBytes(sspData);
                    if (dataFrame != null)
                    {
                        dataFrames.Add(dataFrame);
                    }

                    index = index + sspData.Length;
                    if (index >= readData.Length || readData[index] != 0xFF)
                    {
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                
            }

            return dataFrames;
        }

        /// <summary>
        /// Splits a report into ProtocolData packets. Each packet must begin with the two bytes
        /// that read as 0x5AA5 in host byte order. It works on a copy and trims each parsed packet
        /// off the front. Parsing stops at the first missing marker, such as trailing zero padding,
        /// or on an exception such as fewer than two bytes left.
        /// </summary>
        private List<ProtocolData> GetDealReadProtocolData(byte[] readData)
        {
            byte[] currentReadData = new byte[readData.Length];
            Array.Copy(readData, currentReadData, readData.Length);
            var length = currentReadData.Length;
            List<ProtocolData> protocalList = new List<ProtocolData>();
            int startIndex = 1;
            byte startByte = currentReadData[0];
            while(currentReadData.Length != 0)
            {
                try
                {
                    byte[] tag1 = new byte[2] ;
                    Array.Copy(currentReadData, startIndex, tag1, 0, tag1.Length);
                    var tag1Result = BitConverter.ToUInt16(tag1, 0);
                    if (0x5AA5 != tag1Result)
                    {
                        break;
                    }
                    
                    // Later packets start at index 0 of the remainder, so the original head byte
                    // is put back in front. ProtocolData.FromBytes then sees the same layout as
                    // for the first packet.
                    if (startIndex != 1)
                    {
                        byte[] startBytes = new byte[] { startByte };
                        currentReadData = HidDataUtil.ConcatArrays(startBytes, currentReadData);  
                    }

                    startIndex = 1;
                    var readProtocolData = ProtocolData.FromBytes(currentReadData);
                    protocalList.Add(readProtocolData);
                    
                    // 移除分解完的数据
                    var totalLen = readProtocolData.VaildPackageLength;

                    // A packet occupies 8 more bytes than VaildPackageLength after the head byte.
                    // With a length of 10, the first packet spans indexes 1–18 and the remainder
                    // starts at 19.
                    startIndex = startIndex + totalLen + 8;//8为总字节数
                    byte[] remainingBytes = new byte[currentReadData.Length - startIndex];  
                    Array.Copy(currentReadData, startIndex, remainingBytes, 0, remainingBytes.Length);
                    currentReadData = remainingBytes;

                    // Signals that the remainder begins directly with the next marker, which
                    // decides whether the head byte is re-added on the next pass.
                    startIndex = 0;

                }
                catch (Exception e)
                {
                    break;
                }
            }
            return protocalList;
        }

        /// <summary>
        /// Handles unsolicited notices selected by Tag2: 0x01 for the Bluetooth link, 0x02 for the
        /// SPP link, 0x03 for a scanned device and 0x04 for a pairing failure. Other Tag2 values
        /// are ignored.
        /// </summary>
        private void DealSyncProtocolData(ProtocolData protocolData)
        {
            int tag2 = protocolData.Tag2;
            byte[] value = protocolData.Value;
            switch (tag2)
            {
                case 0x01:
                    //设备蓝牙连接状态通知；
                    //value[6]:1:connected 0:disconnected
                    int status = value[6];
                    // Value[0..5] is the MAC and Value[6] the state. The matching pairing entry is
                    // looked up before the state is checked, because only the disconnect branch
                    // uses it.
                    byte[] bluetoothMac = new byte[6];
                    Array.Copy(value, 0, bluetoothMac, 0, bluetoothMac.Length);
                    var item = HistoryPairHeadsets.FirstOrDefault(headset =>
                        (headset.MacByte).SequenceEqual(bluetoothMac));
                    // A connect notice records the MAC and reports pairing success. It starts the
                    // model lookup only while no headset object exists, so a repeated notice does
                    // not create a second one.
                    if (status == 1)
                    {
                        log.Info("Loop120耳机蓝牙连接");
                        IsBluetoothConnected = true;
                        ConnectedHeadsetMacByte = bluetoothMac;
                        OnHeadsetPairingResultEvent(true);
                        if (Headsetinfo == null)
                        {
                            FindConnectedHeadsetModel();
                        }
                    }
                    else
                    {
                        // A disconnect notice clears the entry's connected flag and asks listeners
                        // to refresh. Headsetinfo is left as it is; that happens on the SPP
                        // disconnect notice.
                        IsBluetoothConnected = false;
                        if (item != null)
                        {
                            item.Status = false;
                        }
                        log.Info("Loop120耳机蓝牙断开连接");
                        OnHeadsetPairingResultEvent(false);
                        OnConnectEventEvent(DongleConnectEnum.REFRESH);
                    }

                    break;
                case 0x02:
                    //耳机SPP连接状态通知；
                    int isSPPConnect = value[8];
                    // Value[0..5] is the MAC, Value[6..7] the UUID in host byte order (01 11 gives
                    // 0x1101 on little-endian hosts) and Value[8] the state.
                    byte[] bytes = new byte[6];
                    Array.Copy(value, 0, bytes, 0, bytes.Length);
                    byte[] uuidbytes = new byte[2];
                    Array.Copy(value, 6, uuidbytes, 0, uuidbytes.Length);
                    ushort uuidparse = BitConverter.ToUInt16(uuidbytes, 0);
                    // A disconnect counts only for the UUID chosen in ConnectHeadsetSpp. A connect
                    // notice is accepted for any UUID.
                    if (isSPPConnect == 0 && uuidparse == Uuid)
                    {
                        IsSppConnected = false;
                        log.Info("Loop120耳机SPP断开连接");
                        // The key string is built before the in-place reverse below, so it is in
                        // received byte order.
                        var mac = BitConverter.ToString(bytes).Replace("-", ":");
                        if (!BitConverter.IsLittleEndian)
                        {
                            Array.Reverse(bytes);
                        }

                        // A disconnect stops a running headset upgrade unless the upgrade is in
                        // WAIT_RE_START. In that stage CheckIsOTARestart restores the link once
                        // the SPP connect notice arrives.
                        if (DeviceUpgradeController.Instance.IsHeadsetStartUpgrade &&
                            DeviceUpgradeController.Instance.DeviceUpgradeStage !=
                            DeviceUpgradeStageEnum.WAIT_RE_START)
                        {
                            UpgradeProgressEventParam param = new UpgradeProgressEventParam();
                            param.ErrorCode = UpgradeErrorCode.DONGLE_DISCONNECTED;
                            param.UpgradeProgress = 0;
                            param.ProductName = "";
                            DeviceUpgradeController.Instance.StopHeadsetUpgrade(param);
                        }
                        
                        // Clearing Headsetinfo and removing the headset lets the next connect
                        // notice build a new one through CreateHeadset.
                        if (Headsetinfo != null)
                        {
                            Headsetinfo = null;
                            Connector.Instance.RemoveHeadset(Sn, mac);
                           
                        }

                    }
                    else if (isSPPConnect == 1)
                    {
                        // The headset object is created only if none exists. The upgrade check
                        // runs on every SPP connect, whether or not a headset was just created.
                        IsSppConnected = true;
                        log.Info("Loop120耳机SPP连接UUID:" + uuidparse.ToString());
                        var device = GetHistoryPairHeadset().FirstOrDefault(x => x.MacByte.SequenceEqual(bytes));
                        if (Headsetinfo == null)
                        {
                            log.Info("Headsetinfo is null");
                            CreateHeadset();
                        }

                        CheckIsOTARestart(bytes);
                    }

                    break;
                case 0x03:
                    //扫描到的蓝牙设备通知；
                    HeadsetInfo info = new HeadsetInfo();
                    // Value[0..5] is the MAC, Value[6] the name length and the name follows from
                    // Value[7]. Devices with an empty name are not reported.
                    byte[] btMac = new byte[6];
                    Array.Copy(value, 0, btMac, 0, 6);
                    info.MacByte = btMac;
                    byte[] nameBytes = new byte[value[6]];
                    Array.Copy(value, 7, nameBytes, 0, nameBytes.Length);
                    string headsetName = Encoding.UTF8.GetString(nameBytes);
                    if (!string.IsNullOrEmpty(headsetName))
                    {
                        info.Name = headsetName;
                        OnScanHeadsetEvent(info);
                    }

                    break;
                // Only failure (Value[6] == 1) is reported here; pairing success is reported
                // through the Bluetooth connect notice.
                case 0x04:
                    //配对结果通知；
                    if (value[6] == 0x01)
                    {
                        //failed
                        OnHeadsetPairingResultEvent(false);
                    }

                    break;
            }
        }
        
        /// <summary>
        /// Only acts in the WAIT_RE_START stage. The first await returns control to the listener
        /// thread, so the blocking status checks that follow do not hold up reply handling. It
        /// waits 2 s, then makes up to five rounds of an SPP check on UUID 0x1101 (each blocking up
        /// to 8 s) and, if the link is down, a connect request followed by a 200 ms pause.
        /// </summary>
        private async void CheckIsOTARestart(byte[] macByte)
        {
            var upgradeController = DeviceUpgradeController.Instance;
            log.Info("DeviceUpgradeStage :" + upgradeController.DeviceUpgradeStage.ToString());
            if (DeviceUpgradeStageEnum.WAIT_RE_START == upgradeController.DeviceUpgradeStage)
            {
                await Task.Delay(2000);
                for (int i = 0; i < 5; i++)
                {
                    if (GetHeadsetSppStaus(0x1101))
                    {
                        break;
                    }
                    ConnectHeadsetSsp(macByte,0x1101);
                    await Task.Delay(200);
                }
                // The stage moves to RE_START after the rounds whether or not the link came back.
                upgradeController.DeviceUpgradeStage = DeviceUpgradeStageEnum.RE_START;
            }
        }


        #region OTA
        /// <summary>
        /// Stops the firmware transfer through the HidDfu functions. A disconnect follows only when
        /// the stop returns 0, while the progress and result calls run in either case. Exceptions
        /// are logged, and the finally block releases PinnedArray if it is still allocated.
        /// </summary>
        public void StopUpgrade(UpgradeProgressEventParam param)
        {
            try
            {
                int code = hidDfuStop(40000);
                log.Info("stopCode:" + code.ToString());
                if (code == 0)
                {
                    int disconnectCode = hidDfuDisconnect();
                    log.Info("DisconnectCode:" + disconnectCode.ToString());
                }
                
                hidDfuGetProgress();
                hidDfuGetResult();
                
                if (code == 0)
                {
                    log.Info("Loop120停止升级成功");
                }
                else
                {
                    log.Info("Loop120停止升级失败 code :" + code.ToString());
                }

            }
            catch (Exception e)
            {
                log.Error(e.Message);
            }
            finally
            {
                if (PinnedArray.IsAllocated)
                {
                    PinnedArray.Free();
                }
            }
        }

        /// <summary>
        /// Forwards an upgrade message to the registered headset, if there is one. Failures are
        /// logged and not rethrown.
        /// </summary>
        private void HandleOtaMessage(byte[] data)
         {
             try
             {
                 if (Headsetinfo != null)
                 {
                     StackResult<IHeadset> headsetResult = Connector.Instance.GetHeadset(Headsetinfo.Mac);
                     if (headsetResult.Success && headsetResult.Data != null)
                     {
                         headsetResult.Data.HandleOTAMessage(data);
                     }
                 }
             }
             catch (Exception e)
             {
                 log.Error(e.Message);
             }
        }
        #endregion

        /// <summary>
        /// Wraps the frame with head byte 0x10, logs it and writes it through WriteData, bypassing
        /// writeQueue. It returns null; replies with the four upgrade commands reach
        /// DeviceUpgradeController through DealReadProtocolData.
        /// </summary>
        public override DataFrame SendOTAMessage(DataFrame dataFrame)
        {
            var writeData = HidDataUtil.GetLoop120SspWriteData(0x10,dataFrame);
            log.Info("writeData:" + System.BitConverter.ToString(writeData).Replace("-", ""));
            WriteData(writeData);
            return null;
        }

        public override void SendOTAProgress(UpgradeProgressEventParam upgradeProgressEventParam)
        {
        }

        public void ExitStopUpgrade()
        {
           
        }

        /// <summary>
        /// Releases PinnedArray if it is still allocated, the same step StopUpgrade takes in its
        /// finally block, so a second call does nothing.
        /// </summary>
        public override void FreeGCHandle()
        {
            if (PinnedArray.IsAllocated)
            {
                PinnedArray.Free();
            }
        }
    }
}
