// Stand-in for a Bluetooth headset behind a dongle: not the device, but a plain replacement that
// keeps its address, name, battery, version, settings, own pairing list and SPP links, answers the
// commands from that state, and follows the firmware upgrade flow (V2: vendor 0x0A, notifications
// 0x4003; V3: vendor 0x1D, notifications 0x0C80), checking the image against its MD5 tail.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace Lordario.Protocal.Stubs;

/// <summary>
/// A device in a headset's own pairing list.
/// </summary>
public class StubPairedDevice
{
    public string Name { get; set; }

    public byte[] Address { get; set; }

    public bool Connected { get; set; }
}

public abstract class StubHeadset
{
    private enum OtaState { Idle, Transferring, Validated, Restarted }

    private readonly List<byte> _image = new List<byte>();

    private OtaState _otaState;

    private bool _lastChunk;

    private int _windowReceived;

    private byte[] _md5Tail;

    protected StubHeadset(string model, string name, byte[] address)
    {
        Model = model;
        Name = name;
        Address = address;
    }

    /// <summary>
    /// The model string the dongle reports: "C610", "C120" or "110\0".
    /// </summary>
    public string Model { get; }

    public string Name { get; set; }

    public byte[] Address { get; }

    /// <summary>
    /// The dongle the headset's Bluetooth link is up with, or null.
    /// </summary>
    public StubDongle Dongle { get; internal set; }

    public HashSet<ushort> SppLinks { get; } = new HashSet<ushort>();

    /// <summary>
    /// A headset that refuses SPP connections never opens a link.
    /// </summary>
    public bool AcceptsSpp { get; set; } = true;

    public List<StubPairedDevice> PairingList { get; } = new List<StubPairedDevice>();

    /// <summary>
    /// A busy headset answers every command with status 1.
    /// </summary>
    public bool Busy { get; set; }

    public byte Language { get; set; } = 1;

    public byte Eq { get; set; } = 1;

    public bool DualConnection { get; set; }

    public bool PairingMode { get; set; }

    public int ResetCount { get; protected set; }

    /// <summary>
    /// The image the last upgrade installed.
    /// </summary>
    public byte[] InstalledImage { get; private set; }

    /// <summary>
    /// Radio noise: while set, every received image byte arrives flipped.
    /// </summary>
    public bool CorruptOtaData { get; set; }

    /// <summary>
    /// Bytes the headset asks for in one data request.
    /// </summary>
    protected abstract int OtaWindow { get; }

    /// <summary>
    /// The SPP links drop, as when the headset walks out of range.
    /// </summary>
    public void DropSpp()
    {
        SppLinks.ToList().ForEach(uuid => Dongle.CloseSpp(this, uuid));
    }

    /// <summary>
    /// A command on report 0x14 (tag1 2 get, 1 set); returns the reply value, or null for none.
    /// </summary>
    internal virtual byte[] HandleCommand(int tag1, int tag2, byte[] value)
    {
        return null;
    }

    /// <summary>
    /// An SSP frame: its header is 8 bytes, and the rest of the bytes is the payload (the frame's
    /// own length byte cannot hold a long payload).
    /// </summary>
    internal virtual void HandleFrame(StubDongle dongle, byte[] frame)
    {
        ushort vendorId = (ushort)(frame[4] << 8 | frame[5]);
        ushort command = (ushort)(frame[6] << 8 | frame[7]);
        byte[] payload = frame.Skip(8).ToArray();
        if (vendorId == 0x1D || command == 0x4001 || command == 0x4002 || command >= 0x0640 && command <= 0x0642)
        {
            HandleOta(dongle, vendorId == 0x1D, command, payload);
        }
        else
        {
            HandleSsp(dongle, command, payload);
        }
    }

    protected virtual void HandleSsp(StubDongle dongle, ushort command, byte[] payload)
    {
    }

    /// <summary>
    /// The pairing list as OpenComm2HC and OpenMeet send it: status, count, a spare byte, then
    /// per device the address, the state, the name length, the name and a separator. A reply
    /// over 202 bytes carries 39 filler bytes from offset 203.
    /// </summary>
    protected byte[] PairingListValue()
    {
        List<byte> value = new List<byte> { 0, (byte)PairingList.Count, 0 };
        foreach (StubPairedDevice device in PairingList)
        {
            byte[] name = System.Text.Encoding.UTF8.GetBytes(device.Name);
            value.AddRange(device.Address);
            value.Add((byte)(device.Connected ? 1 : 0));
            value.Add((byte)name.Length);
            value.AddRange(name);
            value.Add(0);
        }
        if (value.Count > 202)
        {
            value.InsertRange(203, new byte[39]);
        }
        return value.ToArray();
    }

