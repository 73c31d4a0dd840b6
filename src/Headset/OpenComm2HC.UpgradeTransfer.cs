/*
 * Streams an OTA firmware image from _fileBytes to the headset over HID, then asks the headset to
 * check the file MD5 and to close the transfer. TransportData moves the shared currentIndex
 * through the file and splits each requested range into chunks of at most maxTranportDataSize.
 * Each chunk is sent as a ManageSet OTATransferReq frame, a reply is read, and progress is
 * reported between 2 and 98. A failure goes to StopUpgrade; after the final block, the MD5 request
 * runs. OTATransferCompleteRes reports 99 and sends the end-of-transfer request. Both request
 * methods accept only a reply with command 0x8642 whose first payload byte is 0.
 */
using Lordario.Protocal.Config;
using Lordario.Protocal.Entities;
using Lordario.Protocal.Interface;
using Lordario.Protocal.Utils;
using System;
using System.Linq;

namespace Lordario.Protocal.Headset
{
    /// <summary>
    /// OpenComm2 单弓头戴
    /// </summary>
    public partial class OpenComm2HC : IHeadset
    {
        /// <summary>
        /// 传输数据，每次传输完数据之后，都要等待双方响应（会调用读Hid函数，在发送代码时，要注意避免Hid被阻塞）
        /// </summary>
        /// <param name="requestCount">请求的数据长度</param>
        /// <param name="offset">偏移值</param>
        public void TransportData(int requestCount, int offset)
        {
            try
            {
                // The zero-reply counter starts fresh on every call, so empty replies from an
                // earlier block do not count against this one.
                countReadDataError = 0;
                if (requestCount >= 250)
                {
                    Console.WriteLine();
                }
                if (requestCount <= 0)
                {
                    throw new ArgumentOutOfRangeException("请求的字节数必须大于0");
                }
                // The offset moves the read position before the end check and before any bytes
                // are copied, so a retry or skip starts, and is measured, from the shifted point.
                this.currentIndex += offset;
                // 是否最后一块数据
                bool isLastData = requestCount >= _fileBytes.Length - this.currentIndex;
                // The request is cut to what is left of the file. For example, with 1000 bytes,
                // currentIndex 900 and requestCount 200, isLastData is true because 200 >= 100,
                // and only 100 bytes are sent.
                requestCount = isLastData ? _fileBytes.Length - this.currentIndex : requestCount;
                int surplus = requestCount;
                bool success = true;

                // If Proxy.IsOTAStart turns false, the loop ends with success still true, so no
                // failure is reported from here.
                while (surplus > 0 && Proxy.IsOTAStart)
                {
                    // With a limit of 100 and 250 bytes to send, the loop sends chunks of 100, 100
                    // and 50.
                    int readCount = Math.Min(maxTranportDataSize, surplus);
                    // Each chunk is also limited against the real end of the array.
                    if (this.currentIndex + readCount > _fileBytes.Length)
                    {
                        readCount = _fileBytes.Length - this.currentIndex;
                    }
                    byte[] buffer = new byte[readCount];
                    Array.Copy(_fileBytes, currentIndex, buffer, 0, readCount);
                    this.currentIndex += readCount;
                    surplus -= readCount;

                    // Frame layout: byte 0 is the command id, byte 1 stays 0, byte 2 is the
                    // payload length, byte 3 is the last flag, and the data follows from byte 4.
                    byte[] sendBuffer = new byte[buffer.Length + 4];
                    sendBuffer[0] = 0x04; // command id;
                    // The length counts the data plus the flag byte at index 3.
                    sendBuffer[2] = (byte)(buffer.Length + 1); // Payload Length
                    // Only the chunk that reaches the end of the file carries this flag.
                    sendBuffer[3] = isLastData && surplus == 0 ? (byte)0x01 : (byte)0x00; // 是否是最后一块 1 is last data

                    Array.Copy(buffer, 0, sendBuffer, 4, buffer.Length);

                    DataFrame request = new DataFrame((byte)BmSendType.ReadCommand, (byte)OpMode.OP_WRITE, 0x00, (byte)sendBuffer.Length,
                        (ushort)CmdSetEnum.ManageSet, (ushort)ManageSetCommandEnum.OTATransferReq, sendBuffer);
                    byte[] txBuffer = HidDataUtil.GetLoop120SspWriteData(16, request);
                    HidSharp.HidStream hidStream = Proxy.WriteData(txBuffer);
                    byte[] readDataByte = Proxy.ReadData(hidStream);
                    // A reply whose first byte is 0 counts as an empty read, and any non-zero
                    // reply resets the count. The sixth zero in a row aborts the transfer.
                    if (readDataByte[0] == 0)
                    {
                        this.log.Info("TransportData readDataByte 为 0, countReadDataError : " + countReadDataError.ToString());
                        countReadDataError++;
                    }
                    else
                    {
                        countReadDataError = 0;
                    }
                    if (countReadDataError > 5)
                    {
                        log.Error("TransportData readDataByte 连续为 0 ，升级失败 ");
                        success = false;
                        break;
                    }
                    // Proxy's transport read-error flag is checked after every reply, and it
                    // aborts the transfer even when the reply was non-zero.
                    if (Proxy.IsOTATransportReadError)
                    {
                        this.log.Error("IsOTATransportReadError");
                        success = false;
                        break;
                    }

                    hidStream.Close();
                    // Progress maps the bytes sent onto 2 to 98. For example, 500 of 1000 bytes
                    // gives floor(0.5 * 96) + 2 = 50. The cap at 98 leaves 99 for
                    // OTATransferCompleteRes.
                    double progress = Math.Floor((double)this.currentIndex / _fileBytes.Length * 96) + 2;
                    if (progress > 98)
                        progress = 98;
                    this.OTAProgress = (int)progress;
                    UpgradeProgressEventParam param = new UpgradeProgressEventParam(UpgradeErrorCode.IN_PROGRESS, (int)progress, this.Name);
                    Proxy.SendOTAProgress(param);
                }

                // Both abort paths in the loop are reported as DONGLE_DISCONNECTED with progress
                // 0.
                if (!success)
                {
                    UpgradeProgressEventParam param = new UpgradeProgressEventParam(UpgradeErrorCode.DONGLE_DISCONNECTED, 0, this.Name);
                    this.StopUpgrade(param);
                }
                else
                {
                    if (isLastData)
                    {
                        // The MD5 check is sent only after the whole last block has gone out with
                        // no error; a rejected check fails the upgrade.
                        if (!this.OTAUpgradeIsCsrValidDoneReq())
                        {
                            this.StopUpgrade(new UpgradeProgressEventParam(UpgradeErrorCode.FAILED, 0, this.Name));
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Any exception, including the range check on requestCount, ends in a FAILED stop,
                // so callers never see the exception.
                UpgradeProgressEventParam param = new UpgradeProgressEventParam(UpgradeErrorCode.FAILED, 0, this.Name);
                this.StopUpgrade(param);
            }
        }

        /// <summary>
        /// 发送文件MD5进行校验
        /// </summary>
        public bool OTAUpgradeIsCsrValidDoneReq()
        {
            // Without a Proxy, nothing is sent and the check counts as passed.
            if (Proxy != null)
            {
                byte[] buffer = new byte[] { 0x16, 0x00, 0x04 }; // MD5
                // The MD5 bytes held by Proxy are added after the three-byte header.
                buffer = HidDataUtil.ConcatArrays(buffer, Proxy.FileMd5);
                DataFrame request = new DataFrame((byte)BmSendType.ReadCommand, (byte)OpMode.OP_WRITE, 0x00, (byte)buffer.Length,
                    (ushort)CmdSetEnum.ManageSet, (ushort)ManageSetCommandEnum.OTATransferReq, buffer);

                this.log.Info("OTAUpgradeIsCsrValidDoneReq");
                DataFrame responseFrame = Proxy.SendOTAMessage(request);
                if (responseFrame == null)
                    return false;
                byte[] payload = responseFrame.Payload;
                // An empty payload makes First() throw. When this is called from TransportData,
                // that exception becomes a FAILED stop.
                if (responseFrame.Command == 0x8642 && payload.First() == 0x00)
                    return true;
                else
                    return false;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// 向耳机传输结束
        /// </summary>
        public bool OTATransferCompleteRes()
        {
            if (Proxy != null)
            {
                // Progress is set to 99 before the request is sent, so it already shows 99 even if
                // the headset rejects the request.
                this.OTAProgress = 99;
                UpgradeProgressEventParam param = new UpgradeProgressEventParam(UpgradeErrorCode.IN_PROGRESS, 99, this.Name);
                Proxy.SendOTAProgress(param);

                // Uses the same four-byte header as the data frames, with command id 0x0c, a
                // payload length of 1, a last flag of 0 and no data.
                byte[] buffer = new byte[] { 0x0c, 0x00, 0x01, 0x00 };
                DataFrame request = new DataFrame((byte)BmSendType.ReadCommand, (byte)OpMode.OP_WRITE, 0x00, (byte)buffer.Length,
                    (ushort)CmdSetEnum.ManageSet, (ushort)ManageSetCommandEnum.OTATransferReq, buffer);

                this.log.Info("OTATransferCompleteRes");
                DataFrame responseFrame = Proxy.SendOTAMessage(request);
                if (responseFrame == null)
                    return false;
                byte[] payload = responseFrame.Payload;
                // The acceptance rule is the same as for the MD5 request: command 0x8642 and a
                // first payload byte of 0. A null response returns false.
                if (responseFrame.Command == 0x8642 && payload.First() == 0x00)
                    return true;
                else
                    return false;
            }
            else
            {
                return true;
            }
        }
    }
}
