/*
 * Prepares the machine for the device manager program as an elevated setup step, keeping its own
 * settings in static fields that the later steps read. Main checks for admin rights, shows a
 * marquee progress dialog, sends every Trace message to an event log, and stops any running
 * process named "Zune". With no arguments it does the first-install work and uses default
 * settings; with exactly six arguments it restores the settings passed on the command line. It
 * then applies each setting: the startup entry, the two file associations, the Send To shortcut,
 * the URL reservation, the firewall rules and the proxy port. Each step after the process shutdown
 * catches its own exceptions, so one failed step does not stop the later ones; all but
 * ClearAppData log the failure through Trace.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Reflection;
using Microsoft.Win32;
using System.Net.NetworkInformation;
using WindowsControls;

namespace WindowsPhoneDeviceSetup
{
    static class Program
    {
        /// <summary>
        /// Defaults used only on a first install (no arguments). The service port feeds the URL
        /// reservation and the firewall port rule. The device port is written as the proxy-port
        /// registry value.
        /// </summary>
        private const int DefaultServicePort = 8007;
        private const int DefaultDevicePort = 8107;
        private const string ApplicationName = "Windows Phone Device Manager";
        /// <summary>
        /// Kept unexpanded. Registry values written with RegistryValueKind.ExpandString let the
        /// reader expand %SystemRoot%. The same path also names the program in the firewall rules.
        /// </summary>
        private const string ApplicationPath = @"%SystemRoot%\WPDeviceManager\WPDeviceManager.exe";
        private const string ApplicationResPath = @"%SystemRoot%\WPDeviceManager\WPDeviceManagerRes.dll";
        private const string LogName = "WP Device Manager";
        private const string LogSource = "Windows Phone Device Manager";
        private const string ServiceURI = "WPDeviceManager";
        /// <summary>
        /// Used as the key name under both the Control Panel NameSpace key and HKCR\CLSID. Those
        /// two registrations must share it for the Control Panel entry to resolve to the CLSID's
        /// name, icon and open command.
        /// </summary>
        private const string ControlPanelCommandID = "{369501DD-0BE6-4F2F-B20F-8041AE5DEFA4}";
        /// <summary>
        /// Shell change-notification event and flag for "file associations changed". Both are
        /// passed to SHChangeNotify with null item pointers.
        /// </summary>
        private const uint SHCNE_ASSOCCHANGED = 0x8000000;
        private const uint SHCNF_IDLIST = 0;

        /// <summary>
        /// Settings filled in by Main before any configuration step runs. If the argument count is
        /// neither 0 nor 6, they keep their CLR defaults (ports 0, flags false). The later steps
        /// would then remove the startup entry, associations and Send To shortcut, and use port 0.
        /// </summary>
        private static int servicePort;
        private static int devicePort;
        private static bool launchAtWindowsStartup;
        private static bool enableXAPAssociation;
        private static bool enableWPBAssociation;
        private static bool enableSendToWindowsPhone;

        /// <summary>
        /// Win32 shell notification used after association changes so Explorer refreshes icons and
        /// verbs for .xap and .wpb files.
        /// </summary>
        [DllImport("shell32.dll")]
        private static extern void SHChangeNotify(uint wEventId, uint uFlags, IntPtr dwItem1, IntPtr dwItem2);

        static void Main(string[] args)
        {
            // Without admin rights setup returns at once and changes nothing. HKLM, HKCR, the
            // firewall and the event source all need elevated access.
            if (!UACManager.HasAdminPrivileges()) return;

            // The dialog is shown in marquee style, so it shows activity rather than measured
            // progress through the steps below.
            ProgressDialog progressDialog = new ProgressDialog(Properties.Resources.WindowsPhoneDeviceManager, Properties.Resources.WindowsPhoneDeviceManager, Properties.Resources.PleaseWait, Properties.Resources.ConfiguringWindowsPhoneDeviceManager);
            progressDialog.Show(ProgressDialogFlags.ShowProgressBar | ProgressDialogFlags.ProgressBarMarqueeStyle);

            // The event source must exist before EventLogTraceListener can write under it. Once
            // the listener is added, every Trace.TraceInformation/TraceError call in this class
            // becomes an event log entry.
            if (!EventLog.SourceExists(LogSource)) EventLog.CreateEventSource(LogSource, LogName);

            EventLogTraceListener listener = new EventLogTraceListener(LogSource);
            Trace.Listeners.Add(listener);

            // Close Zune if it is using the proxy service
            CloseZune();

            // Only create Desktop and Start Menu shortcuts, register control panel, add the device metadata and clear previous app data at install (not upgrade)
            if (args.Length == 0)
            {
                // Desktop and Start Menu (Programs) shortcuts to the main executable. The
                // description is an indirect "@dll,-id" string resolved from the resource DLL, and
                // icon index 0 is taken from the executable itself.
                CreateShortcut(Properties.Resources.WindowsPhoneDeviceManager, Environment.GetFolderPath(Environment.SpecialFolder.Desktop), ApplicationPath, 0, string.Format("@{0},-104", ApplicationResPath));
                CreateShortcut(Properties.Resources.WindowsPhoneDeviceManager, Environment.GetFolderPath(Environment.SpecialFolder.Programs), ApplicationPath, 0, string.Format("@{0},-104", ApplicationResPath));
                SetupControlPanel();
                // Runs only when the OS version is 6.x with minor version at least 1. For example,
                // 6.1 passes, while 6.0 and 10.0 skip the metadata step.
                if (Environment.OSVersion.Version.Major == 6 && Environment.OSVersion.Version.Minor >= 1) AddDeviceMetadata();
                ClearAppData();

                // First-install defaults: the ports from the constants, and every optional feature
                // switched on.
                servicePort = DefaultServicePort;
                devicePort = DefaultDevicePort;
                launchAtWindowsStartup = true;
                enableXAPAssociation = true;
                enableWPBAssociation = true;
                enableSendToWindowsPhone = true;
            }

                // When upgrading, conserve existing user settings
            else if (args.Length == 6)
            {
                // The argument order is fixed: service port, device port, then the four flags in
                // the order of the fields. bool.Parse accepts "True"/"false" in any case. A
                // malformed value throws here, outside any try, so setup stops before any setting
                // is applied.
                servicePort = int.Parse(args[0]);
                devicePort = int.Parse(args[1]);
                launchAtWindowsStartup = bool.Parse(args[2]);
                enableXAPAssociation = bool.Parse(args[3]);
                enableWPBAssociation = bool.Parse(args[4]);
                enableSendToWindowsPhone = bool.Parse(args[5]);
            }

            // Each flag chooses between an enable and a disable step, so an upgrade that switched
            // a feature off actively removes what an earlier run created.
            if (launchAtWindowsStartup)
            {
                EnableLaunchAtWindowsStartup();
            }
            else
            {
                DisableLaunchAtWindowsStartup();
            }
            if (enableXAPAssociation)
            {
                EnableXAPAssociation();
            }
            else
            {
                DisableXAPAssociation();
            }
            if (enableWPBAssociation)
            {
                EnableWPBAssociation();
            }
            else
            {
                DisableWPBAssociation();
            }
            if (enableSendToWindowsPhone)
            {
                // The Send To shortcut still targets the main executable; only its icon comes from
                // index 1 of the resource DLL. No description is passed, so none is set.
                CreateShortcut("Windows Phone", Environment.GetFolderPath(Environment.SpecialFolder.SendTo), ApplicationResPath, 1, null);
            }
            else
            {
                DeleteShortcut("Windows Phone", Environment.GetFolderPath(Environment.SpecialFolder.SendTo));
            }
            // These four steps run on every path and read servicePort and devicePort, so they must
            // come after the argument handling.
            AllowURL();
            AddFirewallIncomingRule();
            AddFirewallOutgoingRule();
            EnableProxyPort();
        }

        /// <summary>
        /// Asks the first process with this name to close its main window and gives it 60 seconds
        /// to exit before killing it. Any other instances with the same name are left running.
        /// There is no try/catch here, so an exception from CloseMainWindow or Kill ends Main.
        /// </summary>
        private static void CloseZune()
        {
            Process[] processes = Process.GetProcessesByName("Zune");
            if (processes != null && processes.Length > 0)
            {
                Trace.TraceInformation(Properties.Resources.ClosingZuneSoftware);
                processes[0].CloseMainWindow();
                if (!processes[0].WaitForExit(60000))
                    processes[0].Kill();
            }
        }

        /// <summary>
        /// Creates a .lnk only if none already exists at that name, so an existing shortcut keeps
        /// its old target and icon. Every shortcut made here targets ApplicationPath with the
        /// install folder as working directory; only the icon and the optional description vary.
        /// Any exception is caught and traced with the shortcut name and folder.
        /// </summary>
        private static void CreateShortcut(string name, string folder, string iconPath, int iconIndex, string description)
        {
            try
            {
                string absoluteFilePath = Path.Combine(folder, name + ".lnk");
                if (!File.Exists(absoluteFilePath))
                {
                    using (ShellLink shellLink = new ShellLink())
                    {
                        shellLink.Target = ApplicationPath;
                        shellLink.WorkingDirectory = @"%SystemRoot%\WPDeviceManager\";
                        shellLink.IconPath = iconPath;
                        shellLink.IconIndex = iconIndex;
                        if (!string.IsNullOrEmpty(description)) shellLink.Description = description;
                        shellLink.Save(absoluteFilePath);
                    }
                    Trace.TraceInformation(Properties.Resources.ShortcutCreated, name, folder);
                }
            }
            catch (Exception)
            {
                Trace.TraceError(Properties.Resources.UnableToCreateShortcut, name, folder);
            }
        }

        /// <summary>
        /// Removes the named .lnk from the folder when present, so a missing file is not an error.
        /// Exceptions are caught and traced.
        /// </summary>
        private static void DeleteShortcut(string name, string folder)
        {
            try
            {
                string absoluteFilePath = Path.Combine(folder, name + ".lnk");
                if (File.Exists(absoluteFilePath))
                {
                    File.Delete(absoluteFilePath);
                    Trace.TraceInformation(Properties.Resources.ShortcutDeleted, name, folder);
                }
            }
            catch (Exception)
            {
                Trace.TraceError(Properties.Resources.UnableToCreateShortcut, name, folder);
            }
        }

        /// <summary>
        /// Registers a Control Panel item under the shared CLSID. The HKLM NameSpace key makes the
        /// CLSID appear in Control Panel. The HKCR\CLSID key supplies its display name, properties,
        /// localized name and tooltip from the resource DLL, the default icon and the command that
        /// launches the executable. The writes run in order, so an exception stops the remaining
        /// values and only the error is traced.
        /// </summary>
        private static void SetupControlPanel()
        {
            try
            {
                Registry.SetValue(string.Format(@"HKEY_LOCAL_MACHINE\Software\Microsoft\Windows\CurrentVersion\Explorer\ControlPanel\NameSpace\{0}", ControlPanelCommandID), string.Empty, ApplicationName, RegistryValueKind.String);
                Registry.SetValue(string.Format(@"HKEY_CLASSES_ROOT\CLSID\{0}", ControlPanelCommandID), string.Empty, ApplicationName, RegistryValueKind.String);
                Registry.SetValue(string.Format(@"HKEY_CLASSES_ROOT\CLSID\{0}", ControlPanelCommandID), @"System.ApplicationName", @"WindowsPhone.DeviceManager", RegistryValueKind.String);
                Registry.SetValue(string.Format(@"HKEY_CLASSES_ROOT\CLSID\{0}", ControlPanelCommandID), "System.ControlPanel.Category", @"2,3,11", RegistryValueKind.String);
                // The task list comes from a resource in the DLL. It is stored as ExpandString so
                // %SystemRoot% is expanded when read.
                Registry.SetValue(string.Format(@"HKEY_CLASSES_ROOT\CLSID\{0}", ControlPanelCommandID), "System.Software.TasksFileUrl", @"%SystemRoot%\WPDeviceManager\WPDeviceManagerRes.dll,-201", RegistryValueKind.ExpandString);
                Registry.SetValue(string.Format(@"HKEY_CLASSES_ROOT\CLSID\{0}", ControlPanelCommandID), @"LocalizedString", string.Format("@{0},-102", ApplicationResPath), RegistryValueKind.ExpandString);
                Registry.SetValue(string.Format(@"HKEY_CLASSES_ROOT\CLSID\{0}", ControlPanelCommandID), @"InfoTip", string.Format("@{0},-104", ApplicationResPath), RegistryValueKind.ExpandString);
                Registry.SetValue(string.Format(@"HKEY_CLASSES_ROOT\CLSID\{0}\DefaultIcon", ControlPanelCommandID), string.Empty, @"%SystemRoot%\WPDeviceManager\WPDeviceManagerRes.dll,-1", RegistryValueKind.ExpandString);
                Registry.SetValue(string.Format(@"HKEY_CLASSES_ROOT\CLSID\{0}\Shell\Open\Command", ControlPanelCommandID), string.Empty, ApplicationPath, RegistryValueKind.ExpandString);

                Trace.TraceInformation(Properties.Resources.ControlPanelLinksCreated);
            }
            catch (Exception)
            {
                Trace.TraceError(Properties.Resources.UnableToSetupControlPanel);
            }
        }

        /// <summary>
        /// Writes the same embedded resource bytes under one fixed file name into the en-US and
        /// then the fr-FR device metadata store folders under the common application data folder. A
        /// missing folder is created first. File.Create overwrites an existing file, so rerunning
        /// replaces the data. If the en-US write throws, the fr-FR copy is not written.
        /// </summary>
        private static void AddDeviceMetadata()
        {
            try
            {
                string deviceMetadataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Microsoft\Windows\DeviceMetadataStore\en-US\";
                if (!Directory.Exists(deviceMetadataPath)) Directory.CreateDirectory(deviceMetadataPath);
                using (FileStream file = File.Create(deviceMetadataPath + "998938b2-eb9f-4d9a-be40-b44136c0b726.devicemetadata-ms"))
                {
                    file.Write(Properties.Resources.DeviceMetadata, 0, Properties.Resources.DeviceMetadata.Length);
                }
                deviceMetadataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Microsoft\Windows\DeviceMetadataStore\fr-FR\";
                if (!Directory.Exists(deviceMetadataPath)) Directory.CreateDirectory(deviceMetadataPath);
                using (FileStream file = File.Create(deviceMetadataPath + "998938b2-eb9f-4d9a-be40-b44136c0b726.devicemetadata-ms"))
                {
                    file.Write(Properties.Resources.DeviceMetadata, 0, Properties.Resources.DeviceMetadata.Length);
                }
                Trace.TraceInformation(Properties.Resources.DeviceMetadataAdded);
            }
            catch (Exception)
            {
                Trace.TraceError(Properties.Resources.UnableToAddDeviceMetadata);
            }
        }

        /// <summary>
        /// Deletes the Devices and Applications folders, with their contents, under the local
        /// application data folder. The combined path ends with a backslash so plain concatenation
        /// yields "...\Windows Phone Device Manager\Devices". Failures are swallowed without a
        /// trace entry.
        /// </summary>
        private static void ClearAppData()
        {
            try
            {
                string applicationDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Windows Phone Device Manager\");
                if (Directory.Exists(applicationDataPath + @"Devices")) Directory.Delete(applicationDataPath + @"Devices", true);
                if (Directory.Exists(applicationDataPath + @"Applications")) Directory.Delete(applicationDataPath + @"Applications", true);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Adds a machine-wide Run entry that starts the executable with /Minimized at every logon.
        /// ExpandString keeps %SystemRoot% resolvable.
        /// </summary>
        private static void EnableLaunchAtWindowsStartup()
        {
            try
            {
                Registry.SetValue(@"HKEY_LOCAL_MACHINE\Software\Microsoft\Windows\CurrentVersion\Run", "Windows Phone Device Manager", @"%SystemRoot%\WPDeviceManager\WPDeviceManager.exe /Minimized", RegistryValueKind.ExpandString);

                Trace.TraceInformation(Properties.Resources.LaunchAtWindowsStartupEnabled);
            }
            catch (Exception)
            {
                Trace.TraceError(Properties.Resources.LaunchAtWindowsStartupFailed);
            }
        }

        private static void DisableLaunchAtWindowsStartup()
        {
            try
            {
                // The key is opened writable (second argument true) so the value can be deleted. A
                // null key means the Run key could not be opened and is logged as a failure.
                using (RegistryKey rootkey = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run",true))
                {
                    if (rootkey != null)
                    {
                        // With throwOnMissingValue true, a Run entry that was never created
                        // throws. The catch below then logs it as a failed disable.
                        rootkey.DeleteValue("Windows Phone Device Manager", true);
                        rootkey.Close();

                        Trace.TraceInformation(Properties.Resources.LaunchAtWindowsStartupDisabled);
                    }
                    else
                    {
                        Trace.TraceError(Properties.Resources.LaunchAtWindowsStartupFailed);
                    }
                }
            }
            catch (Exception)
            {
                Trace.TraceError(Properties.Resources.LaunchAtWindowsStartupFailed);
            }
        }

        /// <summary>
        /// Builds the ProgID WPDeviceManager.XAP with a friendly name, icon and an Install verb
        /// that passes the file path (%1, quoted) to /InstallApp. It then points .xap at that
        /// ProgID. The ProgID keys are written before the extension mapping, so .xap never refers
        /// to a missing ProgID.
        /// </summary>
        private static void EnableXAPAssociation()
        {
            try
            {
                Registry.SetValue(@"HKEY_CLASSES_ROOT\WPDeviceManager.XAP", string.Empty, "Windows Phone Application", RegistryValueKind.String);
                Registry.SetValue(@"HKEY_CLASSES_ROOT\WPDeviceManager.XAP", "FriendlyTypeName", string.Format("@{0},-111", ApplicationResPath), RegistryValueKind.ExpandString);
                Registry.SetValue(@"HKEY_CLASSES_ROOT\WPDeviceManager.XAP\DefaultIcon", string.Empty, @"%SystemRoot%\WPDeviceManager\WPDeviceManagerRes.dll,-6", RegistryValueKind.ExpandString);
                Registry.SetValue(@"HKEY_CLASSES_ROOT\WPDeviceManager.XAP\Shell\Install", string.Empty, string.Format("@{0},-112", ApplicationResPath), RegistryValueKind.ExpandString);
                Registry.SetValue(@"HKEY_CLASSES_ROOT\WPDeviceManager.XAP\Shell\Install\Command", string.Empty, @"%SystemRoot%\WPDeviceManager\WPDeviceManager.exe /InstallApp ""%1""", RegistryValueKind.ExpandString);
                // This overload infers the value kind from the string argument, giving a plain
                // REG_SZ.
                Registry.SetValue(@"HKEY_CLASSES_ROOT\.xap", string.Empty, "WPDeviceManager.XAP");

                // Registers the COM types of the preview handler assembly. SetCodeBase records the
                // file path so COM can load it from the install folder. A false result means no
                // types were registered and is logged as a failed association, but the file-type
                // keys above stay in place.
                if (new RegistrationServices().RegisterAssembly(XAPPreviewHandlerAssembly, AssemblyRegistrationFlags.SetCodeBase))
                {
                    Trace.TraceInformation(Properties.Resources.XAPAssociationEnabled);
                }
                else
                {
                    Trace.TraceError(Properties.Resources.XAPAssociationFailed);
                }

                // Tells the shell that associations changed so Explorer picks up the new icon and
                // verb without a restart.
                NotifyFileAssociationChanged();
            }
            catch (Exception)
            {
                Trace.TraceError(Properties.Resources.XAPAssociationFailed);
            }
        }

        private static void DisableXAPAssociation()
        {
            try
            {
                // DeleteSubKeyTree with true throws when the key is absent. If .xap is missing,
                // control jumps to the catch, skipping the ProgID deletion, the unregistration and
                // the shell notification.
                using (RegistryKey classesKey = Registry.ClassesRoot)
                {
                    classesKey.DeleteSubKeyTree(".xap", true);
                    classesKey.DeleteSubKeyTree("WPDeviceManager.XAP", true);
                    classesKey.Close();
                }
                
                // Unregisters the same preview handler assembly that the enable path registered.
                // It is loaded again through XAPPreviewHandlerAssembly.
                if (new RegistrationServices().UnregisterAssembly(XAPPreviewHandlerAssembly))
                {
                    Trace.TraceInformation(Properties.Resources.XAPAssociationDisabled);
                }
                else
                {
                    Trace.TraceError(Properties.Resources.XAPAssociationFailed);
                }

                NotifyFileAssociationChanged();
            }
            catch (Exception)
            {
                Trace.TraceError(Properties.Resources.XAPAssociationFailed);
            }
        }

        /// <summary>
        /// Same layout as the XAP association. The ProgID WPDeviceManager.WPB gets a Restore verb
        /// that passes the quoted file path to /Restore, then .wpb is mapped to it. No COM
        /// registration is involved, so success is logged once the registry writes finish.
        /// </summary>
        private static void EnableWPBAssociation()
        {
            try
            {
                Registry.SetValue(@"HKEY_CLASSES_ROOT\WPDeviceManager.WPB", string.Empty, "Windows Phone Backup", RegistryValueKind.String);
                Registry.SetValue(@"HKEY_CLASSES_ROOT\WPDeviceManager.WPB", "FriendlyTypeName", string.Format("@{0},-113", ApplicationResPath), RegistryValueKind.ExpandString);
                Registry.SetValue(@"HKEY_CLASSES_ROOT\WPDeviceManager.WPB\DefaultIcon", string.Empty, @"%SystemRoot%\WPDeviceManager\WPDeviceManagerRes.dll,-6", RegistryValueKind.ExpandString);
                Registry.SetValue(@"HKEY_CLASSES_ROOT\WPDeviceManager.WPB\Shell\Restore", string.Empty, string.Format("@{0},-114", ApplicationResPath), RegistryValueKind.ExpandString);
                Registry.SetValue(@"HKEY_CLASSES_ROOT\WPDeviceManager.WPB\Shell\Restore\Command", string.Empty, @"%SystemRoot%\WPDeviceManager\WPDeviceManager.exe /Restore ""%1""", RegistryValueKind.ExpandString);
                Registry.SetValue(@"HKEY_CLASSES_ROOT\.wpb", string.Empty, "WPDeviceManager.WPB");

                Trace.TraceInformation(Properties.Resources.WPBAssociationEnabled);

                NotifyFileAssociationChanged();
            }
            catch (Exception)
            {
                Trace.TraceError(Properties.Resources.WPBAssociationFailed);
            }
        }

        private static void DisableWPBAssociation()
        {
            try
            {
                // As with .xap, a missing .wpb or ProgID key throws, so the success trace and the
                // shell notification are skipped.
                using (RegistryKey classesKey = Registry.ClassesRoot)
                {
                    classesKey.DeleteSubKeyTree(".wpb", true);
                    classesKey.DeleteSubKeyTree("WPDeviceManager.WPB", true);
                    classesKey.Close();
                }

                Trace.TraceInformation(Properties.Resources.WPBAssociationDisabled);

                NotifyFileAssociationChanged();
            }
            catch (Exception)
            {
                Trace.TraceError(Properties.Resources.WPBAssociationFailed);
            }
        }

        /// <summary>
        /// Loads the preview handler from the WPDeviceManager folder under the Windows directory.
        /// It picks the 64- or 32-bit DLL by OS bitness, not by process bitness. Each access calls
        /// Assembly.LoadFrom again, and a missing file throws into the caller's catch.
        /// </summary>
        private static Assembly XAPPreviewHandlerAssembly
        {
            get { return Assembly.LoadFrom(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), ServiceURI, Environment.Is64BitOperatingSystem ? "XAPPreviewHandler64.dll" : "XAPPreviewHandler32.dll")); }
        }

        /// <summary>
        /// Broadcasts SHCNE_ASSOCCHANGED with no item pointers. The shell then refreshes
        /// associations as a whole.
        /// </summary>
        private static void NotifyFileAssociationChanged()
        {
            SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_IDLIST, IntPtr.Zero, IntPtr.Zero);
        }

        private static void AllowURL()
        {
            try
            {
                Process netshProcess = new Process();
                netshProcess.StartInfo = new ProcessStartInfo();
                netshProcess.StartInfo.FileName = "netsh";
                // Double quotes are removed from the domain and user names so they cannot end the
                // quoted user= argument early.
                netshProcess.StartInfo.Arguments = string.Format("http add urlacl url=http://+:{0}/{1} user=\"{2}\\{3}\"", servicePort, ServiceURI, Environment.UserDomainName.Replace("\"", string.Empty), Environment.UserName.Replace("\"", string.Empty));
                // The "runas" verb only takes effect with UseShellExecute true. CreateNoWindow and
                // a hidden window keep the console out of sight.
                netshProcess.StartInfo.Verb = "runas";
                netshProcess.StartInfo.CreateNoWindow = true;
                netshProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                netshProcess.StartInfo.UseShellExecute = true;
                if (!netshProcess.Start())
                {
                    Trace.TraceError(Properties.Resources.UnableToAllowURL,
                        servicePort, ServiceURI, Environment.UserDomainName, Environment.UserName);
                }
                else
                {
                    // Waits at most 30 seconds. The info entry records only that netsh was
                    // started; its exit code is not read.
                    netshProcess.WaitForExit(30000);
                    Trace.TraceInformation(Properties.Resources.URLAllowed,
                            servicePort, ServiceURI, Environment.UserDomainName, Environment.UserName);
                }
            }
            catch (Exception)
            {
                Trace.TraceError(Properties.Resources.UnableToAllowURL,
                    servicePort, ServiceURI, Environment.UserDomainName, Environment.UserName);
            }
        }

        /// <summary>
        /// Runs three netsh commands in sequence, each in a fresh Process. The first deletes every
        /// inbound rule with this display name. The second allows the executable, and the third
        /// allows TCP on servicePort; both are limited to the local subnet. Because both new rules
        /// share the name, the next run's delete clears both before re-adding, which avoids
        /// duplicates and drops a rule for an old port.
        /// </summary>
        private static void AddFirewallIncomingRule()
        {
            try
            {
                Process netshProcess = new Process();
                netshProcess.StartInfo = new ProcessStartInfo();
                netshProcess.StartInfo.FileName = "netsh";
                
                // Delete incoming filter rules
                netshProcess.StartInfo.Arguments = string.Format("advfirewall firewall delete rule name=\"{0}\" dir=in", Properties.Resources.WindowsPhoneDeviceManager);
                netshProcess.StartInfo.Verb = "runas";
                netshProcess.StartInfo.CreateNoWindow = true;
                netshProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                netshProcess.StartInfo.UseShellExecute = true;
                // A failed start of the delete command is not logged. The add commands below still
                // run.
                if (netshProcess.Start())
                {
                    netshProcess.WaitForExit(30000);
                }

                // Add Windows Phone service to incoming firewall exceptions
                netshProcess = new Process();
                netshProcess.StartInfo = new ProcessStartInfo();
                netshProcess.StartInfo.FileName = "netsh";
                netshProcess.StartInfo.Arguments = string.Format("advfirewall firewall add rule name=\"{0}\" dir=in action=allow program=\"{1}\" remoteip=localsubnet enable=yes", Properties.Resources.WindowsPhoneDeviceManager, ApplicationPath);
                netshProcess.StartInfo.Verb = "runas";
                netshProcess.StartInfo.CreateNoWindow = true;
                netshProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                netshProcess.StartInfo.UseShellExecute = true;
                if (!netshProcess.Start())
                {
                    Trace.TraceError(Properties.Resources.UnableToAddFirewallIncomingRule);
                }
                else
                {
                    netshProcess.WaitForExit(30000);
                    Trace.TraceInformation(Properties.Resources.IncomingRuleAddedToFirewall);
                }

                // Add service port to incoming firewall exceptions
                netshProcess = new Process();
                netshProcess.StartInfo = new ProcessStartInfo();
                netshProcess.StartInfo.FileName = "netsh";
                // The port comes from servicePort, so after an upgrade the rule follows the port
                // carried over in the arguments.
                netshProcess.StartInfo.Arguments = string.Format("advfirewall firewall add rule name=\"{0}\" dir=in action=allow protocol=TCP localport={1} remoteip=localsubnet enable=yes", Properties.Resources.WindowsPhoneDeviceManager, servicePort);
                netshProcess.StartInfo.Verb = "runas";
                netshProcess.StartInfo.CreateNoWindow = true;
                netshProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                netshProcess.StartInfo.UseShellExecute = true;
                if (!netshProcess.Start())
                {
                    Trace.TraceError(Properties.Resources.UnableToAddFirewallIncomingRule);
                }
                else
                {
                    netshProcess.WaitForExit(30000);
                    Trace.TraceInformation(Properties.Resources.IncomingRuleAddedToFirewall);
                }
            }
            catch (Exception)
            {
                Trace.TraceError(Properties.Resources.UnableToAddFirewallIncomingRule);
            }
        }

        /// <summary>
        /// Same delete-then-add pattern as the inbound rules, for outbound traffic. Only a program
        /// rule is added, with no remote address restriction and no port rule.
        /// </summary>
        private static void AddFirewallOutgoingRule()
        {
            try
            {
                Process netshProcess = new Process();
                netshProcess.StartInfo = new ProcessStartInfo();
                netshProcess.StartInfo.FileName = "netsh";

                // Delete outgoing filter rules
                netshProcess.StartInfo.Arguments = string.Format("advfirewall firewall delete rule name=\"{0}\" dir=out", Properties.Resources.WindowsPhoneDeviceManager);
                netshProcess.StartInfo.Verb = "runas";
                netshProcess.StartInfo.CreateNoWindow = true;
                netshProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                netshProcess.StartInfo.UseShellExecute = true;
                if (netshProcess.Start())
                {
                    netshProcess.WaitForExit(30000);
                }

                // Add Windows Phone service to outgoing firewall exceptions
                netshProcess = new Process();
                netshProcess.StartInfo = new ProcessStartInfo();
                netshProcess.StartInfo.FileName = "netsh";
                netshProcess.StartInfo.Arguments = string.Format("advfirewall firewall add rule name=\"{0}\" dir=out action=allow program=\"{1}\" enable=yes", Properties.Resources.WindowsPhoneDeviceManager, ApplicationPath);
                netshProcess.StartInfo.Verb = "runas";
                netshProcess.StartInfo.CreateNoWindow = true;
                netshProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                netshProcess.StartInfo.UseShellExecute = true;
                if (!netshProcess.Start())
                {
                    Trace.TraceError(Properties.Resources.UnableToAddFirewallOutgoingRule);
                }
                else
                {
                    netshProcess.WaitForExit(30000);
                    Trace.TraceInformation(Properties.Resources.OutgoingRuleAddedToFirewall);
                }
            }
            catch (Exception)
            {
                Trace.TraceError(Properties.Resources.UnableToAddFirewallOutgoingRule);
            }
        }

        /// <summary>
        /// Stores devicePort as a DWORD value named after the application under the ProxyPorts key.
        /// It is written on every run, so an upgrade rewrites it with the passed-in port.
        /// </summary>
        private static void EnableProxyPort()
        {
            try
            {
                Registry.SetValue(@"HKEY_LOCAL_MACHINE\Software\Microsoft\WindowsPhone\ProxyPorts", "Windows Phone Device Manager", devicePort, RegistryValueKind.DWord);
                Trace.TraceInformation(Properties.Resources.ProxyPortEnabled, devicePort);
            }
            catch (Exception)
            {
                Trace.TraceError(Properties.Resources.UnableToEnableProxyPort, devicePort);
            }
        }
    }
}
