using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs WindowsPhoneDeviceSetup.exe as root, with its registry, event log, home and netsh log in a sandbox.
    /// </summary>
    public class SetupTests : IDisposable
    {
        private const string MetadataFile = "998938b2-eb9f-4d9a-be40-b44136c0b726.devicemetadata-ms";
        private readonly string sandbox = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        private readonly string work;
        private readonly string desktop;
        private readonly string appData;

        public SetupTests()
        {
            work = Directory.CreateDirectory(Path.Combine(sandbox, "work")).FullName;
            desktop = Directory.CreateDirectory(Path.Combine(sandbox, "home", "Desktop")).FullName;
            appData = Path.Combine(sandbox, "home", ".local", "share", "Windows Phone Device Manager");
        }

        public void Dispose()
        {
            Directory.Delete(sandbox, true);
            foreach (string culture in new[] { "en-US", "fr-FR" })
            {
                File.Delete(MetadataPath(culture));
            }
        }

        private static string MetadataPath(string culture)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Microsoft", "Windows", "DeviceMetadataStore", culture, MetadataFile);
        }

        private static string Stubs
        {
            get
            {
                string folder = AppDomain.CurrentDomain.BaseDirectory;
                while (!File.Exists(Path.Combine(folder, "stubs", "netsh")))
                {
                    folder = Path.GetDirectoryName(folder.TrimEnd(Path.DirectorySeparatorChar));
                }
                return Path.Combine(folder, "stubs");
            }
        }

        private int Setup(string arguments, out string output, string user = null, string exe = null)
        {
            var environment = new Dictionary<string, string>
            {
                { "HOME", Path.Combine(sandbox, "home") },
                { "XDG_DATA_HOME", null },
                { "XDG_CONFIG_HOME", null },
                { "MONO_EVENTLOG_TYPE", "local:" + Path.Combine(sandbox, "eventlog") },
                { "MONO_REGISTRY_PATH", Path.Combine(sandbox, "registry") },
                { "NETSH_LOG", Path.Combine(sandbox, "netsh.log") },
                { "PATH", Stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH") },
            };
            return ProcessRunner.Run(exe ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WindowsPhoneDeviceSetup.exe"), arguments, environment, work, out output, user);
        }

        private string EventLog
        {
            get
            {
                string log = Path.Combine(sandbox, "eventlog");
                return Directory.Exists(log) ? string.Join("\n", Directory.GetFiles(log, "*.log", SearchOption.AllDirectories).Select(File.ReadAllText)) : string.Empty;
            }
        }

        private string NetshLog
        {
            get { return File.Exists(Path.Combine(sandbox, "netsh.log")) ? File.ReadAllText(Path.Combine(sandbox, "netsh.log")) : string.Empty; }
        }

        /// <summary>
        /// The values of a registry key as Mono stores them, or null when the key does not exist.
        /// </summary>
        private string Key(string hive, string key)
        {
            string values = Path.Combine(sandbox, "registry", hive, key.ToLowerInvariant().Replace('\\', Path.DirectorySeparatorChar), "values.xml");
            return File.Exists(values) ? File.ReadAllText(values) : null;
        }

        [Fact]
        public void FreshInstallConfiguresEveryStep()
        {
            Directory.CreateDirectory(Path.Combine(appData, "Devices"));
            Directory.CreateDirectory(Path.Combine(appData, "Applications"));
            Directory.CreateDirectory(Path.Combine(appData, "Settings"));
            string output;

            Assert.Equal(0, Setup("", out output));

            Assert.Contains("Configuring Windows Phone Device Manager...", output);
            string log = EventLog;
            foreach (string entry in new[] { "Shortcut Windows Phone Device Manager created in " + desktop, "Control Panel links created.",
                "Launch at Windows startup enabled.", "WPB file association enabled.", "Shortcut Windows Phone created in",
                "URL http://+:8007/WPDeviceManager allowed for user", "Incoming rule added to the firewall.",
                "Outgoing rule added to the firewall.", "Proxy port 8107 enabled." })
            {
                Assert.Contains(entry, log);
            }
            // Registering the preview handler's COM classes is Windows-only; the association keys are written before it.
            Assert.Contains("Unable to change the XAP file association.", log);
            Assert.DoesNotContain("Unable to change the WPB file association.", log);
            Assert.Contains("SHChangeNotify: event 0x08000000 (SHCNE_ASSOCCHANGED)", output);

            Assert.Contains("Target=%SystemRoot%\\WPDeviceManager\\WPDeviceManager.exe", File.ReadAllText(Path.Combine(desktop, "Windows Phone Device Manager.lnk")));
            Assert.Contains("Description=@%SystemRoot%\\WPDeviceManager\\WPDeviceManagerRes.dll,-104", File.ReadAllText(Path.Combine(work, "Windows Phone Device Manager.lnk")));
            Assert.Contains("IconIndex=1", File.ReadAllText(Path.Combine(work, "Windows Phone.lnk")));

            Assert.Contains(">Windows Phone Device Manager<", Key("LocalMachine", @"Software\Microsoft\Windows\CurrentVersion\Explorer\ControlPanel\NameSpace\{369501DD-0BE6-4F2F-B20F-8041AE5DEFA4}"));
            Assert.Contains("WPDeviceManager.exe<", Key("ClassesRoot", @"CLSID\{369501DD-0BE6-4F2F-B20F-8041AE5DEFA4}\Shell\Open\Command"));
            Assert.Contains("WPDeviceManager.exe /Minimized", Key("LocalMachine", @"Software\Microsoft\Windows\CurrentVersion\Run"));
            Assert.Contains(">WPDeviceManager.XAP<", Key("ClassesRoot", ".xap"));
            Assert.Contains("/InstallApp", Key("ClassesRoot", @"WPDeviceManager.XAP\Shell\Install\Command"));
            Assert.Contains(">WPDeviceManager.WPB<", Key("ClassesRoot", ".wpb"));
            Assert.Contains("type=\"int\">8107<", Key("LocalMachine", @"Software\Microsoft\WindowsPhone\ProxyPorts"));

            Assert.Contains("netsh http add urlacl url=http://+:8007/WPDeviceManager user=", NetshLog);
            Assert.Contains("dir=in action=allow protocol=TCP localport=8007", NetshLog);
            Assert.Contains("dir=out action=allow program=", NetshLog);

            bool metadata = Environment.OSVersion.Version.Major == 6 && Environment.OSVersion.Version.Minor >= 1;
            Assert.Equal(metadata, File.Exists(MetadataPath("en-US")) && File.Exists(MetadataPath("fr-FR")));
            Assert.Equal(metadata, log.Contains("Device metadata added."));

            Assert.False(Directory.Exists(Path.Combine(appData, "Devices")));
            Assert.False(Directory.Exists(Path.Combine(appData, "Applications")));
            Assert.True(Directory.Exists(Path.Combine(appData, "Settings")));
        }

        [Fact]
        public void UpgradeKeepsThePortsAndReadsTheFlagsInAnyCase()
        {
            string output;
            Assert.Equal(0, Setup("", out output));
            File.Delete(Path.Combine(sandbox, "netsh.log"));

            Assert.Equal(0, Setup("9007 9107 false FALSE False fALSE", out output));
            Assert.Contains("netsh http add urlacl url=http://+:9007/WPDeviceManager", NetshLog);
            Assert.Contains("localport=9007", NetshLog);
            Assert.Contains("type=\"int\">9107<", Key("LocalMachine", @"Software\Microsoft\WindowsPhone\ProxyPorts"));
            Assert.DoesNotContain("Windows Phone Device Manager", Key("LocalMachine", @"Software\Microsoft\Windows\CurrentVersion\Run"));
            Assert.Null(Key("ClassesRoot", ".xap"));
            Assert.Null(Key("ClassesRoot", "WPDeviceManager.XAP"));
            Assert.Null(Key("ClassesRoot", ".wpb"));
            Assert.Null(Key("ClassesRoot", "WPDeviceManager.WPB"));
            Assert.False(File.Exists(Path.Combine(work, "Windows Phone.lnk")));
            // An upgrade leaves the install-only shortcuts alone.
            Assert.True(File.Exists(Path.Combine(desktop, "Windows Phone Device Manager.lnk")));

            Assert.Equal(0, Setup("9008 9108 true TRUE True tRUE", out output));
            Assert.Contains("WPDeviceManager.exe /Minimized", Key("LocalMachine", @"Software\Microsoft\Windows\CurrentVersion\Run"));
            Assert.Contains(">WPDeviceManager.XAP<", Key("ClassesRoot", ".xap"));
            Assert.Contains(">WPDeviceManager.WPB<", Key("ClassesRoot", ".wpb"));
            Assert.True(File.Exists(Path.Combine(work, "Windows Phone.lnk")));
            Assert.Contains("type=\"int\">9108<", Key("LocalMachine", @"Software\Microsoft\WindowsPhone\ProxyPorts"));
        }

        [Fact]
        public void MalformedUpgradeArgumentConfiguresNothing()
        {
            string output;
            Assert.NotEqual(0, Setup("abc 8107 True True True True", out output));

            Assert.Contains("FormatException", output);
            Assert.False(Directory.Exists(Path.Combine(sandbox, "registry")) && Directory.GetFiles(Path.Combine(sandbox, "registry"), "values.xml", SearchOption.AllDirectories).Any());
            Assert.Equal(string.Empty, NetshLog);
            Assert.Empty(Directory.GetFiles(work));
            Assert.Empty(Directory.GetFiles(desktop));
        }

        [Fact]
        public void WithoutAdminRightsNothingIsConfigured()
        {
            // The user nobody must be able to read the program, so it runs from a copy in the sandbox.
            string bin = Directory.CreateDirectory(Path.Combine(sandbox, "bin")).FullName;
            foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
            {
                File.Copy(file, Path.Combine(bin, Path.GetFileName(file)));
            }
            string output;

            Assert.Equal(0, Setup("", out output, "nobody", Path.Combine(bin, "WindowsPhoneDeviceSetup.exe")));

            Assert.Equal(string.Empty, output);
            Assert.False(Directory.Exists(Path.Combine(sandbox, "registry")));
            Assert.Equal(string.Empty, EventLog);
            Assert.Equal(string.Empty, NetshLog);
            Assert.Empty(Directory.GetFiles(work));
        }
    }
}
