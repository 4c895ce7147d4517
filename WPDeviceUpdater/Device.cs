/*
 * Wraps one connected phone for reboot, firmware update, backup and restore by driving a COM
 * firmware updater through its step callbacks. Each public operation claims a busy flag under
 * syncRoot, creates a fresh updater, initializes it with option bits, and releases it in a finally
 * block. The step operations start the updater and then loop. OnComplete, which the updater calls
 * back, stores the completion action and any error and signals stepCompleteEvent. The loop acts on
 * that action before asking the updater to continue. Reboot waits depend on OnDeviceArrival and
 * OnDeviceRemoval, which keep the arrival and removal events in opposite states for this device's
 * canonical name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using System.Xml.Serialization;
using WM7UpdateLib;
using ZuneWmduLib;

namespace WPDeviceUpdater
{
    public class Device : IDisposable, IFirmwareUpdateCallback
    {
        /// <summary>
        /// Operation codes passed to the device manager's ExecuteOperation. REBOOT takes the target
        /// RebootType as its argument, and COLDBOOT is sent only once the device is in the
        /// secondary loader.
        /// </summary>
        private const uint REBOOT = 0x9306;
        private const uint COLDBOOT = 0x9318;
        /// <summary>
        /// Guards isOperationInProgress and the event switching in OnDeviceArrival and
        /// OnDeviceRemoval.
        /// </summary>
        private object syncRoot = new object();

        /// <summary>
        /// Initialize option bits, each in its own bit so they combine with OR; the full set used
        /// for listing restore points is 0x2F05 (0x1|0x4|0x100|0x200|0x400|0x800|0x2000).
        /// </summary>
        private const uint SKIP_BACKUP = 0x00000001;
        private const uint SKIP_VERSIONCHECK = 0x00000002;
        private const uint STOP_BEFORE_GO = 0x00000004;
        private const uint NEW_SESSION = 0x00000100;
        private const uint SKIP_DEVICE_BATTERY_CHECK = 0x00000200;
        private const uint VERBOSE_ERROR_MESSAGES = 0x00000400;
        private const uint NOT_DORADO_CLIENT = 0x00000800;
        private const uint SQM_DISABLED = 0x00002000;
        /// <summary>
        /// Set by each public operation before it starts and cleared in its finally block, so a
        /// second operation on the same device fails at once instead of waiting.
        /// </summary>
        private bool isOperationInProgress = false;
        /// <summary>
        /// Error of the current step operation: OnComplete and the COMException handlers fill it,
        /// and the operation returns it to its caller.
        /// </summary>
        private UpdateErrorInfo errorInfo;
        private WM7UpdateLib.IWM7DeviceManager deviceManager = null;
        private IFirmwareUpdater firmwareUpdater = null;
        /// <summary>
        /// Manual-reset pair: arrival is signalled while the device is present and removal while it
        /// is gone; WaitForReboot waits on removal and then on arrival.
        /// </summary>
        private ManualResetEvent deviceArrivalEvent;
        private ManualResetEvent deviceRemovalEvent;
        /// <summary>
        /// Signalled by OnComplete when the updater finishes a step; reset before each start or
        /// continue call so that only the next completion wakes the loop.
        /// </summary>
        private ManualResetEvent stepCompleteEvent;
        /// <summary>
        /// Completion action of the last step, written by OnComplete before it signals
        /// stepCompleteEvent and read by the waiting loop.
        /// </summary>
        private ECompletionAction stepCompletionAction;

        /// <summary>
        /// Raised from the updater callbacks, each with a snapshot of the step data.
        /// </summary>
        public event EventHandler<UpdateEventArgs> UpdateBegin;
        public event EventHandler<UpdateEventArgs> UpdateProgress;
        public event EventHandler<UpdateEventArgs> UpdateComplete;

        /// <summary>
        /// UpdateDeviceInfo runs first because it sets IsConnected, which decides the initial state
        /// of the two device events. A device that cannot be read starts as removed, so a later
        /// WaitForReboot does not wait for a removal that has already happened.
        /// </summary>
        public Device(WM7UpdateLib.IWM7Device device, WM7UpdateLib.IWM7DeviceManager deviceManager)
        {
            this.deviceManager = deviceManager;
            UpdateDeviceInfo(device);

            // The initial arrival state is overwritten just below, so only the IsConnected branch
            // decides it.
            deviceArrivalEvent = new ManualResetEvent(true);
            deviceRemovalEvent = new ManualResetEvent(false);
            stepCompleteEvent = new ManualResetEvent(false);
            stepCompletionAction = ECompletionAction.eComplete;
            if (IsConnected)
            {
                deviceArrivalEvent.Set();
                deviceRemovalEvent.Reset();
            }
            else
            {
                deviceArrivalEvent.Reset();
                deviceRemovalEvent.Set();
            }
        }

        /// <summary>
        /// Refreshes the identity fields from the COM device object. KITLName is read on its own so
        /// that a failure there only nulls that one field. Any exception in the remaining reads
        /// marks the device as not connected; fields assigned before the failure keep their new
        /// values and later ones stay unchanged.
        /// </summary>
        public void UpdateDeviceInfo(WM7UpdateLib.IWM7Device device)
        {
            try
            {
                KITLName = device.BootmeName;
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                // KITL name is not supported
                // this may happen when the device status is not active
                KITLName = null;
            }

            try
            {
                CanonicalName = device.CanonicalName;
                SerialNumber = device.SerialNumber;
                FirmwareDevice = device.FirmwareDevice;
                Name = device.FriendlyName;
                Manufacturer = device.Manufacturer;
                ModelID = device.ModelId;
                try
                {
                    // Expects fixed positions: two digits, a separator, two digits, a separator,
                    // five digits. For example "07.10.08773" gives 7.10.8773, and shorter or
                    // non-numeric strings fall back to version 0.0.
                    OSVersion = new Version(int.Parse(device.Version.Substring(0, 2)), int.Parse(device.Version.Substring(3, 2)), int.Parse(device.Version.Substring(6, 5)));
                }
                catch (Exception)
                {
                    OSVersion = new Version();
                }
                EndpointID = device.EndpointID;
                MobileOperator = device.MobileOperator;
                // Reached only when every read above succeeded.
                IsConnected = true;
            }
            catch (Exception)
            {
                IsConnected = false;
            }
        }

        #region IDisposable Members

        /// <summary>
        /// Releases any updater still held.
        /// </summary>
        public void Dispose()
        {
            ReleaseUpdater();

            GC.SuppressFinalize(this);
        }
        #endregion

        #region Properties

        /// <summary>
        /// KITL Name 
        /// </summary>
        /// <remarks>
        /// This will return null if the KITL name could not be read.
        /// </remarks>
        [XmlIgnore]
        public string KITLName { get; private set; }
        /// <summary>
        /// Unique device identifier based on Device Interface GUID, Device Serial Number and USB Device Container ID
        /// </summary>
        [XmlIgnore]
        public string CanonicalName { get; private set; }
        /// <summary>
        /// The devices serial number
        /// </summary>
        [XmlIgnore]
        public string SerialNumber { get; private set; }
        /// <summary>
        /// COM object passed to ExecuteOperation and to the updater's Initialize;
        /// GetFirmwareRestorePoints and Update refuse to run while it is null.
        /// </summary>
        [XmlIgnore]
        internal Object FirmwareDevice { get; set; }
        [XmlIgnore]
        internal IFirmwareUpdater FirmwareUpdater { get; private set; }
        public string Name { get; private set; }
        public string Manufacturer { get; private set; }
        public uint ModelID { get; private set; }
        public Version OSVersion { get; private set; }
        /// <summary>
        /// Base64 encoded endpoint identification data
        /// </summary>
        [XmlIgnore]
        public string EndpointID { get; private set; }
        /// <summary>
        /// The mobile operator decscription
        /// </summary>
        public string MobileOperator { get; private set; }
        /// <summary>
        /// True - normal boot state
        /// False - boot state or device removed
        /// </summary>
        [XmlIgnore]
        public bool IsConnected { get; internal set; }
        [XmlIgnore]
        /// <summary>
        /// Device is in SLDR (Boot state)
        /// </summary>
        public bool IsInSLDR
        {
            get
            {
                // Lower-cases the canonical name and checks it for a fixed USB interface prefix;
                // CanonicalName must already be set, since calling ToLowerInvariant on null
                // throws.
                return CanonicalName.ToLowerInvariant().StartsWith(@"\\?\usb#vid_045e&pid_0710");
            }
        }
        /// <summary>
        /// Device Reboot Timeout
        /// </summary>
        public TimeSpan RebootTimeout 
        {
            // Read from the current user's registry on every access, in minutes, defaulting to 4
            // when the key or value is absent; a stored value of 10 gives ten minutes.
            // WaitForReboot reads it once per wait, so one reboot wait can take up to twice this
            // long.
            get 
            {
                TimeSpan delay = TimeSpan.FromMinutes(4);

                using (RegistryKey OpenKey = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Zune\\WMDU\\Configuration"))
                {
                    if (OpenKey != null)
                    {
                        delay = TimeSpan.FromMinutes(Convert.ToDouble(OpenKey.GetValue("APIRebootTimeout", 4d)));
                    }
                }

                return delay;
            }
        }
        #endregion

        #region APIs
        /// <summary>
        /// Reboot Device
        /// </summary>
        public void Reboot(RebootType rebootType)
        {
            // The check and the set happen under one lock, so two threads cannot both claim the
            // device.
            lock (syncRoot)
            {
                if (isOperationInProgress)
                {
                    throw new InvalidOperationException("Device is busy with other operation");
                }
                isOperationInProgress = true;

            }
            try
            {
                // A cold boot is issued from the secondary loader. A device in its normal state is
                // first rebooted there, and the call blocks until the device has left and come
                // back.
                if (rebootType == RebootType.ColdBoot)
                {
                    if (!IsInSLDR)
                    {
                        deviceManager.ExecuteOperation(FirmwareDevice, REBOOT, (uint)RebootType.SecondaryLoader, null);

                        if (!WaitForReboot())
                        {
                            throw new InvalidOperationException("Timeout occured while waiting for the device to reboot.");
                        }
                    }
                    // Sent whether the device was already in the loader or has just reached it.
                    deviceManager.ExecuteOperation(FirmwareDevice, COLDBOOT, (uint)rebootType, null);
                }
                else
                {
                    // Main OS and secondary loader reboots pass the RebootType value straight
                    // through as the REBOOT argument.
                    deviceManager.ExecuteOperation(FirmwareDevice, REBOOT, (uint)rebootType, null);
                }
            }
            catch(Exception err)
            {
                // Failures, including the timeout above, are traced and passed on to the caller;
                // the busy flag is still cleared below.
                System.Diagnostics.Trace.WriteLine(err);
                throw;
            }
            finally
            {
                lock (syncRoot)
                {
                    isOperationInProgress = false;
                }
            }
        }
        /// <summary>
        /// Returns true once the device has been removed and has then arrived again, each within
        /// RebootTimeout. If the removal event is already set, for instance when the device was
        /// never read as connected, the first wait ends at once. After arrival it sleeps two
        /// seconds before returning, so every successful wait takes at least that long.
        /// </summary>
        public bool WaitForReboot()
        {
            if (deviceRemovalEvent.WaitOne(RebootTimeout, true) && deviceArrivalEvent.WaitOne(RebootTimeout, true))
            {
                Thread.Sleep(2000);
                return true;
            }

            return false;
        }
        /// <summary>
        /// Retrieve the list of firmware files which can be used as a Restore Point file
        /// </summary>
        /// <returns>Restore point file list</returns>
        public FirmwareRestorePoint[] GetFirmwareRestorePoints()
        {
            // Checked before the busy flag is claimed, so this throw leaves the flag untouched.
            if (FirmwareDevice == null)
            {
                throw new Exception("Firmware device is null");
            }

            List<FirmwareRestorePoint> items = new List<FirmwareRestorePoint>();
            lock (syncRoot)
            {
                if (isOperationInProgress)
                {
                    throw new InvalidOperationException("Device is busy with other operation");
                }
                isOperationInProgress = true;

            }
            try
            {
                // A new updater for each call, released in the finally block whether or not the
                // listing succeeds.
                CreateUpdater();

                IWmduUpdater updater = firmwareUpdater as IWmduUpdater;
                // Same second argument and option bits, 0x2F05, as the first Initialize in
                // Restore.
                updater.Initialize(FirmwareDevice, EndpointID, 1, SKIP_BACKUP | STOP_BEFORE_GO | NEW_SESSION | SKIP_DEVICE_BATTERY_CHECK | VERBOSE_ERROR_MESSAGES | NOT_DORADO_CLIENT | SQM_DISABLED);

                IFirmwareRestorer restorer = firmwareUpdater as IFirmwareRestorer;

                IFirmwareRestorePointCollection restorePointCollection = null;
                restorer.GetRestorePointCollection(out restorePointCollection);

                uint restorePointCount = 0;
                restorePointCollection.GetCount(out restorePointCount);

                // Each restore point keeps its collection index; Restore always uses index 0.
                for (uint i = 0; i < restorePointCount; i++)
                {
                    IFirmwareRestorePoint restorePoint = null;
                    restorePointCollection.GetRestorePoint(i, out restorePoint);
                    items.Add(new FirmwareRestorePoint(SerialNumber, i, restorePoint));
                }
            }
            catch (Exception err)
            {
                // Errors are traced and passed on, so a failure is not mistaken for a device
                // without restore points.
                System.Diagnostics.Trace.WriteLine(err);
                throw;
            }
            finally            
            {
                ReleaseUpdater();
                lock (syncRoot)
                {
                    isOperationInProgress = false;
                }
            }

            // An empty array means the updater reported no restore points.
            return items.ToArray();
        }
        /// <summary>
        /// Update firmware 
        /// </summary>
        /// <param name="uris">List of firmwares component to be updated</param>
        /// <param name="updateType">Update flags</param>
        /// <returns>UpdateErrorInfo if the operation fails otherwise null</returns>
        /// <remarks>
        /// 1. If backupOnly is true, the update is cancelled as soon as the restore point has been created.
        /// 2. If backupOnly is false, the update will be performed. If the Backup flag is on, upon successful updating, a restore point file will be compiled.
        /// </remarks>
        public UpdateErrorInfo Update(string[] uris, UpdateType updateType, bool backupOnly)
        {
            // Only flag tests are made on updateType: FFU anywhere in the flags is refused, and
            // Backup switches on restore point creation.
            if ((updateType & UpdateType.FFU) == UpdateType.FFU)
            {
                throw new InvalidOperationException("Invalid update type");
            }

            UpdateCollection fwComponentCollection = new UpdateCollection();
            bool backup = ((updateType & UpdateType.Backup) == UpdateType.Backup);

            // Every URI becomes an IU component. This runs before the busy check, so a null array
            // throws without claiming the device.
            for (int i = 0; i < uris.Length; i++)
            {
                fwComponentCollection.Add(new FirmwareMetadata(uris[i], FirmwareUpdateType.IU));
            }

            lock (syncRoot)
            {
                if (isOperationInProgress)
                {
                    throw new InvalidOperationException("Device is busy with other operation");
                }
                isOperationInProgress = true;
                // Cleared together with claiming the flag, so an error from an earlier operation
                // is not returned for this one.
                errorInfo = null;
            }
            try
            {
                // Per-device folder under the local application data directory, keyed by serial
                // number, in which restore points appear as subdirectories.
                string restorePointDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Microsoft\Windows Phone Update", SerialNumber, "RestorePoint");
                // This will avoid WMDU prompt restore point operation in case we have 
                // restore history
                if (backup && Directory.Exists(restorePointDir))
                {
                    // Clearing old subdirectories also means that any subdirectory found inside
                    // the loop was created by this run.
                    foreach (string restorePoint in Directory.GetDirectories(restorePointDir))
                    {
                        Directory.Delete(restorePoint, true);
                    }
                }

                if (FirmwareDevice == null)
                {
                    throw new Exception("Firmware device is null");
                }

                CreateUpdater();

                IWmduUpdater updater = firmwareUpdater as IWmduUpdater;
                // SKIP_BACKUP is left out when a backup is requested: with backup the bits are
                // 0x2F04, without it 0x2F05.
                updater.Initialize(FirmwareDevice, EndpointID, backup ? 1 : 0,
                    (backup ? 0 : SKIP_BACKUP) | STOP_BEFORE_GO | NEW_SESSION | SKIP_DEVICE_BATTERY_CHECK | VERBOSE_ERROR_MESSAGES | NOT_DORADO_CLIENT | SQM_DISABLED);

                // Reset before starting, so a signal left over from a previous operation cannot
                // wake the loop early.
                stepCompleteEvent.Reset();
                firmwareUpdater.StartFirmwareUpdate(fwComponentCollection,this);

                // WaitOne with no timeout only ever returns true, so the loop ends only by break,
                // return or an exception; each pass handles one step completion reported by
                // OnComplete.
                while (stepCompleteEvent.WaitOne())
                {
                    if (Directory.Exists(restorePointDir) && Directory.GetDirectories(restorePointDir).Length > 0)
                    {
                        // The restore point file is compiled, do we want to cancel the update operation? 
                        if (backupOnly)
                        {
                            // Send cancel to tell wmdu not to save the restorepoint
                            firmwareUpdater.Cancel();
                            // After cancelling, the device is sent back to its main OS and the
                            // loop exits, returning errorInfo as the callbacks left it.
                            deviceManager.ExecuteOperation(FirmwareDevice, REBOOT, (uint)RebootType.MainOs, null);
                            break;
                        }
                    }

                    switch (stepCompletionAction)
                    {
                        case ECompletionAction.eWaitForReboot:
                            // On timeout, an error the updater has already reported is returned
                            // instead of throwing the timeout exception.
                            if (!WaitForReboot())
                            {
                                if (errorInfo != null)
                                {
                                    return errorInfo;
                                }
                                throw new InvalidOperationException("Timeout occured while waiting for the device to reboot.");
                            }
                            // After the reboot, a fresh updater is attached to the running
                            // session. Its Initialize bits drop STOP_BEFORE_GO, NEW_SESSION and
                            // SKIP_DEVICE_BATTERY_CHECK, and IsUpdateInProgress must then report
                            // an action, or the update stops with an exception.
                            CreateUpdater();

                            updater = firmwareUpdater as IWmduUpdater;
                            updater.Initialize(FirmwareDevice, EndpointID, (backup ? 1 : 0), 

                                (backup ? 0 : SKIP_BACKUP) | VERBOSE_ERROR_MESSAGES | NOT_DORADO_CLIENT | SQM_DISABLED);
                            updater = null;

                            EUpdateAction action = EUpdateAction.eNoAction;
                            firmwareUpdater.IsUpdateInProgress(ref action);
                            if (action == EUpdateAction.eNoAction)
                            {
                                throw new InvalidOperationException("An update is not in progress for this device");
                            }

                            break;
                        // Ends the operation with whatever error OnComplete recorded; any other
                        // action, such as eComplete, falls through to continue.
                        case ECompletionAction.eUnknownError:
                            return errorInfo;
                    }
                    // Action and event are reset before ContinueFirmwareUpdate, so that a
                    // completion reported during that call is not wiped by a later reset.
                    stepCompletionAction = ECompletionAction.eComplete;
                    stepCompleteEvent.Reset();
                    firmwareUpdater.ContinueFirmwareUpdate(this);
                }
            }
            catch (System.Runtime.InteropServices.COMException comErr)
            {
                // Three known codes get short fixed messages, and any other COM failure keeps the
                // exception's own message; the caught error is returned, not thrown.
                switch (comErr.ErrorCode)
                {
                    case -1056899065:
                        this.errorInfo = new UpdateErrorInfo(comErr.ErrorCode, "Device disconnected.");
                        break;
                    case -1056899063:
                        this.errorInfo = new UpdateErrorInfo(comErr.ErrorCode, "Device unresponsive.");
                        break;
                    case -1056899062:
                        this.errorInfo = new UpdateErrorInfo(comErr.ErrorCode, "Device unavailable.");
                        break;
                    default:
                        this.errorInfo = new UpdateErrorInfo(comErr.ErrorCode, comErr.Message);
                        break;
                }
            }
            catch (UriFormatException uriErr)
            {
                // Bad file paths or URLs reach the caller as an ArgumentException with the
                // original exception inside.
                throw new ArgumentException("The file could not be found or the url format is invalid", uriErr);
            }
            finally
            {
                // Runs on every exit, including the returns inside the loop, so the updater is
                // released and the flag is cleared each time.
                ReleaseUpdater();

                lock (syncRoot)
                {
                    isOperationInProgress = false;
                }
            }
            return errorInfo;
        }
        /// <summary>
        /// Backup the devices firmware 
        /// </summary>
        /// <returns>A restore point file</returns>
        /// <remarks>
        /// Upon a successful backup, a restore point file will be created.
        /// </remarks>
        public UpdateErrorInfo Backup()
        {
            // Runs a full Update with an image built into the resources. The image is written to a
            // temporary file, then Update is called with Backup set and backupOnly true, so it
            // cancels as soon as a restore point directory appears.
            string tempFile = Path.GetTempFileName();
            UpdateErrorInfo updateResult;
            try
            {
                using (FileStream file = new FileStream(tempFile, FileMode.OpenOrCreate))
                {
                    file.Write(Properties.Resources.ImageUpdate, 0, Properties.Resources.ImageUpdate.Length); 
                    file.Close();
                }
                updateResult = Update(new[] { tempFile }, UpdateType.Backup, true);
            }
            finally
            {
                // The temporary file is removed even when Update throws; an IOException on delete
                // is ignored so that it cannot replace the result or the original exception.
                try
                {
                    if (File.Exists(tempFile))
                    {
                        File.Delete(tempFile);
                    }
                }
                catch (IOException) { }
            }

            return updateResult; 
        }
        /// <summary>
        /// Restore device's firmware, the restore point presisted is the one with index 0 reported by firmware updater
        /// </summary>
        /// <returns> UpdateErrorInfo if the operation fails otherwise null</returns>
        public UpdateErrorInfo Restore()
        {
            // Restores from restore point 0, using the same claim, start, wait and continue loop
            // as Update. It works through the updater's restorer interface and
            // IsRestoreInProgress, where 0 means no restore is running.
            IFirmwareRestorePointCollection restorePointCollection;
            IFirmwareRestorePoint restorePoint;
            uint restorePointCount;
            IWmduUpdater updater;
            IFirmwareRestorer restorer;
            lock (syncRoot)
            {
                if (isOperationInProgress)
                {
                    throw new InvalidOperationException("Device is busy with other operation");
                }
                isOperationInProgress = true;
            }
            try
            {
                CreateUpdater();

                updater = firmwareUpdater as IWmduUpdater;
                updater.Initialize(FirmwareDevice, EndpointID, 1, SKIP_BACKUP | STOP_BEFORE_GO | NEW_SESSION | SKIP_DEVICE_BATTERY_CHECK | VERBOSE_ERROR_MESSAGES | NOT_DORADO_CLIENT | SQM_DISABLED);

                restorer = firmwareUpdater as IFirmwareRestorer;
                restorer.GetRestorePointCollection(out restorePointCollection);
                restorePointCollection.GetCount(out restorePointCount);
                // Having no restore points is an error here rather than an empty result; it
                // reaches the caller after the finally block has run.
                if (restorePointCount == 0)
                {
                    throw new InvalidOperationException("No restore point found!");
                }

                restorePointCollection.GetRestorePoint(0, out restorePoint);

                stepCompleteEvent.Reset();
                restorer.StartRestore(restorePoint, this);

                while (stepCompleteEvent.WaitOne())
                {
                    switch (stepCompletionAction)
                    {
                        case ECompletionAction.eWaitForReboot:
                            if (!WaitForReboot())
                            {
                                if (errorInfo != null)
                                {
                                    return errorInfo;
                                }
                                throw new InvalidOperationException("Timeout occured while waiting for the device to reboot.");
                            }
                            CreateUpdater();

                            updater = firmwareUpdater as IWmduUpdater;
                            updater.Initialize(FirmwareDevice, EndpointID, 1, SKIP_BACKUP | VERBOSE_ERROR_MESSAGES | NOT_DORADO_CLIENT | SQM_DISABLED);

                            // The restorer is fetched again from the new updater, because
                            // CreateUpdater released the old one; ContinueRestore below must use
                            // this one.
                            restorer = firmwareUpdater as IFirmwareRestorer;
                            int restoreAction = 0;
                            restorer.IsRestoreInProgress(ref restoreAction);
                            if (restoreAction == 0)
                            {
                                throw new InvalidOperationException("An restore is not in progress for this device");
                            }
                            break;
                        case ECompletionAction.eUnknownError:
                            return errorInfo;
                    }
                    stepCompletionAction = ECompletionAction.eComplete;
                    stepCompleteEvent.Reset();
                    restorer.ContinueRestore(this);
                }
            }
            catch (System.Runtime.InteropServices.COMException comErr)
            {
                // Same code mapping as in Update, with messages that lack the final period.
                switch (comErr.ErrorCode)
                {
                    case -1056899065:
                        this.errorInfo = new UpdateErrorInfo(comErr.ErrorCode, "Device disconnected");
                        break;
                    case -1056899063:
                        this.errorInfo = new UpdateErrorInfo(comErr.ErrorCode, "Device unresponsive");
                        break;
                    case -1056899062:
                        this.errorInfo = new UpdateErrorInfo(comErr.ErrorCode, "Device unavailable");
                        break;
                    default:
                        this.errorInfo = new UpdateErrorInfo(comErr.ErrorCode, comErr.Message);
                        break;
                }
            }
            finally
            {
                ReleaseUpdater();

                lock (syncRoot)
                {
                    isOperationInProgress = false;
                }
            }
            return errorInfo;
        }
        #endregion

        #region Internal storages

        /// <summary>
        /// Called with the canonical name of a device that has appeared; the match is a
        /// case-insensitive prefix test against this device's name. Setting arrival and resetting
        /// removal together keeps the pair opposite, which WaitForReboot relies on.
        /// </summary>
        internal void OnDeviceArrival(string deviceCanonicalName)
        {
            lock (syncRoot)
            {
                if (CanonicalName.StartsWith(deviceCanonicalName, StringComparison.InvariantCultureIgnoreCase))
                {
                    deviceArrivalEvent.Set();
                    deviceRemovalEvent.Reset();
                }
            }
        }

        /// <summary>
        /// Mirror of OnDeviceArrival: a matching removal signals the removal event and clears
        /// arrival, which releases the first wait in WaitForReboot.
        /// </summary>
        internal void OnDeviceRemoval(string deviceCanonicalName)
        {
            lock (syncRoot)
            {
                if (CanonicalName.StartsWith(deviceCanonicalName, StringComparison.InvariantCultureIgnoreCase))
                {
                    deviceArrivalEvent.Reset();
                    deviceRemovalEvent.Set();
                }
            }
        }
        #endregion

        #region Private members
        
        /// <summary>
        /// Leaves a brand-new updater in firmwareUpdater after releasing any previous one; callers
        /// cast it again to the interfaces they need after each call.
        /// </summary>
        private void CreateUpdater()
        {
            if (firmwareUpdater != null)
            {
                ReleaseUpdater();
            }
            firmwareUpdater = new WmduFirmwareUpdaterClass() ;
        }

        /// <summary>
        /// Drops the COM reference when the updater is a COM object and clears the field in every
        /// case. It also forces a garbage collection on each call, including from every operation's
        /// finally block.
        /// </summary>
        private void ReleaseUpdater()
        {
            if (firmwareUpdater!= null && System.Runtime.InteropServices.Marshal.IsComObject(firmwareUpdater))
            {
                System.Runtime.InteropServices.Marshal.ReleaseComObject(firmwareUpdater);
            }
            firmwareUpdater = null;
            GC.Collect();
        }

        /// <summary>
        /// Updater callback at the start of a step; forwards a snapshot to UpdateBegin when there
        /// are subscribers.
        /// </summary>
        public void OnBegin(IFirmwareUpdateCallbackData pCallbackData)
        {
            if (UpdateBegin != null)
            {
                UpdateBegin(this, new UpdateEventArgs(pCallbackData));
            }
        }

        /// <summary>
        /// Updater callback at the end of a step. Subscribers run first, then the error is
        /// recorded. The action is stored before stepCompleteEvent is set, so the waiting loop
        /// reads this step's action.
        /// </summary>
        public void OnComplete(object pCallbackData, IFirmwareUpdateErrorInfo pErrorInfo, ECompletionAction completionAction)
        {
            if (UpdateComplete != null)
            {
                UpdateComplete(this, new UpdateEventArgs(pCallbackData as IFirmwareUpdateCallbackData));
            }
            
            if (pErrorInfo != null)
            {
                errorInfo = new UpdateErrorInfo(pErrorInfo);
                // An error object with code 0 is still stored but is not traced.
                if (errorInfo.ErrorCode != 0)
                {
                    // {0:X} prints the code in hexadecimal, so -1 would appear as FFFFFFFF.
                    System.Diagnostics.Trace.WriteLine(string.Format("Error {0:X} {1}", errorInfo.ErrorCode, errorInfo.ErrorDescription));
                }
            }

            stepCompletionAction = completionAction;
            stepCompleteEvent.Set();
        }

        /// <summary>
        /// Forwards step progress; the event args copy the values as they stand at this moment.
        /// </summary>
        public void OnProgress(IFirmwareUpdateCallbackData pCallbackData)
        {
            if (UpdateProgress != null)
            {
                UpdateProgress(this, new UpdateEventArgs(pCallbackData));
            }
        }
        #endregion
    }
}
