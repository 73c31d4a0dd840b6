/*
 * Builds OTA firmware-upgrade frames and passes them to the proxy set through SetProxy. Every
 * frame targets MAIN_SETTING with OP_REQUEST and ModuleId.OTA, and frames differ only in their
 * interaction command and payload. Control steps such as prepare, begin with MD5, state and
 * start-data requests, validation, replies, abort and finish go out through SendOTAMessage.
 * UpgradeData instead cuts the file into chunks of at most 230 bytes and sends each one through
 * OTATransferData. UpgradeData keeps its file cursor in currentIndex between calls, so each window
 * continues from where the previous one stopped, plus the given offset.
 */
using Newtonsoft.Json;
using Lordario.Protocal.Config;
using Lordario.Protocal.Entities;
using Lordario.Protocal.Utils;
using System;

namespace Lordario.Protocal.OTA
{
    public class OTAProtocolSppV2 : IOTAProtocolService
    {
        private ProtocalLogger log = ProtocalLogger.Instance;

        /// <summary>
        /// Calls on this dynamic are bound at run time, so the assigned object must expose
        /// SendOTAMessage and OTATransferData. If SetProxy has not been called, any send throws a
        /// RuntimeBinderException.
        /// </summary>
        private dynamic _proxy = null;

        private int countReadDataError = 0;

        // OTA_TRANSPORT_LENGTH 230
        private int maxTranportDataSize = 230;

        /// <summary>
        /// File cursor for UpgradeData; only UpgradeData writes it, and it keeps its value for the
        /// life of the instance.
        /// </summary>
        private int currentIndex = 0;

        public void SetProxy(dynamic proxy)
        {
            _proxy = proxy;
        }

        public void SetTransportVersion()
        {

        }

        public void GetTransportLength()
        {

        }

        // OTA_COMMAND_PREPARE  OTA_PREPARE_MTU
        public void RegistrationNotice()
        {
            log.Info("OTARegistrationNotice");
            // The length byte of the frame is taken from payload.Length, which is 1 here.
            byte[] payload = { OpCodes.OTA_PREPARE_MTU };
            DataFrame message = new DataFrame(AccFeaId.MAIN_SETTING, OpCodes.OP_REQUEST, 0, (byte)payload.Length, ModuleId.OTA, InteractionCommand.OTA_COMMAND_PREPARE, payload);
            _proxy.SendOTAMessage(message);
        }

        public void UpgradeConnect()
        {
            log.Info("OTAUpgradeConnect");
            // Sends a frame with no payload and length 0 under the raw command 0x0640.
            DataFrame message = new DataFrame(AccFeaId.MAIN_SETTING, OpCodes.OP_REQUEST, 0, 0, ModuleId.OTA, 0x0640, null);
            _proxy.SendOTAMessage(message);
        }

        // OTA_COMMAND_UPGRADE OTA_UPGRADE_BEGIN
        public void UpgradeSyncReq(byte[] fileMd5)
        {
            log.Info("OTAUpgradeSyncReq");
            byte[] payload = { OpCodes.OPCODE_UPGRADE_BEGIN, 0x00, 0x04 };
            // The MD5 bytes follow the three-byte header, and the frame length is the combined
            // length cast to a byte.
            payload = HidDataUtil.ConcatArrays(payload, fileMd5);
            DataFrame message = new DataFrame(AccFeaId.MAIN_SETTING, OpCodes.OP_REQUEST, 0, (byte)payload.Length, ModuleId.OTA, InteractionCommand.OTA_COMMAND_UPGRADE, payload);
            _proxy.SendOTAMessage(message);
        }

        // OTA_COMMAND_UPGRADE OTA_UPGRADE_STATE_REQ
        public void UpgradeStartReq()
        {
            log.Info("OTAUpgradeStartReq");

            // Two zero bytes follow the opcode, so no data is attached to this request.
            byte[] payload = { OpCodes.OPCODE_UPGRADE_STATE_REQ, 0x00, 0x00 };

            DataFrame message = new DataFrame(AccFeaId.MAIN_SETTING, OpCodes.OP_REQUEST, 0, (byte)payload.Length, ModuleId.OTA, InteractionCommand.OTA_COMMAND_UPGRADE, payload);
            _proxy.SendOTAMessage(message);
        }

