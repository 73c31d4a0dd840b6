/*
 * Sends a series of OTA handshake requests to the headset through Proxy.SendOTAMessage. Each
 * method builds a DataFrame from fixed bytes, sends it and checks the reply's command code or
 * payload bytes, then reduces the result to a bool or a length. The methods share Proxy, log and
 * the UpgradeConnectError flag. Each one pauses 500 ms before sending, and each returns false or 0
 * when Proxy is null or no reply arrives.
 */
using System;
using System.Linq;
using System.Threading;
using Lordario.Protocal.Config;
using Lordario.Protocal.Entities;
using Lordario.Protocal.Interface;
using Lordario.Protocal.Utils;

namespace Lordario.Protocal.Headset
{
    public partial class OpenMeet : IHeadset
    {
        public bool OTASetTransportVersion()
        {
            // This 500 ms pause runs once before the first attempt; later retries wait only 100
            // ms.
            Thread.Sleep(500);

            var i = 0;
            var success = false;
            // Makes up to three attempts. An exception from sending is swallowed so the next
            // attempt still runs, and a null or non-matching reply also counts as a failed
            // attempt.
            while (i < 3)
            {
                try
                {
                    if (Proxy != null)
                    {
                        var data = new byte[] { 0x07, 0x00, 0x00, 0x00, 0x04 };
                        var frame = new DataFrame(0xff, 0x03, 0x00, (byte)data.Length, 0x001D, 0x000D, data);

                        log.Info("OTASetTransportVersion");

                        DataFrame result = Proxy.SendOTAMessage(frame);

                        // Success needs the reply's first payload byte to echo the leading 0x07 of
                        // the request data.
                        if (result != null && result.Payload[0] == 0x07)
                        {
                            success = true;
                            break;
                        }
                    }
                }
                catch (Exception)
                {
                }

                i++;
                Thread.Sleep(100);
            }

            return success;
        }

        public int OTAGetTransportLength()
        {
            if (Proxy != null)
            {
                Thread.Sleep(500);
                var data = new byte[] { 0x04 };
                var frame = new DataFrame(0xff, 0x04, 0x00, (byte)data.Length, 0x001D, 0x000C, data);
                log.Info("OTAGetTransportLength");
                DataFrame result = Proxy.SendOTAMessage(frame);
                if (result == null)
                    return 0;
                var payload = result.Payload;
                var byteArg = new byte[4];
                // Payload bytes 1 to 4 are read, so a shorter reply gives 0, the same result as no
                // reply.
                if (payload.Length < 5)
                    return 0;

                // Example on a little-endian host: payload [x,00,00,01,00] gives [00,00,01,00],
                // reversed to [00,01,00,00]; ToInt16 then reads the first two bytes, giving 256.
                Array.Copy(payload, 1, byteArg, 0, byteArg.Length);
                Array.Reverse(byteArg);
                return BitConverter.ToInt16(byteArg, 0);
            }

            return 0;
        }

        public bool OTARegistrationNotice()
        {
            if (Proxy != null)
            {
                Thread.Sleep(500);
                var data = new byte[] { 0x06 };
                var frame = new DataFrame(0xff, 0x03, 0x00, (byte)data.Length, 0x001D, 0x0007, data);

                log.Info("OTARegistrationNotice");

                DataFrame result = Proxy.SendOTAMessage(frame);

                // Only the reply's command code is checked; its payload is ignored.
                return result != null && result.Command == 0x0107;
            }

            return false;
        }

        public bool OTAUpgradeConnect()
        {
            if (Proxy != null)
            {
                Thread.Sleep(500);
                var frame = new DataFrame(0xff, 0x04, 0x00, 0x00, 0x001D, 0x0C00, null);

                log.Info("OTAUpgradeConnect");

                DataFrame result = Proxy.SendOTAMessage(frame);
                if (result == null)
                    return false;

                var command = result.Command;
                // A 0x0D80 reply whose first payload byte is 6 sets UpgradeConnectError. The
                // method still returns false, because only 0x0D00 counts as connected. The flag is
                // never cleared here.
                if (command == 0x0D80 && result.Payload.Length > 0 && result.Payload[0] == 6)
                    UpgradeConnectError = true;

                return command == 0x0D00;
            }


            return false;
        }

        public bool OTAUpgradeSyncReq()
        {
            if (Proxy != null)
            {
                Thread.Sleep(500);
                var data = new byte[] { 0x13, 0x00, 0x04 };
                // No request is sent without a file MD5. The hash is appended after the three
                // fixed bytes, and the frame's length byte counts both.
                if (Proxy.FileMd5 == null)
                    return false;
                data = HidDataUtil.ConcatArrays(data, Proxy.FileMd5);

                var frame = new DataFrame(0xff, 0x04, 0x00, (byte)data.Length, 0x001D, 0x0C02, data);

                log.Info("OTAUpgradeSyncReq");

                DataFrame result = Proxy.SendOTAMessage(frame);
                if (result == null)
                    return false;

                var payload = result.Payload;

                return result.Command == 0x0D02 && payload[0] == 0x00;
            }

            return false;
        }
    }
}
