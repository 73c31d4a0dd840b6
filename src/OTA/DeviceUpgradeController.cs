/*
 * Drives firmware upgrades for two device families from one shared singleton. StartUpgrade
 * classifies the device by its runtime type, then either pins the image and hands it to the native
 * HidDfu library for a dongle, or runs a message-driven handshake on a background task for a
 * headset. The headset path is a state machine: the task polls DeviceUpgradeStage while
 * HandleOTAMessage moves it on as reply frames arrive. UpgradeFileData must be set and reply
 * frames routed to HandleOTAMessage before and during an upgrade. Outcomes and progress reach
 * callers only through UpgradeProgressEvent.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Lordario.Protocal.Config;
using Lordario.Protocal.Dongle;
using Lordario.Protocal.Entities;
using Lordario.Protocal.Headset;
using Lordario.Protocal.Interface;
using Lordario.Protocal.Manager;
using Lordario.Protocal.Utils;

namespace Lordario.Protocal.OTA
{
    public class DeviceUpgradeController
    {
        /// <summary>
        /// Set by SetDeviceType on each StartUpgrade call and read again later by the headset task
        /// to decide whether the SPP link is also dropped.
        /// </summary>
        public DeviceTypeEnum DeviceType;
        /// <summary>
        /// Shared between the headset upgrade task, which polls it and writes request stages, and
        /// HandleOTAMessage, which writes confirmation stages from incoming frames.
        /// </summary>
        public DeviceUpgradeStageEnum DeviceUpgradeStage;

        /// <summary>
        /// The firmware image used by both paths: pinned and passed to HidDfu for dongles, hashed
        /// and sent in chunks for headsets. It must be assigned before StartUpgrade.
        /// </summary>
        public byte[] UpgradeFileData;
        /// <summary>
        /// Holds the last 4 bytes of the image's MD5 hash, which are sent in the sync and validity
        /// requests.
        /// </summary>
        public byte[] FileMd5Byte;
        /// <summary>
        /// One stopwatch reused for every headset stage; each wait loop restarts it so every stage
        /// gets its own window.
        /// </summary>
        public Stopwatch Stopwatch;


        public bool IsDongleStartUpgrade = false; //当前是否处于升级中

        public bool IsDongleDisConnected = false; //设备是否已断开升级连接 true表示已断开升级，false表示未断开升级

        //耳机
        public bool IsHeadsetStartUpgrade = false; //当前是否处于升级中

        /// <summary>
        /// Replaced with a new V2 or V3 protocol object each time RunInitialUpgradeSequence runs,
        /// so it is valid only after a headset upgrade has started.
        /// </summary>
        public IOTAProtocolService OTAService;

        public event EventHandler<UpgradeProgressEventParam> UpgradeProgressEvent;

        /// <summary>
        /// 升级进度事件
        /// </summary>
        /// <param name="code"></param>
        /// <param name="progress"></param>
        private void PublisUpgradeProgress(UpgradeErrorCode code, int progress, string productName)
        {
            // Builds a fresh event argument for each report; when no handler is subscribed, the
            // null-conditional invoke makes the report a no-op.
            var e = new UpgradeProgressEventParam();
            e.ErrorCode = code;
            e.UpgradeProgress = progress;
            e.ProductName = productName;
            UpgradeProgressEvent?.Invoke(this, e);
        }

        /// <summary>
        /// Eagerly created single instance with a private constructor, so all upgrade flags, stage
        /// and buffers are shared by every caller.
        /// </summary>
        private static readonly DeviceUpgradeController instance = new DeviceUpgradeController();

        private DeviceUpgradeController()
        {
        }

        public static DeviceUpgradeController Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// Returns false only for a null or unrecognised device; otherwise it returns true as soon
        /// as the upgrade is launched, and success or failure arrives later through
        /// UpgradeProgressEvent.
        /// </summary>
        public bool StartUpgrade(IDevice device, IDongle dongle)
        {
            var result = true;
            if (device == null)
            {
                return false;
            }

            SetDeviceType(device);

            if (DeviceType == DeviceTypeEnum.UNKNOWN)
            {
                return false;
            }

            // 升级dongle
            if (DeviceType == DeviceTypeEnum.LOOP110 || DeviceType == DeviceTypeEnum.LOOP120)
            {
                // For dongle types the device itself is the dongle, and the separate dongle
                // argument is not used on this path.
                var dongleLocal = device as IDongle;
                UpgradeDongle(dongleLocal);
            }

            //升级耳机
            if (DeviceType == DeviceTypeEnum.VA || DeviceType == DeviceTypeEnum.HC || DeviceType == DeviceTypeEnum.HSD)
            {
                var headset = device as IHeadset;
                // For a headset, the dongle argument is what the background task later uses to
                // leave OTA mode.
                UpgradeDeviceByte = headset.MacByte;
                UpgradeHeadset(headset, dongle);
                // The headset task's wait loops run only while this flag is true; it is raised
                // right after the task is queued, and the task's first check of it comes after the
                // 2 s sleeps in RunInitialUpgradeSequence.
                IsHeadsetStartUpgrade = true;
            }

            return result;
        }

        /// <summary>
        /// Checks concrete classes in a fixed order and stops at the first match; any other class
        /// maps to UNKNOWN, which StartUpgrade rejects.
        /// </summary>
        private void SetDeviceType(IDevice device)
        {
            if (device is Loop110)
            {
                DeviceType = DeviceTypeEnum.LOOP110;
                return;
            }

            if (device is Loop120)
            {
                DeviceType = DeviceTypeEnum.LOOP120;
                return;
            }

            if (device is OpenMeet)
            {
                DeviceType = DeviceTypeEnum.VA;
                return;
            }


            if (device is OpenComm2HC)
            {
                DeviceType = DeviceTypeEnum.HC;
                return;
            }

            if (device is OpenComm2HSD)
            {
                DeviceType = DeviceTypeEnum.HSD;
                return;
            }

            DeviceType = DeviceTypeEnum.UNKNOWN;
        }

        private readonly ProtocalLogger log = ProtocalLogger.Instance;

       

        #region OTA升级Dongle

        /// <summary>
        /// MAC bytes of the headset being upgraded; only the headset path assigns it.
        /// </summary>
        public byte[] UpgradeDeviceByte = null; //升级设备的mac


        /// <summary>
        /// Pins UpgradeFileData so that its address stays fixed while the native DFU library reads
        /// the image; it must be freed exactly once per allocation.
        /// </summary>
        public System.Runtime.InteropServices.GCHandle GCHandle;



        /// <summary>
        /// 升级Dongle
        /// </summary>
        /// <param name="dongle"></param>
        [HandleProcessCorruptedStateExceptions]
        private async void UpgradeDongle(IDongle dongle)
        {
            // Records whether HidDfu accepted the image; the finally block uses it to decide who
            // owns the pinned handle.
            bool isTransferAccepted = false;
            try
            {               
                // The dongle's presence is checked again before each native step, so that a device
                // unplugged mid-setup is reported as DONGLE_DISCONNECTED rather than as a generic
                // failure.
                if (!isExistDongle(dongle.Sn))
                {
                    PublisUpgradeProgress(UpgradeErrorCode.DONGLE_DISCONNECTED, 0, dongle.ProductName);
                    return;
                }

                //HID_DFU_Connect 参数：vid：0x3511；pid：设备升级的pid；endpoint：1
                var connectCode = HidDfu.hidDfuConnect(13585, dongle.ProductId, 1, 0xff00);
                // A failed connect ends the attempt; an event is published only if the dongle has
                // vanished after the 2 s wait, otherwise the method returns without reporting.
                if (connectCode != 0)
                {
                    await Task.Delay(2000);
                    HidDfu.hidDfuDisconnect();

                    if (!isExistDongle(dongle.Sn))
                    {
                        PublisUpgradeProgress(UpgradeErrorCode.DONGLE_DISCONNECTED, 0, dongle.ProductName);
                    }
                    return;
                }
                // Pinned before the presence check below, so an early return there still leaves
                // the handle to the finally block, which frees it.
                GCHandle = System.Runtime.InteropServices.GCHandle.Alloc(UpgradeFileData, System.Runtime.InteropServices.GCHandleType.Pinned);

                IntPtr IntPtr = GCHandle.AddrOfPinnedObject();
                if (!isExistDongle(dongle.Sn))
                {
                    PublisUpgradeProgress(UpgradeErrorCode.DONGLE_DISCONNECTED, 0, dongle.ProductName);
                    return;
                }

                // A return value of 0 means the library took the image and is now running the
                // upgrade itself; progress is then read by polling.
                int errorCode = HidDfu.hidDfuUpgradeFileByte(IntPtr, UpgradeFileData.Length);

                if (errorCode == 0)
                {
                    isTransferAccepted = true;
                    IsDongleStartUpgrade = true;

                    //检测dongle升级进度
                    MonitorUpgradeProgress(dongle);
                }
                else
                {
                    // On rejection, the DFU session is stopped and closed before the dongle's
                    // presence is checked after a 2 s wait.
                    HidDfu.hidDfuStop(40000);
                    HidDfu.hidDfuDisconnect();
                    await Task.Delay(2000);
                    if (!isExistDongle(dongle.Sn))
                    {
                        PublisUpgradeProgress(UpgradeErrorCode.DONGLE_DISCONNECTED, 0, dongle.ProductName);
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and reported only as a disconnect when the dongle is gone;
                // otherwise no event is published.
                log.Error(ex.Message);
                await Task.Delay(2000);
                if (!isExistDongle(dongle.Sn))
                {
                    PublisUpgradeProgress(UpgradeErrorCode.DONGLE_DISCONNECTED, 0, dongle.ProductName);
                }
            }
            finally
            {
                //确保正常释放内存: an accepted transfer keeps the image pinned while the DFU
                //library reads it; MonitorUpgradeProgress or StopUpgradeDongle frees it then.
                if (GCHandle.IsAllocated && !isTransferAccepted)
                {
                    GCHandle.Free();
                }
            }
        }

        /// <summary>
        /// Returns true only when Connector's lookup succeeds and actually returns a dongle.
        /// </summary>
        private bool isExistDongle(string sn)
        {
            var stackResult = Connector.Instance.GetDongle(sn);

            if (stackResult.Success && stackResult.Data != null)
            {
                return true;
            }

            return false;
        }

        private void MonitorUpgradeProgress(IDongle dongle)
        {
            // The 60 s stall limit is measured from this moment, so a 0 reading at any point after
            // 60 s of monitoring stops the upgrade.
            var dt = DateTime.Now;
            // Runs on the thread pool and polls once per second until IsDongleStartUpgrade is
            // cleared, either here or by StopUpgradeDongle.
            Task.Run(async () =>
            {
                IsDongleDisConnected = false;

                double progress = 1; //升级开始 进度从 1 开始
                // The increment used once the library reports 95: 70/98 is about 0.714, which
                // rounds to 0.7 per second.
                double result = 70d / 98d;
                double roundedResult = Math.Round(result, 1);
                //轮询获取升级进度
                while (IsDongleStartUpgrade)
                {
                    byte dfuProgress = HidDfu.hidDfuGetProgress();
                    log.Info("dfuProgress:" + dfuProgress.ToString());

                    //如果60秒没有取到进度，认为dfu没进度，停止升级
                    var receiveTime = (int)(DateTime.Now - dt).TotalSeconds;
                    if (dfuProgress == 0 && receiveTime > 60)
                    {
                        StopUpgradeDongle();
                        PublisUpgradeProgress(UpgradeErrorCode.FAILED, 0, dongle.ProductName);
                        break;
                    }

                    //dfu升级进度是0到100
                    if (dfuProgress == 100)
                    {
                        // Cleared first so that the loop cannot poll again after the final result
                        // is read.
                        IsDongleStartUpgrade = false;

                        int result1 = HidDfu.hidDfuGetResult();
                        log.Info("dongle-result：:" + result1.ToString());
                        var disconnectCode = HidDfu.hidDfuDisconnect();
                        log.Info("DisconnectCode:" + disconnectCode.ToString());
                        //清理缓存内存
                        if (GCHandle.IsAllocated)
                        {
                            GCHandle.Free();
                        }

                        // A result of 0 publishes SUCCESS and asks the dongle for its new version;
                        // -12 is reported as DONGLE_DISCONNECTED; any other value is reported as
                        // FAILED.
                        if (result1 == 0)
                        {
                            PublisUpgradeProgress(UpgradeErrorCode.SUCCESS, 100, dongle.ProductName);
                            dongle.GetVersion();
                        }
                        else if (result1 == -12)
                        {
                            PublisUpgradeProgress(UpgradeErrorCode.DONGLE_DISCONNECTED, 0, dongle.ProductName);
                        }
                        else
                        {
                            PublisUpgradeProgress(UpgradeErrorCode.FAILED, 0, dongle.ProductName);
                        }

                        break;
                    }

                    // Maps library progress in the range 3–94 onto 11–57. For example, a reading
                    // of 50 gives floor(25)+10 = 35. Readings of 1, 2 and 96–99 publish nothing.
                    if (95 > dfuProgress && dfuProgress > 2)
                    {
                        progress = Math.Floor((double)dfuProgress / 2) + 10;
                        PublisUpgradeProgress(UpgradeErrorCode.IN_PROGRESS, (int)progress, dongle.ProductName);
                    }
                    else if (dfuProgress == 0)
                    {
                        // While the library still reports 0, the shown value climbs by 1 each
                        // second from 1 and then holds at 11: once it exceeds 10, it is reset to
                        // 10 and incremented back to 11.
                        PublisUpgradeProgress(UpgradeErrorCode.IN_PROGRESS, (int)progress, dongle.ProductName);

                        if (progress > 10)
                        {
                            progress = 10;
                        }

                        progress = progress + 1;
                    }
                    else if (dfuProgress == 95)
                    {
                        // At 95, the value climbs by 0.7 per second from wherever it stood, for
                        // example 57 after a reading of 94, and is capped at 99 so that 100 is
                        // published only on completion.
                        PublisUpgradeProgress(UpgradeErrorCode.IN_PROGRESS, (int)progress, dongle.ProductName);

                        progress = progress + roundedResult;
                        //进度不超过99
                        if (progress > 99)
                        {
                            progress = 99;
                        }
                    }

                    await Task.Delay(1000);
                }
            });
        }

        /// <summary>
        /// 停止升级dongle
        /// </summary>
        public void StopUpgradeDongle()
        {
            // Makes repeat calls harmless; the flag is cleared before any native call so that the
            // monitor loop exits on its next iteration.
            if (!IsDongleStartUpgrade)
            {
                return;
            }

            try
            {
                IsDongleStartUpgrade = false;
                var code = HidDfu.hidDfuStop(40000);
                log.Info("stopCode:" + code.ToString());
                if (code == 0)
                {
                    // The session is disconnected only when the stop call returned 0.
                    int disconnectCode = HidDfu.hidDfuDisconnect();
                    
                    log.Info("DisconnectCode:" + disconnectCode.ToString());
                }

                // Both values are read and discarded after stopping.
                HidDfu.hidDfuGetProgress();
                HidDfu.hidDfuGetResult();
                if (code == 0)
                {
                    log.Info("dongle停止升级成功");
                }
                else
                {
                    log.Info("dongle停止升级失败 code :" + code.ToString());
                }
            }
            catch (Exception e)
            {
                log.Error(e.Message);
            }
            finally
            {
                //清理缓存内存
                if (GCHandle.IsAllocated)
                {
                    GCHandle.Free();
                }
            }
        }

        #endregion

       

        #region 升级耳机

        /// <summary>
        /// Written by HandleOTAMessage from the headset's data request and passed to UpgradeData;
        /// the same applies to UpgradeByteLength below.
        /// </summary>
        public int Offset = 0;

        public int UpgradeByteLength = 0;

        /// <summary>
        /// Window for each headset handshake stage and for the transfer loop as a whole.
        /// </summary>
        private static readonly int MaxTimeoutSecond = 60; //升级等待超时时间 s

        /// <summary>
        /// Checked only after the transfer loop exits; see the worked case there.
        /// </summary>
        private static readonly int MaxUpgradeDataTimeoutSecond = 10; //升级数据等待超时时间 s

        /// <summary>
        /// 升级耳机
        /// </summary>
        /// <param name="headset"></param>
        private void UpgradeHeadset(IHeadset headset, IDongle dongle)
        {
            log.Info("耳机升级");

            // Runs on the thread pool; the wait loops poll DeviceUpgradeStage without yielding,
            // except in the loops that await Task.Delay.
            Task.Run(async () =>
            {
                FileMd5Byte = new byte[4];
                using (MD5 md5 = MD5.Create())
                {
                    byte[] md5ByteResult = md5.ComputeHash(UpgradeFileData);
                    // Copies bytes 12–15 of the 16-byte MD5 digest, the hash's last 4 bytes.
                    Array.Copy(md5ByteResult, 12, FileMd5Byte, 0, FileMd5Byte.Length);
                }

                //启动升级
                RunInitialUpgradeSequence(headset);
                {
                    ////开始准备阶段，发送md5 OpCode.UPGRADE_SYNC_REQ
                    OTAService.UpgradeSyncReq(FileMd5Byte);
                    DeviceUpgradeStage = DeviceUpgradeStageEnum.SYNC_REQ;
                    Stopwatch = Stopwatch.StartNew();
                    //60s超时，等待返回0D 二次握手
                    while (Stopwatch.Elapsed.TotalSeconds < MaxTimeoutSecond && IsHeadsetStartUpgrade)
                    {
                        // HandleOTAMessage sets SYNC_CFM when the headset answers with result code
                        // 20.
                        if (DeviceUpgradeStage == DeviceUpgradeStageEnum.SYNC_CFM)
                        {
                            OTAService.UpgradeStartReq();
                            DeviceUpgradeStage = DeviceUpgradeStageEnum.START_REQ;
                            break;
                        }
                    }
                    // 准备阶段正常通过 SYNC_CFM  START_CFM   START_DATA_REQ
                    if (DeviceUpgradeStage != DeviceUpgradeStageEnum.START_REQ && IsHeadsetStartUpgrade)
                    {
                        //准备阶段启动超时，退出
                        PublisUpgradeProgress(UpgradeErrorCode.PREPARATION_TIMEOUT, 2, headset.Name);
                        StopHeadsetUpgrade(null);
                        Stopwatch.Stop();
                        return;
                    }
                    Stopwatch.Restart();
                    while (Stopwatch.Elapsed.TotalSeconds < MaxTimeoutSecond && IsHeadsetStartUpgrade)
                    {
                        // START_CFM comes from result code 2.
                        if (DeviceUpgradeStage == DeviceUpgradeStageEnum.START_CFM)
                        {
                            OTAService.UpgradeStartDataReq();
                            DeviceUpgradeStage = DeviceUpgradeStageEnum.START_DATA_REQ;
                            break;
                        }
                    }
                    // 准备阶段正常通过 SYNC_CFM  START_CFM   START_DATA_REQ
                    if (DeviceUpgradeStage != DeviceUpgradeStageEnum.START_DATA_REQ && IsHeadsetStartUpgrade)
                    {
                        //准备阶段启动超时，退出
                        PublisUpgradeProgress(UpgradeErrorCode.PREPARATION_TIMEOUT, 2, headset.Name);
                        StopHeadsetUpgrade(null);
                        Stopwatch.Stop();
                        log.Error("准备阶段超时");
                        return;
                    }

                    // If the headset is gone after the handshake, the upgrade stops and reports
                    // DONGLE_DISCONNECTED.
                    var headsetLocal = Connector.Instance.GetHeadset(headset.Mac);

                    //已断开连接到耳机升级不会继续
                    if (!headsetLocal.Success || headsetLocal.Data == null)
                    {
                        StopHeadsetUpgrade(new UpgradeProgressEventParam(UpgradeErrorCode.DONGLE_DISCONNECTED, 0, headset.Name));
                        return;
                    }

                    if (IsHeadsetStartUpgrade)
                    {
                        PublisUpgradeProgress(UpgradeErrorCode.IN_PROGRESS, 2, headset.Name);
                    }

                    Stopwatch.Restart();
                    int i = MaxTimeoutSecond; //传输超时时间60s
                    // The stopwatch restarts after every chunk sent, so the 60 s limit applies to
                    // the gap between data requests rather than to the whole transfer.
                    while (Stopwatch.Elapsed.TotalSeconds < i && IsHeadsetStartUpgrade)
                    {
                        // Result code 3 sets DATA_BYTES_REQ along with the requested length and
                        // offset. Moving to UPGRADE_DATA first ensures that each request is served
                        // once.
                        if (DeviceUpgradeStage == DeviceUpgradeStageEnum.DATA_BYTES_REQ)
                        {
                            DeviceUpgradeStage = DeviceUpgradeStageEnum.UPGRADE_DATA;

                            var response = OTAService.UpgradeData(UpgradeFileData, UpgradeByteLength, Offset, UpgradeProgressEvent);

                            //准备阶段通过，重置准备阶段超时时间窗，开始传输阶段超时倒计时
                            Stopwatch.Restart();

                            // A true response ends the transfer loop; a false one waits for the
                            // next data request.
                            if (response)
                            {
                                break;
                            }
                        }
                    }

                    //等包超时
                    if (Stopwatch.Elapsed.TotalSeconds >= MaxUpgradeDataTimeoutSecond && IsHeadsetStartUpgrade)
                    {
                        log.Error("传输阶段超时");
                        PublisUpgradeProgress(UpgradeErrorCode.TRANSMISSION_TIMEOUT, 2, headset.Name);
                        StopHeadsetUpgrade(null);
                        Stopwatch.Stop();
                        return;
                    }

                    #region  传输完成
                    Stopwatch.Restart();

                    //发送 OTA_UPGRADE_IS_CSR_VALID_DONE_REQ,59-03
                    OTAService.UpgradeIsCsrValidDoneReq(FileMd5Byte);
                    while (Stopwatch.Elapsed.TotalSeconds < MaxTimeoutSecond && IsHeadsetStartUpgrade)
                    {
                        // COMMIT_IND comes from result code 18, or from 11 outside WAIT_RE_START.
                        if (DeviceUpgradeStage == DeviceUpgradeStageEnum.COMMIT_IND)
                        {
                            OTAService.UpgradeTransferCompleteRes();
                            DeviceUpgradeStage = DeviceUpgradeStageEnum.TRANSFER_COMPLETE_RES;
                            break;
                        }

                        await Task.Delay(1000);

                        // Only the V3 protocol repeats the validity request, once per second,
                        // until COMMIT_IND arrives or the window ends.
                        if (OTAService is OTAProtocolSppV3)
                        {
                            OTAService.UpgradeIsCsrValidDoneReq(FileMd5Byte);
                        }
                    }

                    // The 99 report is published whether the wait above ended on COMMIT_IND or on
                    // its 60 s limit.
                    if (IsHeadsetStartUpgrade)
                    {
                        //进度达到99%提示用户不能断电
                        PublisUpgradeProgress(UpgradeErrorCode.IN_PROGRESS, 99, headset.Name);
                    }
                    else
                    {
                        // Reached when the upgrade was stopped elsewhere. The dongle leaves OTA
                        // mode, and VA and HC headsets also have their SPP link dropped.
                        dongle.ExitOTAMode(headset.MacByte);
                        if (DeviceType == DeviceTypeEnum.VA || DeviceType == DeviceTypeEnum.HC)
                        {
                            dongle.DisConnectHeadsetSpp(headset.MacByte, 0x1101);
                        }

                        log.Info("退出升级");
                        return;
                    }

                    #endregion

                    // HandleOTAMessage ignores result code 11 while in this stage, so only another
                    // recognised code ends the wait early.
                    DeviceUpgradeStage = DeviceUpgradeStageEnum.WAIT_RE_START;
                    log.Info("等待重启中");
                    Stopwatch.Restart();
                    while (Stopwatch.Elapsed.TotalSeconds < MaxTimeoutSecond &&
                           DeviceUpgradeStage == DeviceUpgradeStageEnum.WAIT_RE_START && IsHeadsetStartUpgrade)
                    {
                        await Task.Delay(1000);
                    }

                    if (DeviceUpgradeStage == DeviceUpgradeStageEnum.WAIT_RE_START && IsHeadsetStartUpgrade)
                    {
                        //重启阶段超时，退出
                        PublisUpgradeProgress(UpgradeErrorCode.RESTART_TIMEOUT, 99, headset.Name);
                        StopHeadsetUpgrade(null);
                        Stopwatch.Stop();
                        log.Error("重启阶段超时");
                        return;
                    }

                    Stopwatch.Restart();
                    // A new protocol object is created and connected again before the second sync,
                    // which is sent with the same hash.
                    RunInitialUpgradeSequence(headset);

                    //再次发送md5 5D
                    OTAService.UpgradeSyncReq(FileMd5Byte);
                    DeviceUpgradeStage = DeviceUpgradeStageEnum.SYNC_REQ;
                    //60s超时，等待返回0D
                    while (Stopwatch.Elapsed.TotalSeconds < MaxTimeoutSecond && IsHeadsetStartUpgrade)
                    {
                        // Unlike the first handshake, a missed stage in this second round does not
                        // stop the sequence; the next wait simply starts its own 60 s window.
                        if (DeviceUpgradeStage == DeviceUpgradeStageEnum.SYNC_CFM)
                        {
                            OTAService.UpgradeStartReq();
                            DeviceUpgradeStage = DeviceUpgradeStageEnum.START_REQ;
                            break;
                        }
                    }

                    Stopwatch.Restart();
                    while (Stopwatch.Elapsed.TotalSeconds < MaxTimeoutSecond && IsHeadsetStartUpgrade)
                    {
                        if (DeviceUpgradeStage == DeviceUpgradeStageEnum.START_CFM)
                        {
                            //直接发送 17,确认进度
                            OTAService.UpgradeInProgressRes();
                            // After the restart, START_CFM is answered with an in-progress
                            // response instead of a data start request.
                            DeviceUpgradeStage = DeviceUpgradeStageEnum.IN_PROGRESS_RES;
                            break;
                        }
                    }

                    Stopwatch.Restart();
                    while (Stopwatch.Elapsed.TotalSeconds < MaxTimeoutSecond && IsHeadsetStartUpgrade)
                    {
                        // COMMIT_REQ comes from result code 15.
                        if (DeviceUpgradeStage == DeviceUpgradeStageEnum.COMMIT_REQ)
                        {
                            OTAService.UpgradeCommitCfm();
                            DeviceUpgradeStage = DeviceUpgradeStageEnum.COMMIT_CFM;
                            break;
                        }
                    }

                    Stopwatch.Restart();
                    while (Stopwatch.Elapsed.TotalSeconds < MaxTimeoutSecond && IsHeadsetStartUpgrade)
                    {
                        if (DeviceUpgradeStage == DeviceUpgradeStageEnum.COMMIT_IND)
                        {
                            log.Info("升级成功");
                            OTAService.Unregister();
                            OTAService.UpgradeDisconnect();
                            PublisUpgradeProgress(UpgradeErrorCode.SUCCESS, 100, headset.Name); //升级成功 将进度成功改为100%；
                            // The stage is already COMMIT_IND here, so the check below does not
                            // report a timeout.
                            DeviceUpgradeStage = DeviceUpgradeStageEnum.COMMIT_IND;
                            break;
                        }
                    }

                    // This cleanup runs whether or not COMMIT_IND arrived in time; if it did not,
                    // RESTART_TIMEOUT is published first.
                    if (DeviceUpgradeStage != DeviceUpgradeStageEnum.COMMIT_IND && IsHeadsetStartUpgrade)
                    {
                        PublisUpgradeProgress(UpgradeErrorCode.RESTART_TIMEOUT, 99, headset.Name);
                    }
                    Stopwatch.Stop();
                    dongle.ExitOTAMode(headset.MacByte);
                    if (DeviceType == DeviceTypeEnum.VA || DeviceType == DeviceTypeEnum.HC)
                    {
                        dongle.DisConnectHeadsetSpp(headset.MacByte, 0x1101);
                    }

                    // Cleared only at the very end, so a later StopHeadsetUpgrade call during
                    // cleanup would still abort the protocol object.
                    IsHeadsetStartUpgrade = false;
                }
            });
        }

        /// <summary>
        /// 停止升级
        /// </summary>
        /// <param name="param">是否触发发布更新事件，不传为不触发</param>
        public void StopHeadsetUpgrade(UpgradeProgressEventParam param)
        {
            // Returns early once the flag is cleared, so the timeout branches, case 17 and
            // external callers can all call this without repeating the abort.
            if (IsHeadsetStartUpgrade == false)
            {
                return;
            }

            // Cleared before the protocol calls so that every wait loop in the upgrade task exits
            // at its next check.
            IsHeadsetStartUpgrade = false;
            OTAService.Abort();
            OTAService.Unregister();
            OTAService.UpgradeDisconnect();

            // A null argument stops the upgrade without publishing anything, which the timeout
            // branches rely on because they publish their own code beforehand.
            if (param != null)
            {
                PublisUpgradeProgress(param.ErrorCode, param.UpgradeProgress, param.ProductName);
            }
        }

      

        /// <summary>
        /// Chooses the protocol by device type: VA uses V3 and first sets the transport version and
        /// reads the transport length; every other type uses V2.
        /// </summary>
        private void RunInitialUpgradeSequence(IHeadset headset)
        {
            if (DeviceType == DeviceTypeEnum.VA)
            {
                OTAService = new OTAProtocolSppV3();
                OTAService.SetProxy(headset.Proxy);
                OTAService.SetTransportVersion();
                OTAService.GetTransportLength();
            }
            else
            {
                OTAService = new OTAProtocolSppV2();
                OTAService.SetProxy(headset.Proxy);
            }

            OTAService.RegistrationNotice();
            // Thread.Sleep blocks the calling pool thread, giving two fixed 2 s pauses after
            // registration and after connecting.
            Thread.Sleep(2000);
            OTAService.UpgradeConnect();
            Thread.Sleep(2000);
        }

        #endregion

        #region 处理升级升级数据

        public void HandleOTAMessage(DataFrame dataFrame)
        {
            var command = dataFrame.Command;
            var buffer = dataFrame.Payload;
            int result;
            // The result code sits at byte 0 for one command and at byte 1 for the other; any
            // other command is ignored and leaves the stage unchanged.
            if (3200 == command)
            {
                result = buffer[0];
            }
            else if (16387 == command)
            {
                result = buffer[1];
            }
            else
            {
                return;
            }

            switch (result)
            {
                case 20:
                    DeviceUpgradeStage = DeviceUpgradeStageEnum.SYNC_CFM;
                    break;
                case 2:
                    DeviceUpgradeStage = DeviceUpgradeStageEnum.START_CFM;
                    break;
                case 3:

                    // Reads the last 8 payload bytes as two big-endian 32-bit values: length comes
                    // first, then offset. For example, a payload ending in 00 00 01 00 00 00 00 40
                    // gives length 256 and offset 64. The payload needs at least 8 bytes, or
                    // Substring throws ArgumentOutOfRangeException.
                    var hex = BitConverter.ToString(buffer).Replace("-", "");
                    var hexOffset = hex.Substring(hex.Length - 8, 8);
                    var hexLength = hex.Substring(hex.Length - 16, 8);
                    var offset = Convert.ToInt32(hexOffset, 16);
                    var length = Convert.ToInt32(hexLength, 16);
                    if (offset != 0)
                    {
                        log.Info("offset: " + offset);
                    }

                    UpgradeByteLength = length;
                    Offset = offset;
                    log.Info("UPGRADE_DATA_BYTES_REQ：" + length.ToString());
                    DeviceUpgradeStage = DeviceUpgradeStageEnum.DATA_BYTES_REQ;
                    break;
                case 17:
                    log.Error("UPGRADE_ERROR");
                    DeviceUpgradeStage = DeviceUpgradeStageEnum.ERROR;
                    // The upgrade is stopped without an event of its own; FAILED is then published
                    // with progress 100 and an empty product name.
                    StopHeadsetUpgrade(null);
                    PublisUpgradeProgress(UpgradeErrorCode.FAILED, 100, string.Empty);
                    break;
                case 15:

                    //所有数据都发完后，耳机回复这个，需回复UPGRADE_COMMIT_CFM
                    DeviceUpgradeStage = DeviceUpgradeStageEnum.COMMIT_REQ;
                    break;
                case 11:
                    // This keeps the commit indication sent before the reboot from ending the
                    // restart wait early.
                    if (DeviceUpgradeStage != DeviceUpgradeStageEnum.WAIT_RE_START)
                    {
                        DeviceUpgradeStage = DeviceUpgradeStageEnum.COMMIT_IND;
                    }
                    break;
                case 18:
                    // Result code 18 sets COMMIT_IND in any stage, including WAIT_RE_START.
                    DeviceUpgradeStage = DeviceUpgradeStageEnum.COMMIT_IND;
                    break;
            }
        }

        #endregion

    }
}
