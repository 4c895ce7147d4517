/*
 * Command-line entry point that either hosts the device updater service on a local named pipe or
 * reboots the first connected device. Before anything else it kills every other process with the
 * same name. It then routes trace output to the console and maps the first argument to an action
 * and an integer ReturnCode.
 */
using System;
using System.ServiceModel;
using System.Diagnostics;
using System.Threading;
using System.Security.Permissions;

namespace WPDeviceUpdater
{
    /// <summary>
    /// Windows Phone Device Update Management Wrapper
    /// </summary>
    /// <remarks>
    /// <para>Note:
    /// <para> Device will be in rebooting state</para>
    /// <para>Default Timeout : 4 mins</para>
    /// <para>Software\Microsoft\Zune\WMDU\Configuration  : APIRebootTimeout</para>
    /// </para>
    /// </remarks>
    public class Program
    {
        private static EventWaitHandle eventServiceStarted;
        private static EventWaitHandle eventServiceStopped;

        static int Main(string[] args)
        {
            Process currentProcess = Process.GetCurrentProcess();

            // Each other process sharing this executable's name is killed and waited on for up to
            // five seconds.
            foreach (Process process in Process.GetProcessesByName(currentProcess.ProcessName))
            {
                if (process.Id != currentProcess.Id)
                {
                    process.Kill();
                    process.WaitForExit(5000);
                }
            }

            Trace.Listeners.Add(new TextWriterTraceListener(Console.Out));
            // No arguments, or an unrecognised first argument, returns ArgumentError; matching is
            // exact and case-sensitive.
            if (args.Length == 0)
            {
                return (int)ReturnCode.ArgumentError;
            }
            switch (args[0])
            {
                case "/StartService":
                    // StartService blocks until StopService is called, so the NoError result is
                    // returned only after the service has stopped; OperationFailed if it never ran.
                    return StartService() ? (int)ReturnCode.NoError : (int)ReturnCode.OperationFailed;
                case "/RebootMainOS":
                    return Reboot(RebootType.MainOs);
                case "/RebootSLDR":
                    return Reboot(RebootType.SecondaryLoader);
                case "/ColdBoot":
                    return Reboot(RebootType.ColdBoot);
                default:
                    return (int)ReturnCode.ArgumentError;
            }
        }

        public static bool StartService()
        {
            try
            {
                // The "WPDeviceUpdaterStarted" event must already exist; OpenExisting throws
                // otherwise, and the catch below logs it and reports that the service never ran.
                eventServiceStarted = EventWaitHandle.OpenExisting("WPDeviceUpdaterStarted");
                // Unnamed manual-reset event local to this process, set only by StopService.
                eventServiceStopped = new EventWaitHandle(false, EventResetMode.ManualReset);
                using (ServiceHost wpDeviceUpdaterHost = new ServiceHost(typeof(WPDeviceUpdater)))
                {
                    // The host creates the service type itself, and clients connect to it over a
                    // named pipe on this machine.
                    wpDeviceUpdaterHost.AddServiceEndpoint(typeof(IWPDeviceUpdater), new NetNamedPipeBinding(), "net.pipe://localhost/WPDeviceUpdater");
                    wpDeviceUpdaterHost.Open();
                    Trace.WriteLine("Service started");
                    // Signals the started event and then blocks this thread until StopService sets
                    // the stopped event.
                    WaitHandle.SignalAndWait(eventServiceStarted, eventServiceStopped);
                    Trace.WriteLine("Service stopped");
                    wpDeviceUpdaterHost.Close();
                }
                return true;
            }
            catch (Exception err)
            {
                Trace.WriteLine(err);
                return false;
            }
        }

        /// <summary>
        /// May only be called after StartService has created the stop event; before that the field
        /// is null and Set throws.
        /// </summary>
        public static void StopService()
        {
            eventServiceStopped.Set();
        }

        /// <summary>
        /// Only devices[0] is rebooted, and any further connected devices are ignored. Any
        /// exception, including Reboot's busy or timeout errors, becomes OperationFailed.
        /// </summary>
        private static int Reboot(RebootType rebootType)
        {
            try
            {
                using (DeviceManager dm = new DeviceManager())
                {
                    Device[] devices = dm.GetConnectedDevices();
                    if (devices.Length == 0)
                    {
                        return (int)ReturnCode.DeviceNotFound;
                    }

                    devices[0].Reboot(rebootType);
                    return (int)ReturnCode.NoError;
                }
            }
            catch (Exception err)
            {
                Trace.WriteLine(err);
                return (int)ReturnCode.OperationFailed;
            }
        }

    }
}
