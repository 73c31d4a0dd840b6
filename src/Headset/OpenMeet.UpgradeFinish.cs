/*
 * Sends the closing steps of an OTA upgrade to the headset through Proxy. Each step is a DataFrame
 * with the same header values and command 0x0C02, and the first payload byte picks the step. The
 * three response methods send one frame, wait for the reply and return true only when it has
 * command 0x0D02 and a first payload byte of zero. A null Proxy or a null reply gives false.
 * OTAUpgradeIsCsrValidDoneReq instead starts a background loop that resends a request every second
 * until _isUpgradeCompleteRes turns true.
 */
using System;
using System.Threading.Tasks;

using Lordario.Protocal;
using Lordario.Protocal.Config;
using Lordario.Protocal.Entities;
using Lordario.Protocal.Interface;
using Lordario.Protocal.Utils;

namespace Lordario.Protocal.Headset
{
    public partial class OpenMeet : IHeadset
    {
        /// <summary>
        /// Returns true at once, because the polling runs on the thread pool. The value says
        /// nothing about what the device answered.
        /// </summary>
        public bool OTAUpgradeIsCsrValidDoneReq() {
            Task.Run(async () => {
                if (Proxy == null) {
                    return;
                }
                try {
                    while (_isUpgradeCompleteRes == false) {
                        byte[] payload = { 0x16, 0x00, 0x04 };
                        // Puts Proxy.FileMd5 after the three fixed bytes, and the length byte
                        // counts the whole array. For example, a 16-byte hash gives 3 + 16 = 19.
                        payload = HidDataUtil.ConcatArrays(payload, Proxy.FileMd5);
                        var packetData = new DataFrame(0xFF, 0x04, 0x00, (byte)payload.Length, 0x1D, 0x0C02, payload);
                        log.Info("OTAUpgradeIsCsrValidDoneReq");
                        // The reply is not checked. Only _isUpgradeCompleteRes ends the loop.
                        DataFrame responseData = Proxy.SendOTAMessage(packetData);

                        // 每1秒轮询一次设备，直到设备完成
                        await Task.Delay(1000);
                    }
                }
                catch (Exception) {
                    // Any exception thrown in the loop ends polling and reports
                    // DONGLE_DISCONNECTED with progress 1.
                    UpgradeProgressEventParam param = new UpgradeProgressEventParam(UpgradeErrorCode.DONGLE_DISCONNECTED, 1, Name);
                    Proxy.SendOTAProgress(param);
                }
            });
            return true;
        }

        public bool OTATransferCompleteRes() {
            if (Proxy == null) {
                return false;
            }
            // Progress is set to 99 and reported before the message is sent, so it stays at 99
            // even when the reply fails.
            OTAProgress = 99;
            UpgradeProgressEventParam param = new UpgradeProgressEventParam(UpgradeErrorCode.IN_PROGRESS, 99, Name);
            Proxy.SendOTAProgress(param);
            byte[] payload = { 0x0C, 0x00, 0x01, 0x00 };
            DataFrame dataFrame = new DataFrame(0xFF, 0x04, 0x00, (byte)payload.Length, 0x1D, 0x0C02, payload);
            log.Info("OTATransferCompleteRes");
            DataFrame responseData = Proxy.SendOTAMessage(dataFrame);
            if (responseData != null) {
                var responsePayload = responseData.Payload;
                return responseData.Command == 0x0D02 && responsePayload[0] == 0x00;
            }
            return false;
        }

        public bool OTAUpgradeInProgressRes() {
            if (Proxy == null) {
                return false;
            }
            // Step byte 0x0E, followed by a one-byte field of zero.
            byte[] payload = { 0x0E, 0x00, 0x01, 0x00 };
            DataFrame dataFrame = new DataFrame(0xFF, 0x04, 0x00, (byte)payload.Length, 0x1D, 0x0C02, payload);
            log.Info("OTAUpgradeInProgressRes");
            DataFrame responseData = Proxy.SendOTAMessage(dataFrame);
            if (responseData != null) {
                var responsePayload = responseData.Payload;
                return responseData.Command == 0x0D02 && responsePayload[0] == 0x00;
            }
            return false;
        }

        public bool OTAUpgradeCommitCfm() {
            if (Proxy == null) {
                return false;
            }
            // Step byte 0x10 commits the upgrade. The reply is checked the same way as in the
            // other steps.
            byte[] payload = { 0x10, 0x00, 0x01, 0x00 };
            DataFrame dataFrame = new DataFrame(0xFF, 0x04, 0x00, (byte)payload.Length, 0x1D, 0x0C02, payload);
            log.Info("UPGRADE_IN_PROGRESS_RES");
            DataFrame responseData = Proxy.SendOTAMessage(dataFrame);
            if (responseData != null) {
                var responsePayload = responseData.Payload;
                return responseData.Command == 0x0D02 && responsePayload[0] == 0x00;
            }
            return false;
        }
    }
}