        // OTA_COMMAND_UPGRADE OTA_UPGRADE_START_DATA_REQ
        public void UpgradeStartDataReq()
        {
            log.Info("OTAUpgradeStartDataReq");
            byte[] payload = { OpCodes.OPCODE_UPGRADE_START_DATA_REQ, 0x00, 0x00 };
            DataFrame message = new DataFrame(AccFeaId.MAIN_SETTING, OpCodes.OP_REQUEST, 0, (byte)payload.Length, ModuleId.OTA, InteractionCommand.OTA_COMMAND_UPGRADE, payload);
            _proxy.SendOTAMessage(message);
        }

        /// <summary>
        /// Sends one window of the file starting at the cursor. Returns true only when the window
        /// reaches the end of the file and no exception occurred.
        /// </summary>
        public bool UpgradeData(byte[] upgradeFileData, int upgradeByteLength, int offset, EventHandler<UpgradeProgressEventParam> upgradeProgressEvent)
        {
            //当前索引自增
            currentIndex = currentIndex + offset;
            // isEnd is decided against the cursor after offset is added. Example: a 1000-byte
            // file, cursor at 800 and a 300-byte request gives 300 >= 200, so isEnd is true and
            // the window shrinks to 200 bytes.
            bool isEnd = upgradeByteLength >= upgradeFileData.Length - currentIndex;
            try
            {
                //计算剩余数据长度
                upgradeByteLength = isEnd ? upgradeFileData.Length - currentIndex : upgradeByteLength;
                //剩余数据
                int leaveLength = upgradeByteLength;

                // The controller flag is checked before every chunk, so clearing it stops sending
                // partway through a window. isEnd was computed before the loop and is still
                // returned as it was.
                while (leaveLength > 0 && DeviceUpgradeController.Instance.IsHeadsetStartUpgrade)
                {
                    //发送数据小于等于 230
                    int sendLength = Math.Min(maxTranportDataSize, leaveLength);

                    //防止数组越界
                    if (currentIndex + sendLength > upgradeFileData.Length)
                    {
                        //发送剩余长度数据
                        sendLength = upgradeFileData.Length - currentIndex;
                    }

                    //发送长度内的数据
                    byte[] transData = new byte[sendLength];
                    // The source is read from the cursor before the cursor is advanced on the next
                    // line.
                    Array.Copy(upgradeFileData, currentIndex, transData, 0, sendLength);

                    //当前索引自增
                    currentIndex = currentIndex + sendLength;
                    //剩余数据
                    leaveLength = leaveLength - sendLength;

                    //发送长度内的数据
                    byte[] payload = new byte[transData.Length + 4];
                    // Layout: byte 0 is the opcode, byte 1 stays zero, byte 2 counts the flag byte
                    // plus the data, byte 3 is the end flag, and the data starts at index 4.
                    // Example: a 230-byte chunk gives a 234-byte payload with byte 2 set to 231.
                    payload[0] = OpCodes.OPCODE_UPGRADE_DATA_BEGIN;
                    payload[2] = (byte)(transData.Length + 1);
                    // Only the chunk that reaches the end of the file carries the end flag.
                    payload[3] = (byte)(isEnd && leaveLength == 0 ? 1 : 0);

                    Array.Copy(transData, 0, payload, 4, transData.Length);

                    // The largest payload is 234 bytes, which still fits the byte cast of the
                    // length.
                    DataFrame message = new DataFrame(AccFeaId.MAIN_SETTING, OpCodes.OP_REQUEST, 0, (byte)payload.Length, ModuleId.OTA, InteractionCommand.OTA_COMMAND_UPGRADE, payload);
                    // Logs every data frame as a continuous hex string, so each chunk adds one log
                    // line.
                    log.Info("OTATransferData : " + BitConverter.ToString(message.ToBytes()).Replace("-", ""));
                    _proxy.OTATransferData(message);

                    //更新进度
                    double progress = Math.Floor(1.0 * currentIndex / upgradeFileData.Length * 96) + 2;
                    if (progress > 98) progress = 98;
                    // The event is raised only if a handler is attached.
                    if (upgradeProgressEvent != null)
                    {
                        upgradeProgressEvent(this, new UpgradeProgressEventParam(UpgradeErrorCode.IN_PROGRESS, (int)progress, ""));
                    }
                }
            }
            catch (Exception e)
            {
                // A window that failed is not the end of the transfer.
                log.Error(e.Message);
                isEnd = false;
            }

            return isEnd;
        }

