// Stand-in for ZuneWmduLib, the COM firmware updater of the phone maker's update library. It works on the phone
// stand-in of Phone.cs: a backup copies the phone's storage into a restore point folder, an update writes the update
// packages onto the storage, and a restore writes a restore point back. Each step runs on its own thread and reports
// to the IFirmwareUpdateCallback; a step that reboots the phone completes with eWaitForReboot, and the last step of a
// session completes with eUnknownError, carrying the session's error info (code 0 when all went well).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace ZuneWmduLib
{
    public enum ECompletionAction
    {
        eComplete,
        eWaitForReboot,
        eUnknownError,
    }

    public enum EUpdateAction
    {
        eNoAction,
        eContinueUpdate,
    }

    /// <summary>
    /// The kind of an update package; its values are those of the caller's FirmwareUpdateType.
    /// </summary>
    public enum EFirmwareUpdateType
    {
    }

    public struct _SYSTEMTIME
    {
        public ushort wYear;
        public ushort wMonth;
        public ushort wDay;
        public ushort wHour;
        public ushort wMinute;
        public ushort wSecond;
        public ushort wMilliseconds;
    }

    public interface IFirmwareUpdateCallbackData
    {
        void GetStepName(ref string name);
        void GetStepDescription(ref string description);
        void GetStepText(ref string text);
        void GetStepCount(ref uint currentStep, ref uint stepCount);
        void GetStepProgress(ref uint progress);
        void IsStepCancellable(ref int cancellable);
        void IsStepProgressAvailable(ref int progressAvailable);
    }

    public interface IFirmwareUpdateErrorInfo
    {
        void GetErrorCode(ref int errorCode);
        void GetErrorDescription(ref string errorDescription);
    }

    public interface IFirmwareUpdateCallback
    {
        void OnBegin(IFirmwareUpdateCallbackData pCallbackData);
        void OnProgress(IFirmwareUpdateCallbackData pCallbackData);
        void OnComplete(object pCallbackData, IFirmwareUpdateErrorInfo pErrorInfo, ECompletionAction completionAction);
    }

    public interface IFirmwareMetadata
    {
        void GetDownloadUrl(out string pbstrDownloadUrl);
    }

    public interface IWmduUpdateMetadata
    {
    }

    public interface IFirmwareUpdateCollection
    {
        void GetCount(out uint pcUpdates);
        void GetFirmwareUpdate(uint nIndex, out IFirmwareMetadata ppUpdate);
    }

    public interface IWmduUpdateCollection
    {
    }

    public interface IFirmwareRestorePoint
    {
        void GetCreationDate(ref _SYSTEMTIME creationTime);
        void GetEstimatedRestoreTime(out uint restoreTimeMS);
        void GetOSVersion(out string osVersion);
    }

    public interface IFirmwareRestorePointCollection
    {
        void GetCount(out uint count);
        void GetRestorePoint(uint index, out IFirmwareRestorePoint restorePoint);
    }

    public interface IWmduUpdater
    {
        void Initialize(object firmwareDevice, string endpointId, int backup, uint flags);
    }

    public interface IFirmwareUpdater
    {
        void StartFirmwareUpdate(IFirmwareUpdateCollection updates, IFirmwareUpdateCallback callback);
        void ContinueFirmwareUpdate(IFirmwareUpdateCallback callback);
        void Cancel();
        void IsUpdateInProgress(ref EUpdateAction action);
    }

    public interface IFirmwareRestorer
    {
        void GetRestorePointCollection(out IFirmwareRestorePointCollection collection);
        void StartRestore(IFirmwareRestorePoint restorePoint, IFirmwareUpdateCallback callback);
        void ContinueRestore(IFirmwareUpdateCallback callback);
        void IsRestoreInProgress(ref int inProgress);
    }

    public class WmduFirmwareUpdaterClass : IFirmwareUpdater, IWmduUpdater, IFirmwareRestorer
    {
        private const uint SKIP_BACKUP = 0x00000001;
        private const uint NEW_SESSION = 0x00000100;
        private const int ChunkSize = 65536;

        private Phone phone;
        private bool backup;

        public void Initialize(object firmwareDevice, string endpointId, int backup, uint flags)
        {
            phone = Phone.FromFirmwareDevice(firmwareDevice);
            this.backup = backup != 0 && (flags & SKIP_BACKUP) == 0;
            if ((flags & NEW_SESSION) != 0)
            {
                phone.Session = null;
            }
            Trace.WriteLine(string.Format("WMDU: initialized for {0}, backup {1}, flags 0x{2:X}", phone.SerialNumber, this.backup, flags));
        }

        public void StartFirmwareUpdate(IFirmwareUpdateCollection updates, IFirmwareUpdateCallback callback)
        {
            List<string> packages = new List<string>();
            uint count;
            updates.GetCount(out count);
            for (uint i = 0; i < count; i++)
            {
                IFirmwareMetadata metadata;
                string url;
                updates.GetFirmwareUpdate(i, out metadata);
                metadata.GetDownloadUrl(out url);
                packages.Add(url);
            }

            Session session = new Session(false);
            if (backup)
            {
                session.Add("Backup", "Creating a restore point", CreateRestorePoint);
            }
            session.Add("Update", "Installing the updates", (step, report) =>
            {
                for (int i = 0; i < packages.Count; i++)
                {
                    byte[] package = File.ReadAllBytes(packages[i]);
                    using (FileStream storage = new FileStream(phone.StoragePath, FileMode.Append, FileAccess.Write))
                    {
                        storage.Write(package, 0, package.Length);
                    }
                    report(packages[i], (i + 1) * 100 / packages.Count);
                }
                phone.Reboot(false);
                return ECompletionAction.eWaitForReboot;
            });
            Start(session, "update", callback);
        }

        public void ContinueFirmwareUpdate(IFirmwareUpdateCallback callback)
        {
            RunNextStep(callback);
        }

        public void Cancel()
        {
            Trace.WriteLine("WMDU: session cancelled on " + Current().SerialNumber);
            phone.Session = null;
        }

        public void IsUpdateInProgress(ref EUpdateAction action)
        {
            Session session = Current().Session;
            action = session != null && !session.IsRestore ? EUpdateAction.eContinueUpdate : EUpdateAction.eNoAction;
        }

        public void GetRestorePointCollection(out IFirmwareRestorePointCollection collection)
        {
            collection = new RestorePointCollection(Current().RestorePointFolder);
        }

        public void StartRestore(IFirmwareRestorePoint restorePoint, IFirmwareUpdateCallback callback)
        {
            string[] files = ((RestorePoint)restorePoint).DataFiles();
            Session session = new Session(true);
            session.Add("Restore", "Restoring the phone", (step, report) =>
            {
                using (FileStream storage = new FileStream(phone.StoragePath, FileMode.Create, FileAccess.Write))
                {
                    for (int i = 0; i < files.Length; i++)
                    {
                        byte[] data = File.ReadAllBytes(files[i]);
                        storage.Write(data, 0, data.Length);
                        report(Path.GetFileName(files[i]), (i + 1) * 100 / files.Length);
                    }
                }
                phone.Reboot(false);
                return ECompletionAction.eWaitForReboot;
            });
            Start(session, "restore", callback);
        }

        public void ContinueRestore(IFirmwareUpdateCallback callback)
        {
            RunNextStep(callback);
        }

        public void IsRestoreInProgress(ref int inProgress)
        {
            Session session = Current().Session;
            inProgress = session != null && session.IsRestore ? 1 : 0;
        }

        private Phone Current()
        {
            if (phone == null)
            {
                throw new COMException("The updater is not initialized", Phone.E_DEVICE_UNAVAILABLE);
            }
            return phone;
        }

        private void Start(Session session, string kind, IFirmwareUpdateCallback callback)
        {
            session.Add("Finish", "Finishing the " + kind, (step, report) => ECompletionAction.eUnknownError);
            Current().Session = session;
            Trace.WriteLine(string.Format("WMDU: {0} started on {1}", kind, phone.SerialNumber));
            RunNextStep(callback);
        }

        private void RunNextStep(IFirmwareUpdateCallback callback)
        {
            Session session = Current().Session;
            if (session == null || session.Steps.Count == 0)
            {
                throw new COMException("No session is in progress on " + phone.SerialNumber, Phone.E_DEVICE_UNAVAILABLE);
            }
            Step step = session.Steps.Dequeue();
            Phone current = phone;
            new Thread(() =>
            {
                Trace.WriteLine(string.Format("WMDU: step {0} of {1}, {2}, on {3}", step.Number, session.Count, step.Name, current.SerialNumber));
                callback.OnBegin(step);
                ECompletionAction action;
                try
                {
                    action = step.Run(step, (text, progress) =>
                    {
                        step.Text = text;
                        step.Progress = (uint)progress;
                        callback.OnProgress(step);
                    });
                }
                catch (Exception err)
                {
                    session.ErrorCode = Marshal.GetHRForException(err);
                    session.ErrorDescription = err.Message;
                    action = ECompletionAction.eUnknownError;
                }
                if (action == ECompletionAction.eUnknownError)
                {
                    current.Session = null;
                    Trace.WriteLine(string.Format("WMDU: session ended on {0}, error 0x{1:X} {2}", current.SerialNumber, session.ErrorCode, session.ErrorDescription));
                }
                callback.OnComplete(step, session, action);
            }).Start();
        }

        /// <summary>
        /// Copies the phone's storage into RestorePoint\{id}\Data as Data.N.dat files, with a RestorePoint.txt that
        /// holds the OS version and the creation date.
        /// </summary>
        private ECompletionAction CreateRestorePoint(Step step, Action<string, int> report)
        {
            string data = Path.Combine(phone.RestorePointFolder, Guid.NewGuid().ToString(), "Data");
            byte[] storage = File.ReadAllBytes(phone.StoragePath);
            Directory.CreateDirectory(data);
            int chunks = Math.Max(1, (storage.Length + ChunkSize - 1) / ChunkSize);
            for (int i = 0; i < chunks; i++)
            {
                string file = Path.Combine(data, string.Format("Data.{0}.dat", i));
                using (FileStream stream = new FileStream(file, FileMode.Create, FileAccess.Write))
                {
                    stream.Write(storage, i * ChunkSize, Math.Min(ChunkSize, storage.Length - i * ChunkSize));
                }
                report(Path.GetFileName(file), (i + 1) * 100 / chunks);
            }
            File.WriteAllLines(Path.Combine(data, "RestorePoint.txt"), new[] { phone.Version, DateTime.Now.ToString("o", CultureInfo.InvariantCulture) });
            return ECompletionAction.eComplete;
        }
    }

    /// <summary>
    /// An update or restore session: its steps still to run, and its error info.
    /// </summary>
    internal class Session : IFirmwareUpdateErrorInfo
    {
        public Session(bool isRestore)
        {
            IsRestore = isRestore;
            Steps = new Queue<Step>();
        }

        public bool IsRestore { get; private set; }
        public Queue<Step> Steps { get; private set; }
        public uint Count { get; private set; }
        public int ErrorCode { get; set; }
        public string ErrorDescription { get; set; }

        public void Add(string name, string description, Func<Step, Action<string, int>, ECompletionAction> run)
        {
            Steps.Enqueue(new Step { Number = ++Count, Name = name, Description = description, Text = description, Run = run });
            foreach (Step step in Steps)
            {
                step.Count = Count;
            }
        }

        public void GetErrorCode(ref int errorCode)
        {
            errorCode = ErrorCode;
        }

        public void GetErrorDescription(ref string errorDescription)
        {
            errorDescription = ErrorDescription;
        }
    }

    internal class Step : IFirmwareUpdateCallbackData
    {
        public uint Number;
        public uint Count;
        public string Name;
        public string Description;
        public string Text;
        public uint Progress;
        public Func<Step, Action<string, int>, ECompletionAction> Run;

        public void GetStepName(ref string name) { name = Name; }
        public void GetStepDescription(ref string description) { description = Description; }
        public void GetStepText(ref string text) { text = Text; }
        public void GetStepCount(ref uint currentStep, ref uint stepCount) { currentStep = Number; stepCount = Count; }
        public void GetStepProgress(ref uint progress) { progress = Progress; }
        public void IsStepCancellable(ref int cancellable) { cancellable = 0; }
        public void IsStepProgressAvailable(ref int progressAvailable) { progressAvailable = 1; }
    }

    /// <summary>
    /// The restore points of a phone: the folders under its RestorePoint folder that hold a Data folder.
    /// </summary>
    internal class RestorePointCollection : IFirmwareRestorePointCollection
    {
        private readonly List<RestorePoint> points = new List<RestorePoint>();

        public RestorePointCollection(string folder)
        {
            if (Directory.Exists(folder))
            {
                foreach (string point in Directory.GetDirectories(folder))
                {
                    if (Directory.Exists(Path.Combine(point, "Data")))
                    {
                        points.Add(new RestorePoint(Path.Combine(point, "Data")));
                    }
                }
            }
        }

        public void GetCount(out uint count)
        {
            count = (uint)points.Count;
        }

        public void GetRestorePoint(uint index, out IFirmwareRestorePoint restorePoint)
        {
            restorePoint = points[(int)index];
        }
    }

    internal class RestorePoint : IFirmwareRestorePoint
    {
        private readonly string data;

        public RestorePoint(string data)
        {
            this.data = data;
        }

        /// <summary>
        /// The Data.N.dat files in the order of N.
        /// </summary>
        public string[] DataFiles()
        {
            List<string> files = new List<string>(Directory.GetFiles(data, "Data.*.dat"));
            files.Sort((a, b) => int.Parse(Path.GetFileName(a).Split('.')[1]).CompareTo(int.Parse(Path.GetFileName(b).Split('.')[1])));
            return files.ToArray();
        }

        public void GetCreationDate(ref _SYSTEMTIME creationTime)
        {
            DateTime date = DateTime.Parse(File.ReadAllLines(Path.Combine(data, "RestorePoint.txt"))[1], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            creationTime.wYear = (ushort)date.Year;
            creationTime.wMonth = (ushort)date.Month;
            creationTime.wDay = (ushort)date.Day;
            creationTime.wHour = (ushort)date.Hour;
            creationTime.wMinute = (ushort)date.Minute;
            creationTime.wSecond = (ushort)date.Second;
            creationTime.wMilliseconds = (ushort)date.Millisecond;
        }

        /// <summary>
        /// One millisecond a kilobyte of data.
        /// </summary>
        public void GetEstimatedRestoreTime(out uint restoreTimeMS)
        {
            long size = 0;
            foreach (string file in DataFiles())
            {
                size += new FileInfo(file).Length;
            }
            restoreTimeMS = (uint)(size / 1024);
        }

        public void GetOSVersion(out string osVersion)
        {
            osVersion = File.ReadAllLines(Path.Combine(data, "RestorePoint.txt"))[0];
        }
    }
}
