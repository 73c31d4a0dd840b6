// Stand-in for the OpenComm2HSD headset ("110\0"): it answers SSP frames (vendor 0x0A; reply
// command = request + 0x8000, payload byte 0 the status) from the state it keeps.
using System;
using System.Linq;
using System.Text;

namespace Lordario.Protocal.Stubs;

/// <summary>
/// Imitates an OpenComm2HSD headset. Each SSP command reaching HandleSsp gets one reply frame whose
/// first byte is 0 followed by Answer's data, or a lone 1 when the headset is busy or the command
/// is unknown. The exception is 0x7004, which streams the pairing list as one frame per device, or
/// a single blank entry when the list is empty.
/// </summary>
public class StubOpenComm2HSD : StubHeadset
{
    public StubOpenComm2HSD(byte[] address, string name = "OpenComm2 by Lordario") : base("110\0", name, address)
    {
        Eq = 0;
    }

    /// <summary>
    /// Shown by the library as four hex digits: 0x0123 is "0123".
    /// </summary>
    public ushort Version { get; set; } = 0x0123;

    public ushort BatteryMillivolts { get; set; } = 3950;

    protected override int OtaWindow => 1024;

    protected override void HandleSsp(StubDongle dongle, ushort command, byte[] payload)
    {
        if (command == 0x7004 && !Busy)
        {
            SendPairingList(dongle);
            return;
        }
        byte[] data = Busy ? null : Answer(command, payload);
        byte[] reply = data == null ? new byte[] { 1 } : new byte[] { 0 }.Concat(data).ToArray();
        dongle.SendFrame(StubDongle.Frame(1, 0x0A, (ushort)(command | 0x8000), reply));
    }

    private byte[] Answer(ushort command, byte[] payload)
    {
        switch (command)
        {
            case 0x0302:
                return new[] { (byte)(BatteryMillivolts >> 8), (byte)BatteryMillivolts };
            case 0x7002:
                StubPairedDevice device = FindPaired(payload, 1);
                if (device == null)
                {
                    return null;
                }
                device.Connected = payload[0] == 1;
                return new byte[0];
            case 0x7003:
                StubPairedDevice deleted = FindPaired(payload, 1);
                return deleted != null && PairingList.Remove(deleted) ? new byte[0] : null;
            case 0x7005:
                PairingMode = payload[0] == 1;
                return new byte[0];
            case 0x7006:
                return new[] { (byte)(Version >> 8), (byte)Version };
            case 0x7007:
                return new[] { Language };
            case 0x7008:
                Language = payload[0];
                return new byte[0];
            case 0x7009:
                return new[] { Eq };
            case 0x700A:
                Eq = payload[0];
                return new byte[0];
            case 0x700D:
                return new[] { (byte)(DualConnection ? 1 : 0) };
            case 0x700E:
                DualConnection = payload[0] == 1;
                return new byte[0];
        }
        return null;
    }

    /// <summary>
    /// One frame a device: status, part count, part index (from 0), state, address, name length
    /// and name.
    /// </summary>
    private void SendPairingList(StubDongle dongle)
    {
        int count = Math.Max(PairingList.Count, 1);
        for (int i = 0; i < count; i++)
        {
            StubPairedDevice device = i < PairingList.Count ? PairingList[i] : new StubPairedDevice { Name = "", Address = new byte[6] };
            byte[] name = Encoding.UTF8.GetBytes(device.Name);
            byte[] payload = new byte[] { 0, (byte)count, (byte)i, (byte)(device.Connected ? 1 : 0) }.Concat(device.Address).Append((byte)name.Length).Concat(name).ToArray();
            dongle.SendFrame(StubDongle.Frame(1, 0x0A, 0xF004, payload));
        }
    }
}
