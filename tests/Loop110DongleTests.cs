/*
 * Checks how a Loop110 dongle reports itself and its headsets: the version and pairing list, an
 * OpenComm2HSD connecting and then disconnecting, a connected headset that gets no SPP link, and
 * the work mode. Each test plugs its own dongle through StubWorld and polls Connector until the
 * library has caught up.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lordario.Protocal.Enum;
using Lordario.Protocal.Headset;
using Lordario.Protocal.Interface;
using Lordario.Protocal.Manager;
using Lordario.Protocal.Stubs;
using Xunit;
using static Lordario.Protocal.Tests.StubWorld;

namespace Lordario.Protocal.Tests;

public class Loop110DongleTests : IDisposable
{
    private readonly StubWorld _world = new StubWorld();

    public void Dispose() => _world.Dispose();

    [Fact]
    public void DongleInformationHoldsWhatTheDeviceHolds()
    {
        // The two version parts 7 and 2 are expected to read back as the string "27".
        StubLoop110 stub = new StubLoop110(NewSerial()) { Version = new[] { 7, 2 } };
        stub.PairingList.Add(new StubOpenComm2HSD(NewMac(), "Spare headset"));
        stub.PairingList.Add(new StubOpenComm2HSD(NewMac(), "Desk headset"));
        _world.Plug(stub);
        IDongle dongle = DongleOf(stub);

        Until(() => dongle.Version != null);

        Assert.Equal("27", dongle.Version);
        // The pairing list keeps the stub's order, and entries are matched by raw address.
        Assert.Equal(new[] { "Spare headset", "Desk headset" }, dongle.HistoryPairHeadsets.Select(h => h.Name));
        Assert.Equal(stub.PairingList[1].Address, dongle.HistoryPairHeadsets[1].MacByte);
    }

    [Fact]
    public void AConnectedHeadsetAppearsAndADisconnectNoticeRemovesIt()
    {
        StubLoop110 stub = _world.PlugLoop110();
        // 3600 mV is expected to give battery level 40, and version 0x0207 to read as "0207".
        var hsd = new StubOpenComm2HSD(NewMac()) { BatteryMillivolts = 3600, Version = 0x0207 };
        hsd.PairingList.Add(new StubPairedDevice { Name = "Phone", Address = NewMac(), Connected = true });

        IHeadset headset = ConnectAndWait(stub, hsd);

        Assert.IsType<OpenComm2HSD>(headset);
        // The model string ends in a NUL character, and the dongle has opened SPP link 0x1101 to
        // the headset.
        Assert.Equal((hsd.Name, "110\0"), (headset.Name, headset.Model));
        Assert.Contains((ushort)0x1101, hsd.SppLinks);
        Until(() => headset.Battery == 40 && headset.Version == "0207" && headset.HistoryPairHeadsets?.Count == 1);
        Assert.Equal("Phone", headset.HistoryPairHeadsets[0].Name);

        stub.Disconnect(hsd);

        // After the disconnect notice the headset leaves Connector, its pairing entry turns
        // inactive and the dongle's headset info is cleared.
        Until(() => !Connector.Instance.GetHeadset(headset.Mac).Success);
        IDongle dongle = DongleOf(stub);
        Assert.False(dongle.HistoryPairHeadsets.Single().Status);
        Assert.Null(dongle.Headsetinfo);
    }

    [Fact]
    public void AConnectedHeadsetWithAnotherNameStartsNoSppConnection()
    {
        StubLoop110 stub = _world.PlugLoop110();
        var other = new StubOpenComm2HSD(NewMac(), "Other headset");

        // The headset carries a name other than the stub's default. After the dongle lists it as
        // connected and 2.5 seconds pass, still no SPP link is opened and no headset is
        // registered.
        stub.Connect(other);
        Until(() => DongleOf(stub).HistoryPairHeadsets.Any(h => h.Status));
        Thread.Sleep(2500);

        Assert.Empty(other.SppLinks);
        Assert.False(Connector.Instance.GetHeadset(MacText(other.Address)).Success);
    }

    [Fact]
    public void WorkModeFollowsTheDeviceBits()
    {
        StubLoop110 stub = _world.PlugLoop110();
        // Raw work mode 3 is expected to read as CALL.
        stub.WorkMode = 3;
        IDongle dongle = DongleOf(stub);

        Assert.Equal(EnumDongleWorkMode.CALL, dongle.GetWorkMode());

        // A dongle pulled out gives no reply, and the call still returns.
        _world.List.Unplug(stub);
        // Task.Run with a 15-second wait checks that the call comes back even though the unplugged
        // dongle never answers.
        Assert.True(Task.Run(dongle.GetWorkMode).Wait(TimeSpan.FromSeconds(15)));
    }
}
