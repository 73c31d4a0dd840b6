// Stand-in for the OpenMeet (C610) and OpenComm2HC (C120) headsets: they answer ProtocolData
// commands on report 0x14 (tag1 2 get, 1 set) from the state they keep. Byte 0 of every reply is
// the status (0 success); a set is answered with the new value in its get reply's layout.
using System;
using System.Linq;
using System.Text;

namespace Lordario.Protocal.Stubs;

/// <summary>
/// Imitates two report-based headsets built by the OpenMeet and OpenComm2HC factories, whose model
/// string also changes the battery encoding and the OTA window. HandleCommand sends tag1 2 to Get
/// and any other tag1 to Set. It puts a 0 in front of the returned data, or answers a lone 1 when
/// the headset is busy or the tag is unknown. Most sets return Get of the matching setting, so the
/// reply carries the new value.
/// </summary>
public class StubReportHeadset : StubHeadset
{
    private StubReportHeadset(string model, string name, byte[] address) : base(model, name, address)
    {
    }

    public static StubReportHeadset OpenMeet(byte[] address, string name = "OpenMeet by Lordario")
    {
        return new StubReportHeadset("C610", name, address);
    }

    public static StubReportHeadset OpenComm2HC(byte[] address, string name = "OpenComm2 by Lordario_II")
    {
        return new StubReportHeadset("C120", name, address);
    }

    public string Version { get; set; } = "HS_2.1.0";

    /// <summary>
    /// Percent; the C120 reports it as a step from 0 (10 %) to 9 (100 %).
    /// </summary>
    public int Battery { get; set; } = 80;

    public bool Charging { get; set; }

    public bool Calling { get; set; }

    /// <summary>
    /// The four sound type flags: OFF sets the first, TONE the third, VOICE none.
    /// </summary>
    public byte[] SoundTypeFlags { get; set; } = new byte[4];

    public byte Volume { get; set; } = 2;

    public bool KeyTone { get; set; }

    public bool BusyLight { get; set; }

    public bool AutomaticRejection { get; set; }

    public bool PcAudioPriority { get; set; }

    public int SleepTime { get; set; } = 30;

    public bool MicMuteAlert { get; set; }

    /// <summary>
    /// The volume of the last prompt sound played, or null.
    /// </summary>
    public byte? PlayedPromptVolume { get; private set; }

    protected override int OtaWindow => Model == "C610" ? 837 * 2 : 1024;

    internal override byte[] HandleCommand(int tag1, int tag2, byte[] value)
    {
        if (Busy)
        {
            return new byte[] { 1 };
        }
        byte[] data = tag1 == 2 ? Get(tag2) : Set(tag2, value);
        return data == null ? new byte[] { 1 } : new byte[] { 0 }.Concat(data).ToArray();
    }

    private byte[] Get(int tag2)
    {
        switch (tag2)
        {
            case 2:
                return Encoding.UTF8.GetBytes(Version).Concat(new byte[8]).ToArray();
            case 3:
                return new[] { (byte)(Model == "C120" ? Battery / 10 - 1 : Battery) };
            case 4:
                return PairingListValue().Skip(1).ToArray();
            case 6:
                return new[] { Language };
            case 8:
                return new[] { Eq };
            case 16:
                return Flag(DualConnection);
            case 17:
                return new[] { Volume };
            case 18:
                return Flag(KeyTone);
            case 19:
                return Flag(AutomaticRejection);
            case 20:
                return Flag(BusyLight);
            case 22:
                return Flag(PcAudioPriority);
            case 23:
                return BitConverter.GetBytes(SleepTime);
            case 24:
                return SoundTypeFlags;
            case 25:
                return Flag(Charging);
            case 26:
                return Flag(Calling);
            case 27:
                return Flag(MicMuteAlert);
        }
        return null;
    }

    private byte[] Set(int tag2, byte[] value)
    {
        switch (tag2)
        {
            case 2:
                Language = value[0];
                return Get(6);
            case 9:
                StubPairedDevice deleted = FindPaired(value, 0);
                return deleted != null && PairingList.Remove(deleted) ? new byte[0] : null;
            case 11:
            case 12:
                StubPairedDevice device = FindPaired(value, 0);
                if (device == null)
                {
                    return null;
                }
                device.Connected = tag2 == 11;
                return new byte[0];
            case 14:
                Eq = value[0];
                return new byte[0];
            case 16:
            case 17:
                DualConnection = tag2 == 17;
                return new byte[0];
            case 21:
                Volume = value[0];
                return Get(17);
            case 22:
                KeyTone = value[0] == 1;
                return Get(18);
            case 23:
                AutomaticRejection = value[0] == 1;
                return Get(19);
            case 24:
                BusyLight = value[0] == 1;
                return Get(20);
            case 26:
                PcAudioPriority = value[0] == 1;
                return Get(22);
            case 28:
                SoundTypeFlags = value.Take(4).ToArray();
                return Get(24);
            case 29:
            case 35:
                PairingMode = tag2 == 29;
                return new byte[0];
            case 30:
                SleepTime = BitConverter.ToInt32(value, 0);
                return Get(23);
            case 31:
                MicMuteAlert = value[0] == 1;
                return Get(27);
            case 32:
                ResetCount++;
                Language = Eq = 1;
                KeyTone = BusyLight = AutomaticRejection = PcAudioPriority = MicMuteAlert = DualConnection = false;
                return new byte[0];
            case 33:
                PlayedPromptVolume = value[0];
                return new byte[0];
        }
        return null;
    }

    private static byte[] Flag(bool on)
    {
        return new[] { (byte)(on ? 1 : 0) };
    }
}
