/*
 * Drives each headset model through a Loop120 dongle set up by StubWorld, and checks that the
 * IHeadset objects Connector returns mirror what the stub devices hold. Every test plugs a fresh
 * dongle and connects a stub headset with Connect. It then calls get or set methods and polls with
 * Until, since replies come back asynchronously. Headset events land in _events, which both the
 * event handler and the test touch, so reads and clears take its lock. Fixed sleeps appear where a
 * test must show that something does not happen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lordario.Protocal.Enum;
using Lordario.Protocal.Headset;
using Lordario.Protocal.Interface;
using Lordario.Protocal.Stubs;
using Xunit;
using static Lordario.Protocal.Tests.StubWorld;

namespace Lordario.Protocal.Tests;

/// <summary>
/// Headset status, settings and pairing lists, through a Loop120 dongle.
/// </summary>
public class HeadsetTests : IDisposable
{
    private readonly StubWorld _world = new StubWorld();

    /// <summary>
    /// Filled only by the handler Connect attaches after the headset is registered, so events
    /// raised while connecting are never seen here.
    /// </summary>
    private readonly List<HeadsetEventEnum> _events = new List<HeadsetEventEnum>();

    public void Dispose() => _world.Dispose();

    /// <summary>
    /// Plugs a new Loop120 on every call and waits until Connector holds the headset. It then
    /// checks that the headset is a T and returns it cast; a headset of another class fails the
    /// test at this point.
    /// </summary>
    private T Connect<T>(StubHeadset stub) where T : IHeadset
    {
        IHeadset headset = ConnectAndWait(_world.PlugLoop120(), stub);
        // Added under the same lock the tests take when reading or clearing _events.
        headset.HeadsetEvent += (sender, e) => { lock (_events) _events.Add(e.EventEnum); };
        return Assert.IsAssignableFrom<T>(headset);
    }

    /// <summary>
    /// Builds a pairing-list entry with a fresh address; the entry is idle unless connected is
    /// true.
    /// </summary>
    private static StubPairedDevice Paired(string name, bool connected = false)
    {
        return new StubPairedDevice { Name = name, Address = NewMac(), Connected = connected };
    }

    [Fact]
    public void OpenMeetStatus()
    {
        var stub = StubReportHeadset.OpenMeet(NewMac());
        stub.Battery = 55;
        stub.Version = "C610_3.0.1";
        var headset = Connect<OpenMeet>(stub);
        // OriginalVersionName keeps the full string, while Version is expected to hold only the
        // part after the prefix: "C610_3.0.1" becomes "3.0.1".
        Until(() => headset.Version == "3.0.1");
        Assert.Equal("C610_3.0.1", headset.OriginalVersionName);

        headset.GetBattery();
        Until(() => headset.Battery == 55);

        stub.Charging = true;
        headset.GetChargingStatus();
        // Charging is checked only through the event it raises.
        Until(() => _events.Contains(HeadsetEventEnum.CHARGING));

        stub.Calling = true;
        // GetCallingStatus returns its answer directly, so no polling is needed, and the answer
        // follows the stub both ways.
        Assert.True(headset.GetCallingStatus());
        stub.Calling = false;
        Assert.False(headset.GetCallingStatus());
    }

    [Fact]
    public void LowBatteryIsReportedOnce()
    {
        var stub = StubReportHeadset.OpenMeet(NewMac());
        var headset = Connect<OpenMeet>(stub);
        // Waiting for the pairing list lets the events raised while connecting go by before the
        // list is cleared.
        Until(() => headset.HistoryPairHeadsets != null);
        lock (_events) _events.Clear();
        stub.Battery = 20;

        // The first read at 20 % must give REFRESH and then LOW_BATTERY. The two further reads at
        // the same level must add nothing, and the 300 ms sleep gives any extra event time to
        // arrive.
        headset.GetBattery();
        Until(() => headset.Battery == 20);
        headset.GetBattery();
        headset.GetBattery();
        System.Threading.Thread.Sleep(300);

        lock (_events)
        {
            Assert.Equal(new[] { HeadsetEventEnum.REFRESH, HeadsetEventEnum.LOW_BATTERY }, _events);
        }
    }

    /// <summary>
    /// OpenComm2HC reports battery in steps of ten, so 10 and 100 are expected to come through
    /// unchanged.
    /// </summary>
    [Theory]
    [InlineData(10, 10)]
    [InlineData(100, 100)]
    public void OpenComm2HCBatteryStepsAreTens(int percent, int expected)
    {
        var stub = StubReportHeadset.OpenComm2HC(NewMac());
        stub.Battery = percent;
        var headset = Connect<OpenComm2HC>(stub);

        // No get is called: battery and version are read on connection, and "2.1.0" is the version
        // the default OpenComm2HC stub reports.
        Until(() => headset.Battery == expected && headset.Version == "2.1.0");
    }

    /// <summary>
    /// OpenComm2HSD reports millivolts, which the headset turns into levels. Each row is a reading
    /// and the level it must give, from 4100 mV giving 100 down to 3100 mV giving 20.
    /// </summary>
    [Theory]
    [InlineData(4100, 100)]
    [InlineData(3950, 80)]
    [InlineData(3800, 60)]
    [InlineData(3600, 40)]
    [InlineData(3100, 20)]
    public void OpenComm2HSDMapsMillivoltsToLevels(ushort millivolts, int expected)
    {
        var stub = new StubOpenComm2HSD(NewMac()) { BatteryMillivolts = millivolts };
        var headset = Connect<OpenComm2HSD>(stub);

        // The default OpenComm2HSD stub's version is expected to read as "0123".
        Until(() => headset.Battery == expected && headset.Version == "0123");
    }

    [Fact]
    public void OpenMeetSettings()
    {
        var stub = StubReportHeadset.OpenMeet(NewMac());
        var headset = Connect<OpenMeet>(stub);

        // Twelve commands go out back to back, with no wait between them.
        headset.SetLanguage(EnumHeadsetLanguage.FRENCH);
        headset.SetEQ(EnumHeadsetEQ.BASS);
        headset.SetDualConnectionStatus(true);
        headset.SetSoundVolume(EnumHeadsetSoundVolume.HIGH);
        headset.SetKeyToneStatus(true);
        headset.SetBusyLightStatus(true);
        headset.SetAutomaticRejectionStatus(true);
        headset.SetPCAudioPriorityStatus(true);
        headset.SetSleepTime(300);
        headset.SetMicMuteAlertStatus(true);
        headset.SetPairStatus(true);
        headset.PlayPromptSound(EnumHeadsetSoundVolume.LOW);

        // Replies are handled in order, so the last reply-bearing setting being in place means the others are too.
        Until(() => stub.PlayedPromptVolume == (byte)EnumHeadsetSoundVolume.LOW && headset.MicMuteAlertStatus);
        // On the OpenMeet the stub holds raw values: FRENCH is stored as 5, BASS as 3 and HIGH as
        // 3.
        Assert.Equal((5, 3, true, 3), (stub.Language, stub.Eq, stub.DualConnection, stub.Volume));
        Assert.Equal((true, true, true, true, 300, true, true), (stub.KeyTone, stub.BusyLight, stub.AutomaticRejection, stub.PcAudioPriority, stub.SleepTime, stub.MicMuteAlert, stub.PairingMode));
        Assert.Equal((EnumHeadsetLanguage.FRENCH, EnumHeadsetEQ.BASS, true, EnumHeadsetSoundVolume.HIGH), (headset.Language, headset.EQ, headset.IsDualConnection, headset.Soundvolume));
        Assert.Equal((true, true, true, true, 300, true), (headset.IsKeyTone, headset.IsBusyLight, headset.IsAutomaticRejection, headset.IsPCAudioPriority, headset.SleepTime, headset.MicMuteAlertStatus));

        // A get fills the property from the headset.
        stub.Language = 3;
        stub.Eq = 2;
        stub.KeyTone = false;
        // Four distinct bytes are used, so a reply put together in the wrong byte order would give
        // another number and fail the wait.
        stub.SleepTime = 0x01020304;
        // Raw values read back are mapped the other way: language 3 becomes JAPANESE and EQ 2
        // becomes VOCAL on this model.
        headset.GetLanguage();
        headset.GetEQ();
        headset.GetKeyToneStatus();
        headset.GetSleepTime();
        // SleepTime is the last of the four gets, so once it holds the new value the earlier
        // replies have been handled too.
        Until(() => headset.SleepTime == 0x01020304);
        Assert.Equal((EnumHeadsetLanguage.JAPANESE, EnumHeadsetEQ.VOCAL, false), (headset.Language, headset.EQ, headset.IsKeyTone));

        // Reset must reach the device, and there it turns off the mic-mute alert that was set
        // above.
        headset.Reset();
        Until(() => stub.ResetCount == 1);
        Assert.False(stub.MicMuteAlert);
    }

    /// <summary>
    /// Each sound type maps to a four-byte flag array on the OpenMeet. Starting from all ones means
    /// every byte must be written for the check to pass.
    /// </summary>
    [Theory]
    [InlineData(EnumHeadsetSoundType.OFF, new byte[] { 1, 0, 0, 0 })]
    [InlineData(EnumHeadsetSoundType.TONE, new byte[] { 0, 0, 1, 0 })]
    [InlineData(EnumHeadsetSoundType.VOICE, new byte[] { 0, 0, 0, 0 })]
    public void OpenMeetSoundTypeFlagsGoBothWays(EnumHeadsetSoundType soundType, byte[] flags)
    {
        var stub = StubReportHeadset.OpenMeet(NewMac());
        stub.SoundTypeFlags = new byte[] { 1, 1, 1, 1 };
        var headset = Connect<OpenMeet>(stub);

        headset.SetSoundType(soundType);
        Until(() => stub.SoundTypeFlags.SequenceEqual(flags) && headset.Soundtype == soundType);

        // Clearing the property first proves that the value after GetSoundType comes from decoding
        // the flags, not from the earlier set.
        headset.Soundtype = EnumHeadsetSoundType.UNKNOWN;
        headset.GetSoundType();
        Until(() => headset.Soundtype == soundType);
    }

    [Fact]
    public void OpenComm2HCSettings()
    {
        var stub = StubReportHeadset.OpenComm2HC(NewMac());
        var headset = Connect<OpenComm2HC>(stub);

        headset.SetLanguage(EnumHeadsetLanguage.GERMAN);
        headset.SetEQ(EnumHeadsetEQ.TREBLE);
        headset.SetDualConnectionStatus(true);
        headset.SetPairStatus(true);

        Until(() => stub.PairingMode && headset.EQ == EnumHeadsetEQ.TREBLE && headset.Language == EnumHeadsetLanguage.GERMAN);
        // On the OpenComm2HC, GERMAN is stored as 6 and TREBLE as 4.
        Assert.Equal((6, 4, true), (stub.Language, stub.Eq, stub.DualConnection));

        // Dual connection is turned off on the device only, so the property can turn false only
        // through the get.
        stub.DualConnection = false;
        headset.GetDualConnectionStatus();
        Until(() => !headset.IsDualConnection);
    }

    /// <summary>
    /// OpenComm2HSD numbers its values differently from the other models: BASS is stored as 2 and
    /// KOREAN as 4.
    /// </summary>
    [Fact]
    public void OpenComm2HSDSettingsAndItsEqOffset()
    {
        var stub = new StubOpenComm2HSD(NewMac());
        var headset = Connect<OpenComm2HSD>(stub);

        headset.SetLanguage(EnumHeadsetLanguage.KOREAN);
        headset.SetEQ(EnumHeadsetEQ.BASS);
        headset.SetDualConnectionStatus(true);
        headset.SetPairStatus(true);

        Until(() => stub.PairingMode && headset.EQ == EnumHeadsetEQ.BASS && headset.Language == EnumHeadsetLanguage.KOREAN);
        Assert.Equal((4, 2, true), (stub.Language, stub.Eq, stub.DualConnection));

        // Overwriting EQ locally before the get shows that the raw 2 in the reply is mapped back
        // to BASS.
        headset.EQ = EnumHeadsetEQ.STANDARD;
        headset.GetEQ();
        Until(() => headset.EQ == EnumHeadsetEQ.BASS);
    }

    [Fact]
    public void AReplyWithAnErrorStatusLeavesThePropertyAsItWas()
    {
        var stub = StubReportHeadset.OpenComm2HC(NewMac());
        var phone = Paired("Phone", connected: true);
        stub.PairingList.Add(phone);
        var headset = Connect<OpenComm2HC>(stub);
        // Waiting for the connect-time values and the pairing list means any later change can only
        // come from the commands below.
        Until(() => headset.EQ == EnumHeadsetEQ.STANDARD && headset.HistoryPairHeadsets?.Count == 1);
        // With Busy set, the stub answers commands with an error status.
        stub.Busy = true;
        lock (_events) _events.Clear();

        headset.SetEQ(EnumHeadsetEQ.BASS);
        headset.SetLanguage(EnumHeadsetLanguage.SPANISH);
        headset.DisconnectDevice(phone.Address);
        // Nothing can be awaited here, so a fixed sleep gives the three replies time to arrive
        // before checking that nothing moved.
        System.Threading.Thread.Sleep(500);

        Assert.Equal((EnumHeadsetEQ.STANDARD, EnumHeadsetLanguage.ENGLISH), (headset.EQ, headset.Language));
        // The stub still holds raw 1 for both, so the commands changed nothing on either side. The
        // phone also stays connected and no event is raised.
        Assert.Equal((1, 1), (stub.Eq, stub.Language));
        Assert.True(headset.HistoryPairHeadsets.Single().Status);
        lock (_events) Assert.Empty(_events);
    }

    /// <summary>
    /// Builds one fresh stub per model, so the pairing-history test runs once each for OpenMeet,
    /// OpenComm2HC and OpenComm2HSD.
    /// </summary>
    public static IEnumerable<object[]> Models() => new[]
    {
        new object[] { StubReportHeadset.OpenMeet(NewMac()) },
        new object[] { StubReportHeadset.OpenComm2HC(NewMac()) },
        new object[] { new StubOpenComm2HSD(NewMac()) },
    };

    [Theory]
    [MemberData(nameof(Models))]
    public void HeadsetPairingHistory(StubHeadset stub)
    {
        var phone = Paired("Phone", connected: true);
        var laptop = Paired("Laptop");
        stub.PairingList.AddRange(new[] { phone, laptop });
        // Connect is asked only for IHeadset, so the same steps run unchanged for every model.
        IHeadset headset = Connect<IHeadset>(stub);
        Until(() => headset.HistoryPairHeadsets?.Count == 2);
        Assert.Equal(new[] { "Phone", "Laptop" }, headset.HistoryPairHeadsets.Select(d => d.Name));
        // The stub's order is kept, and index 1 is the laptop, matched by its raw address.
        Assert.Equal(laptop.Address, headset.HistoryPairHeadsets[1].MacByte);

        // Connect and disconnect change the stub devices first; the headset's list shows the new
        // states only after GetHistoryPairDevice.
        headset.ConnectDevice(laptop.Address);
        Until(() => laptop.Connected);
        headset.DisconnectDevice(phone.Address);
        Until(() => !phone.Connected);
        headset.GetHistoryPairDevice();
        Until(() => headset.HistoryPairHeadsets.Single(d => d.Name == "Laptop").Status && !headset.HistoryPairHeadsets.Single(d => d.Name == "Phone").Status);

        lock (_events) _events.Clear();
        // Deleting must raise REFRESH and leave one entry in the headset's list, and only the
        // laptop in the stub's own list.
        headset.DeleteHistoryPairDevice(phone.Address);
        Until(() => _events.Contains(HeadsetEventEnum.REFRESH) && headset.HistoryPairHeadsets.Count == 1);
        Assert.Equal(new[] { laptop }, stub.PairingList);
    }

    [Fact]
    public void OpenComm2HCPairingListPastThe202ByteCut()
    {
        var stub = StubReportHeadset.OpenComm2HC(NewMac());
        // The three 60-character names alone take 180 bytes, so the list as sent runs past the
        // 202-byte cut. All four names must still come back whole and in order.
        var names = new[] { new string('a', 60), new string('b', 60), new string('c', 60), "Desk phone" };
        stub.PairingList.AddRange(names.Select(name => Paired(name)));

        var headset = Connect<OpenComm2HC>(stub);

        Until(() => headset.HistoryPairHeadsets?.Count == 4);
        Assert.Equal(names, headset.HistoryPairHeadsets.Select(d => d.Name));
    }
}
