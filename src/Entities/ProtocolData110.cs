/*
 * Uses the same report frame as ProtocolData but a different message layout. The message is an
 * 8-byte outer TLV, then a tag-4 TLV holding the value, then a tag-3 TLV carrying tag2, then a
 * tag-2 TLV carrying tag1, each tag in two bytes. FromBytes walks that order: it reads the value
 * length at data[25] and finds both tag fields after the value. Any exception in FromBytes yields
 * null.
 */
using System;
using Lordario.Protocal.Entities;
using Lordario.Protocal.Utils;

namespace Lordario.Protocal.Entities
    {
    public class ProtocolData110
    {
        public byte ReportId { get; set; }

        public ushort StartBit { get; set; }

        public ushort VaildPackageLength { get; set; }

        public byte TotalPackageNumber { get; set; }

        public byte PackageOrder { get; set; }

        public byte ProtocolType { get; set; }

        public byte ReserverByte { get; set; }

        public ushort PayloadLength { get; set; }

        public ushort Crc { get; set; }


        //tag(4字节)
        public int Tag1 { get; set; }
        //value_len(4字节)
        //value(测试Value_len个字节)
        public int Tag2 { get; set; }

        public byte[] Payload { get; set; }

        public byte[] Tlv1 { get; set; }

        public byte[] Tlv2 { get; set; }

        public byte[] Tlv3 { get; set; }

        public byte[] Tlv4 { get; set; }


        public byte[] Value { get; set; }

        public ProtocolData110()
        {

        }

        /// <summary>
        /// Value has no default here, but GetPayload still accepts null and then sends an empty
        /// data TLV.
        /// </summary>
        public ProtocolData110(byte reportId, ushort tag1, ushort tag2, byte[] value)
        {
            this.ReportId = reportId;
            Tag1 = tag1;
            Tag2 = tag2;
            Value = value;

        }

        public static ProtocolData110 FromBytes(byte[] data)
        {
            try
            {
                ProtocolData110 protocolData = new ProtocolData110();
                protocolData.ReportId = data[0];
                protocolData.StartBit = BitConverter.ToUInt16(new byte[] { data[1], data[2] }, 0);
                protocolData.VaildPackageLength = BitConverter.ToUInt16(new byte[] { data[3], data[4] }, 0);
                protocolData.TotalPackageNumber = data[5];
                protocolData.PackageOrder = data[6];

                // As in ProtocolData, later packages only copy the bytes after offset 9 into a
                // fixed 512-byte Value.
                if (protocolData.PackageOrder > 1)
                {
                    protocolData.Value = new byte[512];
                    Array.Copy(data, 9, protocolData.Value, 0, data.Length - 9);
                    return protocolData;
                }

                protocolData.ProtocolType = data[7];
                protocolData.ReserverByte = data[8];
                protocolData.PayloadLength = BitConverter.ToUInt16(new byte[] { data[9], data[10] }, 0);
                protocolData.Crc = BitConverter.ToUInt16(new byte[] { data[11], data[12] }, 0);

                protocolData.Payload = new byte[protocolData.PayloadLength];
                Array.Copy(data, 13, protocolData.Payload, 0, protocolData.PayloadLength);

                // Message offsets shift by 13 for the report id, header and CRC. The data TLV's
                // length field at message byte 12 is data[25], and its value starts at data[29].
                int tag3Len = BitConverter.ToInt32(new byte[] { data[25], data[26], data[27], data[28] }, 0);
                protocolData.Value = new byte[tag3Len];
                Array.Copy(data, 29, protocolData.Value, 0, protocolData.Value.Length);

                // Steps past the value and the 8-byte tag and length of the tag-3 TLV to reach its
                // two value bytes; with a 4-byte value, index is 41.
                int index = 29 + tag3Len + 8;
                // Only two bytes are read and the high bytes are padded with zeros, so Tag2 is
                // always between 0 and 65535.
                protocolData.Tag2 = System.BitConverter.ToInt32(
            [
                data[index],
                data[index + 1],
                0,
                0
            ], 0);

                // Skips those two bytes plus the next TLV's 8-byte tag and length, so 41 becomes
                // 51 and points at tag1's two bytes.
                index = index + 10;
                protocolData.Tag1 = System.BitConverter.ToInt32(
               [
                   data[index],
                   data[index + 1],
                   0,
                   0
               ], 0);

                return protocolData;

            }
            catch (Exception e)
            {
                return null;
            }
        }

        public byte[] ToBytes()
        {
            byte[] reportId = [this.ReportId];
            byte[] message = GetPayload(Tag1, Tag2, Value);
            // The CRC covers the message only and is written in host byte order.
            byte[] checkSum = BitConverter.GetBytes(CRC16.CalculateCRC(message));
            // Same header as ProtocolData, with the lengths stored low byte first.
            byte[] head = new byte[] { 0xA5, 0x5A, (byte)(message.Length + 4), (byte)((message.Length + 4) >> 8), 0x01, 0x01, 0x00, 0x00, (byte)message.Length, (byte)(message.Length >> 8) };
            return HidDataUtil.ConcatArrays([reportId, head, checkSum, message]);
        }

        private byte[] GetPayload(int tag1, int tag2, byte[] writeData)
        {
            // An outer length of 0x1C (28) is the data TLV header (8 bytes) plus the two tag TLVs
            // (10 bytes each), which is the case when there is no data.
            byte[] outerTlv = [0x01, 0x00, 0x00, 0x00, 0x1C, 0x00, 0x00, 0x00];

            byte[] dataTlv = [0x04, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00];

            // Each tag TLV is a 4-byte tag, a 4-byte length of 2 and two value bytes, so only the
            // low 16 bits of tag1 and tag2 are sent.
            byte[] tag2Tlv = [0x03, 0x00, 0x00, 0x00, 0x02, 0x00, 0x00, 0x00, 0x02, 0x00];
            byte[] tag1Tlv = [0x02, 0x00, 0x00, 0x00, 0x02, 0x00, 0x00, 0x00, 0x02, 0x00];

            // Each tag is written in two bytes, low byte first, as FromBytes reads it back.
            tag2Tlv[8] = (byte)tag2;
            tag2Tlv[9] = (byte)(tag2 >> 8);
            tag1Tlv[8] = (byte)tag1;
            tag1Tlv[9] = (byte)(tag1 >> 8);
            if (writeData != null && writeData.Length != 0)
            {
                int length = writeData.Length;
                Array.Copy(BitConverter.GetBytes(length), 0, dataTlv, 4, 4);
                dataTlv = HidDataUtil.ConcatArrays(dataTlv, writeData);
                // The outer length is recomputed to cover everything after the outer TLV: 4 data
                // bytes give 12 + 10 + 10 = 32.
                Array.Copy(BitConverter.GetBytes(dataTlv.Length + tag1Tlv.Length + tag2Tlv.Length), 0, outerTlv, 4, 4);
            }

            // The order must match FromBytes, which expects the data TLV first, then tag 3, then
            // tag 2.
            return HidDataUtil.ConcatArrays(outerTlv, dataTlv, tag2Tlv, tag1Tlv);
        }
    }
}
