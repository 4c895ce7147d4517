using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Threading;
using WPDeviceUpdater;
using Xunit;

namespace Tests
{
    public class UpdaterTests : IDisposable
    {
        private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        private readonly string serial = "SN" + Guid.NewGuid().ToString("N").Substring(0, 8);
        private readonly byte[] data = new byte[150000];
        private readonly string phones;
        private readonly string storage;

        public UpdaterTests()
        {
            new Random().NextBytes(data);
            storage = Path.Combine(folder, "storage.dat");
            File.WriteAllBytes(storage, data);
            phones = Path.Combine(folder, "phones.txt");
            File.WriteAllText(phones, serial + "|Test Phone|Test Maker|07.10.07720|Test Operator|storage.dat\n");
            Environment.SetEnvironmentVariable("WM7_PHONES", phones);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("WM7_PHONES", null);
            Directory.Delete(folder, true);
            string updateFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft\\Windows Phone Update", serial);
            if (Directory.Exists(updateFolder))
            {
                Directory.Delete(updateFolder, true);
            }
        }

        private string RestorePointFolder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft\\Windows Phone Update", serial, "RestorePoint"); }
        }

        private int Updater(string arguments, out string output, string phonesFile)
        {
            return ProcessRunner.Run(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WPDeviceUpdater.exe"), arguments, new Dictionary<string, string> { { "WM7_PHONES", phonesFile } }, folder, out output);
        }

        [Fact]
        public void RebootCommandsRebootTheFirstPhone()
        {
            string output;
            Assert.Equal((int)ReturnCode.NoError, Updater("/RebootMainOS", out output, phones));
            Assert.Contains("REBOOT " + serial + " to main OS", output);
            Assert.Equal((int)ReturnCode.NoError, Updater("/RebootSLDR", out output, phones));
            Assert.Contains("REBOOT " + serial + " to SLDR", output);

            // From the main OS a cold boot goes through SLDR and waits for the phone to come back.
            Assert.Equal((int)ReturnCode.NoError, Updater("/ColdBoot", out output, phones));
            int sldr = output.IndexOf("REBOOT " + serial + " to SLDR");
            int arrival = output.IndexOf("device arrival", sldr + 1);
            int coldBoot = output.IndexOf("COLDBOOT " + serial);
            Assert.True(sldr >= 0 && arrival > sldr && coldBoot > arrival, output);
        }

        [Fact]
        public void CommandErrorsGiveTheirReturnCodes()
        {
            string output;
            Assert.Equal((int)ReturnCode.ArgumentError, Updater("", out output, phones));
            Assert.Equal((int)ReturnCode.ArgumentError, Updater("/Reboot", out output, phones));
            Assert.Equal((int)ReturnCode.DeviceNotFound, Updater("/RebootMainOS", out output, Path.Combine(folder, "none.txt")));
            File.WriteAllText(phones, "");
            Assert.Equal((int)ReturnCode.DeviceNotFound, Updater("/ColdBoot", out output, phones));
            // No starter created the start event, so the service never runs.
            Assert.Equal((int)ReturnCode.OperationFailed, Updater("/StartService", out output, phones));
        }

        [CallbackBehavior(UseSynchronizationContext = false, ConcurrencyMode = ConcurrencyMode.Multiple)]
        private class ProgressRecorder : IWPDeviceUpdaterCallback
        {
            public readonly List<string> Calls = new List<string>();

            public void OnUpdateBegin(UpdateProgressInfo info) { Record("Begin", info); }
            public void OnUpdateProgress(UpdateProgressInfo info) { Record("Progress", info); }
            public void OnUpdateComplete(UpdateProgressInfo info) { Record("Complete", info); }

            private void Record(string call, UpdateProgressInfo info)
            {
                lock (Calls)
                {
                    Calls.Add(call + " " + info.Name + " " + info.Progress);
                }
            }

            public bool WaitFor(string call)
            {
                for (int i = 0; i < 100; i++)
                {
                    lock (Calls)
                    {
                        if (Calls.Any(c => c.StartsWith(call)))
                        {
                            return true;
                        }
                    }
                    Thread.Sleep(50);
                }
                return false;
            }
        }

        private byte[] Backup(string path)
        {
            return Directory.GetFiles(Path.Combine(path, "Data"), "Data.*.dat").OrderBy(f => int.Parse(Path.GetFileName(f).Split('.')[1])).SelectMany(File.ReadAllBytes).ToArray();
        }

        [Fact]
        public void ServiceBacksUpRestoresAndReboots()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            string address = "net.tcp://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/WPDeviceUpdater";
            listener.Stop();

            using (var started = new EventWaitHandle(false, EventResetMode.AutoReset, "WPDeviceUpdaterStarted"))
            using (var host = new ServiceHost(typeof(WPDeviceUpdater.WPDeviceUpdater)))
            {
                var service = new Thread(() => Program.StartService());
                service.Start();
                Assert.True(started.WaitOne(30000));
                host.AddServiceEndpoint(typeof(IWPDeviceUpdater), new NetTcpBinding(), address);
                host.Open();
                var recorder = new ProgressRecorder();
                var factory = new DuplexChannelFactory<IWPDeviceUpdater>(new InstanceContext(recorder), new NetTcpBinding(), address);
                IWPDeviceUpdater client = factory.CreateChannel();

                Assert.True(client.Initialize());
                DeviceInfo info = client.GetConnectedDeviceInfo();
                Assert.Equal("Test Phone", info.Name);
                Assert.Equal("Test Maker", info.Manufacturer);
                Assert.Equal(serial, info.SerialNumber);
                Assert.Equal(new Version(7, 10, 7720), info.OSVersion);

                // A backup copies the phone's data to the path, then reboots the phone to the main OS.
                string backup = Path.Combine(folder, "backup");
                string notes = Path.Combine(Directory.CreateDirectory(backup).FullName, "notes.txt");
                File.WriteAllText(notes, "kept");
                Assert.True(client.BackupDevice(serial, backup), client.GetLastErrorMessage());
                Assert.Equal(data, Backup(backup));
                Assert.True(File.Exists(notes));
                Assert.True(recorder.WaitFor("Progress Backup 100"));
                Assert.True(recorder.WaitFor("Complete Copying backup files..."));
                Assert.True(client.WaitForReboot(serial));
                RestorePointInfo point = client.GetRestorePointInfo(serial);
                Assert.Equal(Path.GetFileName(Directory.GetDirectories(RestorePointFolder).Single()), point.UniqueID);
                Assert.Equal(data.Length, point.BackupSize);
                Assert.True(Math.Abs((DateTime.Now - point.CreationDate).TotalMinutes) < 5);
                Assert.Equal(new Version(7, 10, 7720), point.OSVersion);

                File.WriteAllText(storage, "changed");
                Assert.True(client.RestoreDeviceFromRestorePoint(serial, backup, point.UniqueID));
                Assert.Equal(data, File.ReadAllBytes(storage));
                File.WriteAllText(storage, "changed again");
                Assert.True(client.RestoreDevice(serial));
                Assert.Equal(data, File.ReadAllBytes(storage));

                Assert.False(client.RestoreDeviceFromRestorePoint(serial, backup, "..\\x"));
                Assert.True(Directory.Exists(Path.Combine(RestorePointFolder, point.UniqueID)));
                // A path without the backup's Data folder leaves the restore point in place.
                Assert.False(client.RestoreDeviceFromRestorePoint(serial, folder, point.UniqueID));
                Assert.True(Directory.Exists(Path.Combine(RestorePointFolder, point.UniqueID)));
                File.Delete(storage);
                Assert.False(client.BackupDevice(serial, backup));
                Assert.Contains("storage.dat", client.GetLastErrorMessage());

                Assert.True(client.Reboot(serial, RebootType.SecondaryLoader));
                Assert.True(client.WaitForReboot(serial));
                client.Exit();
                Assert.True(service.Join(30000));
                factory.Close();
            }
        }

