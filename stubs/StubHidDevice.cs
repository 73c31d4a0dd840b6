// Stand-in for a dongle's USB HID interface (a HidSharp HidDevice and its streams). Every input
// report the dongle sends goes to every open stream, each with its own bounded queue, as a HID
// driver gives each handle its own copy.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using HidSharp;

namespace Lordario.Protocal.Stubs;

public class StubHidDevice : HidDevice
{
    /// <summary>
    /// Every report, input or output, is 512 bytes with its id.
    /// </summary>
    public const int ReportLength = 512;

    private static readonly byte[] InputReportIds = { 0x11, 0x12, 0x13, 0x14 };

    private static readonly byte[] OutputReportIds = { 0x10, 0x12, 0x14 };

    private readonly StubDongle _dongle;

    public StubHidDevice(StubDongle dongle)
    {
        _dongle = dongle;
    }

    public override string DevicePath => "stub://" + _dongle.SerialNumber;

    public override int VendorID => 0x3511;

    public override int ProductID => _dongle.ProductId;

    public override int ReleaseNumberBcd => 0x0100;

    public override string GetFileSystemName() => DevicePath;

    public override string GetProductName(GetStringFlags flags) => _dongle.ProductName;

    public override string GetSerialNumber(GetStringFlags flags) => _dongle.SerialNumber;

    public override int GetMaxInputReportLength() => ReportLength;

    public override int GetMaxOutputReportLength() => ReportLength;

    public override int GetMaxFeatureReportLength() => 0;

    /// <summary>
    /// A vendor collection with 511 data bytes behind each report id.
    /// </summary>
    public override byte[] GetRawReportDescriptor()
    {
        using MemoryStream descriptor = new MemoryStream();
        descriptor.Write(new byte[] { 0x06, 0x00, 0xFF, 0x09, 0x01, 0xA1, 0x01, 0x15, 0x00, 0x26, 0xFF, 0x00, 0x75, 0x08, 0x96, 0xFF, 0x01 });
        foreach (byte id in InputReportIds)
        {
            descriptor.Write(new byte[] { 0x85, id, 0x09, 0x01, 0x81, 0x02 });
        }
        foreach (byte id in OutputReportIds)
        {
            descriptor.Write(new byte[] { 0x85, id, 0x09, 0x01, 0x91, 0x02 });
        }
        descriptor.WriteByte(0xC0);
        return descriptor.ToArray();
    }

    protected override DeviceStream OpenDeviceDirectly(OpenConfiguration openConfig)
    {
        if (_dongle.IsUnplugged)
        {
            throw new IOException("The device is unplugged.");
        }
        return new StubHidStream(this, _dongle);
    }
}

public class StubHidStream : HidStream
{
    private const int QueueCapacity = 256;

    private readonly StubDongle _dongle;

    private readonly ConcurrentQueue<byte[]> _reports = new ConcurrentQueue<byte[]>();

    private readonly SemaphoreSlim _available = new SemaphoreSlim(0);

    private readonly CancellationTokenSource _closed = new CancellationTokenSource();

    internal StubHidStream(StubHidDevice device, StubDongle dongle) : base(device)
    {
        _dongle = dongle;
        ReadTimeout = 3000;
        WriteTimeout = 3000;
        dongle.Attach(this);
    }

    public override int ReadTimeout { get; set; }

    public override int WriteTimeout { get; set; }

    /// <summary>
    /// Queues an input report; when the queue is full the oldest report is dropped.
    /// </summary>
    internal void Deliver(byte[] report)
    {
        _reports.Enqueue(report);
        if (_reports.Count > QueueCapacity && _reports.TryDequeue(out _))
        {
            return;
        }
        _available.Release();
    }

    /// <summary>
    /// Ends the stream's reads, as unplugging the device does.
    /// </summary>
    internal void End()
    {
        _closed.Cancel();
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        try
        {
            if (!_available.Wait(ReadTimeout, _closed.Token))
            {
                throw new TimeoutException("No report arrived in time.");
            }
        }
        catch (OperationCanceledException)
        {
            throw new IOException("The stream is closed.");
        }
        _reports.TryDequeue(out byte[] report);
        int length = Math.Min(count, report.Length);
        Array.Copy(report, 0, buffer, offset, length);
        return length;
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
        if (_closed.IsCancellationRequested || _dongle.IsUnplugged)
        {
            throw new IOException("The stream is closed.");
        }
        byte[] report = new byte[count];
        Array.Copy(buffer, offset, report, 0, count);
        _dongle.Receive(report);
    }

    /// <summary>
    /// Feature reports throw NotSupportedException in this stub, and it reports a maximum feature
    /// report length of 0, whereas HidSharp's HidStream exchanges feature reports with the device.
    /// </summary>
    public override void GetFeature(byte[] buffer, int offset, int count)
    {
        throw new NotSupportedException();
    }

    public override void SetFeature(byte[] buffer, int offset, int count)
    {
        throw new NotSupportedException();
    }

    protected override void Dispose(bool disposing)
    {
        _closed.Cancel();
        _dongle.Detach(this);
        base.Dispose(disposing);
    }
}
