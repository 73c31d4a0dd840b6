using System;
using System.Linq;
using Lordario.Protocal.Entities;

namespace Lordario.Protocal.Utils
{
    /// <summary>
    /// Builds the HID reports that carry SSP frames to the headset through a dongle.
    /// </summary>
    public static class HidDataUtil
    {
        /// <summary>
        /// Joins the arrays in order.
        /// </summary>
        public static byte[] ConcatArrays(params byte[][] arrays)
        {
            return arrays.SelectMany(array => array).ToArray();
        }

        /// <summary>
        /// Loop110 framing: report id, 5A A5, the frame length high byte first, then the frame.
        /// </summary>
        public static byte[] GetSspWriteData(byte reportId, DataFrame dataFrame)
        {
            byte[] frame = dataFrame.ToBytes();
            byte[] head = { reportId, 0x5A, 0xA5, (byte)(frame.Length >> 8), (byte)frame.Length };
            return ConcatArrays(head, frame);
        }

        /// <summary>
        /// Loop120 framing: report id, then the 12-byte header ProtocolData writes (A5 5A, valid
        /// length = frame + 4, total 1, order 1, protocol type 2, reserved 0, payload length, CRC
        /// of the frame; two-byte fields low byte first), then the frame.
        /// </summary>
        public static byte[] GetLoop120SspWriteData(byte reportId, DataFrame dataFrame)
        {
            byte[] frame = dataFrame.ToBytes();
            byte[] head = { reportId, 0xA5, 0x5A, 0, 0, 0x01, 0x01, 0x02, 0x00, 0, 0 };
            BitConverter.GetBytes((ushort)(frame.Length + 4)).CopyTo(head, 3);
            BitConverter.GetBytes((ushort)frame.Length).CopyTo(head, 9);
            return ConcatArrays(head, BitConverter.GetBytes(CRC16.CalculateCRC(frame)), frame);
        }

        /// <summary>
        /// The Loop120 framing of one OpenMeet OTA frame. The data may pass 255 bytes, so the
        /// frame's own length byte is cut and the header's 16-bit fields hold the true length.
        /// </summary>
        public static byte[] GetOpenMeetSspUpdataDataWriteData(byte reportId, byte version, ushort vendorId, ushort command, byte[] data)
        {
            return GetLoop120SspWriteData(reportId, new DataFrame(0xFF, version, 0, (byte)data.Length, vendorId, command, data));
        }
    }
}
