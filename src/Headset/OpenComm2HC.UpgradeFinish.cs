/*
 * Sends the closing steps of an over-the-air upgrade to the headset through Proxy and reports each
 * step's outcome as a bool. Each method builds a fixed DataFrame, sends it with SendOTAMessage and
 * accepts the reply only if its command is the request command with the top bit set and its first
 * payload byte is zero. For example, 0x0642 expects 0x8642 and 0x4002 expects 0xC002. When Proxy
 * is null, every method returns true without sending anything.
 */
using System;
using System.Threading;

using HidSharp;

using Lordario.Protocal.Entities;
using Lordario.Protocal.Config;


namespace Lordario.Protocal.Headset
{
    public partial class OpenComm2HC : Interface.IHeadset
    {
        public bool OTAUpgradeInProgressRes()
        {
            if (Proxy != null)
            {
                // The first payload byte selects the step under command 0x0642: 0x0E here, 0x10 in
                // OTAUpgradeCommitCfm and 0x07 in OTAAbortReq.
                byte[] bytePayload = { 0x0E, 0x00, 0x01, 0x00 };
                DataFrame cmd_data = new DataFrame(0xFF, 0x01, 0x00, (byte)bytePayload.Length, 0x0A, 0x0642, bytePayload);
                log.Info("OTAUpgradeInProgressRes");
                DataFrame response = Proxy.SendOTAMessage(cmd_data);
                // No reply counts as failure, unlike a missing Proxy, which counts as success.
                if (response == null)
                {
                    return false;
                }
                byte[] payload = response.Payload;

                return response.Command == 0x8642 && payload[0] == 0x00;
            }
            return true;
        }

        public bool OTAUpgradeCommitCfm()
        {
            if (Proxy != null)
            {
                byte[] bytePayload = { 0x10, 0x00, 0x01, 0x00 };

                DataFrame cmd_data = new DataFrame(0xFF, 0x01, 0x00, (byte)bytePayload.Length, 0x0A, 0x0642, bytePayload);
                log.Info("OTAUpgradeCommitCfm"); ;
                DataFrame response = Proxy.SendOTAMessage(cmd_data);
                if (response == null)
                {
                    return false;
                }
                byte[] payload = response.Payload;
                return response.Command == 0x8642 && payload[0] == 0x00;
            }
            return true;
        }


        public bool OTAUpgradeDisconnect()
        {
            // Any exception thrown while sending or reading the reply is swallowed and falls
            // through to return true.
            try {
                if (Proxy != null)
                {

                    // The length field is 0x00 and the payload is null, so this frame carries only
                    // the 0x0641 command.
                    DataFrame cmd_data = new DataFrame(0xFF, 0x01, 0x00, 0x00, 0x0A, 0x0641, null);

                    log.Info("OTAUpgradeDisconnect");
                    DataFrame response = Proxy.SendOTAMessage(cmd_data);
                    if (response == null)
                    {
                        return false;
                    }
                    byte[] payload = response.Payload;

                    return response.Command == 0x8641 && payload[0] == 0x00;
                }
            }
            catch (Exception)
            {

            }
            return true;
        }


        public bool OTAUnregister()
        {
            if (Proxy != null)
            {
                byte[] bytePayload = { 0x12 };


                DataFrame cmd_data = new DataFrame(0xFF, 0x01, 0x00, (byte)bytePayload.Length, 0x0A, 0x4002, bytePayload);
                log.Info("OTAUnregister");
                DataFrame response = Proxy.SendOTAMessage(cmd_data);

                // Unlike the other steps, a missing reply here is not a failure and falls through
                // to return true.
                if (response != null)
                {
                    byte[] payload = response.Payload;
                    return response.Command == 0xC002 && payload[0] == 0x00;
                }
            }
            return true;
        }


        public bool OTAAbortReq()
        {
            try {
                if (Proxy != null)
                {
                    byte[] bytePayload = { 0x07, 0x00, 0x00 };
                    DataFrame cmd_data = new DataFrame(0xFF, 0x01, 0x00, (byte)bytePayload.Length, 0x0A, 0x0642, bytePayload);
                    
                    DataFrame response = Proxy.SendOTAMessage(cmd_data);
                    if (response == null)
                    {
                        return false;
                    }
                    byte[] payload = response.Payload;
                    // The command and payload are read before the five-second pause, so the result
                    // is fixed before the sleep and only the return is delayed.
                    var cmd = response.Command;
                    Thread.Sleep(5000);
                    return cmd == 0x8642 && payload[0] == 0x00;
                }
            }
            catch (Exception)
            {
                // Here an exception is reported as failure, whereas OTAUpgradeDisconnect reports
                // it as success.
                return false;
            }
            return true;
        }

    }
}
