/*
 * Covers the Loop120 dongle through Connector: registration and removal, the information read when
 * it is plugged in, and its settings. It also covers scanning and pairing, turning a connected
 * headset into its model's class, the model cache, SPP link handling, work mode and reset. Each
 * test plugs a dongle through StubWorld, acts on the IDongle Connector returns, and polls with
 * Until because replies arrive asynchronously. Connector is a single shared instance, so the one
 * handler added to it is removed again in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lordario.Protocal.Dongle;
using Lordario.Protocal.Entities;
using Lordario.Protocal.Enum;
using Lordario.Protocal.Headset;
using Lordario.Protocal.Interface;
using Lordario.Protocal.Manager;
using Lordario.Protocal.Stubs;
using Lordario.Protocal.Utils;
using Xunit;
using static Lordario.Protocal.Tests.StubWorld;

namespace Lordario.Protocal.Tests;

public class Loop120DongleTests : IDisposable
{
    private readonly StubWorld _world = new StubWorld();

    public void Dispose() => _world.Dispose();

    [Fact]
    public void DonglesAreRegisteredByProductIdAndRemovedWithTheList()
    {
        // The list is only touched under its lock, both by the handler and by the assertions.
        var events = new List<ConnectorEventModel>();
        EventHandler<ConnectorEventModel> handler = (sender, e) => { lock (events) events.Add(e); };
        Connector.Instance.ConnectorEvent += handler;
        try
        {
            StubLoop120 loop120 = _world.PlugLoop120();
            StubLoop110 loop110 = _world.PlugLoop110();

            IDongle dongle = DongleOf(loop120);
            // The class is chosen by the device: product id 0x0120 gives Loop120, and the Loop110
            // stub gives Loop110.
            Assert.IsType<Loop120>(dongle);
            Assert.Equal((loop120.SerialNumber, "Loop120", (ushort)0x0120), (dongle.Sn, dongle.ProductName, dongle.ProductId));
            Assert.IsType<Loop110>(DongleOf(loop110));

            // Unplugging goes through the device list, which must drop this dongle from Connector
            // and raise DONGLE_REMOVED while the Loop110 stays.
            _world.List.Unplug(loop120);

            Assert.False(Connector.Instance.GetDongle(loop120.SerialNumber).Success);
            Assert.True(Connector.Instance.GetDongle(loop110.SerialNumber).Success);
            lock (events)
            {
                // Connector events carry the dongle's serial number in their Mac field.
                Assert.Contains(events, e => e.EnumConnector == EnumConnector.DONGLE_ADDED && e.Mac == loop120.SerialNumber);
                Assert.Contains(events, e => e.EnumConnector == EnumConnector.DONGLE_REMOVED && e.Mac == loop120.SerialNumber);
            }
        }
        finally
        {
            // Connector is shared across tests, so the handler must come off even when an
            // assertion fails.
            Connector.Instance.ConnectorEvent -= handler;
        }
    }

    [Fact]
    public void DongleInformationHoldsWhatTheDeviceHolds()
    {
        // With Ringtone false, the RingtonStatus of false checked below shows the value was read
        // from the device rather than left at its default.
        StubLoop120 stub = new StubLoop120(NewSerial()) { Version = "LOOP120_2.3.4", Ringtone = false };
        var idle = StubReportHeadset.OpenComm2HC(NewMac(), "Second headset");
        var linked = StubReportHeadset.OpenMeet(NewMac(), "First headset");
        stub.PairingList.Add(idle);
        // One headset is only in the pairing list and the other is connected, so the two entries
        // differ in Status.
        stub.Connect(linked);
        _world.Plug(stub);

        IDongle dongle = DongleOf(stub);
        // The three conditions cover separate replies, so the checks below see everything that was
        // read at plug-in.
        Until(() => dongle.Version != null && dongle.MacByte != null && dongle.RemoteControlStatus);

        // Version drops the "LOOP120_" prefix, which OriginalVersionName keeps.
        Assert.Equal(("2.3.4", "LOOP120_2.3.4"), (dongle.Version, dongle.OriginalVersionName));
        Assert.Equal(stub.Address, dongle.MacByte);
        Assert.Equal((true, true, false), (dongle.AutoSearchAndConnectStatus, dongle.RemoteControlStatus, dongle.RingtonStatus));
        // The names travel reversed; the connected headset comes first.
        Assert.Equal(new[] { "First headset", "Second headset" }, dongle.HistoryPairHeadsets.Select(h => h.Name));
        Assert.Equal(new[] { true, false }, dongle.HistoryPairHeadsets.Select(h => h.Status));
        // Mac is the address as colon-separated hex text, the same form MacText builds.
        Assert.Equal(MacText(linked.Address), dongle.HistoryPairHeadsets[0].Mac);
    }

    [Fact]
    public void SettingsChangeOnTheDeviceAndFollowItsReply()
    {
        StubLoop120 stub = _world.PlugLoop120();
        IDongle dongle = DongleOf(stub);
        // Ringtone reads true once the plug-in reads are in, so the sets below start from known
        // values.
        Until(() => dongle.RingtonStatus);

        dongle.SetAutoSearchAndConnectStatus(false);
        dongle.SetRemoteControlStatus(false);
        dongle.SetRingtoneStatus(false);

        // The properties follow each reply, and the stub holds the new values.
        Until(() => !dongle.AutoSearchAndConnectStatus && !dongle.RemoteControlStatus && !dongle.RingtonStatus);
        Assert.Equal((false, false, false), (stub.AutoSearchAndConnect, stub.RemoteControl, stub.Ringtone));

        // A change made on the device alone reaches the property only through the get.
        stub.RemoteControl = true;
        dongle.GetRemoteControlStatus();
        Until(() => dongle.RemoteControlStatus);
    }

    [Fact]
    public void PairingThroughTheDongle()
    {
        StubLoop120 stub = _world.PlugLoop120();
        IDongle dongle = DongleOf(stub);
        var nearby = StubReportHeadset.OpenMeet(NewMac());
        var other = StubReportHeadset.OpenComm2HC(NewMac());
        // Both headsets are in range, and the scan must report them in this order with their raw
        // addresses.
        stub.InRange.AddRange(new[] { nearby, other });
        var found = new List<HeadsetInfo>();
        var pairing = new List<bool>();
        var refreshes = 0;
        dongle.ScanHeadsetEvent += (sender, info) => { lock (found) found.Add(info); };
        dongle.HeadsetPairingResultEvent += (sender, ok) => { lock (pairing) pairing.Add(ok); };
        dongle.ConnectEvent += (sender, e) => { if (e == DongleConnectEnum.REFRESH) refreshes++; };

        dongle.StartScan();
        Until(() => found.Count == 2);
        Assert.Equal(new[] { nearby.Name, other.Name }, found.Select(f => f.Name));
        Assert.Equal(nearby.Address, found[0].MacByte);
        // StopScan is checked on the device, whose Scanning flag must go false.
        dongle.StopScan();
        Until(() => !stub.Scanning);

        // A pairing that works raises the result event with true and links the headset to this
        // dongle.
        dongle.PairHeadset(nearby.Address);
        Until(() => pairing.Contains(true));
        Assert.Same(stub, nearby.Dongle);

        // Disconnect clears the headset's Dongle link, and connect sets it back to this stub.
        dongle.DisConnectDevice(nearby.Address);
        Until(() => nearby.Dongle == null);
        dongle.ConnectDevice(nearby.Address);
        Until(() => nearby.Dongle == stub);

        // The list changes on the device first, and GetHistoryPairHeadset pulls the change in.
        stub.PairingList.Add(other);
        dongle.GetHistoryPairHeadset();
        Until(() => dongle.HistoryPairHeadsets.Any(h => h.Name == other.Name));
        // Counting from here means only a refresh raised after the delete can end the wait.
        int before = refreshes;
        dongle.DeleteHistoryPairHeadset(other.Address);
        Until(() => refreshes > before);
        Assert.DoesNotContain(other, stub.PairingList);
        Assert.DoesNotContain(dongle.HistoryPairHeadsets, h => h.Name == other.Name);

        // A headset out of range cannot be paired: the dongle reports the failure.
        pairing.Clear();
        dongle.PairHeadset(NewMac());
        Until(() => pairing.Contains(false));
    }

    /// <summary>
    /// Each model string picks the class the headset becomes; "110\0" has a NUL as its fourth
    /// character.
    /// </summary>
    [Theory]
    [InlineData("C610", typeof(OpenMeet))]
    [InlineData("C120", typeof(OpenComm2HC))]
    [InlineData("110\0", typeof(OpenComm2HSD))]
    public void AConnectedHeadsetBecomesItsClass(string model, Type type)
    {
        StubLoop120 stub = _world.PlugLoop120();
        StubHeadset headset = model == "C610" ? StubReportHeadset.OpenMeet(NewMac())
            : model == "C120" ? StubReportHeadset.OpenComm2HC(NewMac()) : new StubOpenComm2HSD(NewMac());

        IHeadset registered = ConnectAndWait(stub, headset);

        Assert.IsType(type, registered);
        // Name, address text, model and raw address all come from the device, and the headset's
        // Proxy is the dongle it came through.
        Assert.Equal((headset.Name, MacText(headset.Address), model), (registered.Name, registered.Mac, registered.Model));
        Assert.Equal(headset.Address, registered.MacByte);
        Assert.Same(DongleOf(stub), registered.Proxy);
        // The model is also written to the JSON cache, keyed by the address text.
        Assert.Equal(model, JsonFileUtil.Instance.readFromJsonFile(MacText(headset.Address)));
    }

    [Fact]
    public void TheModelIsTakenFromTheCacheOnTheNextConnection()
    {
        StubLoop120 stub = _world.PlugLoop120();
        var headset = StubReportHeadset.OpenMeet(NewMac());
        ConnectAndWait(stub, headset);
        // The first connection asks the dongle for the model once.
        Assert.Equal(1, stub.ModelQueries);

        stub.Disconnect(headset);
        Until(() => !Connector.Instance.GetHeadset(MacText(headset.Address)).Success);
        // The second connection must still give OpenMeet while ModelQueries stays at 1, so the
        // model came from the JSON cache.
        Assert.IsType<OpenMeet>(ConnectAndWait(stub, headset));

        Assert.Equal(1, stub.ModelQueries);
    }

    [Fact]
    public void OnlyTheSppLinkInUseRemovesTheHeadset()
    {
        StubLoop120 stub = _world.PlugLoop120();
        var headset = StubReportHeadset.OpenComm2HC(NewMac());
        ConnectAndWait(stub, headset);
        string mac = MacText(headset.Address);

        // Opening and closing link 0x1101 must leave the headset registered; the 300 ms sleep
        // gives a wrong removal time to happen.
        stub.OpenSpp(headset, 0x1101);
        stub.CloseSpp(headset, 0x1101);
        System.Threading.Thread.Sleep(300);
        Assert.True(Connector.Instance.GetHeadset(mac).Success);

        // Only closing link 0xFEF0 removes the headset.
        stub.CloseSpp(headset, 0xFEF0);
        Until(() => !Connector.Instance.GetHeadset(mac).Success);
    }

    [Fact]
    public void SppThatNeverComesUpIsReported()
    {
        StubLoop120 stub = _world.PlugLoop120();
        IDongle dongle = DongleOf(stub);
        var failed = false;
        // Set once any SPP_CONNECTED_FAIL event arrives, and never cleared afterwards.
        dongle.ConnectEvent += (sender, e) => failed |= e == DongleConnectEnum.SPP_CONNECTED_FAIL;
        var headset = StubReportHeadset.OpenMeet(NewMac());
        // The headset refuses SPP, so the link the dongle tries to open never comes up.
        headset.AcceptsSpp = false;

        stub.Connect(headset);

        // The wait is raised to 30 seconds for the failure report, and the headset must never be
        // registered.
        Until(() => failed, 30);
        Assert.False(Connector.Instance.GetHeadset(MacText(headset.Address)).Success);
    }

    /// <summary>
    /// Each row maps the device's raw work-mode value to a mode: 3 to CALL, 2 to MUSIC and 0 to
    /// NORMAL.
    /// </summary>
    [Theory]
    [InlineData(3, EnumDongleWorkMode.CALL)]
    [InlineData(2, EnumDongleWorkMode.MUSIC)]
    [InlineData(0, EnumDongleWorkMode.NORMAL)]
    public void WorkModeFollowsTheDeviceBits(byte bits, EnumDongleWorkMode mode)
    {
        StubLoop120 stub = _world.PlugLoop120();
        stub.WorkMode = bits;

        // GetWorkMode returns the mode directly, so no polling is needed.
        Assert.Equal(mode, DongleOf(stub).GetWorkMode());
    }

    [Fact]
    public void ResetRestoresTheDeviceSettings()
    {
        StubLoop120 stub = _world.PlugLoop120();
        IDongle dongle = DongleOf(stub);
        // The ringtone is turned off first, so the reset has something to restore.
        dongle.SetRingtoneStatus(false);
        Until(() => !stub.Ringtone);

        dongle.Reset();

        // Reset must reach the device and turn the ringtone back on there; the get then brings the
        // property back to true.
        Until(() => stub.ResetCount == 1);
        Assert.True(stub.Ringtone);
        dongle.GetRingtoneStatus();
        Until(() => dongle.RingtonStatus);
    }
}
