/*
 * Round-trip checks for the wire formats. Each codec test builds a DataFrame, ProtocolData or
 * ProtocolData110, serialises it, parses it back and compares the fields. The framing tests check
 * where HidDataUtil places the frame inside a report: offset 5 for Loop110, offset 13 for Loop120
 * and for large OpenMeet writes. The last test pins CRC16 to a known check value, and the assembly
 * attribute makes all test classes run one at a time.
 */
using System;
using System.Linq;
using System.Text;
using Lordario.Protocal.Entities;
using Lordario.Protocal.Utils;
using Xunit;

// The library keeps singletons (Connector, DeviceUpgradeController, the JSON cache), so test
// classes run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Lordario.Protocal.Tests;

public class FrameCodecTests
{
    [Fact]
    public void DataFrameReadsBackWhatItWrites()
    {
        var frame = new DataFrame(0xFF, 0x01, 0x02, 3, 0x0A1D, 0x7004, new byte[] { 1, 2, 3 });

        var read = DataFrame.FromBytes(frame.ToBytes());

        Assert.Equal((0xFF, 0x01, 0x02, 3, 0x0A1D, 0x7004), (read.StartFrame, read.Version, read.Flag, read.PayloadLength, read.VenderId, read.Command));
        Assert.Equal(new byte[] { 1, 2, 3 }, read.Payload);
        // A buffer whose first byte is not 0xFF is rejected with null rather than parsed.
        Assert.Null(DataFrame.FromBytes(new byte[] { 0xFE, 0, 0, 0, 0, 0, 0, 0 }));
    }

    [Fact]
    public void ProtocolDataReadsBackWhatItWrites()
    {
        byte[] value = Enumerable.Range(0, 60).Select(i => (byte)i).ToArray();
        byte[] bytes = new ProtocolData(0x12, 0x11, 0x8006, value).ToBytes();

        var read = ProtocolData.FromBytes(bytes);

        Assert.Equal((0x12, 0x5AA5, 0x11, 0x8006), (read.ReportId, read.StartBit, read.Tag1, read.Tag2));
        Assert.Equal(value, read.Value);
        Assert.Equal(CRC16.CalculateCRC(read.Payload), read.Crc);
        Assert.Equal(read.PayloadLength + 4, read.VaildPackageLength);
    }

    [Fact]
    public void ProtocolData110ReadsBackWhatItWrites()
    {
        byte[] bytes = new ProtocolData110(0x12, 0x11, 0x86, new byte[] { 3, 0, 0, 0, 12, 0, 0, 0 }).ToBytes();

        var read = ProtocolData110.FromBytes(bytes);

        Assert.Equal((0x12, 0x11, 0x86), (read.ReportId, read.Tag1, read.Tag2));
        Assert.Equal(new byte[] { 3, 0, 0, 0, 12, 0, 0, 0 }, read.Value);
        Assert.Equal(CRC16.CalculateCRC(read.Payload), read.Crc);
    }

    [Fact]
    public void Loop110FramingCarriesTheFrameAtOffsetFive()
    {
        var frame = new DataFrame(0xFF, 0x01, 0x00, 0, 0x0A, 0x7001, null);

        byte[] bytes = HidDataUtil.GetSspWriteData(0x10, frame);

        // The Loop110 header is the report id, 5A A5 and a big-endian length. A DataFrame with no
        // payload is 8 bytes long, so the length reads 00 08.
        Assert.Equal(new byte[] { 0x10, 0x5A, 0xA5, 0x00, 0x08 }, bytes.Take(5));
        Assert.Equal(0x7001, DataFrame.FromBytes(bytes.Skip(5).ToArray()).Command);
    }

    [Fact]
    public void Loop120FramingCarriesTheFrameAtOffsetThirteen()
    {
        var frame = new DataFrame(0xFF, 0x01, 0x00, 2, 0x0A, 0x0302, new byte[] { 9, 8 });

        byte[] bytes = HidDataUtil.GetLoop120SspWriteData(0x10, frame);

        var header = ProtocolData.FromBytes(bytes.Concat(new byte[64]).ToArray());
        // Worked numbers: 8 frame header bytes plus the 2 payload bytes give a PayloadLength of
        // 10, and the valid length is 10 + 4 = 14. A frame this short goes in one package (total
        // 1, order 1) with protocol type 2.
        Assert.Equal((0x10, 0x5AA5, 14, 1, 1, 2, 10), (header.ReportId, header.StartBit, header.VaildPackageLength, header.TotalPackageNumber, header.PackageOrder, header.ProtocolType, header.PayloadLength));
        // The header CRC covers the whole serialised DataFrame, not just its payload bytes.
        Assert.Equal(CRC16.CalculateCRC(frame.ToBytes()), header.Crc);
        var read = DataFrame.FromBytes(bytes.Skip(13).ToArray());
        Assert.Equal(0x0302, read.Command);
        Assert.Equal(new byte[] { 9, 8 }, read.Payload);
    }

    [Fact]
    public void OpenMeetFramingKeepsTheTrueLengthInTheHeader()
    {
        byte[] data = Enumerable.Range(0, 841).Select(i => (byte)i).ToArray();

        byte[] bytes = HidDataUtil.GetOpenMeetSspUpdataDataWriteData(0x10, 0x04, 0x1D, 0x0C02, data);

        // 841 data bytes plus the 8-byte frame header give 849, read little-endian at offset 9.
        // The report is the 13 header bytes plus that frame, so the data starts at 13 + 8 = 21.
        int frameLength = BitConverter.ToUInt16(bytes, 9);
        Assert.Equal(849, frameLength);
        Assert.Equal(bytes.Length, 13 + frameLength);
        Assert.Equal(0x0C02, DataFrame.FromBytes(bytes.Skip(13).ToArray()).Command);
        Assert.Equal(data, bytes.Skip(21).ToArray());
    }

    [Fact]
    public void Crc16IsModbus()
    {
        // 0x4B37 is the published CRC-16/MODBUS check value for the ASCII string "123456789".
        Assert.Equal(0x4B37, CRC16.CalculateCRC(Encoding.ASCII.GetBytes("123456789")));
    }
}