        public void UpgradeIsCsrValidDoneReq(byte[] fileMd5)
        {
            log.Info("OTAUpgradeIsCsrValidDoneReq");
            // Uses the same opcode, zero, 0x04 header followed by the MD5 as UpgradeSyncReq, but
            // with the validation opcode.
            byte[] payload = { OpCodes.OPCODE_UPGRADE_IS_CSR_VALID_REQ, 0x00, 0x04 };
            payload = HidDataUtil.ConcatArrays(payload, fileMd5);
            DataFrame message = new DataFrame(AccFeaId.MAIN_SETTING, OpCodes.OP_REQUEST, 0, (byte)payload.Length, ModuleId.OTA, InteractionCommand.OTA_COMMAND_UPGRADE, payload);
            _proxy.SendOTAMessage(message);
        }

        // OTA_COMMAND_UPGRADE OTA_UPGRADE_TRANSFER_COMPLETE_RES
        public void UpgradeTransferCompleteRes()
        {
            log.Info("OTATransferCompleteRes");
            // Reply payload: opcode, zero, a count of 1, then one zero byte.
            byte[] payload = { OpCodes.OPCODE_UPGRADE_TRANSFER_COMPLETE_RES, 0x00, 0x01, 0x00 };
            DataFrame message = new DataFrame(AccFeaId.MAIN_SETTING, OpCodes.OP_REQUEST, 0, (byte)payload.Length, ModuleId.OTA, InteractionCommand.OTA_COMMAND_UPGRADE, payload);

            _proxy.SendOTAMessage(message);
        }

        // OTA_COMMAND_UPGRADE OTA_UPGRADE_IN_PROGRESS_RES
        public void UpgradeInProgressRes()
        {
            log.Info("OTAUpgradeInProgressRes");
            // Same four-byte reply shape as the transfer-complete response, with a different
            // opcode.
            byte[] payload = { OpCodes.OPCODE_UPGRADE_IN_PROGRESS_RES, 0x00, 0x01, 0x00 };
            DataFrame message = new DataFrame(AccFeaId.MAIN_SETTING, OpCodes.OP_REQUEST, 0, (byte)payload.Length, ModuleId.OTA, InteractionCommand.OTA_COMMAND_UPGRADE, payload);

            _proxy.SendOTAMessage(message);
        }

        // OTA_COMMAND_UPGRADE OTA_UPGRADE_COMMIT_CFM
        public void UpgradeCommitCfm()
        {
            log.Info("UPGRADE_IN_PROGRESS_RES");
            // Same four-byte reply shape as the other responses, using the commit-confirm opcode.
            byte[] payload = { OpCodes.OPCODE_UPGRADE_COMMIT_CFM, 0x00, 0x01, 0x00 };
            DataFrame message = new DataFrame(AccFeaId.MAIN_SETTING, OpCodes.OP_REQUEST, 0, (byte)payload.Length, ModuleId.OTA, InteractionCommand.OTA_COMMAND_UPGRADE, payload);

            _proxy.SendOTAMessage(message);
        }

        public void Unregister()
        {
            log.Info("OTAUnregister");
            byte[] payload = { OpCodes.OTA_PREPARE_MTU };
            // Reuses the single-byte prepare payload of RegistrationNotice, sent under the raw
            // command 0x4002.
            DataFrame message = new DataFrame(AccFeaId.MAIN_SETTING, OpCodes.OP_REQUEST, 0, (byte)payload.Length, ModuleId.OTA, 0x4002, payload);
            _proxy.SendOTAMessage(message);
        }

        public void UpgradeDisconnect()
        {
            log.Info("OTAUpgradeDisconnect");
            // The finish command carries no payload, so its length is 0.
            DataFrame message = new DataFrame(AccFeaId.MAIN_SETTING, OpCodes.OP_REQUEST, 0, 0, ModuleId.OTA, InteractionCommand.OTA_COMMAND_FINISH, null);
            _proxy.SendOTAMessage(message);
        }

        public void Abort()
        {
            // Abort is sent under the upgrade command with an empty three-byte header.
            byte[] payload = { OpCodes.OPCODE_ABORT, 0x00, 0x00 };
            DataFrame message = new DataFrame(AccFeaId.MAIN_SETTING, OpCodes.OP_REQUEST, 0, (byte)payload.Length, ModuleId.OTA, InteractionCommand.OTA_COMMAND_UPGRADE, payload);
            _proxy.SendOTAMessage(message);
        }
    }
}
