// Stand-in for WM7UpdateLib, the COM device manager of the phone maker's update library: it finds the phones that
// Phone.cs reads from the file named by WM7_PHONES, executes reboots and tells advised sinks of removal and arrival.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using ZuneWmduLib;

namespace WM7UpdateLib
{
    public interface IWM7Device
    {
        string BootmeName { get; }
        string CanonicalName { get; }
        string SerialNumber { get; }
        object FirmwareDevice { get; }
        string FriendlyName { get; }
        string Manufacturer { get; }
        uint ModelId { get; }
        string Version { get; }
        string EndpointID { get; }
        string MobileOperator { get; }
    }

    public interface IWM7DeviceNotification
    {
        void OnDeviceArrival(string pwszDeviceCanonicalName, WM7DeviceManager pManager);
        void OnDeviceRemoval(string pwszDeviceCanonicalName);
    }

    public interface IWM7DeviceManager
    {
        void Initialize();
        void Uninitialize();
        uint Advise(IWM7DeviceNotification notification);
        void Unadvise(uint cookie);
        void EnumerateDevices();
        IWM7Device EnumerateNext();
        IWM7Device GetDeviceFromCanonicalName(string canonicalName);
        void ExecuteOperation(object firmwareDevice, uint operation, uint argument, object data);
    }

    public interface WM7DeviceManager : IWM7DeviceManager
    {
    }

    public class WM7DeviceManagerClass : WM7DeviceManager
    {
        private const uint REBOOT = 0x9306;
        private const uint COLDBOOT = 0x9318;
        private const uint REBOOT_SLDR = 2;

        private static readonly Dictionary<uint, KeyValuePair<WM7DeviceManager, IWM7DeviceNotification>> sinks = new Dictionary<uint, KeyValuePair<WM7DeviceManager, IWM7DeviceNotification>>();
        private static uint lastCookie;
        private Queue<Phone> enumeration = new Queue<Phone>();

        public void Initialize()
        {
            Phone.Load();
        }

        public void Uninitialize()
        {
            enumeration.Clear();
        }

        public uint Advise(IWM7DeviceNotification notification)
        {
            lock (sinks)
            {
                sinks.Add(++lastCookie, new KeyValuePair<WM7DeviceManager, IWM7DeviceNotification>(this, notification));
                return lastCookie;
            }
        }

        public void Unadvise(uint cookie)
        {
            lock (sinks)
            {
                sinks.Remove(cookie);
            }
        }

        public void EnumerateDevices()
        {
            enumeration = new Queue<Phone>(Phone.Load());
        }

        public IWM7Device EnumerateNext()
        {
            while (enumeration.Count > 0)
            {
                Phone phone = enumeration.Dequeue();
                if (phone.IsUp)
                {
                    return new WM7Device(phone);
                }
            }
            return null;
        }

        public IWM7Device GetDeviceFromCanonicalName(string canonicalName)
        {
            foreach (Phone phone in Phone.Load())
            {
                if (phone.IsUp && string.Equals(phone.CanonicalName, canonicalName, StringComparison.OrdinalIgnoreCase))
                {
                    return new WM7Device(phone);
                }
            }
            throw new COMException("No connected device has the canonical name " + canonicalName, Phone.E_DEVICE_DISCONNECTED);
        }

        public void ExecuteOperation(object firmwareDevice, uint operation, uint argument, object data)
        {
            Phone phone = Phone.FromFirmwareDevice(firmwareDevice);
            switch (operation)
            {
                case REBOOT:
                    Trace.WriteLine(string.Format("WM7: REBOOT {0} to {1}", phone.SerialNumber, argument == REBOOT_SLDR ? "SLDR" : "main OS"));
                    phone.Reboot(argument == REBOOT_SLDR);
                    break;
                case COLDBOOT:
                    if (!phone.InSLDR)
                    {
                        throw new COMException("A cold boot is only accepted in SLDR", Phone.E_DEVICE_UNAVAILABLE);
                    }
                    Trace.WriteLine(string.Format("WM7: COLDBOOT {0}", phone.SerialNumber));
                    phone.Reboot(false);
                    break;
                default:
                    throw new COMException(string.Format("Unknown operation 0x{0:X}", operation), Phone.E_INVALIDARG);
            }
        }

        /// <summary>
        /// Tells every advised sink that the phone went away under its old name, and that it came back.
        /// </summary>
        internal static void NotifyRemoval(string canonicalName)
        {
            Trace.WriteLine("WM7: device removal " + canonicalName);
            foreach (var sink in Sinks())
            {
                sink.Value.OnDeviceRemoval(canonicalName);
            }
        }

        internal static void NotifyArrival(string canonicalName)
        {
            Trace.WriteLine("WM7: device arrival " + canonicalName);
            foreach (var sink in Sinks())
            {
                sink.Value.OnDeviceArrival(canonicalName, sink.Key);
            }
        }

        private static List<KeyValuePair<WM7DeviceManager, IWM7DeviceNotification>> Sinks()
        {
            lock (sinks)
            {
                return new List<KeyValuePair<WM7DeviceManager, IWM7DeviceNotification>>(sinks.Values);
            }
        }
    }

    /// <summary>
    /// A connected phone as the device manager reports it; reading it while the phone is down fails.
    /// </summary>
    internal class WM7Device : IWM7Device
    {
        private readonly Phone phone;

        public WM7Device(Phone phone)
        {
            this.phone = phone;
        }

        public string BootmeName
        {
            get { throw new COMException("The device has no KITL name", Phone.E_NOTIMPL); }
        }

        public string CanonicalName { get { return phone.Up().CanonicalName; } }
        public string SerialNumber { get { return phone.Up().SerialNumber; } }
        public object FirmwareDevice { get { return phone.Up().FirmwareDevice(); } }
        public string FriendlyName { get { return phone.Up().FriendlyName; } }
        public string Manufacturer { get { return phone.Up().Manufacturer; } }
        public uint ModelId { get { return 0; } }
        public string Version { get { return phone.Up().Version; } }
        public string EndpointID { get { return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(phone.Up().SerialNumber)); } }
        public string MobileOperator { get { return phone.Up().MobileOperator; } }
    }
}