        [Fact]
        public void UpdateInstallsThePackageAndMakesARestorePoint()
        {
            string package = Path.Combine(folder, "package.bin");
            File.WriteAllText(package, "update package");
            using (var manager = new DeviceManager())
            {
                var changes = new List<DeviceChangeType>();
                manager.DeviceConnectionChanged += (sender, e) => changes.Add(e.DeviceChangeType);
                Device device = manager.GetConnectedDevices().Single();
                // At each step another operation on the busy phone is refused and leaves the update running.
                var others = new Queue<Action>(new Action[] { () => device.Restore(), () => device.GetFirmwareRestorePoints(), () => device.Update(new[] { package }, UpdateType.IU, false) });
                int refused = 0;
                device.UpdateBegin += (sender, e) =>
                {
                    try { others.Dequeue()(); } catch (InvalidOperationException) { refused++; }
                };

                UpdateErrorInfo result = device.Update(new[] { package }, UpdateType.Backup, false);

                Assert.Equal(0, result.ErrorCode);
                Assert.Equal(3, refused);
                Assert.Equal(data.Concat(File.ReadAllBytes(package)), File.ReadAllBytes(storage));
                Assert.Equal(data, Backup(Directory.GetDirectories(RestorePointFolder).Single()));
                Assert.Equal("DeviceRemoval DeviceArrival", string.Join(" ", changes));
            }
        }

