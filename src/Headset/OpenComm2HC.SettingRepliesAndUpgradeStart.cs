/*
 * Handles headset replies to language and EQ get/set requests, and starts firmware upgrade over
 * the OTA channel. Each reply handler reads the first frame's status byte and value byte, and
 * changes Language or EQ only when the status is zero. IsUpgrade wakes the 0x1101 link and then
 * probes an OTA connection. StartUpgrade runs on a background task: it hashes the firmware,
 * registers, connects and then sends a sync request, reporting progress through
 * UpgradeProgressEvent and Proxy. The steps share _fileBytes, _md5Byte and currentIndex, and the
 * Proxy flags IsOTAStart and IsOTATransportReadError.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;
using System.IO;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Lordario.Protocal.Enum;
using Lordario.Protocal.Interface;
using Lordario.Protocal.Entities;
using Lordario.Protocal.Config;

namespace Lordario.Protocal.Headset
{
    public partial class OpenComm2HC : IHeadset
    {
        #region 耳机设置 Getter Setter 操作

        private void GetLanguageEvent(object sender, List<byte[]> readData)
        {
            // Only the first frame in readData is decoded; any later frames are ignored.
            if (readData != null && readData.Count > 0)
            {
                byte[] result = (Entities.ProtocolData.FromBytes(readData[0])).Value;
                // The decoded value starts with a status byte, where zero means the headset
                // accepted the request, followed by the language code.
                byte status = result[0];
                byte byteLanguage = result[1];
                Enum.EnumHeadsetLanguage language;

                // The byte is turned into its decimal text so that Enum.TryParse matches it
                // against the enum's numeric values.
                if (status == 0 && byteLanguage >= 0 && System.Enum.TryParse(byteLanguage.ToString(), out language))
                {
                    this.Language = language;
                }
            }
        }

        private void GetEQEvent(object sender, List<byte[]> readData)
        {
            if (readData != null && readData.Count > 0)
            {
                byte[] result = (Entities.ProtocolData.FromBytes(readData[0])).Value;
                byte status = result[0];
                byte byteEQ = result[1];
                Enum.EnumHeadsetEQ eq;

                // Same layout as the language reply: index 0 is the status and index 1 is the EQ
                // code.
                if (status == 0
                    && byteEQ >= 0
                    && System.Enum.TryParse(byteEQ.ToString(), out eq))
                {
                    this.EQ = eq;
                }
            }
        }

        private void SetEQEvent(object sender, List<byte[]> readData)
        {
            if (readData != null && readData.Count > 0)
            {
                // This reply is read only for its status; no EQ value is taken from it.
                byte status = (Entities.ProtocolData.FromBytes(readData[0])).Value[0];
                if (status == 0)
                {
                    // On success this applies _setEQ, the EQ value stored before the set request,
                    // rather than a value echoed by the headset.
                    this.EQ = this._setEQ;
                }
            }
        }

        private void SetLanguageEvent(object sender, List<byte[]> readData)
        {
            if (readData != null && readData.Count > 0)
            {
                byte[] result = (Entities.ProtocolData.FromBytes(readData[0])).Value;
                byte status = result[0];
                byte byteLanguage = result[1];
                Enum.EnumHeadsetLanguage language;
                // Unlike SetEQEvent, this handler takes the language from the reply body rather
                // than from a stored pending value.
                if (status == 0 && byteLanguage >= 0 && System.Enum.TryParse(byteLanguage.ToString(), out language))
                {
                    this.Language = language;
                }
            }
        }

        #endregion 耳机设置 Getter Setter 操作

        #region 固件升级相关
        /// <summary>
        /// 升级前检测操作
        /// </summary>
        /// <returns></returns>
        public override bool IsUpgrade()
        {
            #region call wakeup
            // The wake loop makes up to 10 passes with a 500 ms sleep before each check, so it
            // waits about 5 seconds at most.
            int i = 0;
            while (i < 10)
            {
                Thread.Sleep(500);

                //唤醒查看耳机是否在线
                if (Proxy.GetHeadsetSppStaus(0x1101))
                {
                    // The loop stops as soon as the 0x1101 link reports online; otherwise it
                    // counts the attempt and asks the proxy to reconnect it.
                    break;
                }

                i++;
                Proxy.ConnectHeadsetSsp(MacByte, 0x1101);
            }
            #endregion

            #region Test OTA Connect
            bool otaUpgradeConnectRet = OTAUpgradeConnect();

            if (otaUpgradeConnectRet)
            {
                // A successful probe connection is closed again so it does not stay open after the
                // check.
                this.OTAUpgradeDisconnect();
            }
            #endregion Test OTA Connect

            // The result is the inverse of the probe: true only when OTAUpgradeConnect returned
            // false.
            return !otaUpgradeConnectRet;
        }

        /// <summary>
        /// 开始固件升级
        /// </summary>
        /// <returns></returns>
        public bool StartUpgrade(byte[] fileByte)
        {
            // The work runs on a thread-pool task, so the method returns true at once and reports
            // the outcome only through progress events.
            Task.Run(() =>
            {
                try
                {
                    currentIndex = 0;
                    Proxy.IsOTATransportReadError = false;

                    // Progress 1 is reported before the IsOTAStart check, so a failure is reported
                    // right after it.
                    this.UpgradeProgressEvent?.Invoke(this, new UpgradeProgressEventParam(UpgradeErrorCode.IN_PROGRESS, 1, this.Name));

                    if (!Proxy.IsOTAStart)
                    {
                        // 升级失败
                        UpgradeProgressEventParam param = new UpgradeProgressEventParam(UpgradeErrorCode.FAILED, 0, this.Name);
                        Proxy.SendOTAProgress(param);
                        return;
                    }

                    log.Info("OTA START");
                    // _fileBytes must be set before GetSyncReqPayload, because that method hashes
                    // it.
                    _fileBytes = fileByte;
                    GetSyncReqPayload();

                    OTARegistrationNotice();
                    OTAUpgradeConnect();

                    this.OTAProgress = 2;
                    this.UpgradeProgressEvent?.Invoke(this, new UpgradeProgressEventParam(UpgradeErrorCode.IN_PROGRESS, 2, this.Name));

                    // IsOTAStart is checked again after registration and connect; if it has turned
                    // false, an abort request is sent as well.
                    if (!Proxy.IsOTAStart)
                    {
                        // 升级失败
                        UpgradeProgressEventParam param = new UpgradeProgressEventParam(UpgradeErrorCode.FAILED, 0, this.Name);
                        Proxy.SendOTAProgress(param);
                        this.OTAAbortReq();
                        return;
                    }

                    this.OTAUpgradeSyncReq();
                }
                catch (Exception)
                {
                    // Any exception on the task ends the upgrade through StopUpgrade, reported as
                    // a lost dongle.
                    UpgradeProgressEventParam param = new UpgradeProgressEventParam(UpgradeErrorCode.DONGLE_DISCONNECTED, 1, this.Name);
                    StopUpgrade(param);
                }
            });

            return true;
        }

        private byte[] GetSyncReqPayload()
        {
            // Byte 0 is set to 0x13 and byte 2 to 0x04, byte 1 stays zero, and bytes 3 to 6 carry
            // part of the MD5.
            byte[] arraySend = new byte[7];
            using (MD5 md5 = MD5.Create())
            {
                byte[] md5Bytes = md5.ComputeHash(_fileBytes);

                arraySend[0] = 0x13;
                arraySend[2] = 0x04;
                for (int i = 3; i < 7; i++)
                {
                    // Indices 3 to 6 of the 16-byte digest are copied to the same positions, so
                    // digest bytes 0 to 2 are not used.
                    arraySend[i] = md5Bytes[i];
                }

                // The same four digest bytes go to _md5Byte, which must already hold at least 4
                // bytes, and are shared with the proxy as FileMd5.
                System.Array.Copy(arraySend, 3, _md5Byte, 0, 4);

                Proxy.FileMd5 = _md5Byte;
            }
            return arraySend;
        }

        public void StartUpgradeBeta(string secretKey)
        {
        }

        /// <summary>
        /// OTA 注册
        /// </summary>
        /// <returns></returns>
        public bool OTARegistrationNotice()
        {
            int i = 0;
            // Waits 2 seconds once before the first attempt, then makes up to 3 attempts with 500
            // ms between them.
            Thread.Sleep(2000);
            while (i < 3)
            {
                try
                {
                    if (Proxy != null)
                    {
                        byte[] Payload = { 0x12 };

                        DataFrame dataFrame = new DataFrame(0xFF, 0x01, 0, (byte)Payload.Length, 0x0A, 0x4001, Payload);

                        log.Info("OTARegistrationNotice");
                        DataFrame receiveDataFrame = Proxy.SendOTAMessage(dataFrame);

                        if (receiveDataFrame != null)
                        {
                            byte[] payload = receiveDataFrame.Payload;
                            // The first non-null reply ends the loop even when it is negative;
                            // success needs command 0xC001 and a first payload byte of zero.
                            return receiveDataFrame.Command == 0xC001 && payload[0] == 0x00;
                        }
                    }
                }
                catch (Exception e)
                {
                    log.Error(e.Message);
                }
                i++;
                Thread.Sleep(500);
            }

            // Reached when all 3 attempts got no reply or threw.
            return false;
        }

        /// <summary>
        /// OTA 连接
        /// </summary>
        /// <returns></returns>
        public bool OTAUpgradeConnect()
        {
            if (Proxy != null)
            {
                // Sleeps one second before sending the connect frame, which has an empty payload.
                Thread.Sleep(1000);

                DataFrame dataFrame = new DataFrame(0xFF, 0x01, 0, 0, 0x0A, 0x640, null);

                log.Info("OTAUpgradeConnect");
                DataFrame receiveDataFrame = Proxy.SendOTAMessage(dataFrame);

                if (receiveDataFrame == null)
                    return false;

                byte[] payload = receiveDataFrame.Payload;
                // Success needs reply command 0x8640 and a first payload byte of zero.
                return receiveDataFrame.Command == 0x8640 && payload[0] == 0x00;
            }
            // With no Proxy the method sends nothing and returns true.
            return true;
        }

        #endregion 固件升级相关
    }
}
