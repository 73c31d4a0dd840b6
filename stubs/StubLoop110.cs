// Stand-in for a Loop110 dongle: ProtocolData110 on report 0x12 (tag1 0x11 get, 0x10 set; replies
// tag2 + 0x8000 in two bytes), its connection notice on report 0x13, SSP frames framed as
// 5A A5 + big-endian length on report 0x10 out and 0x11 in. Only OpenComm2HSD headsets sit behind
// it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Lordario.Protocal.Entities;
using Lordario.Protocal.Utils;

namespace Lordario.Protocal.Stubs;

public class StubLoop110 : StubDongle
{
    public const int Loop110ProductId = 0x0110;

    public StubLoop110(string serialNumber) : base(serialNumber, "Loop110", Loop110ProductId)
    {
    }

    /// <summary>
    /// The two version numbers, sent as two little-endian ints; the library shows the second then
    /// the first.
    /// </summary>
    public int[] Version { get; set; } = { 12, 3 };

    internal static byte[] Encode(byte reportId, int tag1, int tag2, byte[] value)
    {
        return new ProtocolData110(reportId, (ushort)tag1, (ushort)tag2, value).ToBytes();
    }

    protected override void Handle(byte[] report)
    {
        if (report[0] == 0x10)
        {
            byte[] frame = report.Skip(5).Take(report[3] << 8 | report[4]).ToArray();
            bool sppUp = Connected != null && Connected.SppLinks.Count > 0;
            if ((frame[6] << 8 | frame[7]) == 0x7001)
            {
                if (sppUp)
                {
                    SendFrame(Frame(1, 0x0A, 0xF001, new byte[1]));
                }
                return;
            }
            ForwardFrame(frame);
            return;
        }
        ProtocolData110 request = ProtocolData110.FromBytes(report);
        StubHeadset headset = request.Value?.Length >= 6 ? PairingList.FirstOrDefault(h => h.Address.SequenceEqual(request.Value.Take(6))) : null;
        byte[] value = null;
        switch ((request.Tag1, request.Tag2))
        {
            case (0x11, 0x01):
                value = BitConverter.GetBytes(Version[0]).Concat(BitConverter.GetBytes(Version[1])).ToArray();
                break;
            case (0x11, 0x06):
                value = HistoryValue();
                break;
            case (0x11, 0x08):
                value = new[] { WorkMode };
                break;
            case (0x10, 0x04):
            case (0x10, 0x05):
            case (0x10, 0x07):
                value = new[] { (byte)(headset != null ? 0 : 1) };
                break;
            case (0x10, 0x09):
                OtaMode = true;
                value = new byte[1];
                break;
            case (0x10, 0x0A):
                OtaMode = false;
                value = new byte[1];
                break;
        }
        if (value == null)
        {
            return;
        }
        Send(Encode(0x12, request.Tag1, request.Tag2 + 0x8000, value));
        if (headset != null && request.Tag1 == 0x10)
        {
            if (request.Tag2 == 0x04)
                Connect(headset);
            else if (request.Tag2 == 0x05)
                Disconnect(headset);
            else if (request.Tag2 == 0x07)
                OpenSpp(headset, 0x1101);
        }
    }

    /// <summary>
    /// The count, then a record a headset: its index, the status (1 connected), the address, the
    /// name length, the name reversed, and a closing 0.
    /// </summary>
    private byte[] HistoryValue()
    {
        List<byte> value = new List<byte> { (byte)PairingList.Count };
        for (int i = 0; i < PairingList.Count; i++)
        {
            StubHeadset headset = PairingList[i];
            byte[] name = Encoding.UTF8.GetBytes(headset.Name);
            value.Add((byte)i);
            value.Add((byte)(headset == Connected ? 1 : 0));
            value.AddRange(headset.Address);
            value.Add((byte)name.Length);
            value.AddRange(Reversed(name));
            value.Add(0);
        }
        return value.ToArray();
    }

    /// <summary>
    /// A reboot drops the Bluetooth link; it comes back after a second, without its SPP link.
    /// </summary>
    internal override void Restart(StubHeadset headset)
    {
        Disconnect(headset);
        System.Threading.Tasks.Task.Delay(1000).ContinueWith(_ => Connect(headset));
    }

    protected override void NotifyLink(StubHeadset headset, bool up)
    {
        Send(Encode(0x13, 0x12, 0x01, headset.Address.Append((byte)(up ? 1 : 0)).ToArray()));
    }

    protected override void NotifySpp(StubHeadset headset, ushort uuid, bool up)
    {
    }

    internal override void SendFrame(byte[] frame)
    {
        Send(new byte[] { 0x11, 0x5A, 0xA5, (byte)(frame.Length >> 8), (byte)frame.Length }.Concat(frame).ToArray());
    }
}
