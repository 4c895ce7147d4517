/*
 * Supplies update metadata to the device library, which reads every field through the Get methods
 * with out parameters, while this program's code fills the same fields through the properties and
 * constructors. The default constructor sets placeholder text, empty strings, zero size and a
 * fresh random GUID, and the other constructors start from it. The two-argument constructor also
 * sizes the package, from the file system for a local path or from the response length for
 * anything else. FirmwareUpdateType and the library's EFirmwareUpdateType are converted by plain
 * numeric casts in both directions.
 */
using System;
using System.IO;
using System.Net;

using ZuneWmduLib;

namespace WPDeviceUpdater
{
    public class FirmwareMetadata : IWmduUpdateMetadata, IFirmwareMetadata
    {
        private string description;
        private string eula;
        private uint fileSize;
        private string moreInfoURL;
        private string supportURL;
        private string name;
        private uint updateEstimatedTimeMS;
        private Guid updateID;
        private EFirmwareUpdateType updateType;
        private string url;
        private string version;

        public FirmwareMetadata()
        {
            description = "UNKNOWN UPDATE";
            eula = string.Empty;
            fileSize = 0;
            moreInfoURL = string.Empty;
            supportURL = string.Empty;
            name = "UNKNOWN UPDATE";
            updateEstimatedTimeMS = 0;
            // Each instance gets its own ID unless UpdateID is assigned later.
            updateID = Guid.NewGuid();
            // Numeric cast: IU (3) is stored as library value 3.
            updateType = (EFirmwareUpdateType)FirmwareUpdateType.IU;
            url = string.Empty;
            version = string.Empty;
        }

        public FirmwareMetadata(string url, string name, FirmwareUpdateType type, long size)
            : this()
        {
            Name = name;
            Description = name;
            URL = url;
            Version = "7.0.0.0";
            this.UpdateType = type;
            FileSize = size;
        }

        public FirmwareMetadata(string url, FirmwareUpdateType updateType)
            : this()
        {
            Name = url;
            Description = url;
            URL = url;
            this.UpdateType = updateType;
            Version = "7.0.0.0";

            // A path to an existing file wins: name and description become its full path, the size
            // is the file length, and no network request is made.
            if (File.Exists(url))
            {
                FileInfo fileInfo = new FileInfo(url);
                Name = fileInfo.FullName;
                Description = fileInfo.FullName;
                FileSize = fileInfo.Length;
                return;
            }

            // Otherwise the argument is treated as a URI; Create throws for malformed or
            // unsupported ones and nothing here catches it, so the constructor itself fails.
            WebRequest request = WebRequest.Create(url);
            if (request != null)
            {
                if (request is HttpWebRequest)
                {
                    // HTTP requests send the current user's default credentials.
                    request.UseDefaultCredentials = true;
                }

                // Only the response headers are used; the body is never read, and the response is
                // closed in finally.
                WebResponse response = request.GetResponse();
                if (response != null)
                {
                    try
                    {
                        // ContentLength is -1 when the server gives no length, which Math.Max
                        // turns into a size of 0.
                        FileSize = Math.Max(response.ContentLength, 0);
                    }
                    finally
                    {
                        response.Close();
                    }
                }
            }
        }

        /// <summary>
        /// The interface getters hand out the fields unchanged; the fixed results of 1 below put
        /// every update in group 1, order 1, revision 1, with the URL and published flags set.
        /// </summary>
        public void GetDescription(out string pbstrDescription)
        {
            pbstrDescription = description;
        }

        public void GetDownloadUrl(out string pbstrDownloadUrl)
        {
            pbstrDownloadUrl = url;
        }

        public void GetEULA(out string pbstrEULA)
        {
            pbstrEULA = eula;
        }

        public void GetFileSize(out uint size)
        {
            size = fileSize;
        }

        public void GetInstallGroup(out uint pVal)
        {
            pVal = 1;
        }

        public void GetMoreInfoURL(out string pbstrMoreInfoURL)
        {
            pbstrMoreInfoURL = moreInfoURL;
        }

        public void GetName(out string pbstrName)
        {
            pbstrName = name;
        }

        public void GetOrderInGroup(out uint pVal)
        {
            pVal = 1;
        }

        public void GetRevisionNumber(out uint pVal)
        {
            pVal = 1;
        }

        public void GetSupportURL(out string pbstrSupportURL)
        {
            pbstrSupportURL = supportURL;
        }

        public void GetUpdateEstimatedTime(out uint pdwUpdateEstimatedTimeMS)
        {
            pdwUpdateEstimatedTimeMS = updateEstimatedTimeMS;
        }

        public void GetUpdateID(out Guid pVal)
        {
            pVal = updateID;
        }

        public void GetUpdateType(out EFirmwareUpdateType peUpdateType)
        {
            peUpdateType = updateType;
        }

        public void GetVersion(out string pbstrNewVersion)
        {
            pbstrNewVersion = version;
        }

        public void HasURL(out int pVal)
        {
            pVal = 1;
        }

        public void IsMsPublished(out int pVal)
        {
            pVal = 1;
        }

        public string Description
        {
            get { return description; }
            set { description = value; }
        }

        public string EULA
        {
            get { return eula; }
            set { eula = value; }
        }

        /// <summary>
        /// Kept as uint because GetFileSize reports a uint; the long is cast on assignment.
        /// </summary>
        public long FileSize
        {
            get { return fileSize; }
            set { fileSize = (uint)value; }
        }

        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        public Guid UpdateID
        {
            get { return updateID; }
            set { updateID = value; }
        }

        /// <summary>
        /// Casts to and from the library enum by number, so FFU (4) becomes library value 4.
        /// </summary>
        public FirmwareUpdateType UpdateType
        {
            get { return (FirmwareUpdateType)updateType; }
            set { updateType = (EFirmwareUpdateType)value; }
        }

        public string URL
        {
            get { return url; }
            set { url = value; }
        }

        public string Version
        {
            get { return version; }
            set { version = value; }
        }
    }
}
