// A caller's part: start Connector with a device list, reach the dongle and the headset it
// registers, read and change a setting. The list here is the stand-in one from stubs/, holding a
// Loop120 dongle whose pairing list has an OpenMeet headset; a real caller passes DeviceList.Local.
using System;
using System.Linq;
using System.Threading;
using Lordario.Protocal.Interface;
using Lordario.Protocal.Manager;
using Lordario.Protocal.Stubs;

var deviceList = new StubDeviceList();
var loop120 = new StubLoop120("LOOP120-0001");
var openMeet = StubReportHeadset.OpenMeet(new byte[] { 0x0C, 0x61, 0x00, 0x00, 0x00, 0x01 });
loop120.PairingList.Add(openMeet);
deviceList.Plug(loop120);

Connector.Instance.Start(deviceList);
IDongle dongle = Connector.Instance.GetDongle("LOOP120-0001").Data;
WaitFor(() => dongle.HistoryPairHeadsets != null && dongle.RingtonStatus);

// The headset is switched on and connects to the dongle.
loop120.Connect(openMeet);
string mac = BitConverter.ToString(openMeet.Address).Replace("-", ":");
WaitFor(() => Connector.Instance.GetHeadset(mac).Success);
IHeadset headset = Connector.Instance.GetHeadset(mac).Data;

Console.WriteLine($"Dongle {dongle.ProductName} {dongle.Sn}: version {dongle.Version}, address {BitConverter.ToString(dongle.MacByte)}");
Console.WriteLine($"  auto search and connect {dongle.AutoSearchAndConnectStatus}, remote control {dongle.RemoteControlStatus}, ringtone {dongle.RingtonStatus}");
Console.WriteLine("  pairing list: " + string.Join(", ", dongle.HistoryPairHeadsets.Select(h => $"{h.Name} {h.Mac} {(h.Status ? "connected" : "not connected")}")));
Console.WriteLine($"Headset {headset.Model}: {headset.Name} {headset.Mac}");

dongle.SetRingtoneStatus(false);
WaitFor(() => !dongle.RingtonStatus);
Console.WriteLine($"Ringtone after switching it off: {dongle.RingtonStatus}");

deviceList.Unplug(loop120);

static void WaitFor(Func<bool> condition)
{
    for (int i = 0; i < 500 && !condition(); i++)
    {
        Thread.Sleep(20);
    }
}
