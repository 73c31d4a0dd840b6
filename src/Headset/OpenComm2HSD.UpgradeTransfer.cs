/*
 * Sends an over-the-air firmware image to the headset in chunks over HID, then asks the device to
 * verify it. TransportData moves a cursor, currentIndex, through the file bytes. It wraps each
 * chunk in a DataFrame with command 0x0642, packs the frame for the proxy type, writes it and
 * reads a reply, and reports progress after each chunk. More than five zero replies in a row, a
 * proxy read error or any exception stops the upgrade. After the chunk that reaches the end of the
 * file, OTAUpgradeIsCsrValidDoneReq sends the file MD5 and checks the reply.
 */
using HidSharp;
using Newtonsoft.Json;
using Lordario.Protocal.Config;
using Lordario.Protocal.Dongle;
using Lordario.Protocal.Entities;
using Lordario.Protocal.Interface;
using Lordario.Protocal.Utils;
using System;
using System.Linq;

namespace Lordario.Protocal.Headset
{
    public partial class OpenComm2HSD : IHeadset
    {
        /// <summary>
        /// currentIndex is a field, so each call continues from where the previous call left off,
        /// shifted by offset. A requestCount of zero or less throws, and the catch below reports
        /// that as FAILED.
        /// </summary>
        public void TransportData(int requestCount, int offset)
        {
            try
            {
                if (_fileBytes == null)
                {
                    _fileBytes = Proxy.OTAFileData;
                    log.Info("TransportData _fileBytes 为空");
                }
                // Resets the miss counter so that zero replies are counted only within this call.
                countReadDataError = 0;
                if (requestCount >= 250)
                {
                    Console.WriteLine();
                }
                if (requestCount <= 0)
                {
                    throw new ArgumentOutOfRangeException("请求的字节数必须大于0");
                }
                var hash = _fileBytes.GetHashCode();
                // The offset is added before the end check, so the remaining length below is
                // measured from the new position.
                currentIndex += offset;
                // Example: with a file length of 1000, currentIndex 900 after the offset and
                // requestCount 200, 200 >= 100 makes isEndData true and trims requestCount to 100.
                bool isEndData = requestCount >= (_fileBytes.Length - currentIndex);
                requestCount = isEndData ? (_fileBytes.Length - currentIndex) : requestCount;
                int needTranSmitDataLocalSplitSize = requestCount;
                bool IsCsrValidDone = true;
                int i = 0;
                // If Proxy.IsOTAStart turns false, the loop stops without setting IsCsrValidDone
                // to false, so no failure event is sent.
                while ((needTranSmitDataLocalSplitSize > 0) && Proxy.IsOTAStart)
                {
                    // Example: with maxTranportDataSize 50 and 100 bytes left, this sends two
                    // packets of 50 bytes.
                    int readSize = Math.Min(maxTranportDataSize, needTranSmitDataLocalSplitSize);
                    if ((currentIndex + readSize) > _fileBytes.Length)
                    {

                        readSize = _fileBytes.Length - currentIndex;
                    }



                    byte[] bytesToSend = new byte[readSize];
                    Array.Copy(_fileBytes, currentIndex, bytesToSend, 0, readSize);
                    currentIndex += readSize;
                    needTranSmitDataLocalSplitSize -= readSize;
                    byte[] sspbyteToSend = null;
                    #region audio filedata

                    #region update
                    // The payload is a four-byte header followed by the chunk. bytes[2] holds the
                    // chunk length plus one for the flag byte, cast to byte.
                    byte[] bytes = new byte[readSize + 4];
                    bytes[0] = 0x04;
                    bytes[1]  = 0x00;
                    bytes[2] = (byte)(readSize + 1);
                    // Flag 1 marks only the packet that reaches the end of the file.
                    bytes[3] = (byte)(isEndData && needTranSmitDataLocalSplitSize == 0 ? 1 : 0);

                    Array.Copy(bytesToSend, 0, bytes, 4, bytesToSend.Length);
                    DataFrame df = new DataFrame(0xFF, 0x01, 0x00, (byte)bytes.Length, 0x0A, 0x0642, bytes);
                    
                    // Loop120 and Loop110 use different SSP packers. For any other proxy type,
                    // sspbyteToSend stays null.
                    if (Proxy is Loop120)
                    {
                        sspbyteToSend = HidDataUtil.GetLoop120SspWriteData(16, df);
                    }
                    else if (Proxy is Loop110)
                    {
                        sspbyteToSend = HidDataUtil.GetSspWriteData(16, df);
                    }
                    #endregion

                    #endregion
                    HidStream hidStream = Proxy.WriteData(sspbyteToSend);

                    var readDataByte = Proxy.ReadData(hidStream);
                    // A first reply byte of 0 counts as a miss. Six misses in a row push the
                    // counter past 5 and end the loop.
                    if (readDataByte[0] == 0)
                    {
                        log.Info("TransportData readDataByte 为 0" + $", countReadDataError : {countReadDataError}");
                        countReadDataError++;
                    }
                    else
                    {
                        countReadDataError = 0;
                    }
                    ///错误代码
                    if (countReadDataError> 5)
                    {
                        log.Error("TransportData readDataByte 连续为 0 ，升级失败 ");
                        IsCsrValidDone = false;
                        break;
                    }
                    if (Proxy.IsOTATransportReadError)
                    {
                        log.Error($"IsOTATransportReadError");
                        IsCsrValidDone = false;
                        break;
                    }
                    hidStream.Close();

                    // Maps the cursor onto the range 2 to 98. Example: currentIndex 500 of 1000
                    // gives floor(48) + 2 = 50. At the end of the file, 96 + 2 = 98.
                    var progress = Math.Floor((double)currentIndex / (double)_fileBytes.Length * 96) + 2;

                    if (progress > 98)
                    {
                        progress = 98;
                    }
                    OTAProgress = (int)progress;



                    UpgradeProgressEventParam upgradeProgress = new UpgradeProgressEventParam(UpgradeErrorCode.IN_PROGRESS, (int)progress, this.Name);
                    //跟以往数据不同 多次初始化
                    Proxy.SendOTAProgress(upgradeProgress);
                    i++;
                }
                if (!IsCsrValidDone)
                {
                    // Every break out of the loop is reported as DONGLE_DISCONNECTED with progress
                    // 0.
                    UpgradeProgressEventParam upgradeProgress = new UpgradeProgressEventParam(UpgradeErrorCode.DONGLE_DISCONNECTED, 0, this.Name);
                    
                    StopUpgrade(upgradeProgress);
                    return;
                }
                // The checksum request is sent only after the chunk that reaches the end of the
                // file; a rejected check fails the upgrade.
                if (isEndData)
                {
                    //CSR校验 
                    if (!OTAUpgradeIsCsrValidDoneReq())
                    {
                        StopUpgrade(new UpgradeProgressEventParam(UpgradeErrorCode.FAILED, 0, this.Name));
                    }
                }

            }
            catch (Exception ex)
            {
               
                // Any exception in the transfer, including the argument check above, stops the
                // upgrade as FAILED with progress 0.
                UpgradeProgressEventParam upgradeProgress = new UpgradeProgressEventParam(UpgradeErrorCode.FAILED, 0, this.Name);
                
                StopUpgrade(upgradeProgress);

                log.Error(ex.Message);
            }
        }

        /// <summary>
        /// Builds a payload of 0x16 0x00 0x04 followed by the MD5 bytes. It passes only when the
        /// reply has command 0x8642 and a first payload byte of 0. No reply gives false. With no
        /// MD5 set, it returns true without sending anything.
        /// </summary>
        public bool OTAUpgradeIsCsrValidDoneReq()
        {
            if (Proxy.FileMd5 != null)
            {
                var buffer = new byte[3] { 0x16, 0x00, 0x04 };
                buffer = HidDataUtil.ConcatArrays(buffer, Proxy.FileMd5);
                var df = new DataFrame(0xFF, 0x01, 0x00, (byte)buffer.Length, 0x0A, 0x0642, buffer);

               
                log.Info($"OTAUpgradeIsCsrValidDoneReq");
                DataFrame response = Proxy.SendOTAMessage(df);
                if (response == null)
                {
                    return false;
                }
                var downData = response.Payload;
                return response.Command == 0x8642 && downData[0] == 0;
            }
            return true;
        }
    }
}
