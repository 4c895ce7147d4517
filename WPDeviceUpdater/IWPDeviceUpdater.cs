/*
 * Declares a duplex, session-bound WCF service for updating a device: the client calls operations
 * keyed by device serial number, and the service pushes progress reports back through the callback
 * contract.
 */
using System;
using System.ServiceModel;

namespace WPDeviceUpdater
{
    /// <summary>
    /// SessionMode.Required demands a binding that supports sessions, so calls from one client
    /// share a channel and callbacks can be sent over it.
    /// </summary>
    [ServiceContract(
        SessionMode = SessionMode.Required, 
        CallbackContract = typeof(IWPDeviceUpdaterCallback)
    )]
    public interface IWPDeviceUpdater
    {
        [OperationContract]
        bool Initialize();

        [OperationContract]
        void Exit();

        [OperationContract]
        DeviceInfo GetConnectedDeviceInfo();

        [OperationContract]
        RestorePointInfo GetRestorePointInfo(string deviceSerialNumber);

        [OperationContract]
        bool Reboot(string deviceSerialNumber, RebootType rebootType);

        [OperationContract]
        bool WaitForReboot(string deviceSerialNumber);

        [OperationContract]
        bool BackupDevice(string deviceSerialNumber, string path);

        [OperationContract]
        bool RestoreDevice(string deviceSerialNumber);

        [OperationContract]
        bool RestoreDeviceFromRestorePoint(string deviceSerialNumber, string path, string uniqueID);

        [OperationContract]
        String GetLastErrorMessage();
    }

    [ServiceContract]
    public interface IWPDeviceUpdaterCallback
    {
        /// <summary>
        /// One-way calls return without waiting for the client to handle the report, so a slow
        /// handler does not block the service.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnUpdateBegin(UpdateProgressInfo updateProgressInfo);

        [OperationContract(IsOneWay = true)]
        void OnUpdateProgress(UpdateProgressInfo updateProgressInfo);

        [OperationContract(IsOneWay = true)]
        void OnUpdateComplete(UpdateProgressInfo updateProgressInfo);
    }

    /// <summary>
    /// Members start at 1, so a default-initialized RebootType with value 0 matches no named
    /// member.
    /// </summary>
    public enum RebootType : uint
    {
        MainOs  = 1,
        SecondaryLoader = 2,
        ColdBoot= 3,
    }
}
