/*
 * Drives a device firmware-upgrade exchange by building command frames and handing them to the
 * proxy set through SetProxy, which must be called before any other method because every send goes
 * through it. Most methods wrap a short constant payload in a DataFrame carrying 0x001D and a
 * command word and pass it to SendOTAMessage; the payloads sent under 0x0C02 differ in their first
 * byte. UpgradeData is the bulk path: it slices the file into chunks, prefixes each with a header,
 * wraps it through HidDataUtil, splits results over 512 bytes in two, and sends them with
 * OTAOpenMeetTransferData while raising progress events. Its file read position is a field that
 * persists between calls.
 */
using Lordario.Protocal.Config;
using Lordario.Protocal.Entities;
using Lordario.Protocal.Utils;
using System;
using System.Linq;
using System.Text;

namespace Lordario.Protocal.OTA
{
    public class OTAProtocolSppV3 : IOTAProtocolService
    {
        ProtocalLogger log = ProtocalLogger.Instance;

        /// <summary>
        /// Members of the proxy are bound at runtime, so a missing method or an unset proxy fails
        /// only when a send is attempted.
        /// </summary>
        dynamic _proxy;

        public void SetProxy(dynamic proxy)
        {
            _proxy = proxy;
        }

        
        public void SetTransportVersion()
        {
            log.Info("OTASetTransportVersion");
            byte[] data = { 0x07, 0x00, 0x00, 0x00, 0x04 };
            var dataFrame = new DataFrame(0xff, 3, 0, (byte)data.Length, 0x001D, 0x000D, data);

            _proxy.SendOTAMessage(dataFrame);
        }

        
        public void GetTransportLength()
        {
            log.Info("OTAGetTransportLength");
            byte[] data = { 0x04 };
            var dataFrame = new DataFrame(0xff, 4, 0, (byte)data.Length, 0x001D, 0x000C, data);

            _proxy.SendOTAMessage(dataFrame);
        }



        
        public void RegistrationNotice()
        {
            log.Info("OTARegistrationNotice");
            byte[] data = { 0x06 };
            var dataFrame = new DataFrame(0xff, 3, 0, (byte)data.Length, 0x001D, 0x0007, data);

            _proxy.SendOTAMessage(dataFrame);
        }

        
        public void UpgradeConnect()
        {
            log.Info("OTAUpgradeConnect");
            var dataFrame = new DataFrame(0xff, 4, 0, 0, 0x001D, 0x0C00, null);

            _proxy.SendOTAMessage(dataFrame);
        }
        /// <summary>
        /// The frame length is cast to byte, so the three-byte prefix plus fileMd5 must total under
        /// 256 bytes or the length byte wraps.
        /// </summary>
        public void UpgradeSyncReq(byte[] fileMd5)
        {
            log.Info("OTAUpgradeSyncReq");
            byte[] reqData = { 0x13, 0x00, 0x04 };
            reqData = HidDataUtil.ConcatArrays(reqData, fileMd5);

            var dataFrame = new DataFrame(0xff, 4, 0, (byte)reqData.Length, 0x001D, 0x0C02, reqData);

            _proxy.SendOTAMessage(dataFrame);
        }


        
        public void UpgradeStartReq()
        {
            log.Info("OTAUpgradeStartReq");
            byte[] data = new byte[] { 0x01, 0x00, 0x00 };
            var dataFrame = new DataFrame(0xff, 4, 0, (byte)data.Length, 0x001D, 0x0C02, data);

            _proxy.SendOTAMessage(dataFrame);
        }

        
        public void UpgradeStartDataReq()
        {
            log.Info("OTAUpgradeStartDataReq");
            byte[] data = new byte[] { 0x15, 0x00, 0x00 };
            var dataFrame = new DataFrame(0xff, 4, 0, (byte)data.Length, 0x001D, 0x0C02, data);

            _proxy.SendOTAMessage(dataFrame);
        }


        /// <summary>
        /// Size of the current chunk; it equals _mtu except on the final, shorter chunk.
        /// </summary>
        int _groupSize;
        int _mtu = 837;

