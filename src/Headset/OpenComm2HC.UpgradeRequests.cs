/*
 * Sends over-the-air upgrade control requests to the headset through Proxy. Each request builds a
 * short header, wraps it in a DataFrame with the same addressing fields and command 0x0642, and
 * waits for Proxy.SendOTAMessage to return the reply. A request succeeds only when the reply
 * command is 0x8642 and its first payload byte is zero. Without a Proxy, every method reports
 * success without sending anything.
 */
using HidSharp;
using HidSharp.Reports;
using HidSharp.Reports.Encodings;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Lordario.Protocal.Config;
using Lordario.Protocal.Entities;
using Lordario.Protocal.Interface;
using Lordario.Protocal.Utils;
using System;
using System.Dynamic;
using System.Threading;

namespace Lordario.Protocal.Headset
{
	public partial class OpenComm2HC : IHeadset
    {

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
                var head = new byte[] { 0x13, 0x00, 0x04, };
                    if (Proxy.FileMd5 == null)
                    {
                        return false;
                    }
                Thread.Sleep(1000);
                head = HidDataUtil.ConcatArrays(head, Proxy.FileMd5);
				// The length byte counts the header plus the checksum, so a 16-byte checksum gives
				// 19; because it is cast to byte, a total above 255 would wrap.
				DataFrame frame = new DataFrame(0xff, 0x01, 0x00, (byte)(head.Length), 0x0A, 0x0642, head);
				log.Info("OTAUpgradeSyncReq");
                // A null reply makes the Payload read throw, and the catch below turns that into
                // false.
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

		public bool OTAUpgradeStartReq()
		{
			if (Proxy != null)
			{
                var head = new byte[] { 0x01, 0x00, 0x00 };
				DataFrame frame = new DataFrame(0xff, 0x01, 0x00, (byte)(head.Length), 0x0A, 0x0642, head);
					log.Info("OTAUpgradeStartReq");
                var receive = (DataFrame)(Proxy.SendOTAMessage(frame));
                // A missing reply is checked explicitly here, since this method has no catch to
                // absorb the exception a null reply would cause.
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
            // Progress is set and reported before sending, so it stays at 2 even when the reply
            // fails.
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

	}
}
