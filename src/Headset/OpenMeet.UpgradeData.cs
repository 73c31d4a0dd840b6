/*
 * Sends a firmware image to the headset in chunks over HID and reports upgrade progress. The two
 * request methods send a small control frame through Proxy.SendOTAMessage and check the reply.
 * OTAUpgradeData walks the shared fields _fileByte, _dataCount, _mtu and _sentFrameCount: it wraps
 * each chunk, sends it, advances the offset and raises progress. Once the final chunk has gone
 * out, it calls OTAUpgradeIsCsrValidDoneReq.
 */
using HidSharp;
using Lordario.Protocal.Config;
using Lordario.Protocal.Entities;
using Lordario.Protocal.Interface;
using Lordario.Protocal.Utils;
using System;
using System.Linq;

namespace Lordario.Protocal.Headset
{
    public partial class OpenMeet : IHeadset
    {
        #region OTAUpgradeStart
        /// <summary>
        /// Returns true only when a reply arrives with command 0x0d02 and a first payload byte of
        /// 0x00. It returns false when Proxy is null or SendOTAMessage returns null.
        /// </summary>
        public bool OTAUpgradeStartReq()
        {
            if (Proxy != null)
            {
                byte[] payload = { 0x01, 0x0, 0x0 };//数据帧的具体内容
                DataFrame OTAUpgradeStartReqData = new DataFrame(0xff, 0x04, 0x00, (byte)payload.Length, 0x1d, 0x0c02, payload);
                log.Info($"OTAUpgradeStartReq");
                DataFrame reader = Proxy.SendOTAMessage(OTAUpgradeStartReqData);
                if (reader == null)
                    return false;
                byte[] data = reader.Payload;
                return (reader.Command == 0x0d02 && data[0] == 0x00);
            }
            return false;
        }
        #endregion
        #region OTAUpgradeStartData
        /// <summary>
        /// Same exchange as OTAUpgradeStartReq, except that the payload's first byte is 0x15.
        /// </summary>
        public bool OTAUpgradeStartDataReq()
        {
            if (Proxy != null)
            {
                byte[] payload = { 0x15, 0x0, 0x0 };//数据帧的具体内容
                DataFrame OTAUpgradeStartDataReqData = new DataFrame(0xff, 0x04, 0x00, (byte)payload.Length, 0x1d, 0x0c02, payload);
                log.Info($"OTAUpgradeStartDataReq");
                DataFrame reader = Proxy.SendOTAMessage(OTAUpgradeStartDataReqData);
                if (reader == null)
                    return false;
                byte[] data = reader.Payload;
                return (reader.Command == 0x0d02 && data[0] == 0x00);
            }
            return false;
        }
        #endregion
        #region OTAUpgradeData
        /// <summary>
        /// Sends up to length bytes of _fileByte, starting at _dataCount. Any exception ends the
        /// upgrade through StopUpgrade instead of propagating.
        /// </summary>
        private void OTAUpgradeData(int length)
        {
            try
            {
                bool isOTAEnd = false;
                while (length > 0)
                {
                    // With _mtu 200 and length 450, the chunks are 200, 200 and 50 bytes. The last
                    // chunk is also capped by the bytes left in the file.
                    _groupSize = Math.Min(_mtu, length);
                    int payloadLen = Math.Min(_groupSize, _fileByte.Length - _dataCount);
                    byte[] payLoad = new byte[payloadLen];
                    Array.Copy(_fileByte, _dataCount, payLoad, 0, payloadLen);
                    byte[] data = null;
                    byte[] lengthBytes = new byte[2];
                    // The length field counts the payload plus the flag byte. For payloadLen 300,
                    // the value 301 becomes 0x01 0x2D after the reverse on a little-endian host.
                    Array.Copy(BitConverter.GetBytes(payloadLen + 1), lengthBytes, 2);
                    Array.Reverse(lengthBytes);
                    // The flag byte is 0x01 only on the chunk that reaches the end of the file,
                    // and that chunk sets isOTAEnd.
                    if (_dataCount + _groupSize >= _fileByte.Length)
                    {
                        isOTAEnd = true;
                        data = HidDataUtil.ConcatArrays(new byte[][] { new byte[] { 0x04 }, lengthBytes, new byte[] { 0x01 }, payLoad });
                    }
                    else
                    {
                        data = HidDataUtil.ConcatArrays(new byte[][] { new byte[] { 0x04 }, lengthBytes, new byte[1], payLoad });
                    }
                    byte[] allData = HidDataUtil.GetOpenMeetSspUpdataDataWriteData(0x10, 0x04, 0x1d, 0x0c02, data);
                    // Frames over 512 bytes go out as two transfers. The first 512 bytes get
                    // header bytes 3 to 6 rewritten. The remainder gets its own header.
                    if (allData.Length > 512)
                    {
                        int firstpackageLength = 512;
                        byte[] firstPackage = new byte[firstpackageLength];
                        byte[] lastPackage = new byte[allData.Length - firstpackageLength];
                        Array.Copy(allData, 0, firstPackage, 0, firstpackageLength);
                        Array.Copy(allData, firstpackageLength, lastPackage, 0, allData.Length - firstpackageLength);
                        firstPackage[0x03] = 0xf7;
                        firstPackage[0x04] = 0x01;
                        firstPackage[0x05] = 0x02;
                        firstPackage[0x06] = 0x01;
                        Proxy.OTAOpenMeetTransferData(firstPackage, false);
                        //进行后续数据传输
                        byte[] lastPackageRevised = { 0x10, 0xA5, 0x5A, 0, 0, 0x02, 0x02, 0x02, 0x00 };
                        // Bytes 3 and 4 of the second header hold the remainder length low byte
                        // first. For a 700-byte frame the remainder is 188, giving 0xBC 0x00.
                        byte[] lastPktLenArr = BitConverter.GetBytes(lastPackage.Length);
                        System.Array.Resize(ref lastPktLenArr, 2);
                        lastPackageRevised[3] = lastPktLenArr[0];
                        lastPackageRevised[4] = lastPktLenArr[1];
                        byte[] totalLastPackage = HidDataUtil.ConcatArrays(new byte[][] { lastPackageRevised, lastPackage });
                        Proxy.OTAOpenMeetTransferData(totalLastPackage, true);
                    }
                    else
                    {
                        // Smaller frames are written directly, and the stream is closed after one
                        // read.
                        HidStream stream = Proxy.WriteData(allData);
                        byte[] response = Proxy.ReadData(stream);
                        stream.Close();
                    }
                    _sentFrameCount += 1;
                    _dataCount += _groupSize;
                    // length drops by _mtu, not by the chunk size, so a short final chunk still
                    // ends the loop.
                    length -= _mtu;
                    // Progress runs from 2 to 98. For example, 500 of 1000 bytes gives floor(48)+2
                    // = 50. The clamp keeps it at 98 until the validation step.
                    double currentProgressDoubleValue = Math.Floor((double)_dataCount / (double)_fileByte.Length * 96) + 2;
                    if (currentProgressDoubleValue > 98.0) currentProgressDoubleValue = 98.0;
                    OTAProgress = (int)currentProgressDoubleValue;
                    UpgradeProgressEventParam param = new UpgradeProgressEventParam(UpgradeErrorCode.IN_PROGRESS, (int)currentProgressDoubleValue, Name);
                    Proxy.SendOTAProgress(param);
                }
                if (isOTAEnd)
                {
                    OTAUpgradeIsCsrValidDoneReq();
                }
            }
            catch (Exception ex)
            {
                // Every failure is reported as DONGLE_DISCONNECTED with progress 1.
                var errParam = new UpgradeProgressEventParam(UpgradeErrorCode.DONGLE_DISCONNECTED, 1, Name);
                log.Error(ex.Message);
                StopUpgrade(errParam);
            }
        }
        #endregion
    }
}
