// Stand-in for the phone itself: the phones come from the text file named by the WM7_PHONES environment variable,
// one a line, "serial|friendly name|manufacturer|OS version|mobile operator|storage file" (see stubs/phones.txt).
// The storage file is the phone's memory; a reboot takes the phone down and brings it back about a second later.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using WM7UpdateLib;

namespace ZuneWmduLib
{
    internal class Phone
    {
        internal const int E_NOTIMPL = unchecked((int)0x80004001);
        internal const int E_INVALIDARG = unchecked((int)0x80070057);
        internal const int E_DEVICE_DISCONNECTED = -1056899065;
        internal const int E_DEVICE_UNAVAILABLE = -1056899062;

        private static readonly Dictionary<string, Phone> phones = new Dictionary<string, Phone>();

        private int boot;

        private Phone(string serialNumber)
        {
            SerialNumber = serialNumber;
            IsUp = true;
        }

        public string SerialNumber { get; private set; }
        public string FriendlyName { get; private set; }
        public string Manufacturer { get; private set; }
        public string Version { get; private set; }
        public string MobileOperator { get; private set; }
        public string StoragePath { get; private set; }
        public bool IsUp { get; private set; }
        public bool InSLDR { get; private set; }

        /// <summary>
        /// The update or restore in progress; it outlives the updater objects, as it does across a reboot.
        /// </summary>
        public Session Session { get; set; }

        public string CanonicalName
        {
            get { return string.Format(InSLDR ? @"\\?\usb#vid_045e&pid_0710#{0}" : @"\\?\usb#vid_045e&pid_04ec#{0}", SerialNumber); }
        }

        public string RestorePointFolder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft\\Windows Phone Update", SerialNumber, "RestorePoint"); }
        }

        /// <summary>
        /// Reads the phones file again and gives its phones in file order; a phone keeps its state between reads.
        /// </summary>
        public static List<Phone> Load()
        {
            List<Phone> listed = new List<Phone>();
            string file = Environment.GetEnvironmentVariable("WM7_PHONES");
            if (string.IsNullOrEmpty(file) || !File.Exists(file))
            {
                return listed;
            }
            foreach (string line in File.ReadAllLines(file))
            {
                string[] fields = line.Split('|');
                if (line.TrimStart().StartsWith("#") || fields.Length != 6)
                {
                    continue;
                }
                Phone phone;
                lock (phones)
                {
                    if (!phones.TryGetValue(fields[0].Trim(), out phone))
                    {
                        phone = new Phone(fields[0].Trim());
                        phones.Add(phone.SerialNumber, phone);
                    }
                }
                phone.FriendlyName = fields[1].Trim();
                phone.Manufacturer = fields[2].Trim();
                phone.Version = fields[3].Trim();
                phone.MobileOperator = fields[4].Trim();
                phone.StoragePath = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(file)), fields[5].Trim());
                listed.Add(phone);
            }
            return listed;
        }

        /// <summary>
        /// The handle of one boot of the phone; it goes stale when the phone reboots.
        /// </summary>
        public object FirmwareDevice()
        {
            return new KeyValuePair<Phone, int>(this, boot);
        }

        public static Phone FromFirmwareDevice(object firmwareDevice)
        {
            if (!(firmwareDevice is KeyValuePair<Phone, int>))
            {
                throw new COMException("Device unavailable", E_DEVICE_UNAVAILABLE);
            }
            var handle = (KeyValuePair<Phone, int>)firmwareDevice;
            if (!handle.Key.IsUp || handle.Key.boot != handle.Value)
            {
                throw new COMException("Device disconnected", E_DEVICE_DISCONNECTED);
            }
            return handle.Key;
        }

        public Phone Up()
        {
            if (!IsUp)
            {
                throw new COMException("Device disconnected", E_DEVICE_DISCONNECTED);
            }
            return this;
        }

        /// <summary>
        /// Takes the phone down and, from another thread, brings it back in the main OS or in SLDR.
        /// </summary>
        public void Reboot(bool toSLDR)
        {
            string oldName;
            lock (this)
            {
                Up();
                oldName = CanonicalName;
                IsUp = false;
                boot++;
            }
            Thread thread = new Thread(() =>
            {
                WM7DeviceManagerClass.NotifyRemoval(oldName);
                Thread.Sleep(1000);
                lock (this)
                {
                    InSLDR = toSLDR;
                    IsUp = true;
                }
                WM7DeviceManagerClass.NotifyArrival(CanonicalName);
            });
            thread.IsBackground = true;
            thread.Start();
        }
    }
}
