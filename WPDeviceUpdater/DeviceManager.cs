/*
 * Tracks the devices reported by a WM7UpdateLib device manager and keeps one Device per serial
 * number in a dictionary guarded by syncRoot. The constructor initializes the native manager,
 * registers a nested notification sink and then enumerates the devices already attached. The
 * sink's arrival and removal callbacks update or add entries, raise DeviceConnectionChanged and
 * then call the Device's own handler, all under the same lock. Lookups read that dictionary under
 * the lock, and Dispose unregisters the sink before uninitializing the manager.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using WM7UpdateLib;

namespace WPDeviceUpdater
{
    public class DeviceManager : IDisposable
    {
        // Instance variables
        private Object syncRoot;
        /// <summary>
        /// Shared with every Device created here, so each Device works with the same native manager
        /// instance.
        /// </summary>
        private IWM7DeviceManager deviceManager;
        /// <summary>
        /// Keyed by serial number; removal only marks an entry disconnected, so entries stay here
        /// until Dispose.
        /// </summary>
        private Dictionary<string, Device> devices;

        // WM7 device notification handler
        private DeviceNotification deviceNotification;
        /// <summary>
        /// Returned by Advise and needed by Unadvise in Dispose to detach the sink.
        /// </summary>
        private uint deviceNotificationCookie;

        /// <summary>
        /// Backing delegate for DeviceConnectionChanged; null while nobody is subscribed.
        /// </summary>
        private event EventHandler<DeviceConnectionChangedEventArgs> DeviceNotificationSubscribers;

        // Event handler for device arrivel and removal.
        public event EventHandler<DeviceConnectionChangedEventArgs> DeviceConnectionChanged
        {
            add
            {
                // Lock-free subscribe: delegates are immutable, so a combined copy is built and
                // swapped in only if the field still holds the value that was read.
                EventHandler<DeviceConnectionChangedEventArgs> handler = DeviceNotificationSubscribers;
                EventHandler<DeviceConnectionChangedEventArgs> previousHandler;
                do
                {
                    previousHandler = handler;
                    EventHandler<DeviceConnectionChangedEventArgs> newHandler = (EventHandler<DeviceConnectionChangedEventArgs>)Delegate.Combine(previousHandler, value);
                    // CompareExchange returns the field's current value; if another thread changed
                    // it meanwhile, the loop rebuilds from that newer value instead of losing its
                    // subscriber.
                    handler = System.Threading.Interlocked.CompareExchange(ref DeviceNotificationSubscribers,
                                 newHandler,
                                 previousHandler);
                }
                while (handler != previousHandler);
            }
            remove
            {
                EventHandler<DeviceConnectionChangedEventArgs> handler = DeviceNotificationSubscribers;
                EventHandler<DeviceConnectionChangedEventArgs> previousHandler;
                do
                {
                    previousHandler = handler;
                    // Same retry loop as add; removing a handler that is not subscribed leaves the
                    // delegate unchanged.
                    EventHandler<DeviceConnectionChangedEventArgs> newHandler = (EventHandler<DeviceConnectionChangedEventArgs>)Delegate.Remove(previousHandler, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref DeviceNotificationSubscribers,
                                 newHandler,
                                 previousHandler);
                }
                while (handler != previousHandler);
            }
        }

        public DeviceManager()
        {
            syncRoot = new Object();
            
            // Initialize device manager and begin polling for device changes.
            deviceManager = new WM7DeviceManagerClass();
            // The manager is initialized before Advise and EnumerateDevices, which both run on it.
            deviceManager.Initialize();

            // Set up device arrival notification handling.
            deviceNotification = new DeviceNotification(this);
            devices = new Dictionary<string, Device>();
            // Notifications are requested before enumeration so a phone plugged in meanwhile is
            // not missed. If it is then seen twice, whichever comes second keeps the existing
            // entry instead of adding it again.
            this.deviceNotificationCookie = deviceManager.Advise(deviceNotification);

            // Enumerate already connected devices and add them to the devices dictionary
            deviceManager.EnumerateDevices();

            // EnumerateNext returns null once the enumeration is exhausted, which ends the loop.
            IWM7Device tmpDevice = deviceManager.EnumerateNext();
            while (tmpDevice != null)
            {
                // Devices are keyed by serial number, under syncRoot like the arrival handler.
                lock (syncRoot)
                {
                    if (!devices.ContainsKey(tmpDevice.SerialNumber))
                    {
                        devices.Add(tmpDevice.SerialNumber, new Device(tmpDevice, deviceManager));
                    }
                }
                tmpDevice = deviceManager.EnumerateNext();
            }
        }

        ~DeviceManager()
        {
            // Called with false from the finalizer, so only the native manager is released and the
            // managed fields are left alone.
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            // Once Dispose has run, the finalizer is suppressed, so the native teardown does not
            // run a second time.
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Always dispose unmanaged resources
            if (deviceManager != null)
            {
                // Unadvise comes before Uninitialize so the sink is detached while the manager is
                // still usable.
                deviceManager.Unadvise(this.deviceNotificationCookie);
                deviceManager.Uninitialize();
                Trace.WriteLine("Dispose");
            }

            if (disposing)
            {
                // dispose managed resources here
                deviceManager = null;

                // Clear our device dictionary
                devices = null;
            }
        }

        public Device[] GetConnectedDevices()
        {
            lock (syncRoot)
            {
                // The array is a snapshot built under the lock, so callers can iterate it while
                // arrivals and removals change the dictionary.
                List<Device> connectedDevices = new List<Device>();

                foreach (Device device in devices.Values)
                {
                    if (device.IsConnected)
                    {
                        connectedDevices.Add(device);
                    }
                }

                return connectedDevices.ToArray();
            }
        }

        public Device[] GetAllDevices()
        {
            lock (syncRoot)
            {
                // Unlike GetConnectedDevices, this includes devices that were seen earlier and
                // have since been removed.
                List<Device> allDevices = new List<Device>();

                foreach (Device device in devices.Values)
                {
                    allDevices.Add(device);
                }

                return allDevices.ToArray();
            }
        }

        public Device GetDeviceFromSerialNumber(string deviceSerialNumber)
        {
            lock (syncRoot)
            {
                Device device = null;
                // TryGetValue leaves device null when the serial is unknown; a null serial number
                // throws ArgumentNullException from the dictionary.
                devices.TryGetValue(deviceSerialNumber, out device);
                return device;
            }
        }

        public Device GetDeviceFromName(string deviceName)
        {
            lock (syncRoot)
            {
                foreach (Device device in devices.Values)
                {
                    // The match is exact but case-insensitive, and the first match in dictionary
                    // order wins.
                    if (device.Name.Equals(deviceName, StringComparison.InvariantCultureIgnoreCase))
                    {
                        return device;
                    }
                }

                return null;
            }
        }

        public Device GetDeviceFromCanonicalName(string canonicalName)
        {
            lock (syncRoot)
            {
                foreach (Device device in devices.Values)
                {
                    // This is a prefix match, so "ABC" finds a device whose canonical name is
                    // "abc123"; an empty string matches the first device found.
                    if (device.CanonicalName.StartsWith(canonicalName, StringComparison.InvariantCultureIgnoreCase))
                    {
                        return device;
                    }
                }

                return null;
            }
        }

        // Device Connection Handling.
        private void OnDeviceArrival(string deviceCanonicalName)
        {
            lock (syncRoot)
            {
                try
                {
                    // The canonical name from the callback is resolved to the native device, whose
                    // serial number is the dictionary key.
                    IWM7Device tmpDevice = deviceManager.GetDeviceFromCanonicalName(deviceCanonicalName);

                    Device device = null;
                    // We need to check if the device already exist in the device dictionary 
                    // because it may been added by EnumerateDevices in the constructor
                    if (devices.TryGetValue(tmpDevice.SerialNumber, out device))
                    {
                        // For a known serial, the existing Device object is refreshed, so
                        // references callers already hold stay valid.
                        device.UpdateDeviceInfo(tmpDevice);
                    }
                    else
                    {
                        device = new Device(tmpDevice, deviceManager);
                        devices.Add(device.SerialNumber, device);
                    }

                    if (DeviceNotificationSubscribers != null)
                    {                        
                        // Subscribers run inside the lock on the callback's thread; if one throws,
                        // the catch below skips device.OnDeviceArrival.
                        DeviceNotificationSubscribers(this, new DeviceConnectionChangedEventArgs(DeviceChangeType.DeviceArrival, device.CanonicalName));
                    }

                    device.OnDeviceArrival(device.CanonicalName);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex);
                }
            }
        }

        private void OnDeviceRemoval(string pwszDeviceCanonicalName)
        {
            lock (syncRoot)
            {
                try
                {
                    // This re-enters syncRoot, which works because Monitor locks are reentrant on
                    // the same thread.
                    Device device = GetDeviceFromCanonicalName(pwszDeviceCanonicalName);

                    if (device != null)
                    {
                        // The entry is kept and only marked disconnected, and its firmware
                        // reference is cleared, so a later arrival with the same serial reuses it.
                        device.IsConnected = false;
                        device.FirmwareDevice = null;

                        if (DeviceNotificationSubscribers != null)
                        {
                            // Subscribers are told before the Device's own removal handler runs,
                            // matching the order used on arrival.
                            DeviceNotificationSubscribers(this, new DeviceConnectionChangedEventArgs(DeviceChangeType.DeviceRemoval, device.CanonicalName));
                        }

                        device.OnDeviceRemoval(device.CanonicalName);
                    }

                    // Check if any zombie device sessions that might be hanging.
                    GC.Collect();
                }
                catch (Exception ex)
                {
                    // Exceptions are only traced so a failing handler does not propagate back into
                    // the native callback.
                    Trace.WriteLine(ex);
                }
            }
        }

        /// <summary>
        /// Callback sink passed to Advise that forwards both notifications to the owning
        /// DeviceManager's private handlers.
        /// </summary>
        private class DeviceNotification : IWM7DeviceNotification
        {
            DeviceManager deviceManager;

            public DeviceNotification(DeviceManager deviceManager)
            {
                this.deviceManager = deviceManager;
            }

            public void OnDeviceArrival(string pwszDeviceCanonicalName, WM7DeviceManager pManager)
            {
                // The manager passed in by the callback is ignored; the lookup uses the
                // DeviceManager's own native manager.
                deviceManager.OnDeviceArrival(pwszDeviceCanonicalName);
            }

            public void OnDeviceRemoval(string pwszDeviceCanonicalName)
            {
                deviceManager.OnDeviceRemoval(pwszDeviceCanonicalName);
            }
        }
    }
}