        /// <summary>
        /// Read offset into the upgrade file; nothing in this class resets it, so a later call
        /// resumes from where the previous call stopped.
        /// </summary>
        int _dataCount;
        public bool UpgradeData(byte[] upgradeFileData, int length, int offset, EventHandler<UpgradeProgressEventParam> upgradeProgressEvent)
        {
            bool isLast = false;
            try
            {
                // The loop stops when the caller's length budget is used up or when the
                // controller's upgrade flag is cleared.
                while (length > 0 && DeviceUpgradeController.Instance.IsHeadsetStartUpgrade)
                {
                    _groupSize = Math.Min(_mtu, length);
                    // Clamps the copy to the bytes left in the file.
                    var canTransferLength = Math.Min(_groupSize, upgradeFileData.Length - _dataCount);
                    var groupData = new byte[canTransferLength];

                    Array.Copy(upgradeFileData, _dataCount, groupData, 0, canTransferLength);

                    byte[] allGroupData = null;

                    byte[] lengthBytes = new byte[2];
                    // The big-endian length counts the flag byte plus the data: on a little-endian
                    // host 838 gives bytes 0x46,0x03, which the reverse turns into 0x03,0x46.
                    Array.Copy(BitConverter.GetBytes(canTransferLength + 1), lengthBytes, 2);
                    Array.Reverse(lengthBytes);

                    // For a 2000-byte file the chunks start at offsets 0, 837 and 1674; only at
                    // 1674 is 1674+837 at least 2000, so only that chunk gets flag byte 1.
                    if (_dataCount + _groupSize >= upgradeFileData.Length)
                    {
                        isLast = true;

                        allGroupData = HidDataUtil.ConcatArrays(new byte[] { (0x04) }, lengthBytes, new byte[] { (0x01) }, groupData);
                    }
                    else
                    {
                        allGroupData = HidDataUtil.ConcatArrays(new byte[] { (0x04) }, lengthBytes, new byte[] { 0 }, groupData);
                    }


                    var data = HidDataUtil.GetOpenMeetSspUpdataDataWriteData(0x10, 0x04, 0x0001D, 0x0C02, allGroupData);

                    // Wrapped chunks over 512 bytes are sent as two parts: the first 512 bytes
                    // with patched header bytes, then the remainder behind its own nine-byte
                    // header.
                    if (data.Length > 512)
                    {
                        var firstPackageLength = 512;
                        var firstPackage = new byte[firstPackageLength];

                        var lastPackage = new byte[data.Length - firstPackageLength];
                        Array.Copy(data, 0, firstPackage, 0, firstPackageLength);
                        Array.Copy(data, firstPackageLength, lastPackage, 0, data.Length - firstPackageLength);

                        firstPackage[3] = 247;
                        firstPackage[4] = 1;
                        firstPackage[5] = 2;
                        firstPackage[6] = 1;
                        // false marks an intermediate part; the call after it passes true to
                        // complete the chunk.
                        _proxy.OTAOpenMeetTransferData(firstPackage, false);

                        // Bytes 3 and 4 receive the remainder length low byte first, so a 700-byte
                        // remainder writes 0xBC then 0x02.
                        byte[] lastPackageHeader = { 0x10, 0xa5, 0x5a, 0x00, 0x00, 0x02, 0x02, 0x02, 0x00 };
                        var size = BitConverter.GetBytes(lastPackage.Length);
                        Array.Resize(ref size, 2);
                        lastPackageHeader[3] = size[0];
                        lastPackageHeader[4] = size[1];

                        var totalLastPackage = HidDataUtil.ConcatArrays(lastPackageHeader, lastPackage);

                        _proxy.OTAOpenMeetTransferData(totalLastPackage, true);
                    }
                    else
                    {
                        _proxy.OTAOpenMeetTransferData(data, true);
                    }

                    _dataCount += _groupSize;
                    // length falls by _mtu rather than by the chunk size, so a budget of 2000
                    // allows three passes: 2000, 1163, 326.
                    length -= _mtu;
                    // Progress maps the bytes sent onto 2..98: after 837 of 2000 bytes it is
                    // floor(40.176) + 2 = 42, and the cap keeps it at or below 98.
                    var upgradePer = Math.Floor((double)_dataCount / upgradeFileData.Length * 96) + 2;

                    if (upgradePer > 98.0)
                    {
                        upgradePer = 98.0;
                    }

                    if (upgradeProgressEvent != null)
                    {
                        upgradeProgressEvent(this, new UpgradeProgressEventParam(UpgradeErrorCode.IN_PROGRESS, (int)upgradePer, ""));
                    }


                }

            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed; the method then returns whatever isLast had
                // reached, so the caller sees false unless the final chunk was already built.
                log.Error(ex.Message);
            }

            return isLast;
        }


        
        /// <summary>
        /// Same layout as UpgradeSyncReq with a different first byte; the byte-cast length limit
        /// applies here too.
        /// </summary>
        public void UpgradeIsCsrValidDoneReq(byte[] fileMd5)
        {
            log.Info("OTAUpgradeIsCsrValidDoneReq");
            byte[] reqData = { 0x16, 0x00, 0x04 };
            reqData = HidDataUtil.ConcatArrays(reqData, fileMd5);

            var dataFrame = new DataFrame(0xff, 4, 0, (byte)reqData.Length, 0x001D, 0x0C02, reqData);

            _proxy.SendOTAMessage(dataFrame);
        }

        
        public void UpgradeTransferCompleteRes()
        {
            log.Info("OTATransferCompleteRes");
            byte[] data = { 0x0C, 0x00, 0x01, 0x00 };
            var dataFrame = new DataFrame(0xff, 4, 0, (byte)data.Length, 0x001D, 0x0C02, data);

            _proxy.SendOTAMessage(dataFrame);
        }

        
        public void UpgradeInProgressRes()
        {
            log.Info("OTAUpgradeInProgressRes");
            byte[] data = { 0x0e, 0x00, 0x01, 0x00 };
            var dataFrame = new DataFrame(0xff, 4, 0, (byte)data.Length, 0x001D, 0x0C02, data);

            _proxy.SendOTAMessage(dataFrame);
        }

        
        public void UpgradeCommitCfm()
        {
            log.Info("UPGRADE_IN_PROGRESS_RES");
            byte[] data = { 0x10, 0x00, 0x01, 0x00 };
            var dataFrame = new DataFrame(0xff, 4, 0, (byte)data.Length, 0x001D, 0x0C02, data);

            _proxy.SendOTAMessage(dataFrame);
        }

        public void Unregister()
        {
        }

        
        public void UpgradeDisconnect()
        {
            log.Info("OTAUpgradeDisconnect");
            var dataFrame = new DataFrame(0xff, 4, 0, 0, 0x001D, 0xc01, null);

            _proxy.SendOTAMessage(dataFrame);
        }

        /// <summary>
        /// Sends the 0x07 payload under 0x0C02 without writing a log entry.
        /// </summary>
        public void Abort()
        {
            byte[] data = { 0x07, 0, 0 };
            var dataFrame = new DataFrame(0xff, 4, 0, (byte)data.Length, 0x001D, 0x0C02, data);

            _proxy.SendOTAMessage(dataFrame);
        }
    }
}
