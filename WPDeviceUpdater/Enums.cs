/*
 * Enumerations for device arrival or removal, firmware package kinds, operation result codes and a
 * flag set of update kinds; FirmwareUpdateType numbers are cast straight into the device library's
 * update type elsewhere.
 */
using System;

namespace WPDeviceUpdater
{
    public enum DeviceChangeType
    {
        DeviceArrival = 1,
        DeviceRemoval = 2,
    }

    public enum FirmwareUpdateType
    {
        Games = 0,
        CAB = 1,
        CABRomShadow = 2,
        IU = 3,
        FFU = 4,
        Undefined = -1,
    }

    public enum ReturnCode
    {
        NoError = 0,
        ArgumentError = 1,
        DeviceNotFound = 2,
        OperationFailed = 3,
    }

    [Flags]
    public enum UpdateType
    {
        IU = 0,
        FFU = 1,
        Backup = 2,
    }
}
