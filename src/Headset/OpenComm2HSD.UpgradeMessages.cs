/*
 * Drives the headset's OTA firmware upgrade: an abort request, the handler for incoming upgrade
 * replies, byte-reading helpers and a restart path. HandleOTAMessage turns each reply into an
 * uppercase hex string and picks a branch by searching it for command codes under segment 0x4003.
 * Each branch sends the next request, so sync, start, data transfer, transfer-complete, commit and
 * completion follow one another as replies arrive. The branches share state through the proxy's
 * IsOTAReStart and IsOTAStart flags and through currentIndex. ReStartUpgrade sets IsOTAReStart
 * after a successful sync, so the next start confirmation resumes the transfer instead of sending
 * fresh data.
 */
using System;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Lordario.Protocal.Config;
using Lordario.Protocal.Entities;
using Lordario.Protocal.Interface;
using Lordario.Protocal.Utils;

namespace Lordario.Protocal.Headset
{
    public partial class OpenComm2HSD : IHeadset
    {
        /** [UPGRADE OTA处理，升级共通处理]
         * [中断请求]
         * Tip: 通过该指令来进行OTA升级中断
         */
        public bool OTAAbortReq()
        {
            try
            {
                if (this.Proxy != null)
                {
                    // The frame carries payload 07 00 00 as command 0x0642 in segment 0x000A, and
                    // the method succeeds only when the reply comes back as command 0x8642.
                    byte[] param = { 0x07, 0x00, 0x00 };
                    var dataFrame = new DataFrame(0xFF, 1, 0, (byte)param.Length, 0x000A, 0x0642, param);
                    DataFrame result = this.Proxy.SendOTAMessage(dataFrame);
                    if (result == null)
                    {
                        return false;
                    }

                    byte[] payload = result.Payload;
                    ushort command = result.Command;

                    // Blocks the caller for five seconds after any reply, whether or not it
                    // confirms the abort.
                    Thread.Sleep(5000);
                    return command == 0x8642 && payload[0] == 0x00;
                }

                // With no proxy the method reports true; after any exception, false.
                return true;
            }
            catch (Exception)
            {
            }

            return false;
        }

        /** [UPGRADE OTA处理，升级共通处理]
         * [消息处理]
         * Tip: 在段头 BEST_CMD_OBJ_STANDARD_UPGRADE (0x4003)对应的命令的消息处理
         */
        public override void HandleOTAMessage(byte[] message)
        {
            // Bytes 00 0A 40 03 12 14 become "000A40031214", so the branches below match command
            // codes as hex substrings rather than by decoding fields.
            var response = BitConverter.ToString(message).Replace("-", "").ToUpper();

            if (response.Contains("000A4003"))
            {
                if (response.Contains("000A40031214"))
                {
                    //Step2.1
                    log.Info("UPGRADE_SYNC_CFM：" + response);
                    OTAUpgradeStartReq();
                }
                else if (response.Contains("000A40031202"))
                {
                    //Step3
                    log.Info("UPGRADE_START_CFM：" + response);
                    // The transfer index is reset before choosing between resuming and a new data
                    // start.
                    currentIndex = 0;
                    //根据耳机返回记录的断点进行续传
                    if (Proxy.IsOTAReStart)
                    {
                        // Resumes from the breakpoint the headset reported, then returns so no new
                        // data start is sent.
                        OTAUpgradeInProgressRes();
                        return;
                    }

                    OTAUpgradeStartDataReq();
                }
                else if (response.Contains("000A40031203"))
                {
                    //Step4
                    var contentIndex = response.IndexOf("0008") + 4;
                    // The first eight hex digits after "0008" give the length and the next eight
                    // give the offset, both read big-endian. For example, "0008" + "00000100" +
                    // "00000200" gives reallyLength 256 and offset 512.
                    var fixedOffsetStr = response.Substring(contentIndex, 8);
                    var fixedOffsetValue = Convert.ToInt32(response.Substring(contentIndex + 8, 8), 16);
                    int reallyLength = Convert.ToInt32(fixedOffsetStr, 16);

                    if (fixedOffsetValue != 0)
                    {
                        log.Info("offset: " + fixedOffsetValue);
                    }

                    log.Info("UPGRADE_DATA_BYTES_REQ：" + reallyLength);
                    TransportData(reallyLength, fixedOffsetValue);
                }
                else if (response.Contains("000A4003120B"))
                {
                    //Step6
                    Proxy.IsOTAReStart = true;
                    log.Info("UPGRADE_TRANSFER_COMPLETE_IND：" + response);
                    // The IsOTAReStart flag set above sends a later start confirmation down the
                    // resume path.
                    OTATransferCompleteRes();
                }
                else if (response.Contains("000A4003120F"))
                {
                    //Step7
                    log.Info("UPGRADE_COMMIT_REQ：" + response);
                    OTAUpgradeCommitCfm();
                }
                else if (response.Contains("000A40031212"))
                {
                    //Step8
                    //发送进度信息
                    var progressParam = new UpgradeProgressEventParam(UpgradeErrorCode.IN_PROGRESS, 100, Name);
                    // Progress is first reported at 100% while still in progress, then after an
                    // 800 ms pause as SUCCESS.
                    Proxy.SendOTAProgress(progressParam);
                    Thread.Sleep(800);

                    log.Info("UPGRADE_COMPLETE_IND：" + response);
                    progressParam = new UpgradeProgressEventParam(UpgradeErrorCode.SUCCESS, 100, Name);
                    Proxy.SendOTAProgress(progressParam);
                    // Both flags are cleared before unregistering and disconnecting, and
                    // GetVersion then reads back the version after the upgrade.
                    Proxy.IsOTAReStart = false;
                    Proxy.IsOTAStart = false;

                    OTAUnregister();
                    OTAUpgradeDisconnect();
                    Proxy.IsOTAReStart = false;
                    log.Info("升级成功");
                    GetVersion();

                }
                else if (response.Contains("400312110002"))
                {
                    log.Error("UPGRADE_ERROR：" + response);
                    // The failure is reported with progress 1 through StopUpgrade.
                    var progressParam = new UpgradeProgressEventParam(UpgradeErrorCode.FAILED, 1, Name);
                    StopUpgrade(progressParam);
                }
            }
        }