    protected StubPairedDevice FindPaired(byte[] value, int offset)
    {
        return PairingList.FirstOrDefault(device => device.Address.SequenceEqual(value.Skip(offset).Take(6)));
    }

    #region OTA

    private void HandleOta(StubDongle dongle, bool v3, ushort command, byte[] payload)
    {
        dongle.SendFrame(StubDongle.Frame(v3 ? (byte)4 : (byte)1, v3 ? (ushort)0x1D : (ushort)0x0A, v3 ? (ushort)(command + 0x0100) : (ushort)(command | 0x8000), new byte[1]));
        if (command != (v3 ? 0x0C02 : 0x0642) || payload.Length == 0)
        {
            return;
        }
        switch (payload[0])
        {
            case 0x13:
                _md5Tail = payload.Skip(3).Take(4).ToArray();
                Notify(dongle, v3, 0x14);
                break;
            case 0x01:
                Notify(dongle, v3, 0x02);
                break;
            case 0x15:
                _image.Clear();
                _lastChunk = false;
                _otaState = OtaState.Transferring;
                RequestData(dongle, v3);
                break;
            case 0x04:
                // Data after the chunk flagged last is not part of the image.
                if (_lastChunk)
                {
                    break;
                }
                int length = (v3 ? payload[1] << 8 | payload[2] : payload[2]) - 1;
                _image.AddRange(payload.Skip(4).Take(length).Select(b => CorruptOtaData ? (byte)~b : b));
                _lastChunk |= payload[3] == 1;
                _windowReceived += length;
                if (!_lastChunk && _windowReceived >= OtaWindow)
                {
                    RequestData(dongle, v3);
                }
                break;
            case 0x16:
                if (_otaState == OtaState.Transferring && _lastChunk)
                {
                    byte[] md5 = MD5.HashData(_image.ToArray());
                    bool valid = md5.Skip(12).SequenceEqual(payload.Skip(3).Take(4)) && md5.Skip(12).SequenceEqual(_md5Tail);
                    _otaState = valid ? OtaState.Validated : OtaState.Idle;
                    Notify(dongle, v3, valid ? (byte)0x0B : (byte)0x11, valid ? new byte[0] : new byte[] { 0x00, 0x02, 0x00, 0x01 });
                }
                break;
            case 0x0C:
                if (_otaState == OtaState.Validated)
                {
                    _otaState = OtaState.Restarted;
                    Task.Delay(500).ContinueWith(_ => dongle.Restart(this));
                }
                break;
            case 0x0E:
                if (_otaState == OtaState.Restarted)
                {
                    Notify(dongle, v3, 0x0F);
                }
                break;
            case 0x10:
                if (_otaState == OtaState.Restarted)
                {
                    InstalledImage = _image.ToArray();
                    _otaState = OtaState.Idle;
                    Notify(dongle, v3, 0x12);
                }
                break;
            case 0x07:
                _otaState = OtaState.Idle;
                break;
        }
    }

    /// <summary>
    /// Asks for the next window: the length, then the offset (0: no bytes skipped), 4 bytes each,
    /// big-endian.
    /// </summary>
    private void RequestData(StubDongle dongle, bool v3)
    {
        _windowReceived = 0;
        byte[] length = BitConverter.GetBytes(OtaWindow).Reverse().ToArray();
        Notify(dongle, v3, 0x03, new byte[] { 0x00, 0x08 }.Concat(length).Concat(new byte[4]).ToArray());
    }

    private static void Notify(StubDongle dongle, bool v3, byte opcode, byte[] data = null)
    {
        byte[] payload = (v3 ? new[] { opcode } : new byte[] { 0x12, opcode }).Concat(data ?? new byte[0]).ToArray();
        dongle.SendFrame(StubDongle.Frame(v3 ? (byte)4 : (byte)1, v3 ? (ushort)0x1D : (ushort)0x0A, v3 ? (ushort)0x0C80 : (ushort)0x4003, payload));
    }

    #endregion
}
