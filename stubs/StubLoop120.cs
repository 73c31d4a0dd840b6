// Stand-in for a Loop120 dongle: ProtocolData on report 0x12 (tag1 0x11 get, 0x10 set; replies
// tag2 + 0x8000; notifications tag1 0x12), headset commands on report 0x14, SSP frames on report
// 0x10 out and 0x11 in.
using System;
using System.Linq;
using System.Text;
using Lordario.Protocal.Entities;

namespace Lordario.Protocal.Stubs;

/// <summary>
/// Imitates a Loop120 dongle for tests. Handle sorts each host report by its report id. SSP writes
/// on 0x10 go through HandleSspReport to the connected headset, 0x12 get and set requests are
/// answered from the dongle's own flags and pairing list, and 0x14 commands are passed to the
/// connected headset's HandleCommand. A set reply is sent before AfterSet acts on it, so the host
/// sees the answer ahead of any scan, link or pairing notification. HandleSspReport holds the first
/// half of a two-part write in _firstPart until the second part arrives.
/// </summary>
public class StubLoop120 : StubDongle
{
    public const int Loop120ProductId = 0x0120;

    private const int NameFieldLength = 31;

    private byte[] _firstPart;

    public StubLoop120(string serialNumber) : base(serialNumber, "Loop120", Loop120ProductId)
    {
    }

    public string Version { get; set; } = "LOOP120_1.0.5";

    public bool AutoSearchAndConnect { get; set; } = true;

    public bool RemoteControl { get; set; } = true;

    public bool Ringtone { get; set; } = true;

    public bool Scanning { get; private set; }

    public int ResetCount { get; private set; }

    /// <summary>
    /// How often the host asked for the connected headset's model.
    /// </summary>
    public int ModelQueries { get; private set; }

    internal static byte[] Encode(byte reportId, int tag1, int tag2, byte[] value)
    {
        return new ProtocolData(reportId, (ushort)tag1, (ushort)tag2, value).ToBytes();
    }

    protected override void Handle(byte[] report)
    {
        switch (report[0])
        {
            case 0x10:
                HandleSspReport(report);
                break;
            case 0x12:
                ProtocolData request = ProtocolData.FromBytes(report);
                byte[] value = request.Tag1 == 0x11 ? Get(request.Tag2, request.Value) : Set(request.Tag2, request.Value ?? new byte[0]);
                if (value != null)
                {
                    Send(Encode(0x12, request.Tag1, request.Tag2 + 0x8000, value));
                }
                AfterSet(request.Tag2, request.Tag1, request.Value);
                break;
            case 0x14:
                ProtocolData command = ProtocolData.FromBytes(report);
                byte[] reply = Connected?.HandleCommand(command.Tag1, command.Tag2, command.Value ?? new byte[0]);
                if (reply != null)
                {
                    Send(Encode(0x14, command.Tag1, command.Tag2 + 0x8000, reply));
                }
                break;
        }
    }

    /// <summary>
    /// A frame over 512 bytes comes in two writes: the first (total 2, order 1) holds the header
    /// and the frame's start, the second (order 2) the rest behind a 9-byte header.
    /// </summary>
    private void HandleSspReport(byte[] report)
    {
        if (report[5] == 2 && report[6] == 1)
        {
            _firstPart = report.Skip(13).ToArray();
            return;
        }
        if (report[6] == 2)
        {
            byte[] rest = report.Skip(9).Take(BitConverter.ToUInt16(report, 3)).ToArray();
            byte[] whole = _firstPart.Concat(rest).ToArray();
            _firstPart = null;
            ForwardFrame(whole);
            return;
        }
        ForwardFrame(report.Skip(13).Take(BitConverter.ToUInt16(report, 9)).ToArray());
    }

    private byte[] Get(int tag2, byte[] value)
    {
        switch (tag2)
        {
            case 0x01:
                return Address;
            case 0x03:
                return Flag(AutoSearchAndConnect);
            case 0x04:
                return Flag(RemoteControl);
            case 0x05:
                return Flag(Ringtone);
            case 0x06:
                return HistoryValue();
            case 0x07:
                ushort uuid = BitConverter.ToUInt16(value, 0);
                bool open = Connected != null && Connected.SppLinks.Contains(uuid);
                return new byte[] { value[0], value[1], (byte)(open ? 1 : 0) };
            case 0x08:
                return new[] { WorkMode };
            case 0x0A:
                byte[] version = new byte[32];
                Encoding.UTF8.GetBytes(Version).CopyTo(version, 0);
                return version;
            case 0x0C:
                ModelQueries++;
                return Connected == null ? new byte[4] : Encoding.UTF8.GetBytes(Connected.Model);
        }
        return null;
    }

