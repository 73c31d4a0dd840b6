using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using HidSharp;
using Lordario.Protocal.Config;
using Lordario.Protocal.Dongle;
using Lordario.Protocal.Entities;
using Lordario.Protocal.Enum;
using Lordario.Protocal.Interface;

namespace Lordario.Protocal.Manager
{
    /// <summary>
    /// Finds the dongles in a HID device list, follows the list as dongles come and go, and keeps
    /// the headsets the dongles register.
    /// </summary>
    public class Connector
    {
        /// <summary>
        /// The vendor id DeviceUpgradeController gives the DFU library.
        /// </summary>
        public const int VendorId = 0x3511;

        /// <summary>
        /// Product ids of the two dongles (chosen: no file of the library names them).
        /// </summary>
        public const int Loop110ProductId = 0x0110;
        public const int Loop120ProductId = 0x0120;

        /// <summary>
        /// ErrorCode of a lookup that found nothing.
        /// </summary>
        public const int NotFound = 404;

        private static readonly Connector instance = new Connector();

        private readonly object lockDevices = new object();

        private readonly ProtocalLogger log = ProtocalLogger.Instance;

        private readonly ConcurrentDictionary<string, IDongle> _dongles = new ConcurrentDictionary<string, IDongle>();

        private readonly ConcurrentDictionary<string, IHeadset> _headsets = new ConcurrentDictionary<string, IHeadset>();

        private DeviceList _deviceList;

        /// <summary>
        /// Raised when a dongle or a headset is added or removed; for a dongle, Mac holds its
        /// serial number.
        /// </summary>
        public event EventHandler<ConnectorEventModel> ConnectorEvent;

        public static Connector Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// Registers the dongles the list holds now and follows its Changed event. A caller passes
        /// DeviceList.Local.
        /// </summary>
        public void Start(DeviceList deviceList)
        {
            if (_deviceList != null)
            {
                _deviceList.Changed -= DeviceList_Changed;
            }
            _deviceList = deviceList;
            _deviceList.Changed += DeviceList_Changed;
            RefreshDongles();
        }

        private void DeviceList_Changed(object sender, DeviceListChangedEventArgs e)
        {
            RefreshDongles();
        }

        private void RefreshDongles()
        {
            lock (lockDevices)
            {
                Dictionary<string, HidDevice> present = new Dictionary<string, HidDevice>();
                foreach (HidDevice device in _deviceList.GetHidDevices(VendorId))
                {
                    if (device.ProductID == Loop110ProductId || device.ProductID == Loop120ProductId)
                    {
                        present[device.GetSerialNumber()] = device;
                    }
                }

                foreach (string sn in _dongles.Keys.Where(sn => !present.ContainsKey(sn)).ToList())
                {
                    _dongles.TryRemove(sn, out _);
                    log.Info("Connector dongle removed: " + sn);
                    OnConnectorEvent(EnumConnector.DONGLE_REMOVED, sn, null);
                }

                foreach (KeyValuePair<string, HidDevice> item in present.Where(item => !_dongles.ContainsKey(item.Key)))
                {
                    HidDevice device = item.Value;
                    IDongle dongle = device.ProductID == Loop120ProductId ? new Loop120(device) : new Loop110(device);
                    dongle.Sn = item.Key;
                    dongle.ProductName = device.GetProductName();
                    dongle.ProductId = (ushort)device.ProductID;
                    _dongles[item.Key] = dongle;
                    log.Info("Connector dongle added: " + item.Key);
                    OnConnectorEvent(EnumConnector.DONGLE_ADDED, item.Key, null);
                }
            }
        }

        public StackResult<IDongle> GetDongle(string sn)
        {
            if (sn != null && _dongles.TryGetValue(sn, out IDongle dongle))
            {
                return new StackResult<IDongle>(true, dongle, 0);
            }
            return new StackResult<IDongle>(false, null, NotFound);
        }

        public void AddHeadset(IHeadset headset)
        {
            _headsets[headset.Mac] = headset;
            log.Info("Connector headset added: " + headset.Mac);
            OnConnectorEvent(EnumConnector.HEADSET_ADDED, headset.Mac, headset);
        }

        public StackResult<IHeadset> GetHeadset(string mac)
        {
            if (mac != null && _headsets.TryGetValue(mac, out IHeadset headset))
            {
                return new StackResult<IHeadset>(true, headset, 0);
            }
            return new StackResult<IHeadset>(false, null, NotFound);
        }

        public void RemoveHeadset(string mac)
        {
            if (mac != null && _headsets.TryRemove(mac, out IHeadset headset))
            {
                log.Info("Connector headset removed: " + mac);
                OnConnectorEvent(EnumConnector.HEADSET_REMOVED, mac, headset);
            }
        }

        /// <summary>
        /// Removes the headset only when it is registered through the dongle with this serial
        /// number.
        /// </summary>
        public void RemoveHeadset(string sn, string mac)
        {
            StackResult<IHeadset> result = GetHeadset(mac);
            if (result.Success && result.Data.Proxy is IDongle dongle && dongle.Sn == sn)
            {
                RemoveHeadset(mac);
            }
        }

        private void OnConnectorEvent(EnumConnector enumConnector, string mac, IHeadset headset)
        {
            ConnectorEvent?.Invoke(this, new ConnectorEventModel { EnumConnector = enumConnector, Mac = mac, Headset = headset });
        }
    }
}
