/*
 * Fills a WPF preview panel with details of a phone application package. ShowAppInfo takes a
 * WPApplication and turns its tile image into a PNG stream for a BitmapImage. It then sets each
 * caption label from localized resources, next to the label holding the matching application
 * value. Private helpers turn the byte size into a KB, MB or GB string, map genre and runtime type
 * to a localized kind, and build a bulleted capability list. The constructor's InitializeComponent
 * call must come first, because it creates the named labels from the XAML that ShowAppInfo writes
 * to.
 */
using System;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using XAPPreviewHandler.Properties;

namespace XAPPreviewHandler {
    /// <summary>
    /// Interaction logic for PreviewControl.xaml
    /// </summary>
    public partial class PreviewControl {
        public PreviewControl() {
            InitializeComponent();
        }

        /// <summary>
        /// Shows the applicatoin info onscreen.
        /// </summary>
        /// <param name="application"></param>
        public void ShowAppInfo(WPApplication application) {
            // BitmapImage properties only take effect when set between BeginInit and EndInit.
            // PreservePixelFormat keeps the PNG's own pixel format instead of letting WPF convert
            // it.
            var bitmapIcon = new BitmapImage();
            bitmapIcon.BeginInit();
            bitmapIcon.StreamSource = GetImageStream(application.Tile);
            bitmapIcon.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
            bitmapIcon.EndInit();

            ApplicationIcon.Source = bitmapIcon;
            ApplicationTitle.Content = application.Title;
            // Captions come from resources so the labels follow the current UI language, while the
            // values beside them come from the package unchanged.
            Publisher.Content = Properties.Resources.Publisher;
            ApplicationPublisher.Content = application.Publisher;
            Version.Content = Properties.Resources.Version;
            ApplicationVersion.Content = application.Version;
            Size.Content = Properties.Resources.Size;
            ApplicationSize.Content = GetSize(application.Size);
            Description.Content = Properties.Resources.Description;
            ApplicationDescription.Content = application.Description;
            Developer.Content = Properties.Resources.Developer;
            ApplicationDeveloper.Content = application.Author;
            Genre.Content = Properties.Resources.Genre;
            // Genre and capabilities are derived rather than copied, so an unknown genre or an
            // empty capability set leaves these labels blank.
            ApplicationGenre.Content = GetApplicationGenre(application);
            ApplicationInfo.Content = GetApplicationCapabilities(application);
        }

        #region Auxiliar methods

        /// <summary>
        /// Gets the image to a memory stream.
        /// </summary>
        /// <param name="image"></param>
        /// <returns></returns>
        public static MemoryStream GetImageStream(System.Drawing.Image image) {
            // The returned stream is owned by the caller and is not disposed here.
            var memoryStream = new MemoryStream();
            image.Save(memoryStream, System.Drawing.Imaging.ImageFormat.Png);
            // Save leaves the position at the end of the written data, so it is rewound; otherwise
            // a reader such as BitmapImage would start at the end and find no bytes.
            memoryStream.Position = 0;
            return memoryStream;
        }

        /// <summary>
        /// Gets the application size as a human readable string.
        /// </summary>
        /// <param name="size"></param>
        /// <returns></returns>
        private static string GetSize(long size) {
            // Thresholds are 1024-based: below 1,048,576 bytes the value is shown in KB, below
            // 1,073,741,824 in MB, else GB. For example, 1,536 bytes gives 1.50 KB and 5,242,880
            // bytes gives 5.00 MB. A value of 0 gives 0.00 KB.
            if (size < 1048576) {
                return string.Format("{0:0.00} {1}", Math.Round(size / 1024.0, 2), Properties.Resources.KiloBytes);
            }
            if (size < 1073741824) {
                return string.Format("{0:0.00} {1}", Math.Round(size / 1048576.0, 2), Properties.Resources.MegaBytes);
            }
            return string.Format("{0:0.00} {1}", Math.Round(size / 1073741824.0, 2), Properties.Resources.GigaBytes);
        }

