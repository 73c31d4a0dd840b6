/*
 * Runs the headset's OTA upgrade handshake as a set of request methods. Each method builds a
 * DataFrame with the same fixed header, sends it through Proxy.SendOTAMessage, and counts as
 * successful only when the reply has an expected command code and a first payload byte of 0x00.
 * Most methods return true without sending anything when Proxy is null. The methods share Proxy
 * and log, and two of them also publish progress (2 and 99) through OTAProgress and
 * Proxy.SendOTAProgress. No method checks which step ran before it, so the caller sets the order.
 */
using Lordario.Protocal.Config;
using Lordario.Protocal.Entities;
using Lordario.Protocal.Interface;
using Lordario.Protocal.Utils;
using System;
using System.Threading;

namespace Lordario.Protocal.Headset
{
    public partial class OpenComm2HSD : IHeadset
    {
        /// <summary>
        /// Sets OTAProgress and sends the 99 percent event before the request goes out, so
        /// listeners see 99 even when the reply then fails. Returns false on no reply or on a reply
        /// other than 0x8642 with first payload byte 0x00.
        /// </summary>
        public bool OTATransferCompleteRes()
        {
            if(Proxy != null)
            {
                OTAProgress = 99;

                // 与手机不同，耳机部分没有100%结束传输，HSD需要手动结束OTA upgrade
                UpgradeProgressEventParam progress = new UpgradeProgressEventParam(UpgradeErrorCode.IN_PROGRESS, 99, Name);
                Proxy.SendOTAProgress(progress);

                // The 0x0642 requests in this class share one frame header and differ only in
                // payload. Here the leading byte is 0x0C.
                byte[] payload = { 0x0C, 0x00, 0x01, 0x00 };

                // The length is cast to byte, so a payload of 256 bytes or more would not match
                // its length field. Here it is 4.
                DataFrame req = new DataFrame(0xFF, 0x01, 0x00, (byte)payload.Length, 0x000A, 0x0642, payload);
                log.Info("OTATransferCompleteRes");
                DataFrame res = Proxy.SendOTAMessage(req);
                if (res == null)
                {
                    return false;
                }
                byte[] resPayload = res.Payload;
                return res.Command == 0x8642 && resPayload[0] == 0x00;
            }

            return true;
        }

        /// <summary>
        /// Same exchange as OTATransferCompleteRes, but with leading payload byte 0x0E and no
        /// progress report.
        /// </summary>
        public bool OTAUpgradeInProgressRes()
        {
            if (Proxy != null)
            {
                byte[] payload = { 0x0E, 0x00, 0x01, 0x00 };

                DataFrame req = new DataFrame(0xFF, 0x01, 0x00, (byte)payload.Length, 0x000A, 0x0642, payload);
                log.Info("OTAUpgradeInProgressRes");
                DataFrame res = Proxy.SendOTAMessage(req);
                if (res == null)
                {
                    return false;
                }
                byte[] resPayload = res.Payload;
                return res.Command == 0x8642 && resPayload[0] == 0x00;
            }

            return true;
        }

        /// <summary>
        /// Same exchange again, with leading payload byte 0x10.
        /// </summary>
        public bool OTAUpgradeCommitCfm()
        {
            if (Proxy != null)
            {
                byte[] payload = { 0x10, 0x00, 0x01, 0x00 };

                DataFrame req = new DataFrame(0xFF, 0x01, 0x00, (byte)payload.Length, 0x000A, 0x0642, payload);
                log.Info("OTAUpgradeCommitCfm");
                DataFrame res = Proxy.SendOTAMessage(req);
                if (res == null)
                {
                    return false;
                }
                byte[] resPayload = res.Payload;
                return res.Command == 0x8642 && resPayload[0] == 0x00;
            }

            return true;
        }

