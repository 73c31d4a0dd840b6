// Stand-in for the operating system's HID device list (HidSharp's DeviceList.Local): it holds the
// stand-in dongles, and plugging or unplugging one raises Changed.
using System.Collections.Generic;
using System.Linq;
using HidSharp;

namespace Lordario.Protocal.Stubs;

public class StubDeviceList : DeviceList
{
    private readonly List<StubDongle> _dongles = new List<StubDongle>();

    public void Plug(StubDongle dongle)
    {
        lock (_dongles)
        {
            _dongles.Add(dongle);
        }
        RaiseChanged();
    }

    public void Unplug(StubDongle dongle)
    {
        lock (_dongles)
        {
            _dongles.Remove(dongle);
        }
        dongle.Unplug();
        RaiseChanged();
    }

    public override IEnumerable<Device> GetAllDevices()
    {
        lock (_dongles)
        {
            return _dongles.Select(dongle => dongle.Device).ToList();
        }
    }

    public override bool AreDriversBeingInstalled
    {
        get { return false; }
    }
}
