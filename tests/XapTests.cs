/*
 * Tests that build XAP packages with XapBuilder in a temporary folder and check two readers.
 * XAPThumbnailProvider must return the tile or the icon depending on the requested size, and write
 * Info.xml, Icon.png and Tile.png into the device manager folder for the product ID. On input that
 * cannot be read, it returns transparent placeholders. WPApplication must give the same manifest
 * fields from a path or from a stream. Each test gets its own folder and product ID from field
 * initializers, and Dispose deletes both folders.
 */
using System;
using System.Drawing;
using System.IO;
using Microsoft.WindowsAPICodePack.Shell;
using XAPPreviewHandler;
using Xunit;

namespace Tests
{
    public class XapTests : IDisposable
    {
        /// <summary>
        /// The directory is created while the instance is constructed, so every test can write into
        /// it at once.
        /// </summary>
        private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        private readonly Guid productId = Guid.NewGuid();

        private string AppFolder
        {
            // The "D" format gives the hyphenated GUID form, and this path must match where the
            // provider saves package info.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Windows Phone Device Manager", "Applications", productId.ToString("D")); }
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
            // This folder exists only if a provider call saved info, so it is checked before being
            // deleted.
            if (Directory.Exists(AppFolder))
            {
                Directory.Delete(AppFolder, true);
            }
        }

        /// <summary>
        /// Only the size and the centre pixel are compared; for side 173 that pixel is (86, 86),
        /// where the builder's solid colour is expected.
        /// </summary>
        private static void AssertImage(Image image, int side, Color color)
        {
            Assert.Equal(side, image.Width);
            Assert.Equal(side, image.Height);
            Assert.Equal(color.ToArgb(), ((Bitmap)image).GetPixel(side / 2, side / 2).ToArgb());
        }

        [Fact]
        public void ThumbnailFromFileGivesTileAboveIconSizeAndSavesInfo()
        {
            string xap = XapBuilder.WriteXap(folder, productId);
            var provider = new XAPThumbnailProvider();

            // Sizes 63 and 62 sit on either side of the switch: above 62 the tile at 173 is
            // returned, and at 62 or below the icon is returned.
            AssertImage(provider.ConstructBitmap(new FileInfo(xap), 63), 173, XapBuilder.TileColor);
            AssertImage(provider.ConstructBitmap(new FileInfo(xap), 62), 62, XapBuilder.IconColor);

            Assert.Contains("<Title>Test App</Title>", File.ReadAllText(Path.Combine(AppFolder, "Info.xml")));
            using (var icon = Image.FromFile(Path.Combine(AppFolder, "Icon.png")))
            using (var tile = Image.FromFile(Path.Combine(AppFolder, "Tile.png")))
            {
                AssertImage(icon, 62, XapBuilder.IconColor);
                AssertImage(tile, 173, XapBuilder.TileColor);
            }
        }

        [Fact]
        public void ThumbnailFromStreamAndShellObject()
        {
            string xap = XapBuilder.WriteXap(folder, productId);
            var provider = new XAPThumbnailProvider();

            // The stream and shell object overloads follow the same switch: 256 gives the tile and
            // 32 gives the icon.
            AssertImage(provider.ConstructBitmap(new MemoryStream(File.ReadAllBytes(xap)), 256), 173, XapBuilder.TileColor);
            AssertImage(provider.ConstructBitmap(ShellObject.FromParsingName(xap), 32), 62, XapBuilder.IconColor);
        }

        [Fact]
        public void ThumbnailOfAFileThatIsNotAXapIsThePlaceholder()
        {
            string file = Path.Combine(folder, "notes.xap");
            File.WriteAllText(file, "not a zip archive");
            var provider = new XAPThumbnailProvider();

            // Unreadable input still follows the size switch, giving a 173 or 62 placeholder that
            // is fully transparent.
            AssertImage(provider.ConstructBitmap(new FileInfo(file), 96), 173, Color.FromArgb(0, 0, 0, 0));
            AssertImage(provider.ConstructBitmap(new FileInfo(file), 48), 62, Color.FromArgb(0, 0, 0, 0));
        }

        [Fact]
        public void ReadingAPackageFromAFileOrAStreamGivesItsFields()
        {
            var entries = XapBuilder.Entries(XapBuilder.Manifest(productId, "ID_CAP_NETWORKING", "ID_CAP_LOCATION", "ID_CAP_NETWORKING_ADMIN", "ID_CAP_INTEROPSERVICES"));
            string xap = Path.Combine(folder, "app.xap");
            File.WriteAllBytes(xap, XapBuilder.Zip(entries));
            // The expected Size is the sum of the uncompressed entry lengths, not the archive file
            // length.
            long size = 0;
            foreach (byte[] entry in entries.Values)
            {
                size += entry.Length;
            }

            foreach (var app in new[] { new WPApplication(xap), new WPApplication(new MemoryStream(File.ReadAllBytes(xap))) })
            {
                Assert.Equal(productId, app.ProductID);
                Assert.Equal("Test App", app.Title);
                Assert.Equal("Test Publisher", app.Publisher);
                Assert.Equal("1.2.3.4", app.Version);
                Assert.Equal("Test Author", app.Author);
                Assert.Equal("apps.games", app.Genre);
                Assert.Equal("XNA", app.RuntimeType);
                // Each capability string in the manifest maps to one flag, and the flags are
                // combined.
                Assert.Equal(ApplicationCapabilities.Networking | ApplicationCapabilities.Location | ApplicationCapabilities.NetworkingAdmin | ApplicationCapabilities.InteropServices, app.Capabilities);
                Assert.Equal(size, app.Size);
                AssertImage(app.Icon, 62, XapBuilder.IconColor);
                AssertImage(app.Tile, 173, XapBuilder.TileColor);
            }

            // Description is optional and falls back to empty.
            File.WriteAllBytes(xap, XapBuilder.Zip(XapBuilder.Entries(XapBuilder.Manifest(productId).Replace(" Description=\"Test description\"", ""))));
            foreach (var app in new[] { new WPApplication(xap), new WPApplication(new MemoryStream(File.ReadAllBytes(xap))) })
            {
                Assert.Equal(string.Empty, app.Description);
            }
        }

        [Fact]
        public void StoredEntryRunningPastTheArchiveFails()
        {
            // The 1000000 argument yields stored entries that claim more bytes than the archive
            // holds.
            byte[] xap = XapBuilder.Zip(XapBuilder.Entries(XapBuilder.Manifest(productId)), 1000000);

            using (var archive = new ZipArchive(new MemoryStream(xap)))
            {
                // Opening the stored icon must throw rather than return a truncated stream.
                Assert.Throws<InvalidDataException>(() => archive.GetFileStream("Icon.png"));
            }
            // The manifest is deflated and still reads; the broken images give the placeholders.
            var app = new WPApplication(new MemoryStream(xap));
            Assert.Equal("Test App", app.Title);
            // Even though the icon fails, the manifest fields still load, and the icon falls back
            // to the 62-pixel transparent placeholder.
            AssertImage(app.Icon, 62, Color.FromArgb(0, 0, 0, 0));
        }
    }
}
