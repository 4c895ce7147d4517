/*
 * Reads a Windows Phone XAP package, which is a ZIP archive opened through ZipArchive, and turns
 * its WMAppManifest.xml into application metadata, capability flags and icon and tile images. The
 * two public constructors parse in the same way, one from a file path and one from a stream. Both
 * call LoadResourceString to resolve manifest values of the form "@file,-id" from string resources
 * in a DLL or MUI file inside the package. SaveInfo writes the metadata as Info.xml plus PNG
 * images into a per-product folder under local application data and records the image paths. The
 * Icon and Tile getters first try those saved files and then fall back to built-in default images.
 */
using System;
using System.IO;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Xml.Serialization;
using System.Xml.Linq;
using System.Linq;
using System.Text;
using System.Xml;
using System.Globalization;

namespace XAPPreviewHandler
{
    /// <summary>
    /// XmlSerializer writes only the members not marked XmlIgnore: ProductID as an attribute of the
    /// App root, and Title through Size as child elements.
    /// </summary>
    [Serializable]
    [XmlRoot("App")]
    public class WPApplication
    {
        /// <summary>
        /// Win32 LoadLibraryEx flags that map a module only so its resources can be read, without
        /// running its code; LoadResourceString combines them.
        /// </summary>
        private const uint LOAD_LIBRARY_AS_DATAFILE = 0x00000002;
        private const uint LOAD_LIBRARY_AS_IMAGE_RESOURCE = 0x00000020;

        /// <summary>
        /// Backing fields for the images. Null means no image was decoded from the package or
        /// loaded from disk yet, and in that case the getters try the saved file and then a
        /// default.
        /// </summary>
        private Image icon;
        private Image tile;

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern IntPtr LoadLibraryEx(string lpFileName, IntPtr hFile, uint dwFlags);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool FreeLibrary(IntPtr hModule);

        /// <summary>
        /// Copies string resource uID from the loaded module into lpBuffer, holding at most
        /// nBufferMax characters.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern int LoadString(IntPtr hInstance, uint uID, StringBuilder lpBuffer, int nBufferMax);

        /// <summary>
        /// Leaves every property at an empty, zero or minimum value rather than null; being
        /// private, it is reachable only from inside the class or by reflection.
        /// </summary>
        private WPApplication()
        {
            XapFile = string.Empty;
            ProductID = Guid.Empty;
            Title = string.Empty;
            Publisher = string.Empty;
            Version = string.Empty;
            Description = string.Empty;
            Author = string.Empty;
            Genre = string.Empty;
            RuntimeType = string.Empty;
            Capabilities = ApplicationCapabilities.None;
            Size = 0;
            DataSize = 0;
            InstallDate = DateTime.MinValue;
            IsPurchased = false;
            IconPath = string.Empty;
            TilePath = string.Empty;
        }

