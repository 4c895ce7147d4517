using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Tests
{
    /// <summary>
    /// Writes .xap packages (zip files) with stored and deflated entries.
    /// </summary>
    static class XapBuilder
    {
        /// <summary>
        /// Opaque and distinct from the tile colour, so a centre-pixel check tells which image a
        /// reader returned.
        /// </summary>
        public static readonly Color IconColor = Color.FromArgb(255, 200, 0, 0);
        public static readonly Color TileColor = Color.FromArgb(255, 0, 160, 0);

        /// <summary>
        /// Default Guid formatting has no braces, so the manifest's ProductID reads
        /// "{xxxxxxxx-...}". Capability names are inserted unescaped; with none, Capabilities is
        /// empty.
        /// </summary>
        public static string Manifest(Guid productId, params string[] capabilities)
        {
            var caps = new StringBuilder();
            foreach (string cap in capabilities)
            {
                caps.AppendFormat("<Capability Name=\"{0}\" />", cap);
            }
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?><Deployment AppPlatformVersion=\"7.0\">" +
                "<App ProductID=\"{" + productId + "}\" Title=\"Test App\" Publisher=\"Test Publisher\" Version=\"1.2.3.4\" " +
                "Description=\"Test description\" Author=\"Test Author\" Genre=\"apps.games\" RuntimeType=\"XNA\">" +
                "<IconPath IsRelative=\"true\">Icon.png</IconPath><Capabilities>" + caps + "</Capabilities>" +
                "<Tokens><PrimaryToken TokenID=\"t\"><TemplateType5><BackgroundImageURI>Tile.png</BackgroundImageURI></TemplateType5></PrimaryToken></Tokens>" +
                "</App></Deployment>";
        }

        /// <summary>
        /// A package with a deflated manifest, a stored 62 px icon and a deflated 173 px tile.
        /// </summary>
        public static Dictionary<string, byte[]> Entries(string manifest)
        {
            return new Dictionary<string, byte[]>
            {
                { "WMAppManifest.xml", Encoding.UTF8.GetBytes(manifest) },
                { "Icon.png", Png(62, IconColor) },
                { "Tile.png", Png(173, TileColor) },
            };
        }

        /// <summary>
        /// The whole square is cleared to one colour, so any pixel, including the centre, equals
        /// it.
        /// </summary>
        public static byte[] Png(int side, Color color)
        {
            using (var bitmap = new Bitmap(side, side))
            using (var stream = new MemoryStream())
            {
                using (var g = Graphics.FromImage(bitmap))
                {
                    g.Clear(color);
                }
                bitmap.Save(stream, ImageFormat.Png);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Zips the entries; .png entries are stored, the others deflated. storedSizeOverride, when set,
        /// is written as the uncompressed size of the stored entries.
        /// </summary>
        public static byte[] Zip(Dictionary<string, byte[]> entries, uint? storedSizeOverride = null)
        {
            // Writes only local file headers and an empty end record, with no central directory,
            // so a reader must walk the local headers from the start.
            using (var output = new MemoryStream())
            {
                var writer = new BinaryWriter(output);
                foreach (var entry in entries)
                {
                    bool stored = entry.Key.EndsWith(".png");
                    byte[] data = entry.Value;
                    if (!stored)
                    {
                        using (var deflated = new MemoryStream())
                        {
                            // leaveOpen keeps deflated usable after the deflate stream is
                            // disposed, which writes the final block.
                            using (var deflate = new DeflateStream(deflated, CompressionMode.Compress, true))
                            {
                                deflate.Write(data, 0, data.Length);
                            }
                            data = deflated.ToArray();
                        }
                    }
                    byte[] name = Encoding.ASCII.GetBytes(entry.Key);
                    writer.Write(0x04034B50u);
                    writer.Write((ushort)20);
                    // No flags, so the sizes written below are final and no data descriptor
                    // follows.
                    writer.Write((ushort)0);
                    writer.Write((ushort)(stored ? 0 : 8));
                    // Modification time and date, both zero.
                    writer.Write(0u);
                    // CRC-32 left at zero.
                    writer.Write(0u);
                    writer.Write((uint)data.Length);
                    // The override changes only the uncompressed size of stored entries; the
                    // compressed size stays true.
                    writer.Write(stored && storedSizeOverride.HasValue ? storedSizeOverride.Value : (uint)entry.Value.Length);
                    writer.Write((ushort)name.Length);
                    writer.Write((ushort)0);
                    writer.Write(name);
                    writer.Write(data);
                }
                // End of central directory, with no entries listed.
                writer.Write(0x06054B50u);
                // Disk numbers, entry counts, directory size and offset, and comment length: 22
                // bytes in all with the signature.
                writer.Write(new byte[18]);
                writer.Flush();
                return output.ToArray();
            }
        }

        public static string WriteXap(string folder, Guid productId)
        {
            // Named by the product GUID, so two packages in one folder never collide.
            string path = Path.Combine(folder, productId + ".xap");
            File.WriteAllBytes(path, Zip(Entries(Manifest(productId))));
            return path;
        }
    }
}
