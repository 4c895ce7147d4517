/*
 * Immutable event data carrying a DeviceChangeType and the canonical name of the affected device,
 * both fixed at construction.
 */
using System;
using System.Xml.Serialization;
using ZuneWmduLib;

namespace WPDeviceUpdater
{
    public class DeviceConnectionChangedEventArgs : EventArgs
    {
        public DeviceConnectionChangedEventArgs(DeviceChangeType changeType, string deviceCanonicalName)
        {
            DeviceChangeType = changeType;
            DeviceCanonicalName = deviceCanonicalName;
        }

        public DeviceChangeType DeviceChangeType { get; private set; }
        public string DeviceCanonicalName { get; private set; }
    }
}
