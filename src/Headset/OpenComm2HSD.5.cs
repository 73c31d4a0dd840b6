using Lordario.Protocal.Config;
using Lordario.Protocal.Entities;
using Lordario.Protocal.Helper;
using Lordario.Protocal.Interface;
using System;

namespace Lordario.Protocal.Headset
{
    public partial class OpenComm2HSD : IHeadset
    {
        /// <summary>
        /// Sends the transfer-complete message; returns true without sending when Proxy is null, so
        /// a missing link never fails the sequence.
        /// </summary>
        public bool OTATransferCompleteRes()
        {
            if(Proxy != null)
            {
                // Progress is reported as 99 here, not 100, because the headset needs the confirm
                // and commit steps before the update is finished.
                OTAProgress = 99;

                // 与手机不同，耳机部分没有100%结束传输，HSD需要手动结束OTA upgrade
                UpgradeProgressEventParam progress = new UpgradeProgressEventParam(UpgradeErrorCode.IN_PROGRESS, 99, Name);
                Proxy.SendOTAProgress(progress);

                byte[] payload = { 0x0C, 0x00, 0x01, 0x00 };

                DataFrame req = new DataFrame(0xFF, 0x01, 0x00, (byte)payload.Length, 0x000A, 0x0642, payload);
                log.Info("OTATransferCompleteRes");
                DataFrame res = Proxy.SendOTAMessage(req);
                byte[] resPayload = res.Payload;
                // Success needs the reply command to be the request command 0x0642 with its top
                // bit set (0x8642) and a first payload byte of zero.
                return res.Command == 0x8642 && resPayload[0] == 0x00;
            }

            return true;
        }

        /// <summary>
        /// Same frame as the transfer-complete step except for the first payload byte; same reply
        /// rule.
        /// </summary>
        public bool OTAUpgradeInProgressRes()
        {
            if (Proxy != null)
            {
                byte[] payload = { 0x0E, 0x00, 0x01, 0x00 };

                DataFrame req = new DataFrame(0xFF, 0x01, 0x00, (byte)payload.Length, 0x000A, 0x0642, payload);
                log.Info("OTAUpgradeInProgressRes");
                DataFrame res = Proxy.SendOTAMessage(req);
                byte[] resPayload = res.Payload;
                return res.Command == 0x8642 && resPayload[0] == 0x00;
            }

            return true;
        }

        public bool OTAUpgradeCommitCfm()
        {
            if (Proxy != null)
            {
                byte[] payload = { 0x10, 0x00, 0x01, 0x00 };

                DataFrame req = new DataFrame(0xFF, 0x01, 0x00, (byte)payload.Length, 0x000A, 0x0642, payload);
                log.Info("OTAUpgradeCommitCfm");
                DataFrame res = Proxy.SendOTAMessage(req);
                byte[] resPayload = res.Payload;
                return res.Command == 0x8642 && resPayload[0] == 0x00;
            }

            return true;
        }

        /// <summary>
        /// Any exception, including a reply with an empty payload, is swallowed and the method
        /// falls through to return true.
        /// </summary>
        public bool OTAUpgradeDisconnect()
        {
            try
            {
                if (Proxy != null)
                {
                    // HSD disconnect request, no need payload
                    DataFrame req = new DataFrame(0xFF, 0x01, 0x00, 0x00, 0x000A, 0x0641, null);
                    log.Info("OTAUpgradeDisconnect");
                    DataFrame res = Proxy.SendOTAMessage(req);
                    if (res == null)
                    {
                        // no response
                        return false;
                    }
                    byte[] resPayload = res.Payload;
                    // The reply to 0x0641 is expected as 0x8641, status byte zero.
                    return res.Command == 0x8641 && resPayload[0] == 0x00;
                }
            }
            catch (Exception)
            {}

            return true;
        }

        /// <summary>
        /// A null reply counts as success, so unregistering never fails when the headset stays
        /// silent.
        /// </summary>
        public bool OTAUnregister()
        {
            if (Proxy != null)
            {
                byte[] payload = { 0x12 };

                DataFrame req = new DataFrame(0xFF, 0x01, 0x00, (byte)payload.Length, 0x000A, 0x4002, payload);
                log.Info("OTAUnregister");
                DataFrame res = Proxy.SendOTAMessage(req);
                // this command may not respond by headset
                if (res != null)
                {
                    byte[] resPayload = res.Payload;
                    return (res.Command == 0xC002 && resPayload[0] == 0x00);
                }
            }

            return true;
        }
    }
}