        /// <summary>
        /// ZipArchive opens the file read-only and closes it when the using block ends. A missing
        /// ProductID attribute, a badly formed GUID, or a missing Capabilities, IconPath or
        /// Tokens/PrimaryToken element throws out of the constructor. A bad icon or tile only
        /// leaves that image null.
        /// </summary>
        public WPApplication(string xapFile)
        {
            using (ZipArchive xapPackage = new ZipArchive(xapFile))
            {
                using (var stream = xapPackage.GetFileStream("WMAppManifest.xml"))
                {
                    // XElement.Load returns the document's root element, so App is read as a child
                    // of that root, not as the root itself.
                    var element = XElement.Load(stream).Element("App");
                    ProductID = new Guid(element.Attribute("ProductID").Value);
                    // Title, Publisher, Description and Author may be resource references, so they
                    // go through LoadResourceString; Version, Genre and RuntimeType are kept as
                    // written. A missing attribute casts to null and becomes an empty string.
                    Title = WPApplication.LoadResourceString(xapPackage, (string)element.Attribute("Title") ?? string.Empty);
                    Publisher = WPApplication.LoadResourceString(xapPackage, (string)element.Attribute("Publisher") ?? string.Empty);
                    Version = (string)element.Attribute("Version") ?? string.Empty;
                    Description = WPApplication.LoadResourceString(xapPackage, (string)element.Attribute("Description") ?? string.Empty);
                    Author = WPApplication.LoadResourceString(xapPackage, (string)element.Attribute("Author") ?? string.Empty);
                    Genre = (string)element.Attribute("Genre") ?? string.Empty;
                    RuntimeType = (string)element.Attribute("RuntimeType") ?? string.Empty;
                    Capabilities = ApplicationCapabilities.None;
                    // The sum of the uncompressed sizes in the package's local headers, not the
                    // length of the .xap file.
                    Size = xapPackage.GetUncompressedSize();
                    DataSize = 0;
                    XapFile = xapFile;
                    InstallDate = DateTime.MinValue;
                    IsPurchased = false;

                    // Reads every Capability element anywhere under Capabilities; the query runs
                    // lazily, so a missing Name attribute throws inside the foreach.
                    var caps = from c in element.Element("Capabilities").Descendants("Capability") select c.Attribute("Name").Value;
                    foreach (var cap in caps)
                    {
                        // Each known name ORs in its flag, so repeats are harmless and unknown
                        // names are ignored. For example, ID_CAP_NETWORKING plus ID_CAP_CAMERA
                        // gives Networking | Camera.
                        switch (cap)
                        {
                            case "ID_CAP_NETWORKING":
                                Capabilities |= ApplicationCapabilities.Networking;
                                break;
                            case "ID_CAP_IDENTITY_DEVICE":
                                Capabilities |= ApplicationCapabilities.IdentityDevice;
                                break;
                            case "ID_CAP_IDENTITY_USER":
                                Capabilities |= ApplicationCapabilities.IdentityUser;
                                break;
                            case "ID_CAP_LOCATION":
                                Capabilities |= ApplicationCapabilities.Location;
                                break;
                            case "ID_CAP_SENSORS":
                                Capabilities |= ApplicationCapabilities.Sensors;
                                break;
                            case "ID_CAP_CAMERA":
                                Capabilities |= ApplicationCapabilities.Camera;
                                break;
                            case "ID_CAP_MICROPHONE":
                                Capabilities |= ApplicationCapabilities.Microphone;
                                break;
                            case "ID_CAP_MEDIALIB":
                                Capabilities |= ApplicationCapabilities.MediaLibrary;
                                break;
                            case "ID_CAP_GAMERSERVICES":
                                Capabilities |= ApplicationCapabilities.GamerServices;
                                break;
                            case "ID_CAP_PHONEDIALER":
                                Capabilities |= ApplicationCapabilities.PhoneDialer;
                                break;
                            case "ID_CAP_PUSH_NOTIFICATION":
                                Capabilities |= ApplicationCapabilities.PushNotification;
                                break;
                            case "ID_CAP_WEBBROWSERCOMPONENT":
                                Capabilities |= ApplicationCapabilities.WebBrowserComponent;
                                break;
                            case "ID_CAP_RINGTONE_ADD":
                                Capabilities |= ApplicationCapabilities.RingtoneAdd;
                                break;
                            case "ID_CAP_INTEROPSERVICES":
                                Capabilities |= ApplicationCapabilities.InteropServices;
                                break;
                            case "ID_CAP_FILEVIEWER":
                                Capabilities |= ApplicationCapabilities.FileViewer;
                                break;
                            case "ID_CAP_NETWORKING_ADMIN":
                                Capabilities |= ApplicationCapabilities.NetworkingAdmin;
                                break;
                        }
                    }

                    string iconPath = element.Element("IconPath").Value;
                    string tilePath = null;
                    // The tile path is the text of the first BackgroundImageURI child found on any
                    // descendant of PrimaryToken, in document order; if there is none, tilePath
                    // stays null and no tile is loaded.
                    foreach (var template in element.Element("Tokens").Element("PrimaryToken").Descendants())
                    {
                        if (template.Element("BackgroundImageURI") != null)
                        {
                            tilePath = template.Element("BackgroundImageURI").Value;
                            break;
                        }
                    }

                    // Icon.
                    if (!string.IsNullOrEmpty(iconPath))
                    {
                        // A missing entry makes GetFileStream return null, which Image.FromStream
                        // rejects. That failure, or undecodable data, is swallowed and leaves the
                        // icon null, so the getter supplies a fallback.
                        try
                        {
                            // The image is copied into a new Bitmap because an image made by
                            // Image.FromStream depends on its stream, and this block disposes that
                            // stream.
                            using (var icon = xapPackage.GetFileStream(iconPath))
                            using (var image = Image.FromStream(icon))
                            {
                                this.Icon = new Bitmap(image);
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }

                    // Tile
                    if (!string.IsNullOrEmpty(tilePath))
                    {
                        try
                        {
                            using (var tile = xapPackage.GetFileStream(tilePath))
                            using (var image = Image.FromStream(tile))
                            {
                                this.Tile = new Bitmap(image);
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
        }
		
		/// <summary>
		/// Same parsing as the path constructor, but the archive reads the caller's stream and
		/// disposes it when done. XapFile stays empty because there is no path, and the images go
		/// straight into the backing fields, which the setters would also do.
		/// </summary>
		public WPApplication(Stream s)
		{
            using (ZipArchive xapPackage = new ZipArchive(s))
            {
                using (var stream = xapPackage.GetFileStream("WMAppManifest.xml"))
                {
                    var element = XElement.Load(stream).Element("App");
                    ProductID = new Guid(element.Attribute("ProductID").Value);
                    Title = WPApplication.LoadResourceString(xapPackage, (string)element.Attribute("Title") ?? string.Empty);
                    Publisher = WPApplication.LoadResourceString(xapPackage, (string)element.Attribute("Publisher") ?? string.Empty);
                    Version = (string)element.Attribute("Version") ?? string.Empty;
                    Description = WPApplication.LoadResourceString(xapPackage, (string)element.Attribute("Description") ?? string.Empty);
                    Author = WPApplication.LoadResourceString(xapPackage, (string)element.Attribute("Author") ?? string.Empty);
                    Genre = (string)element.Attribute("Genre") ?? string.Empty;
                    RuntimeType = (string)element.Attribute("RuntimeType") ?? string.Empty;
                    Capabilities = ApplicationCapabilities.None;
                    Size = xapPackage.GetUncompressedSize();
                    DataSize = 0;
                    XapFile = string.Empty;
                    InstallDate = DateTime.MinValue;
                    IsPurchased = false;

                    var caps = from c in element.Element("Capabilities").Descendants("Capability") select c.Attribute("Name").Value;
                    foreach (var cap in caps)
                    {
                        switch (cap)
                        {
                            case "ID_CAP_NETWORKING":
                                Capabilities |= ApplicationCapabilities.Networking;
                                break;
                            case "ID_CAP_IDENTITY_DEVICE":
                                Capabilities |= ApplicationCapabilities.IdentityDevice;
                                break;
                            case "ID_CAP_IDENTITY_USER":
                                Capabilities |= ApplicationCapabilities.IdentityUser;
                                break;
                            case "ID_CAP_LOCATION":
                                Capabilities |= ApplicationCapabilities.Location;
                                break;
                            case "ID_CAP_SENSORS":
                                Capabilities |= ApplicationCapabilities.Sensors;
                                break;
                            case "ID_CAP_CAMERA":
                                Capabilities |= ApplicationCapabilities.Camera;
                                break;
                            case "ID_CAP_MICROPHONE":
                                Capabilities |= ApplicationCapabilities.Microphone;
                                break;
                            case "ID_CAP_MEDIALIB":
                                Capabilities |= ApplicationCapabilities.MediaLibrary;
                                break;
                            case "ID_CAP_GAMERSERVICES":
                                Capabilities |= ApplicationCapabilities.GamerServices;
                                break;
                            case "ID_CAP_PHONEDIALER":
                                Capabilities |= ApplicationCapabilities.PhoneDialer;
                                break;
                            case "ID_CAP_PUSH_NOTIFICATION":
                                Capabilities |= ApplicationCapabilities.PushNotification;
                                break;
                            case "ID_CAP_WEBBROWSERCOMPONENT":
                                Capabilities |= ApplicationCapabilities.WebBrowserComponent;
                                break;
                            case "ID_CAP_RINGTONE_ADD":
                                Capabilities |= ApplicationCapabilities.RingtoneAdd;
                                break;
                            case "ID_CAP_INTEROPSERVICES":
                                Capabilities |= ApplicationCapabilities.InteropServices;
                                break;
                            case "ID_CAP_FILEVIEWER":
                                Capabilities |= ApplicationCapabilities.FileViewer;
                                break;
                            case "ID_CAP_NETWORKING_ADMIN":
                                Capabilities |= ApplicationCapabilities.NetworkingAdmin;
                                break;
                        }
                    }

                    string iconPath = element.Element("IconPath").Value;
                    string tilePath = null;
                    foreach (var template in element.Element("Tokens").Element("PrimaryToken").Descendants())
                    {
                        if (template.Element("BackgroundImageURI") != null)
                        {
                            tilePath = template.Element("BackgroundImageURI").Value;
                            break;
                        }
                    }

                    // Icon.
                    if (!string.IsNullOrEmpty(iconPath))
                    {
                        try
                        {
                            using (var iconStream = xapPackage.GetFileStream(iconPath))
                            using (var image = Image.FromStream(iconStream))
                            {
                                icon = new Bitmap(image);
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }

                    // Tile
                    if (!string.IsNullOrEmpty(tilePath))
                    {
                        try
                        {
                            using (var tileStream = xapPackage.GetFileStream(tilePath))
                            using (var image = Image.FromStream(tileStream))
                            {
                                tile = new Bitmap(image);
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
        }

        [XmlAttribute("ProductID")]
		public Guid ProductID
		{
			get;
			set;
		}
		
		[XmlElement("Title")]
		public string Title
		{
			get;
			set;
		}
		
		[XmlElement("Publisher")]
		public string Publisher
		{
			get;
			set;
		}
		
		[XmlElement("Version")]
		public string Version
		{
			get;
			set;
		}
		
		[XmlElement("Description")]
		public string Description
		{
			get;
			set;
		}
		
		[XmlElement("Author")]
		public string Author
		{
			get;
			set;
		}
		
		[XmlElement("Genre")]
		public string Genre
		{
			get;
			set;
		}
		
		[XmlElement("RuntimeType")]
		public string RuntimeType
		{
			get;
			set;
		}
		
		[XmlElement("Capabilities")]
		public ApplicationCapabilities Capabilities
		{
			get;
			set;
		}
		
		[XmlElement("Size")]
		public long Size
		{
			get;
			set;
		}
		
		/// <summary>
		/// DataSize and every member after it are XmlIgnore, so none of them appear in Info.xml.
		/// </summary>
		[XmlIgnore]
		public long DataSize
		{
			get;
			set;
		}
		
		[XmlIgnore]
		public string XapFile
		{
			get;
			set;
		}
		
		[XmlIgnore]
		public DateTime InstallDate
		{
			get;
			set;
		}
		
		[XmlIgnore]
		public bool IsPurchased
		{
			get;
			set;
		}
		
		[XmlIgnore]
        public Image Icon
		{
			// Loads lazily. When nothing is cached and IconPath names an existing file, as
			// SaveInfo sets it, the file is decoded once and kept. Otherwise the ApplicationIcon
			// resource is returned without being cached, so the field stays null.
			get
			{
                if (icon == null && !string.IsNullOrEmpty(IconPath) && File.Exists(IconPath))
                {
                    // Copied into a Bitmap so the file handle is released while the cached image
                    // stays usable.
                    using (var stream = new FileStream(IconPath, FileMode.Open, FileAccess.Read))
                    using (var image = Image.FromStream(stream))
                    {
                        icon = new Bitmap(image);
                    }
                }
                return icon ?? Properties.Resources.ApplicationIcon;
			}
			set
			{
				icon = value;
			}
		}
		
		[XmlIgnore]
		public string IconPath
		{
			get;
			set;
		}
		
		[XmlIgnore]
        public Image Tile
		{
			// Same lazy load and fallback as Icon, using TilePath and the ApplicationTile
			// resource.
			get
			{
                if (tile == null && !string.IsNullOrEmpty(TilePath) && File.Exists(TilePath))
                {
                    using (var stream = new FileStream(TilePath, FileMode.Open, FileAccess.Read))
                    using (var image = Image.FromStream(stream))
                    {
                        tile = new Bitmap(image);
                    }
                }
                return tile ?? Properties.Resources.ApplicationTile;
			}
			set
			{
				tile = value;
			}
		}
		
		[XmlIgnore]
		public string TilePath
		{
			get;
			set;
		}
		
		private static string AppDataPath
		{
			get
			{
                // Created on first use under the user's local application data. It ends with a
                // separator, so callers append names directly.
                string appDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Windows Phone Device Manager" + Path.DirectorySeparatorChar);
                if (!Directory.Exists(appDataPath))
				{
					Directory.CreateDirectory(appDataPath);
				}
				return appDataPath;
			}
		}
		
		private static string TempPath
		{
			get
			{
                // Holds resource files extracted during string lookup under AppData\LocalLow\Temp
                // in the user profile; like AppDataPath, it ends with a separator and is created
                // when missing.
                string tempPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), @"AppData\LocalLow\Temp\Windows Phone Device Manager" + Path.DirectorySeparatorChar);
                if (!Directory.Exists(tempPath))
				{
					Directory.CreateDirectory(tempPath);
				}
				return tempPath;
			}
		}
		
		/// <summary>
		/// Writes the metadata to Applications\&lt;ProductID&gt;\Info.xml under AppDataPath,
		/// replacing any earlier file. It then saves any decoded icon and tile there as Icon.png
		/// and Tile.png and points IconPath and TilePath at them. Folder creation can throw to the
		/// caller, but failures while writing are swallowed, and steps already done are kept.
		/// </summary>
		public void SaveInfo()
		{
			// Save file to disk
			string path = string.Format("{0}{1}{2}{3}", WPApplication.AppDataPath, "Applications", Path.DirectorySeparatorChar, this.ProductID.ToString("D"));
			// ProductID is formatted as "D", the hyphenated 36-character form, so each product
			// gets one folder and a later save of the same product overwrites its files.
			if (!Directory.Exists(path))
			{
				Directory.CreateDirectory(path);
			}
			
			try
			{
				using (FileStream fs = new FileStream(path + Path.DirectorySeparatorChar + "Info.xml", FileMode.Create, FileAccess.Write))
				{
					XmlSerializer serializer = new XmlSerializer(typeof(WPApplication));
					serializer.Serialize(fs, this);
				}

				// The fields are used rather than the properties, so default resource images are
				// never written to disk. IconPath and TilePath are XmlIgnore, so setting them
				// after serialization leaves Info.xml unchanged.
				if (icon != null)
				{
					IconPath = path + Path.DirectorySeparatorChar + "Icon.png";
                    icon.Save(IconPath, System.Drawing.Imaging.ImageFormat.Png);
				}

				if (tile != null)
				{
					TilePath = path + Path.DirectorySeparatorChar + "Tile.png";
                    tile.Save(TilePath, System.Drawing.Imaging.ImageFormat.Png);
				}
			}
			catch (Exception)
			{
			}
		}

        private static string LoadResourceString(ZipArchive xapPackage, string s)
        {
            if (s.StartsWith("@") && s.Contains(','))
            {
                string tempFile = null;
                try
                {
                    // Resolve resource string
                    var resource = s.Substring(1, s.IndexOf(',') - 1);
                    // For "@AppResLib.dll,-100" the resource is AppResLib.dll and the id is 100,
                    // the text after the last '-'. A value with no '-' parses the whole string,
                    // throws, and so yields an empty string.
                    uint resID = uint.Parse(s.Substring(s.LastIndexOf('-') + 1));
                    // The culture's LCID is formatted as four hex digits, so for en-US (1033) the
                    // candidate is AppResLib.dll.0409.mui.
                    if (xapPackage.Contains(string.Format("{0}.{1:X4}.mui", resource, System.Globalization.CultureInfo.CurrentCulture.LCID)))
                    {
                        resource = string.Format("{0}.{1:X4}.mui", resource, System.Globalization.CultureInfo.CurrentCulture.LCID);
                    }
                    else if (xapPackage.Contains(string.Format("{0}.0409.mui", resource, System.Globalization.CultureInfo.CurrentCulture.LCID)))
                    {
                        resource = string.Format("{0}.0409.mui", resource, System.Globalization.CultureInfo.CurrentCulture.LCID);
                    }
                    else if (!xapPackage.Contains(resource))
                    {
                        return string.Empty;                       
                    }
                    // The entry is extracted because LoadLibraryEx needs a file on disk; the
                    // finally block deletes it whatever the outcome.
                    tempFile = WPApplication.TempPath + Path.GetFileName(resource);
                    if (xapPackage.Extract(resource, tempFile))
                    {
                        // The module is freed before the text is returned, because LoadString has
                        // already copied the text into sb.
                        IntPtr libraryPtr = LoadLibraryEx(tempFile, IntPtr.Zero, LOAD_LIBRARY_AS_DATAFILE | LOAD_LIBRARY_AS_IMAGE_RESOURCE);
                        if (libraryPtr != IntPtr.Zero)
                        {
                            var sb = new StringBuilder(256);
                            LoadString(libraryPtr, resID, sb, sb.Capacity + 1);
                            FreeLibrary(libraryPtr);
                            return sb.ToString();
                        }
                    }
                    return string.Empty;
                }
                catch (Exception)
                {
                    return string.Empty;
                }
                finally
                {
                    if (tempFile != null && File.Exists(tempFile))
                    {
                        File.Delete(tempFile);
                    }
                }
            }
            return s;
        }
    }
}
