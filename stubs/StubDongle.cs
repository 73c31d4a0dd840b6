// Stand-in for a dongle (Loop110 or Loop120): not the device itself, but a plain replacement that
// answers the reports the library writes from the state it keeps, and forwards the headset traffic
// to the stand-in headset linked to it.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lordario.Protocal.Entities;

namespace Lordario.Protocal.Stubs;

public abstract class StubDongle
{
    /// <summary>
    /// Time a report takes to reach the host.
    /// </summary>
    private const int LatencyMs = 2;

    private readonly List<StubHidStream> _streams = new List<StubHidStream>();

    private readonly BlockingCollection<byte[]> _outgoing = new BlockingCollection<byte[]>();

    protected readonly object lockState = new object();

    protected StubDongle(string serialNumber, string productName, int productId)
    {
        SerialNumber = serialNumber;
        ProductName = productName;
        ProductId = productId;
        Device = new StubHidDevice(this);
        new Thread(DeliverReports) { IsBackground = true, Name = "stub dongle " + serialNumber }.Start();
    }

    public StubHidDevice Device { get; }

    public string SerialNumber { get; }

    public string ProductName { get; }

    public int ProductId { get; }

    public bool IsUnplugged { get; private set; }

    /// <summary>
    /// The dongle's own Bluetooth address.
    /// </summary>
    public byte[] Address { get; set; } = { 0x10, 0x20, 0x30, 0x40, 0x50, 0x60 };

    /// <summary>
    /// Bit 0 set: CALL; bit 1 set: MUSIC.
    /// </summary>
    public byte WorkMode { get; set; }

    public bool OtaMode { get; protected set; }

    /// <summary>
    /// The headsets paired with the dongle, in pairing order.
    /// </summary>
    public List<StubHeadset> PairingList { get; } = new List<StubHeadset>();

    /// <summary>
    /// The headsets a scan finds and a pairing can reach.
    /// </summary>
    public List<StubHeadset> InRange { get; } = new List<StubHeadset>();

    /// <summary>
    /// The headset whose Bluetooth link is up, or null.
    /// </summary>
    public StubHeadset Connected { get; private set; }

    #region world

    /// <summary>
    /// Brings up the Bluetooth link to the headset, pairing it first when needed.
    /// </summary>
    public void Connect(StubHeadset headset)
    {
        lock (lockState)
        {
            if (Connected != null && Connected != headset)
            {
                Disconnect(Connected);
            }
            if (!PairingList.Contains(headset))
            {
                PairingList.Add(headset);
            }
            if (!InRange.Contains(headset))
            {
                InRange.Add(headset);
            }
            Connected = headset;
            headset.Dongle = this;
            NotifyLink(headset, true);
        }
    }

    /// <summary>
    /// Drops the headset's SPP links, then its Bluetooth link.
    /// </summary>
    public void Disconnect(StubHeadset headset)
    {
        lock (lockState)
        {
            if (Connected != headset)
            {
                return;
            }
            foreach (ushort uuid in headset.SppLinks.ToList())
            {
                CloseSpp(headset, uuid);
            }
            Connected = null;
            headset.Dongle = null;
            NotifyLink(headset, false);
        }
    }

    public void OpenSpp(StubHeadset headset, ushort uuid)
    {
        lock (lockState)
        {
            if (Connected == headset && headset.AcceptsSpp && headset.SppLinks.Add(uuid))
            {
                NotifySpp(headset, uuid, true);
            }
        }
    }

    public void CloseSpp(StubHeadset headset, ushort uuid)
    {
        lock (lockState)
        {
            if (headset.SppLinks.Remove(uuid))
            {
                NotifySpp(headset, uuid, false);
            }
        }
    }

    /// <summary>
    /// The headset reboots: its links go down, then come back after a second.
    /// </summary>
    internal virtual void Restart(StubHeadset headset)
    {
        List<ushort> links = headset.SppLinks.ToList();
        links.ForEach(uuid => CloseSpp(headset, uuid));
        Task.Delay(1000).ContinueWith(_ => links.ForEach(uuid => OpenSpp(headset, uuid)));
    }

    internal void Unplug()
    {
        IsUnplugged = true;
        _outgoing.CompleteAdding();
        lock (_streams)
        {
            _streams.ForEach(stream => stream.End());
        }
    }

    #endregion

    #region host side

    internal void Attach(StubHidStream stream)
    {
        lock (_streams)
        {
            _streams.Add(stream);
        }
    }

    internal void Detach(StubHidStream stream)
    {
        lock (_streams)
        {
            _streams.Remove(stream);
        }
    }

    /// <summary>
    /// An output report from the host.
    /// </summary>
    internal void Receive(byte[] report)
    {
        lock (lockState)
        {
            Handle(report);
        }
    }

    protected abstract void Handle(byte[] report);

    /// <summary>
    /// Sends an input report to every open stream, padded to the report length.
    /// </summary>
    protected void Send(byte[] report)
    {
        byte[] padded = new byte[StubHidDevice.ReportLength];
        Array.Copy(report, padded, report.Length);
        if (!_outgoing.IsAddingCompleted)
        {
            _outgoing.Add(padded);
        }
    }

    private void DeliverReports()
    {
        foreach (byte[] report in _outgoing.GetConsumingEnumerable())
        {
            Thread.Sleep(LatencyMs);
            lock (_streams)
            {
                _streams.ForEach(stream => stream.Deliver(report));
            }
        }
    }

    protected abstract void NotifyLink(StubHeadset headset, bool up);

    protected abstract void NotifySpp(StubHeadset headset, ushort uuid, bool up);

    /// <summary>
    /// Sends an SSP frame of the linked headset to the host.
    /// </summary>
    internal abstract void SendFrame(byte[] frame);

    /// <summary>
    /// Hands an SSP frame to the linked headset when one of its SPP links is up.
    /// </summary>
    protected void ForwardFrame(byte[] frame)
    {
        if (Connected != null && Connected.SppLinks.Count > 0)
        {
            Connected.HandleFrame(this, frame);
        }
    }

    #endregion

    /// <summary>
    /// The bytes of an SSP DataFrame.
    /// </summary>
    internal static byte[] Frame(byte version, ushort vendorId, ushort command, byte[] payload)
    {
        return new DataFrame(0xFF, version, 0, (byte)payload.Length, vendorId, command, payload).ToBytes();
    }

    internal static byte[] Reversed(byte[] bytes)
    {
        return bytes.Reverse().ToArray();
    }
}
