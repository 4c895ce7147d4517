using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.IO;
using Microsoft.WindowsAPICodePack.Shell;
using Microsoft.WindowsAPICodePack.ShellExtensions;

namespace XAPPreviewHandler
{
    /// <summary>
    /// The class is exposed to COM under this fixed class GUID, and the PreviewHandler attribute
    /// ties it to the .xap extension; changing either GUID or the extension changes how the shell
    /// finds the handler.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    [System.Runtime.InteropServices.Guid("54FBCED6-1086-4966-B1AF-1091BC939C80")]
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
    [ProgId("WindowsPhone.XAPPreviewHandler")]
    [PreviewHandler("Windows Phone Application Preview Handler", ".xap", "{E3590D54-0CC7-4369-965E-B2F169CBCCCE}")]
    public class XAPPreviewHandler : WpfPreviewHandler, IPreviewFromStream, IPreviewFromFile, IPreviewFromShellObject
    {
        /// <summary>
        /// One control instance is created per handler and reused for every later Load call.
        /// </summary>
        public XAPPreviewHandler()
        {
            // Each Load overload casts Control to PreviewControl, so Control must be assigned a
            // PreviewControl before any Load call arrives.
            Control = new PreviewControl();
        }

        /// <summary>
        /// Stream-based load: the package is read from the stream handed over by the shell, with no
        /// file path involved.
        /// </summary>
        public void Load(Stream stream)
        {
            // Construction of the application and display happen inside one try, so a package that
            // fails to parse never reaches ShowAppInfo.
            try
            {
                ((PreviewControl)Control).ShowAppInfo(new WPApplication(stream));
            }
            catch (Exception)
            {
                // Every failure in reading the package, whatever its type, ends here; the dialog
                // is shown and the method returns normally, so the shell host never sees the
                // exception.
                System.Windows.MessageBox.Show(Properties.Resources.UnexpectedError, Properties.Resources.WindowsPhoneDeviceManager,
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// File-based load: only the full path is passed on, and the package is opened from disk by
        /// that path.
        /// </summary>
        public void Load(FileInfo info)
        {
            try
            {
                ((PreviewControl)Control).ShowAppInfo(new WPApplication(info.FullName));
            }
            catch (Exception)
            {
                System.Windows.MessageBox.Show(Properties.Resources.UnexpectedError, Properties.Resources.WindowsPhoneDeviceManager,
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Shell-object load: the parsing name is used as the path, so it is expected to resolve to
        /// a file that can be opened by path.
        /// </summary>
        public void Load(ShellObject shellObject)
        {
            try
            {
                ((PreviewControl)Control).ShowAppInfo(new WPApplication(shellObject.ParsingName));
            }
            catch (Exception)
            {
                System.Windows.MessageBox.Show(Properties.Resources.UnexpectedError, Properties.Resources.WindowsPhoneDeviceManager,
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }
    }

    /// <summary>
    /// List of all Windows Phone application capabilities.
    /// </summary>
    [Flags]
    public enum ApplicationCapabilities : uint
    {
        /// <summary>
        /// No capabilities.
        /// </summary>
        None = 0,

        /// <summary>
        /// Access to networks.
        ///
        /// ID_CAP_NETWORKING
        /// </summary>
        Networking = 1,

        /// <summary>
        /// Access to phone unique device identification.
        ///
        /// ID_CAP_IDENTITY_DEVICE
        /// </summary>
        IdentityDevice = 2,

        /// <summary>
        /// Access to user's phone number.
        ///
        /// ID_CAP_IDENTITY_USER
        /// </summary>
        IdentityUser = 4,

        /// <summary>
        /// Access to Location Services (GPS/Cell Triangulation).
        ///
        /// ID_CAP_LOCATION
        /// </summary>
        Location = 8,

        /// <summary>
        /// Access to movement sensors.
        ///
        /// ID_CAP_SENSORS
        /// </summary>
        Sensors = 16,

        /// <summary>
        /// Access to phone camera.
        ///
        /// ID_CAP_ISV_CAMERA
        /// </summary>
        Camera = 32,

        /// <summary>
        /// Access to phone microphone.
        ///
        /// ID_CAP_MICROPHONE
        /// </summary>
        Microphone = 64,

        /// <summary>
        /// Access to media library. Includes functionality of ID_CAP_REMOVABLE_STORAGE to read/write access to shared storage.
        ///
        /// ID_CAP_MEDIALIB
        /// </summary>
        MediaLibrary = 128,

        /// <summary>
        /// Xbox gaming services as well as the Xbox logo on the application tile.
        ///
        /// ID_CAP_GAMERSERVICES
        /// </summary>
        GamerServices = 256,

        /// <summary>
        /// Access to Phone Dialer APIs.
        ///
        /// ID_CAP_VOIP
        /// </summary>
        PhoneDialer = 512,

        /// <summary>
        /// Enable access to the push notification APIs.
        ///
        /// ID_CAP_PUSH_NOTIFICATION
        /// </summary>
        PushNotification = 1024,

        /// <summary>
        /// Enable access to Web Browser Control APIs.
        ///
        /// ID_CAP_WEBBROWSERCOMPONENT
        /// </summary>
        WebBrowserComponent = 2048,

        /// <summary>
        /// Enable ability to save ringtones to phone.
        ///
        /// ID_CAP_RINGTONE_ADD
        /// </summary>
        RingtoneAdd = 4096,

        /// <summary>
        /// Enables loading managed code dlls in phone.
        ///
        /// ID_CAP_INTEROP_SERVICES
        /// </summary>
        InteropServices = 8192,

        /// <summary>
        /// Enables apps to view file types.
        ///
        /// ID_CAP_FILE_VIEWER
        /// </summary>
        FileViewer = 16384,

        /// <summary>
        /// Enable app to read/write data to the network.
        ///
        /// ID_CAP_NETWORKING_ADMIN
        /// </summary>
        NetworkingAdmin = 32768
    }
}