        /** [UPGRADE OTA处理，升级独有处理]
         * [获取4字节Int数据]
         * Tip: 从四字节数组提取Int数据
         */
        public static int GetIntFromBytes(byte[] data, int startIndex)
        {
            // Inputs shorter than four bytes from startIndex throw instead of being padded.
            if (data.Length < startIndex + 4)
            {
                throw new ArgumentException("数组长度不足");
            }

            byte[] intBytes = new byte[4];
            Array.Copy(data, startIndex, intBytes, 0, 4);

            // Reversing on a little-endian host makes the read big-endian, so bytes 00 00 01 02
            // give 258.
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(intBytes); // 处理大小端
            }

            return BitConverter.ToInt32(intBytes, 0);
        }

        /** [UPGRADE OTA处理，升级独有处理]
         * [获取2字节Ushort数据]
         * Tip: 从两字节数组提取Ushort数据
         */
        public ushort GetUShortFromBytes(byte[] data, int startIndex, bool isLittleEndian)
        {
            // Returns 0 when fewer than two bytes remain, so a short array reads the same as a
            // real zero value.
            if (data.Length < startIndex + 2)
            {
                return 0; // 数据不足不处理
            }

            // 提取两个字节
            byte byte1 = data[startIndex];
            byte byte2 = data[startIndex + 1];

            // 根据字节序组合成 ushort
            if (isLittleEndian)
            {
                // For bytes 0x12, 0x34 the little-endian result is 0x3412 and the big-endian
                // result is 0x1234.
                return (ushort)((byte2 << 8) | byte1);
            }
            else
            {
                return (ushort)((byte1 << 8) | byte2);
            }
        }

        /** [UPGRADE OTA处理，升级共通处理]
         *[重启OTA升级]
         * 中断升级后，耳机仓交流后，耳机和耳机仓重新连接后，重启升级逻辑
         */
        public override void ReStartUpgrade(byte[] fileMd5)
        {
            // Progress is held at 99% while the link is rebuilt.
            var progressParam = new UpgradeProgressEventParam(UpgradeErrorCode.IN_PROGRESS, 99, Name);
            Proxy.SendOTAProgress(progressParam);
            log.Info("重启升级");
            OTARegistrationNotice();
            OTAUpgradeConnect();
            // A two-second wait after connecting comes before the sync request is sent.
            Thread.Sleep(2000);

            if (OTAUpgradeSyncReq())
            {
                // Marks the session as a restart, so HandleOTAMessage resumes from the headset's
                // breakpoint.
                Proxy.IsOTAReStart = true;
            }
            else
            {
                progressParam = new UpgradeProgressEventParam(UpgradeErrorCode.FAILED, 0, Name);
                Proxy.SendOTAProgress(progressParam);
            }
        }
        
    }
}
