using System;
using System.Collections.Generic;
using System.Threading;
using Lordario.Protocal.Interface;
using Lordario.Protocal.Manager;
using Lordario.Protocal.Stubs;
using Xunit;

namespace Lordario.Protocal.Tests;

/// <summary>
/// A stand-in device list that Connector is started with, as a caller starts it with
/// DeviceList.Local; disposing unplugs its dongles.
/// </summary>
public sealed class StubWorld : IDisposable
{
    private readonly List<StubDongle> _plugged = new List<StubDongle>();

    public StubWorld()
    {
        Connector.Instance.Start(List);
    }

    public StubDeviceList List { get; } = new StubDeviceList();

    /// <summary>
    /// Plugs the dongle in and waits until the library has read its pairing list.
    /// </summary>
    public T Plug<T>(T dongle) where T : StubDongle
    {
        _plugged.Add(dongle);
        List.Plug(dongle);
        Until(() => DongleOf(dongle)?.HistoryPairHeadsets != null);
        return dongle;
    }

    public StubLoop120 PlugLoop120() => Plug(new StubLoop120(NewSerial()));

    public StubLoop110 PlugLoop110() => Plug(new StubLoop110(NewSerial()));

    public static IDongle DongleOf(StubDongle stub) => Connector.Instance.GetDongle(stub.SerialNumber).Data;

    /// <summary>
    /// Connects the headset to the dongle and waits until Connector holds it.
    /// </summary>
    public static IHeadset ConnectAndWait(StubDongle dongle, StubHeadset headset)
    {
        dongle.Connect(headset);
        return WaitForHeadset(headset);
    }

    public static IHeadset WaitForHeadset(StubHeadset headset)
    {
        Until(() => Connector.Instance.GetHeadset(MacText(headset.Address)).Success, 30);
        return Connector.Instance.GetHeadset(MacText(headset.Address)).Data;
    }

    public static string NewSerial() => "SN" + Guid.NewGuid().ToString("N").Substring(0, 10);

    /// <summary>
    /// A fresh address, so the JSON model cache of an earlier run does not know it.
    /// </summary>
    public static byte[] NewMac() => Guid.NewGuid().ToByteArray()[..6];

    public static string MacText(byte[] mac) => BitConverter.ToString(mac).Replace("-", ":");

    public static void Until(Func<bool> condition, int seconds = 10)
    {
        DateTime end = DateTime.Now.AddSeconds(seconds);
        while (!condition() && DateTime.Now < end)
        {
            Thread.Sleep(20);
        }
        Assert.True(condition(), "timed out waiting");
    }

    public void Dispose()
    {
        _plugged.ForEach(dongle => List.Unplug(dongle));
    }
}
