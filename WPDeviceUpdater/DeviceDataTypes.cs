/*
 * Declares the WCF data contracts that the device-updater service exchanges with its clients: a
 * connected device's identity and OS version, a progress report passed to the callback interface,
 * and a restore point's identity, creation date, size, estimated restore time and OS version.
 */
using System;
using System.ServiceModel;
using System.Runtime.Serialization;

namespace WPDeviceUpdater
{
    /// <summary>
    /// Only properties marked DataMember are serialized, so a new property added without the
    /// attribute never crosses the wire.
    /// </summary>
    [DataContract]
    public class DeviceInfo
    {
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public string Manufacturer { get; set; }
        [DataMember]
        public string SerialNumber { get; set; }
        [DataMember]
        public Version OSVersion { get; set; }
    }

    [DataContract]
    public class UpdateProgressInfo
    {
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public string Description { get; set; }
        [DataMember]
        public string Text { get; set; }
        [DataMember]
        public bool IsProgressAvailable { get; set; }
        [DataMember]
        public int Progress { get; set; }
    }

    [DataContract]
    public class RestorePointInfo
    {
        [DataMember]
        public string UniqueID { get; set; }
        [DataMember]
        public DateTime CreationDate { get; set; }
        [DataMember]
        public Int64 BackupSize { get; set; }
        [DataMember]
        public TimeSpan EstimatedRestoreTime { get; set; }
        [DataMember]
        public Version OSVersion { get; set; }
    }
}