        /// <summary>
        /// Gets the application genre.
        /// </summary>
        /// <param name="application"></param>
        /// <returns></returns>
        private static string GetApplicationGenre(WPApplication application) {
            // ToLower makes the genre match case-insensitive, but the RuntimeType comparisons
            // below are exact and case-sensitive.
            switch (application.Genre.ToLower()) {
                case "apps.normal":
                    // A normal app whose runtime type is exactly "Silverlight" is a Silverlight
                    // application; any other runtime type counts as native.
                    return application.RuntimeType == "Silverlight" ? Properties.Resources.SilverlightApplication : Properties.Resources.NativeApplication;
                case "apps.games":
                    // A game whose runtime type is exactly "XNA" is an XNA game; any other runtime
                    // type counts as a Silverlight game.
                    return application.RuntimeType == "XNA" ? Properties.Resources.XNAGame : Properties.Resources.SilverlightGame;
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Gets the application capabilities.
        /// </summary>
        /// <param name="application"></param>
        /// <returns></returns>
        private static string GetApplicationCapabilities(WPApplication application) {
            // With no flags set, the result is empty, so not even the heading line appears.
            if (application.Capabilities == ApplicationCapabilities.None) {
                return string.Empty;
            }
            var output = new StringBuilder();
            output.AppendLine(Properties.Resources.ThisAppMakesUseOfYourPhone);
            // Each flag is tested on its own, so several bullets can appear. Their order is fixed
            // by these checks, not by the flag values. For example, Networking|Camera (0x21) gives
            // the heading, then a data connection bullet, then a camera bullet.
            if ((application.Capabilities & ApplicationCapabilities.Location) != ApplicationCapabilities.None) {
                output.AppendLine("• " + Properties.Resources.LocationServices);
            }
            if ((application.Capabilities & ApplicationCapabilities.Networking) != ApplicationCapabilities.None) {
                output.AppendLine("• " + Properties.Resources.DataConnection);
            }
            if ((application.Capabilities & ApplicationCapabilities.PhoneDialer) != ApplicationCapabilities.None) {
                output.AppendLine("• " + Properties.Resources.PhoneCalls);
            }
            if ((application.Capabilities & ApplicationCapabilities.Sensors) != ApplicationCapabilities.None) {
                output.AppendLine("• " + Properties.Resources.Sensors);
            }
            if ((application.Capabilities & ApplicationCapabilities.Camera) != ApplicationCapabilities.None) {
                output.AppendLine("• " + Properties.Resources.Camera);
            }
            if ((application.Capabilities & ApplicationCapabilities.Microphone) != ApplicationCapabilities.None) {
                output.AppendLine("• " + Properties.Resources.Microphone);
            }
            if ((application.Capabilities & ApplicationCapabilities.MediaLibrary) != ApplicationCapabilities.None) {
                output.AppendLine("• " + Properties.Resources.MediaLibrary);
            }
            if ((application.Capabilities & ApplicationCapabilities.PushNotification) != ApplicationCapabilities.None) {
                output.AppendLine("• " + Properties.Resources.PushNotifications);
            }
            if ((application.Capabilities & ApplicationCapabilities.WebBrowserComponent) != ApplicationCapabilities.None) {
                output.AppendLine("• " + Properties.Resources.WebBrowser);
            }
            if ((application.Capabilities & ApplicationCapabilities.GamerServices) != ApplicationCapabilities.None) {
                output.AppendLine("• " + Properties.Resources.XboxLive);
            }
            if ((application.Capabilities & ApplicationCapabilities.IdentityUser) != ApplicationCapabilities.None) {
                output.AppendLine("• " + Properties.Resources.OwnerIdentity);
            }
            if ((application.Capabilities & ApplicationCapabilities.IdentityDevice) != ApplicationCapabilities.None) {
                output.AppendLine("• " + Properties.Resources.PhoneIdentity);
            }
            if ((application.Capabilities & ApplicationCapabilities.RingtoneAdd) != ApplicationCapabilities.None) {
                output.AppendLine("• " + Properties.Resources.RingtoneAdd);
            }
            if ((application.Capabilities & ApplicationCapabilities.InteropServices) != ApplicationCapabilities.None) {
                output.AppendLine("• " + Properties.Resources.InteropServices);
            }
            if ((application.Capabilities & ApplicationCapabilities.NetworkingAdmin) != ApplicationCapabilities.None) {
                output.AppendLine("• " + Properties.Resources.NetworkingAdmin);
            }
            return output.ToString();
        }

        #endregion
    }
}
