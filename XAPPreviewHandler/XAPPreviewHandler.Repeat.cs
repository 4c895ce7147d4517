/*
 * Registers a COM-visible Explorer preview handler for .xap files on top of WpfPreviewHandler, and
 * defines the capability flags the preview reads. The constructor installs a PreviewControl as the
 * hosted control. Each Load overload builds a WPApplication from its input (a stream, a file or a
 * shell object) and passes it to ShowAppInfo. If anything throws, it shows an error message box
 * instead.
 */
using System.Runtime.InteropServices;
using Microsoft.WindowsAPICodePack.ShellExtensions;
using System;
using System.IO;
using System.Windows;
using Microsoft.WindowsAPICodePack.Shell;
using XAPPreviewHandler.Properties;
#pragma warning disable 1591

namespace XAPPreviewHandler {
    /// <summary>
    /// Application capabilities flags enum.
    /// </summary>
    [Flags]
    public enum ApplicationCapabilities : uint {
        /// <summary>
        /// Each capability is a distinct bit, so values combine with | and are tested with &amp;
        /// against None; None means no capability is set.
        /// </summary>
        None = 0,
        Networking = 0x00000001,
        IdentityDevice = 0x00000002,
        IdentityUser = 0x00000004,
        Location = 0x00000008,
        Sensors = 0x00000010,
        Camera = 0x00000020,
        Microphone = 0x00000040,
        MediaLibrary = 0x00000080,
        GamerServices = 0x00000100,
        PhoneDialer = 0x00000200,
        PushNotification = 0x00000400,
        WebBrowserComponent = 0x00000800,
        RingtoneAdd = 0x00001000,
        InteropServices = 0x00002000,
        FileViewer = 0x00004000,
        NetworkingAdmin = 0x00008000,
    }

    /// <summary>
    /// Class to hande the previewing of the XAP files.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    [Guid("54FBCED6-1086-4966-B1AF-1091BC939C80")]
    [ProgId("WindowsPhone.XAPPreviewHandler")]
    [PreviewHandler("Windows Phone Application Preview Handler", ".xap", "{E3590D54-0CC7-4369-965E-B2F169CBCCCE}")]
    public class XAPPreviewHandler : WpfPreviewHandler, IPreviewFromStream, IPreviewFromFile, IPreviewFromShellObject {
        /// <summary>
        /// Initializes a new instance of the class.
        /// </summary>
        public XAPPreviewHandler() {
            // The Load methods cast Control to PreviewControl, so it must stay that type.
            Control = new PreviewControl();
        }

        /// <summary>
        /// Loads the file stream.
        /// </summary>
        /// <param name="stream"></param>
        public void Load(Stream stream) {
            // Any exception from parsing the package or filling the panel is caught here and
            // reported in a message box, so it does not propagate out of Load.
            try {
                ((PreviewControl)Control).ShowAppInfo(new WPApplication(stream));
            } catch (Exception) {
                MessageBox.Show(Resources.UnexpectedError, Resources.WindowsPhoneDeviceManager, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Loads the file info.
        /// </summary>
        /// <param name="info"></param>
        public void Load(FileInfo info) {
            // Unlike the stream overload, this one passes the file's full path, so WPApplication
            // reads from disk itself.
            try {
                ((PreviewControl)Control).ShowAppInfo(new WPApplication(info.FullName));
            } catch (Exception) {
                MessageBox.Show(Resources.UnexpectedError, Resources.WindowsPhoneDeviceManager, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Loads the shell object.
        /// </summary>
        /// <param name="shellObject"></param>
        public void Load(ShellObject shellObject) {
            // The shell object's ParsingName is passed on as the package location.
            try {
                ((PreviewControl)Control).ShowAppInfo(new WPApplication(shellObject.ParsingName));
            } catch (Exception) {
                MessageBox.Show(Resources.UnexpectedError, Resources.WindowsPhoneDeviceManager, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

    }
}
