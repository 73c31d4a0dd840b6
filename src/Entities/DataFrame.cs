/*
 * Converts a frame of an 8-byte header plus payload to and from bytes. FromBytes reads the start
 * byte, version, flag and payload length, then the vendor id and command as big-endian 16-bit
 * values, then copies the payload. ToBytes writes the same layout but takes the length byte from
 * Payload, not from PayloadLength. FromBytes returns null when the first byte is not 0xFF or when
 * any step throws.
 */
using System;

namespace Lordario.Protocal.Entities;

public class DataFrame
    {
        public byte StartFrame { get; set; }     
        public byte Version { get; set; }        
        public byte Flag { get; set; }           
        public byte PayloadLength { get; set; }  
        public ushort VenderId { get; set; }     
        public ushort Command { get; set; }      
        public byte[] Payload { get; set; }      

        public DataFrame(byte startFrame, byte version, byte flag, byte payloadLength, ushort venderId, ushort command, byte[] payload)
        {
            this.StartFrame = startFrame;
            this.Version = version;
            this.Flag = flag;
            this.PayloadLength = payloadLength;
            this.VenderId = venderId;
            this.Command = command;
            this.Payload = payload;
        }

        public DataFrame() { 

        }


        // 反序列化方法
        public static DataFrame FromBytes(byte[] data)
        {
            try
            {
                // The throw lands in the catch below, so a null array or one shorter than 8 bytes
                // also yields null.
                if (data == null || data.Length < 8)
                {
                    throw new ArgumentException("Data array is too short to contain a valid DataFrame.");
                }

                if (data[0] != 0xFF)
                {
                    return null;
                }

                DataFrame dataFrame = new DataFrame();
                dataFrame.StartFrame = data[0];
                dataFrame.Version = data[1];
                dataFrame.Flag = data[2];
                dataFrame.PayloadLength = data[3];
                // The two bytes are swapped before BitConverter, so on a little-endian host
                // data[4] becomes the high byte: 0x00,0x1D gives 0x001D.
                dataFrame.VenderId = BitConverter.ToUInt16(new byte[] { data[5], data[4] }, 0);  // 注意字节序
                dataFrame.Command = BitConverter.ToUInt16(new byte[] { data[7], data[6] }, 0);  // 注意字节序

                // With PayloadLength 0, Payload stays null. If data holds fewer than 8 +
                // PayloadLength bytes, BlockCopy throws and null is returned.
                if (dataFrame.PayloadLength > 0)
                {
                    dataFrame.Payload = new byte[dataFrame.PayloadLength];
                    Buffer.BlockCopy(data, 8, dataFrame.Payload, 0, dataFrame.PayloadLength);
                }

                return dataFrame;
            }
            catch (Exception e)
            {
                return null;
            }
        }

        // 序列化方法
        public byte[] ToBytes()
        {
            byte[] data = new byte[8 + (Payload?.Length ?? 0)];  // 预分配数组空间
            data[0] = StartFrame;
            data[1] = Version;
            data[2] = Flag;
            // The byte cast keeps only the low 8 bits, so a 300-byte payload writes 44 here while
            // all 300 bytes are still copied.
            data[3] = (byte)(Payload?.Length ?? 0);

            byte[] venderIdBytes = BitConverter.GetBytes(VenderId);
            // BitConverter gives the host's little-endian order, and reversing it puts the high
            // byte first, as FromBytes reads it: 0x0C01 is written as 0x0C,0x01.
            Array.Reverse(venderIdBytes);  // 确保按照指定的字节序转换
            Buffer.BlockCopy(venderIdBytes, 0, data, 4, 2);

            byte[] commandBytes = BitConverter.GetBytes(Command);
            Array.Reverse(commandBytes);  // 确保按照指定的字节序转换
            Buffer.BlockCopy(commandBytes, 0, data, 6, 2);

            if (Payload != null && Payload.Length > 0)
            {
                Buffer.BlockCopy(Payload, 0, data, 8, Payload.Length);
            }

            return data;
        }
    }
