/*
 * Copies one restore point's details from the device library into read-only properties, reading
 * each value in its own try so one failing call does not lose the others. Failures fall back to
 * DateTime.MinValue, TimeSpan.Zero or a null OSVersion. Instances can only be created inside this
 * assembly, tied to a device serial number and an index.
 */
using System;

using ZuneWmduLib;

namespace WPDeviceUpdater
{
    public class FirmwareRestorePoint
    {
        internal FirmwareRestorePoint(string deviceSerialNumber, uint index, IFirmwareRestorePoint restorePoint)
        {
            DeviceSerialNumber = deviceSerialNumber;
            Index = index;

            _SYSTEMTIME creationTime = default(_SYSTEMTIME);
            try
            {
                restorePoint.GetCreationDate(ref creationTime);
                // An all-zero SYSTEMTIME has month 0, which makes DateTime throw and yields
                // MinValue.
                CreationDate = new DateTime(creationTime.wYear, creationTime.wMonth, creationTime.wDay, creationTime.wHour, creationTime.wMinute, creationTime.wSecond, creationTime.wMilliseconds);
            }
            catch (Exception)
            {
                CreationDate = DateTime.MinValue;
            }

            try
            {
                uint restoreTimeMS;
                restorePoint.GetEstimatedRestoreTime(out restoreTimeMS);
                EstimatedRestoreTime = TimeSpan.FromMilliseconds(restoreTimeMS);
            }
            catch (Exception)
            {
                EstimatedRestoreTime = TimeSpan.Zero;
            }

            try
            {
                string osVersion;
                restorePoint.GetOSVersion(out osVersion);
                // Reads fixed columns: "07.10.07720" gives 7.10.7720; shorter or non-numeric text
                // throws and leaves OSVersion null.
                OSVersion = new Version(int.Parse(osVersion.Substring(0, 2)), int.Parse(osVersion.Substring(3, 2)), int.Parse(osVersion.Substring(6, 5)));
            }
            catch (Exception)
            {
                OSVersion = null;
            }
        }

        public string DeviceSerialNumber { get; private set; }

        public uint Index { get; private set; }

        public DateTime CreationDate { get; private set; }

        public TimeSpan EstimatedRestoreTime { get; private set; }

        public Version OSVersion { get; private set; }
    }
}
