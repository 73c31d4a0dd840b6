/*
 * Builds and parses the HID report that wraps a TLV message. ToBytes joins the report id, a
 * 10-byte header starting 0xA5 0x5A, a CRC16 of the message and the message built by GetPayload.
 * That message is a 40-byte TLV block holding tag1 and tag2, with optional data appended.
 * FromBytes reads these fields back at fixed offsets, but for a package order above 1 it only
 * copies the bytes after offset 9 into Value. Any exception in FromBytes, such as from input that
 * is too short, yields null.
 */
using System;
using Lordario.Protocal.Utils;

namespace Lordario.Protocal.Entities;

public class ProtocolData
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

        public ProtocolData()
        {
        }

        /// <summary>
        /// Tags arrive as ushort but are stored in int properties. A null value produces a message
        /// with no data part.
        /// </summary>
        public ProtocolData(byte reportId, ushort tag1, ushort tag2, byte[] value = null)
        {
            this.ReportId = reportId;
            Tag1 = tag1;
            Tag2 = tag2;
            Value = value;
        }

        /// <summary>
        /// No length check is made. Any index past the end of data throws, and the catch turns that
        /// into null.
        /// </summary>
        public static ProtocolData FromBytes(byte[] data)
        {
            try
            {
                ProtocolData protocolData = new ProtocolData();
                protocolData.ReportId = data[0];
                // The bytes are passed in their received order, so on a little-endian host data[1]
                // is the low byte: 0xA5,0x5A reads as 0x5AA5.
                protocolData.StartBit = BitConverter.ToUInt16(new byte[] { data[1], data[2] }, 0);
                protocolData.VaildPackageLength = BitConverter.ToUInt16(new byte[] { data[3], data[4] }, 0);
                protocolData.TotalPackageNumber = data[5];
                protocolData.PackageOrder = data[6];

                // Later packages carry only value bytes after offset 9. Value is a fixed 512
                // bytes, so a report longer than 521 bytes throws and yields null.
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
                // Offsets follow ToBytes, which puts 13 bytes (report id, header and CRC) before
                // the message. So message offset 16 (tag1) is data[29], offset 28 (tag2) is
                // data[41], offset 36 (the value length) is data[49], and the value starts at
                // data[53].
                protocolData.Tag1 = System.BitConverter.ToInt32(new byte[] { data[29], data[30], data[31], data[32] }, 0);
                protocolData.Tag2 = System.BitConverter.ToInt32(new byte[] { data[41], data[42], data[43], data[44] }, 0);
                int tag3Len = BitConverter.ToInt32(new byte[] { data[49], data[50], data[51], data[52] }, 0);
                protocolData.Value = new byte[tag3Len];
                Array.Copy(data, 53, protocolData.Value, 0, protocolData.Value.Length);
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
            // The CRC covers only the message, not the report id or the header, and GetBytes
            // writes it in host byte order.
            byte[] checkSum = BitConverter.GetBytes(CRC16.CalculateCRC(message));
            // The lengths are written low byte first, as FromBytes reads them. A 40-byte message
            // gives total 44 (0x2C) and payload length 40.
            byte[] head = new byte[] { 0xA5, 0x5A, (byte)(message.Length + 4), (byte)((message.Length + 4) >> 8), 0x01, 0x01, 0x00, 0x00, (byte)message.Length, (byte)(message.Length >> 8) };
            // Final layout: the report id, 10 header bytes, 2 CRC bytes, then the message, which
            // therefore starts at index 13.
            return HidDataUtil.ConcatArrays([reportId, head, checkSum, message]);
        }

        private byte[] GetPayload(int tag1, int tag2, byte[] writeData)
        { 
            // The block is made of 4-byte little-endian fields: tag 1 with length 0x20 (32), tag 2
            // with length 4 and then tag1, tag 3 with length 4 and then tag2, and finally tag 4,
            // whose length at offset 36 stays 0 when there is no data.
            byte[] message = new byte[40];
            message[0] = 0x01;
            message[4] = 0x20;
            message[8] = 0x02;
            message[12] = 0x04;
            Array.Copy(BitConverter.GetBytes(tag1), 0, message, 16, 4);
            message[20] = 0x03;
            message[24] = 0x04;
            Array.Copy(BitConverter.GetBytes(tag2), 0, message, 28, 4);
            message[32] = 0x04;
            if (writeData != null && writeData.Length != 0)
            {
                int length = writeData.Length;
                Array.Copy(BitConverter.GetBytes(length), 0, message, 36, 4);
                // Appending the data also raises the outer length to 32 plus the data size: 5 data
                // bytes give an outer length of 37 and a 45-byte message.
                message = HidDataUtil.ConcatArrays(message, writeData);

                //payload的长度
                Array.Copy(BitConverter.GetBytes(32 + length), 0, message, 4, 4);
            }

            return message;
        }


    }