        /// <summary>
        /// Sends command 0x0641 with a zero length byte and no payload, and expects 0x8641. Any
        /// exception is swallowed and falls through to return true, as does a null Proxy. Only a
        /// missing reply or an unexpected one yields false.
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
                    return res.Command == 0x8641 && resPayload[0] == 0x00;
                }
            }
            catch (Exception)
            {}

            return true;
        }

        /// <summary>
        /// Sends command 0x4002 with a one-byte payload. A missing reply counts as success, so
        /// false comes only from a reply that is not 0xC002 with first payload byte 0x00.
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

        #region OTA requests, as OpenComm2HC sends them

        /// <summary>
        /// Polls the 0x1101 status up to 10 times, sleeping 500 ms before each check and calling
        /// ConnectHeadsetSsp after each failed one. That is at most about 5 s of sleep. After 10
        /// failures it still goes on to the OTA probe.
        /// </summary>
        public override bool IsUpgrade()
        {
            #region call wakeup
            int i = 0;
            while (i < 10)
            {
                Thread.Sleep(500);

                //唤醒查看耳机是否在线
                if (Proxy.GetHeadsetSppStaus(0x1101))
                {
                    break;
                }

                i++;
                Proxy.ConnectHeadsetSsp(MacByte, 0x1101);
            }
            #endregion

            #region Test OTA Connect
            // Probes the OTA link. A successful connect is closed again at once and makes the
            // method return false, while a failed connect makes it return true.
            bool otaUpgradeConnectRet = OTAUpgradeConnect();

            if (otaUpgradeConnectRet)
            {
                this.OTAUpgradeDisconnect();
            }
            #endregion Test OTA Connect

            return !otaUpgradeConnectRet;
        }

        /// <summary>
        /// OTA 注册
        /// </summary>
        /// <returns></returns>
        public bool OTARegistrationNotice()
        {
            // Waits 2 s, then tries up to three times with 500 ms between attempts. Any reply ends
            // the loop at once, so a rejecting reply returns false without a retry. A null reply,
            // a thrown exception or a null Proxy uses up an attempt, so a null Proxy here ends in
            // false rather than true.
            int i = 0;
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
                // Waits 1 s before sending command 0x640 with no payload. Success needs reply
                // 0x8640 with first payload byte 0x00.
                Thread.Sleep(1000);

                DataFrame dataFrame = new DataFrame(0xFF, 0x01, 0, 0, 0x0A, 0x640, null);

                log.Info("OTAUpgradeConnect");
                DataFrame receiveDataFrame = Proxy.SendOTAMessage(dataFrame);

                if (receiveDataFrame == null)
                    return false;

                byte[] payload = receiveDataFrame.Payload;
                return receiveDataFrame.Command == 0x8640 && payload[0] == 0x00;
            }
            return true;
        }

        /// <summary>
        /// Sends the sync request carrying the update file's checksum; false when the checksum is
        /// absent, no success reply comes or an exception is caught, true when Proxy is null.
        /// </summary>
        public bool OTAUpgradeSyncReq()
	    {
            if (Proxy != null)
            {
            try
            {
                // The payload is these 3 bytes followed by Proxy.FileMd5. For example, a 16-byte
                // MD5 digest gives a 19-byte payload and a length byte of 19. The null check runs
                // before the 1 s sleep, so a missing checksum returns at once.
                var head = new byte[] { 0x13, 0x00, 0x04, };
                    if (Proxy.FileMd5 == null)
                    {
                        return false;
                    }
                Thread.Sleep(1000);
                head = HidDataUtil.ConcatArrays(head, Proxy.FileMd5);
				DataFrame frame = new DataFrame(0xff, 0x01, 0x00, (byte)(head.Length), 0x0A, 0x0642, head);
				log.Info("OTAUpgradeSyncReq");
                var receive = (DataFrame)(Proxy.SendOTAMessage(frame));
				var payload = receive.Payload;
					return receive.Command == 0x8642 && payload[0] == 0x00;
				}
			catch (Exception ex)
			{
				log.Error(ex.Message);
				return false;
			}
            }
            return true;
		}

		/// <summary>
		/// Sends leading byte 0x01 with two zero bytes. Unlike connect and sync, there is no sleep
		/// before it.
		/// </summary>
		public bool OTAUpgradeStartReq()
		{
			if (Proxy != null)
			{
                var head = new byte[] { 0x01, 0x00, 0x00 };
				DataFrame frame = new DataFrame(0xff, 0x01, 0x00, (byte)(head.Length), 0x0A, 0x0642, head);
					log.Info("OTAUpgradeStartReq");
                var receive = (DataFrame)(Proxy.SendOTAMessage(frame));
                if (receive == null)
                {
                    return false;
                }
				var payload = receive.Payload;
                return receive.Command == 0x8642 && payload[0] == 0x00;
            }
            return true;
		}

		public bool OTAUpgradeStartDataReq()
		{
			if (Proxy != null)
			{
            // Publishes 2 percent before the request is sent, so the progress shows even if this
            // request then fails.
            OTAProgress = 2;
                    Proxy.SendOTAProgress(new UpgradeProgressEventParam(UpgradeErrorCode.IN_PROGRESS, 2, this.Name));
				var head = new byte[] { 0x15, 0x00, 0x00 };
				DataFrame frame = new DataFrame(0xff, 0x01, 0x00, (byte)(head.Length), 0x0A, 0x0642, head);
				log.Info("OTAUpgradeStartDataReq");
                var receive = (DataFrame)(Proxy.SendOTAMessage(frame));
                if (receive == null)
                {
                    return false;
                }
                    var payload = receive.Payload;
                return receive.Command == 0x8642 && payload[0] == 0x00;
			}
            return true;
		}

        #endregion
    }
}
