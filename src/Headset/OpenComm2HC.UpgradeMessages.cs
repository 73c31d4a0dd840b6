/*
 * Drives the headset side of an OTA firmware upgrade by reacting to upgrade replies and sending
 * the next request in the exchange. HandleOTAMessage drops the first byte of each message, parses
 * the rest as a DataFrame, and dispatches vendor 0x0A, command 0x4003 frames on the opcode in
 * payload byte 1. The flow runs from sync confirm to start request, then from start confirm to
 * data exchange, data-bytes requests into TransportData, transfer complete, commit, and the
 * completion indication. The Proxy flags IsOTAStart and IsOTAReStart are shared state: they choose
 * branches and gate teardown. StopUpgrade and the completion path both clear the flags and
 * unregister, disconnect and leave OTA mode.
 */
using Lordario.Protocal.Config;
using Lordario.Protocal.Entities;
using Lordario.Protocal.Interface;
using Lordario.Protocal.Utils;
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Lordario.Protocal.Headset
{
    public partial class OpenComm2HC : IHeadset
    {
        

        private ProtocalLogger log = ProtocalLogger.Instance;
        private byte[] _md5Byte = new byte[4];


        private int maxTranportDataSize = 230;

        /// <summary>
        /// Created unsignaled, so the first wait on it blocks until something calls Set.
        /// </summary>
        private AutoResetEvent transportDataEvent = new AutoResetEvent(false);


        public override void HandleOTAMessage(byte[] message)
        {
            // A one-byte message passes this check and is parsed as an empty frame.
            if (message == null || message.Length < 1)
                return;
            string hexStr = BitConverter.ToString(message).Replace("-", "").ToUpper();
            // Byte 0 is skipped, so a 10-byte message yields a 9-byte frame.
            byte[] frameBytes = new byte[message.Length - 1];
            Array.Copy(message, 1, frameBytes, 0, frameBytes.Length);
            DataFrame dataFrame = DataFrame.FromBytes(frameBytes);
            if (dataFrame == null)
                return;
            ushort vendor_id = dataFrame.VenderId;
            ushort command = dataFrame.Command;
            byte[] payload = dataFrame.Payload;
            // Frames from any other vendor or command, or with fewer than two payload bytes, are
            // ignored.
            if (vendor_id == 0x0A && command == 0x4003 && payload != null && payload.Length >= 2)
            {
                int opCode = payload[1];
                switch (opCode)
                {
                    case 0x02:
                        log.Info("UPGRADE_START_CFM：" + hexStr);
                        currentIndex = 0;
                        // After a transfer-complete indication or ReStartUpgrade has set the flag,
                        // the start confirm is answered with the in-progress response instead of
                        // starting data.
                        if (Proxy.IsOTAReStart)
                        {
                            OTAUpgradeInProgressRes();
                        }
                        else
                        {
                            OTAUpgradeStartDataReq();
                        }

                        break;
                    case 0x03:
                        if (payload.Length < 8)
                        {
                            log.Error("UPGRADE_DATA_BYTES_REQ：" + hexStr);
                            break;
                        }
                        // The payload is read from its end as big-endian hex, whatever its length.
                        // If it ends 00 00 00 80 00 00 00 00, the last four bytes give offset 0
                        // and the four before them give length 128.
                        string dataLenstr = BitConverter.ToString(payload).Replace("-", "");
                        string md5Part1 = dataLenstr.Substring(dataLenstr.Length - 8, 8);
                        string md5Part2 = dataLenstr.Substring(dataLenstr.Length - 16, 8);
                        int offsetValue = Convert.ToInt32(md5Part1, 16);
                        int dataLength = Convert.ToInt32(md5Part2, 16);
                        // Base-16 parsing wraps values with the top bit set to negative numbers,
                        // for example FFFFFFFF becomes -1, so such requests are logged and
                        // dropped.
                        if (offsetValue < 0 || dataLength < 0)
                        {
                            log.Error("UPGRADE_DATA_BYTES_REQ：" + hexStr);
                            break;
                        }
                        if (offsetValue != 0)
                        {
                            log.Info("offset: " + offsetValue.ToString());
                        }
                        log.Info("UPGRADE_DATA_BYTES_REQ：" + dataLength.ToString());
                        TransportData(dataLength, offsetValue);
                        break;
                    case 0x0B:
                        // Setting the flag here sends the next start confirm down the in-progress
                        // branch.
                        Proxy.IsOTAReStart = true;
                        log.Info("UPGRADE_TRANSFER_COMPLETE_IND：" + hexStr);
                        OTATransferCompleteRes();
                        break;
                    case 0x0F:
                        log.Info("UPGRADE_COMMIT_REQ：" + hexStr);
                        OTAUpgradeCommitCfm();
                        break;
                    // Opcode 0x10 is accepted and deliberately does nothing.
                    case 0x10:
                        break;
                    case 0x14:
                        log.Info("UPGRADE_SYNC_CFM：" + hexStr);
                        OTAUpgradeStartReq();
                        break;
                    case 0x12:
                        log.Info("UPGRADE_COMPLETE_IND：" + hexStr);
                        UpgradeProgressEventParam upgradeProgress = new UpgradeProgressEventParam(UpgradeErrorCode.IN_PROGRESS, 100, Name);
                        Proxy.SendOTAProgress(upgradeProgress);
                        // Blocks the receiving thread for 800 ms between the 100% progress report
                        // and the success report.
                        Thread.Sleep(800);
                        UpgradeProgressEventParam upgradeSuccessProgress = new UpgradeProgressEventParam(UpgradeErrorCode.SUCCESS, 100, Name);
                        Proxy.SendOTAProgress(upgradeSuccessProgress);

                        // The flags are cleared before teardown, so a later StopUpgrade call finds
                        // no active upgrade and does nothing.
                        Proxy.IsOTAStart = false;
                        Proxy.IsOTAReStart = false;
                        OTAUnregister();
                        OTAUpgradeDisconnect();
                        Proxy.ExitOTAMode(MacByte);
                        log.Info("升级成功");
                        GetVersion();
                        break;
                    case 0x11:
                        log.Error("UPGRADE_ERROR：" + hexStr);
                        UpgradeProgressEventParam upgradeProgress1 = new UpgradeProgressEventParam(UpgradeErrorCode.FAILED, 100, Name);
                        StopUpgrade(upgradeProgress1);
                        break;
                }
            }
        }
        /// <summary>
        /// Reads four bytes as a big-endian int whatever the host byte order. For example, 00 00 01
        /// 02 gives 258. It throws when fewer than four bytes remain from startIndex.
        /// </summary>
        public static int GetIntFromBytes(byte[] data, int startIndex)
        {
            if (data.Length < startIndex + 4)
            {
                throw new ArgumentException("数组长度不足");
            }

            byte[] intBytes = new byte[4];
            Array.Copy(data, startIndex, intBytes, 0, 4);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(intBytes);
            }
            return BitConverter.ToInt32(intBytes, 0);
        }
        /// <summary>
        /// Returns 0 when fewer than two bytes remain, which looks the same as a real zero. For
        /// bytes 34 12, it returns 0x1234 when isLittleEndian is true and 0x3412 when false.
        /// </summary>
        public ushort GetUShortFromBytes(byte[] data, int startIndex, bool isLittleEndian)
        {
            if (data.Length < startIndex + 2)
            {
                // 返回默认值
                return 0;
            }
            // 取出两个字节
            byte lowByte = data[startIndex];
            byte highByte = data[startIndex + 1];
            // 组装 ushort
            if (isLittleEndian)
            {
                return (ushort)((highByte << 8) | lowByte);
            }
            else
            {
                return (ushort)((lowByte << 8) | highByte);
            }

        }
        /// <summary>
        /// Reports 99% and then re-runs registration, connect and sync. The device's sync confirm
        /// (0x14) then triggers a new start request. The restart flag is set only after these
        /// requests have been sent.
        /// </summary>
        public override void ReStartUpgrade(byte[] fileMd5)
        {
            OTAProgress = 99;
            UpgradeProgressEventParam upgradeProgress = new UpgradeProgressEventParam(UpgradeErrorCode.IN_PROGRESS, 99, Name);
            Proxy.SendOTAProgress(upgradeProgress);
            log.Info("重启升级");
            OTARegistrationNotice();
            OTAUpgradeConnect();
            OTAUpgradeSyncReq();

            Proxy.IsOTAReStart = true;
        }

        /// <summary>
        /// Runs on a background task, so the caller returns before the abort is sent. A null param
        /// skips the progress report but still resets the flags and tears down.
        /// </summary>
        public void StopUpgrade(UpgradeProgressEventParam param)
        {
            Task.Run(() =>
            {
                if (Proxy.IsOTAStart)
                {
                    if (param != null)
                    {
                        switch (param.ErrorCode)
                        {
                            case UpgradeErrorCode.PREPARATION_TIMEOUT:
                                log.Error("准备超时");
                                break;
                            case UpgradeErrorCode.TRANSMISSION_TIMEOUT:
                                log.Error("传输超时");
                                break;
                            case UpgradeErrorCode.RESTART_TIMEOUT:
                                log.Error("重启超时");
                                break;
                            default:

                                break;
                        }
                        Proxy.SendOTAProgress(param);
                    }
                    Proxy.FileMd5 = null;
                    Proxy.IsOTAReStart = false;
                    Proxy.IsOTAStart = false;
                    Proxy.IsOTATransportReadError = false;
                    // If any step throws, the error is logged and the remaining steps, including
                    // ExitOTAMode, are skipped.
                    try
                    {
                        log.Info("OTAAbortReq");
                        OTAAbortReq();
                        OTAUnregister();
                        OTAUpgradeDisconnect();

                        Proxy.ExitOTAMode(MacByte);
                    }
                    catch (Exception ex)
                    {
                        log.Error(ex.Message);
                    }

                }
            });

        }

        /// <summary>
        /// Non-OTA protocol data is ignored by this class.
        /// </summary>
        public override void HandleMessage(ProtocolData protocolData)
        {

        }

        /// <summary>
        /// Runs the same abort, unregister and disconnect sequence as StopUpgrade, but
        /// synchronously. It does so without checking or clearing the Proxy flags, without a
        /// progress report, without catching exceptions and without calling ExitOTAMode.
        /// </summary>
        public void ExitStopUpgrade()
        {
            OTAAbortReq();
            OTAUnregister();
            OTAUpgradeDisconnect();
        }
    }
}