    private byte[] Set(int tag2, byte[] value)
    {
        StubHeadset headset = Find(value);
        switch (tag2)
        {
            case 0x01:
                Scanning = true;
                return new byte[2];
            case 0x02:
                Scanning = false;
                return new byte[2];
            case 0x03:
                AutoSearchAndConnect = value[0] == 1;
                return Flag(AutoSearchAndConnect);
            case 0x04:
                RemoteControl = value[0] == 1;
                return Flag(RemoteControl);
            case 0x0B:
                Ringtone = value[0] == 1;
                return Flag(Ringtone);
            case 0x05:
            case 0x06:
                return value.Take(8).Append((byte)(headset == Connected && headset != null ? 0 : 1)).ToArray();
            case 0x07:
            case 0x08:
            case 0x0D:
                return value.Take(6).Append((byte)(headset != null ? 0 : 1)).ToArray();
            case 0x0E:
                bool removed = headset != null && PairingList.Remove(headset);
                return value.Take(6).Append((byte)(removed ? 0 : 1)).ToArray();
            case 0x09:
                OtaMode = true;
                return new byte[2];
            case 0x0A:
                OtaMode = false;
                return new byte[2];
            case 0x0C:
                ResetCount++;
                AutoSearchAndConnect = RemoteControl = Ringtone = true;
                return new byte[1];
        }
        return null;
    }

    /// <summary>
    /// What a set does to the world once it is answered: scan results, links and pairing results
    /// follow as notifications.
    /// </summary>
    private void AfterSet(int tag2, int tag1, byte[] value)
    {
        if (tag1 != 0x10)
        {
            return;
        }
        StubHeadset headset = Find(value);
        switch (tag2)
        {
            case 0x01:
                foreach (StubHeadset found in InRange)
                {
                    byte[] name = Encoding.UTF8.GetBytes(found.Name);
                    Send(Encode(0x12, 0x12, 0x03, found.Address.Append((byte)name.Length).Concat(name).ToArray()));
                }
                break;
            case 0x05:
                if (headset != null)
                {
                    OpenSpp(headset, BitConverter.ToUInt16(value, 6));
                }
                break;
            case 0x06:
                if (headset != null)
                {
                    CloseSpp(headset, BitConverter.ToUInt16(value, 6));
                }
                break;
            case 0x07:
                if (headset != null && PairingList.Contains(headset))
                {
                    Connect(headset);
                }
                break;
            case 0x08:
                if (headset != null)
                {
                    Disconnect(headset);
                }
                break;
            case 0x0D:
                if (headset != null && InRange.Contains(headset))
                {
                    Connect(headset);
                }
                else
                {
                    Send(Encode(0x12, 0x12, 0x04, value.Take(6).Append((byte)1).ToArray()));
                }
                break;
            case 0x0E:
                if (headset != null && !PairingList.Contains(headset))
                {
                    Disconnect(headset);
                }
                break;
        }
    }

    /// <summary>
    /// The paired or nearby headset whose address starts the value, or null.
    /// </summary>
    private StubHeadset Find(byte[] value)
    {
        return value?.Length >= 6 ? PairingList.Concat(InRange).FirstOrDefault(h => h.Address.SequenceEqual(value.Take(6))) : null;
    }

    /// <summary>
    /// The count, then 40 bytes a headset: a record byte, the status (1 connected), the address,
    /// the name length and the name, reversed, in a 31-byte field.
    /// </summary>
    private byte[] HistoryValue()
    {
        byte[] value = new byte[1 + 40 * PairingList.Count];
        value[0] = (byte)PairingList.Count;
        for (int i = 0; i < PairingList.Count; i++)
        {
            StubHeadset headset = PairingList[i];
            byte[] name = Encoding.UTF8.GetBytes(headset.Name).Take(NameFieldLength).ToArray();
            int index = 1 + 40 * i;
            value[index + 1] = (byte)(headset == Connected ? 1 : 0);
            headset.Address.CopyTo(value, index + 2);
            value[index + 8] = (byte)name.Length;
            Reversed(name).CopyTo(value, index + 9);
        }
        return value;
    }

    private static byte[] Flag(bool on)
    {
        return new byte[] { (byte)(on ? 1 : 0), 0, 0, 0 };
    }

    protected override void NotifyLink(StubHeadset headset, bool up)
    {
        Send(Encode(0x12, 0x12, 0x01, headset.Address.Append((byte)(up ? 1 : 0)).ToArray()));
    }

    protected override void NotifySpp(StubHeadset headset, ushort uuid, bool up)
    {
        Send(Encode(0x12, 0x12, 0x02, headset.Address.Concat(BitConverter.GetBytes(uuid)).Append((byte)(up ? 1 : 0)).ToArray()));
    }

    internal override void SendFrame(byte[] frame)
    {
        Send(new byte[] { 0x11 }.Concat(frame).ToArray());
    }
}
