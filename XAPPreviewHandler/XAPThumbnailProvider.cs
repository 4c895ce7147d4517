/*
 * Shell thumbnail provider for .xap files that builds each thumbnail from the package's own images
 * through WPApplication. Each of the three entry points, for a stream, a file and a shell object,
 * parses the package, stores its info with SaveInfo, and returns the tile when the requested size
 * exceeds 62 pixels or the icon otherwise. Any failure, such as a missing or unreadable manifest,
 * falls back to the built-in default tile or icon.
 */
using System;
using System.IO;
using System.Drawing;
using System.Runtime.InteropServices;
using Microsoft.WindowsAPICodePack.ShellExtensions;
using Microsoft.WindowsAPICodePack.Shell;

namespace XAPPreviewHandler
{
    [ProgId("WindowsPhone.XAPThumbnailProvider")]
    [Guid("4180CD3B-4E73-40C7-8A22-92202837D23E")]
    [ThumbnailProvider("XAP Thumbnail Provider", ".xap", ThumbnailAdornment = ThumbnailAdornment.DropShadow, TypeOverlay = @"%SystemRoot%\WPDeviceManager\WPDeviceManagerRes.dll@,-1")]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    public class XAPThumbnailProvider : ThumbnailProvider, IThumbnailFromStream, IThumbnailFromFile, IThumbnailFromShellObject
    {
        /// <summary>
        /// The shell's stream goes to WPApplication, whose archive disposes it. The new Bitmap
        /// gives the caller its own copy; for example, a 96-pixel request yields the tile and a
        /// 48-pixel request the icon.
        /// </summary>
        public Bitmap ConstructBitmap(Stream stream, int sideSize)
        {
            try
            {
                WPApplication wpa = new WPApplication(stream);
                wpa.SaveInfo();

                return new Bitmap((sideSize > 62) ? wpa.Tile : wpa.Icon);
            }
            catch (Exception)
            {
                return new Bitmap((sideSize > 62) ? Properties.Resources.ApplicationTile : Properties.Resources.ApplicationIcon);
            }
        }

        public Bitmap ConstructBitmap(FileInfo info, int sideSize)
        {
            try
            {
                WPApplication wpa = new WPApplication(info.FullName);
                wpa.SaveInfo();

                return new Bitmap((sideSize > 62) ? wpa.Tile : wpa.Icon);
            }
            catch (Exception)
            {
                return new Bitmap((sideSize > 62) ? Properties.Resources.ApplicationTile : Properties.Resources.ApplicationIcon);
            }
        }

        /// <summary>
        /// ParsingName is opened as a file path, so a shell item that is not a file fails and gets
        /// the default image.
        /// </summary>
        public Bitmap ConstructBitmap(ShellObject shellObject, int sideSize)
        {
            try
            {
                WPApplication wpa = new WPApplication(shellObject.ParsingName);
                wpa.SaveInfo();

                return new Bitmap((sideSize > 62) ? wpa.Tile : wpa.Icon);
            }
            catch (Exception)
            {
                return new Bitmap((sideSize > 62) ? Properties.Resources.ApplicationTile : Properties.Resources.ApplicationIcon);
            }
        }
    }
}
