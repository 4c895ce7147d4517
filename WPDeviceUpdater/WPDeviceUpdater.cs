/*
 * Implements the service contract through which a connected client drives a phone via
 * DeviceManager: reading device and restore point details, rebooting, backing up and restoring.
 * Initialize must run first, inside a service call, because it creates the manager and captures
 * the client's callback channel; while deviceManager is null the other methods return false or
 * null. Devices are looked up by serial number on every call. Failures are caught and recorded in
 * errorMessage for GetLastErrorMessage, and progress from the device and from file copies is
 * forwarded to the client through the callback.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.ServiceModel;



using ZuneWmduLib; //we need to reference this lib



namespace WPDeviceUpdater
{
    public partial class WPDeviceUpdater : IWPDeviceUpdater
    {
        /// <summary>
        /// Set only by a successful Initialize; null makes each operation bail out early.
        /// </summary>
        private DeviceManager deviceManager = null;
        /// <summary>
        /// Message of the most recent failed backup or restore; successes do not clear it, so
        /// GetLastErrorMessage can return an older error.
        /// </summary>
        private string errorMessage = null;
        private IWPDeviceUpdaterCallback callback = null;

        public bool Initialize()
        {
            try
            {
                deviceManager = new DeviceManager();
                // Needs a current operation context; outside one, Current is null and the
                // exception lands in the catch with deviceManager reset, so callback is set
                // whenever deviceManager is non-null.
                this.callback = OperationContext.Current.GetCallbackChannel<IWPDeviceUpdaterCallback>();
                return true;
            }
            catch(Exception ex)
            {
                deviceManager = null;
                return false;
            }
        }

        public void Exit()
        {
            if (deviceManager!=null)
            {
                // The manager is disposed before the service is stopped.
                deviceManager.Dispose();
            }
            Program.StopService();
        }

        public DeviceInfo GetConnectedDeviceInfo()
        {
            DeviceInfo devInfo = null;

            try
            {
                if(deviceManager!=null)
                {
                    Device[] devices = deviceManager.GetConnectedDevices();

                    if(devices.Length > 0) //we support 1 device connecting at a time
                    {
                        //get the info in the selected device
                        devInfo = new DeviceInfo();
                        devInfo.Name = devices[0].Name;
                        devInfo.Manufacturer = devices[0].Manufacturer;
                        devInfo.SerialNumber = devices[0].SerialNumber;
                        devInfo.OSVersion = devices[0].OSVersion;
                    }
                }
            }
            catch(Exception ex)
            {
                Console.WriteLine(ex);	
            }
            // Null means no manager, no device, or an exception, which is only written to the
            // console.
            return devInfo;
        }

        public RestorePointInfo GetRestorePointInfo(string deviceSerialNumber)
        {
            RestorePointInfo restorePointInfo = null;

            try
            {
                if (deviceManager != null)
                {
                    Device device = deviceManager.GetDeviceFromSerialNumber(deviceSerialNumber);

                    if(device != null)
                    {
                        FirmwareRestorePoint[] restorePoints = device.GetFirmwareRestorePoints();

                        //we assume there's only one restore point (1 backup per version)
                        if(restorePoints.Length > 0)
                        {
                            restorePointInfo = new RestorePointInfo();
                            restorePointInfo.CreationDate = restorePoints[0].CreationDate;
                            restorePointInfo.EstimatedRestoreTime = restorePoints[0].EstimatedRestoreTime;
                            restorePointInfo.OSVersion = restorePoints[0].OSVersion;

                            // The restore point lives in <local app
                            // data>\...\<serial>\RestorePoint\<id>\Data, and the first subfolder
                            // found is taken as that <id>.
                            string restorePointFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft\\Windows Phone Update", deviceSerialNumber, "RestorePoint");
                            if(Directory.Exists(restorePointFolder))
                            {
                                string[] subfolders = Directory.GetDirectories(restorePointFolder);
                                if (subfolders.Length > 0)
                                {
                                    DirectoryInfo dataFolder = new DirectoryInfo(Path.Combine(subfolders[0], "Data"));
                                    
                                    long backupSize = 0;
                                    // Counts only Data.*.dat files; if the Data folder is missing
                                    // GetFiles throws, the outer catch logs it, and the info
                                    // already filled in is returned without UniqueID or
                                    // BackupSize.
                                    foreach (FileInfo f in dataFolder.GetFiles("Data.*.dat"))
                                    {
                                        backupSize += f.Length;
                                    }

                                    // The subfolder name becomes UniqueID, which a client can pass
                                    // back to RestoreDeviceFromRestorePoint to rebuild the same
                                    // folder.
                                    restorePointInfo.UniqueID = dataFolder.Parent.Name;
                                    restorePointInfo.BackupSize = backupSize;
                                }
                            }
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                Console.WriteLine(ex);	
            }
            return restorePointInfo;
        }

        public bool Reboot(string deviceSerialNumber, RebootType rebootType)
        {
            try
            {
                if (deviceManager != null)
                {
                    Device device = deviceManager.GetDeviceFromSerialNumber(deviceSerialNumber);
                    if (device != null)
                    {
                        // True means only that the reboot request returned; waiting for the device
                        // to come back is done by WaitForReboot.
                        device.Reboot(rebootType);
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
            return false;
        }

        public bool WaitForReboot(string deviceSerialNumber)
        {
            // No try/catch here, so exceptions from the lookup or the wait reach the caller.
            Device device = deviceManager != null ? deviceManager.GetDeviceFromSerialNumber(deviceSerialNumber) : null;
            if (device == null)
            {
                return false;
            }

            return device.WaitForReboot();	
        }

        public bool BackupDevice(string deviceSerialNumber, string path)
        {
            try
            {
                if (deviceManager != null)
                {
                    Device device = deviceManager.GetDeviceFromSerialNumber(deviceSerialNumber);
                    // The using block disposes the device on every return path; using accepts a
                    // null device and then disposes nothing.
                    using (device)
                    {
                        if (device != null)
                        {
                            device.UpdateBegin += new EventHandler<UpdateEventArgs>(Device_UpdateBegin);
                            device.UpdateProgress += new EventHandler<UpdateEventArgs>(Device_UpdateProgress);
                            device.UpdateComplete += new EventHandler<UpdateEventArgs>(Device_UpdateComplete);
                            UpdateErrorInfo errorInfo = device.Backup();
                            // A zero ErrorCode means success; any other value stores the device's
                            // error description and returns false.
                            if (errorInfo.ErrorCode == 0)
                            {
                                //get the temporary backup folder
                                //clients can later call RestoreDevice with the deviceSerialNumber to restore from this temporary folder
                                //or call RestoreDevice same way with the path to the saved backup files
                                string windowsPhoneUpdateFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft\\Windows Phone Update", deviceSerialNumber, "RestorePoint");
                                if (!Directory.Exists(windowsPhoneUpdateFolder))
                                {
                                    // Backup reported success but left no restore point here, so
                                    // this returns false without setting errorMessage.
                                    return false;
                                }

                                string[] subfolders = Directory.GetDirectories(windowsPhoneUpdateFolder);
                                if (subfolders.Length == 0)
                                {
                                    return false;
                                }

                                try
                                {
                                    string source = Path.Combine(subfolders[0], "Data");
                                    string dest = Path.Combine(path, "Data");
                                    // Removing an old Data folder first keeps File.Copy, which
                                    // does not overwrite, from failing on leftover file names.
                                    if (Directory.Exists(dest))
                                    {
                                        Directory.Delete(dest, true);
                                    }

                                    string[] files = Directory.GetFiles(source);
                                    Directory.CreateDirectory(dest);

                                    UpdateProgressInfo updateInfo = new UpdateProgressInfo();
                                    updateInfo.Name = updateInfo.Description = updateInfo.Text = Properties.Resources.CopyingBackupFiles;
                                    updateInfo.IsProgressAvailable = true;
                                    updateInfo.Progress = 0;
                                    callback.OnUpdateBegin(updateInfo);
                                    for (int i = 0; i < files.Length; i++)
                                    {
                                        File.Copy(files[i], Path.Combine(dest, Path.GetFileName(files[i])));
                                        // Integer percentage of files copied: 3 files report 33,
                                        // 66, then 100; with no files the loop is skipped, so
                                        // there is no division by zero and only begin and complete
                                        // are sent.
                                        updateInfo.Progress = (i + 1) * 100 / files.Length;
                                        callback.OnUpdateProgress(updateInfo);
                                    }
                                    callback.OnUpdateComplete(updateInfo);

                                    return true;
                                }
                                catch (IOException ioEx)
                                {
                                    Trace.WriteLine(ioEx);
                                    errorMessage = Properties.Resources.CopyError;
                                    return false;
                                }
                            }
                            else
                            {
                                errorMessage = errorInfo.ErrorDescription;
                                return false;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
                // Any other failure stores the exception's own message.
                errorMessage = ex.Message;
            }

            return false;
        }

        public bool RestoreDevice(string deviceSerialNumber)
        {
            try
            {
                if (deviceManager != null)
                {
                    Device device = deviceManager.GetDeviceFromSerialNumber(deviceSerialNumber);
                    using (device)
                    {
                        if (device != null)
                        {
                            device.UpdateBegin += new EventHandler<UpdateEventArgs>(Device_UpdateBegin);
                            device.UpdateProgress += new EventHandler<UpdateEventArgs>(Device_UpdateProgress);
                            device.UpdateComplete += new EventHandler<UpdateEventArgs>(Device_UpdateComplete);
                            // Restores from whatever the local restore point folder holds at this
                            // moment.
                            UpdateErrorInfo errorInfo = device.Restore();
                            if (errorInfo.ErrorCode == 0)
                            {
                                return true;
                            }
                            else
                            {
                                errorMessage = errorInfo.ErrorDescription;
                                return false;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
                errorMessage = ex.Message;
            }

            return false;
        }

        public bool RestoreDeviceFromRestorePoint(string deviceSerialNumber, string path, string uniqueID)
        {
            try
            {
                if (deviceManager != null)
                {
                    Device device = deviceManager.GetDeviceFromSerialNumber(deviceSerialNumber);
                    using (device)
                    {
                        if (device != null)
                        {
                            try
                            {
                                //clean up the backup folder first
                                string windowsPhoneUpdateFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft\\Windows Phone Update", deviceSerialNumber, "RestorePoint");
                                // Checked before anything is deleted, so a uniqueID that would
                                // resolve outside RestorePoint, or deeper inside it, aborts with
                                // the existing restore point untouched.
                                if (!IsDirectChildFolder(windowsPhoneUpdateFolder, uniqueID))
                                {
                                    return false;
                                }
                                string source = Path.Combine(path, "Data");
                                // Listing the source before cleanup means a missing backup folder
                                // throws here, as DirectoryNotFoundException is an IOException,
                                // while nothing has been deleted yet.
                                string[] files = Directory.GetFiles(source);

                                if (Directory.Exists(windowsPhoneUpdateFolder))
                                {
                                    // Every existing restore point subfolder is removed so the
                                    // copied one is the only one, which is the folder the
                                    // subfolders[0] lookups elsewhere then find.
                                    string[] folders = Directory.GetDirectories(windowsPhoneUpdateFolder);
                                    foreach(string folder in folders)
                                    {
                                        Directory.Delete(folder, true);
                                    }
                                }

                                //copy over the backup files to the folder Phone Updater would expect when restoring
                                string dest = Path.Combine(windowsPhoneUpdateFolder, uniqueID, "Data");
                                Directory.CreateDirectory(dest);

                                UpdateProgressInfo updateInfo = new UpdateProgressInfo();
                                updateInfo.Name = updateInfo.Description = updateInfo.Text = Properties.Resources.CopyingBackupFiles;
                                updateInfo.IsProgressAvailable = true;
                                updateInfo.Progress = 0;
                                callback.OnUpdateBegin(updateInfo);
                                for (int i = 0; i < files.Length; i++)
                                {
                                    File.Copy(files[i], Path.Combine(dest, Path.GetFileName(files[i])));
                                    // Same integer progress arithmetic as in BackupDevice.
                                    updateInfo.Progress = (i + 1) * 100 / files.Length;
                                    callback.OnUpdateProgress(updateInfo);
                                }
                                callback.OnUpdateComplete(updateInfo);
                            }
                            catch (IOException ioEx)
                            {
                                Trace.WriteLine(ioEx);
                                errorMessage = Properties.Resources.CopyError;
                                return false;
                            }



                            // Subscribed only after the copy, so forwarded device events cover
                            // just the restore itself.
                            device.UpdateBegin += new EventHandler<UpdateEventArgs>(Device_UpdateBegin);
                            device.UpdateProgress += new EventHandler<UpdateEventArgs>(Device_UpdateProgress);
                            device.UpdateComplete += new EventHandler<UpdateEventArgs>(Device_UpdateComplete);
                            UpdateErrorInfo errorInfo = device.Restore();
                            if (errorInfo.ErrorCode == 0)
                            {
                                return true;
                            }
                            else
                            {
                                errorMessage = errorInfo.ErrorDescription;
                                return false;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
                errorMessage = ex.Message;
            }

            return false;
        }

        public string GetLastErrorMessage()
        {
            return errorMessage;
        }

        /// <summary>
        /// Example: base ...\RestorePoint with name abc resolves to ...\RestorePoint\abc, whose
        /// parent equals the base, so true; ..\abc resolves to the serial folder and x\y to
        /// RestorePoint\x, both false. An absolute name replaces the base in Path.Combine and also
        /// fails, and case is ignored when comparing.
        /// </summary>
        private static bool IsDirectChildFolder(string baseFolder, string name)
        {
            // Trailing separators are trimmed so the base matches GetDirectoryName output, which
            // has none.
            string fullBase = Path.GetFullPath(baseFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string target = Path.GetFullPath(Path.Combine(baseFolder, name));
            return string.Equals(Path.GetDirectoryName(target), fullBase, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Copies the event fields into a new UpdateProgressInfo for the client; the three handlers
        /// differ only in which callback method they call.
        /// </summary>
        private void Device_UpdateBegin(object sender, UpdateEventArgs e)
        {
            //a wrapper for the callback to the client. Sending data from event handler contexts doesn't seem to work.
            callback.OnUpdateBegin(new UpdateProgressInfo()
            {
                Name = e.Name,
                Description = e.Description,
                IsProgressAvailable = e.IsProgressAvailable,
                Progress = e.Progress
            });
        }

        private void Device_UpdateProgress(object sender, UpdateEventArgs e)
        {
            //a wrapper for the callback to the client. Sending data from event handler contexts doesn't seem to work.
            callback.OnUpdateProgress(new UpdateProgressInfo()
            {
                Name = e.Name,
                Description = e.Description,
                IsProgressAvailable = e.IsProgressAvailable,
                Progress = e.Progress
            });
        }

        private void Device_UpdateComplete(object sender, UpdateEventArgs e)
        {
            //a wrapper for the callback to the client. Sending data from event handler contexts doesn't seem to work.
            callback.OnUpdateComplete(new UpdateProgressInfo()
            {
                Name = e.Name,
                Description = e.Description,
                IsProgressAvailable = e.IsProgressAvailable,
                Progress = e.Progress
            });
        }
    }
}