        [Fact]
        public void UpdateAndRestoreErrors()
        {
            string package = Path.Combine(folder, "package.bin");
            File.WriteAllText(package, "update package");
            using (var manager = new DeviceManager())
            {
                Device device = manager.GetConnectedDevices().Single();
                Assert.Throws<InvalidOperationException>(() => device.Update(new[] { package }, UpdateType.FFU, false));
                Assert.Throws<InvalidOperationException>(() => device.Restore());

                // Without the Backup flag the package is installed and no restore point is made.
                Assert.Equal(0, device.Update(new[] { package }, UpdateType.IU, false).ErrorCode);
                Assert.Equal(data.Concat(File.ReadAllBytes(package)), File.ReadAllBytes(storage));
                Assert.False(Directory.Exists(RestorePointFolder));

                // A phone that is down answers with the library's error code.
                var removed = new ManualResetEvent(false);
                manager.DeviceConnectionChanged += (sender, e) => { if (e.DeviceChangeType == DeviceChangeType.DeviceRemoval) removed.Set(); };
                device.Reboot(RebootType.MainOs);
                Assert.True(removed.WaitOne(10000));
                UpdateErrorInfo error = device.Restore();
                Assert.Equal(-1056899062, error.ErrorCode);
                Assert.Equal("Device unavailable", error.ErrorDescription);
            }
        }

        [Fact]
        public void ColdBootFromSLDRGoesStraightToTheMainOS()
        {
            using (var manager = new DeviceManager())
            {
                var changes = new List<DeviceChangeType>();
                manager.DeviceConnectionChanged += (sender, e) => changes.Add(e.DeviceChangeType);
                Device device = manager.GetConnectedDevices().Single();
                Assert.False(device.IsInSLDR);
                device.Reboot(RebootType.SecondaryLoader);
                Assert.True(device.WaitForReboot());
                Assert.True(device.IsInSLDR);

                // Already in SLDR, the cold boot is sent at once, without waiting for another reboot.
                var coldBoot = new Thread(() => device.Reboot(RebootType.ColdBoot)) { IsBackground = true };
                coldBoot.Start();
                Assert.True(coldBoot.Join(10000));
                Assert.True(device.WaitForReboot());
                Assert.False(device.IsInSLDR);
                Assert.Equal(4, changes.Count);
            }
        }
    }
}
