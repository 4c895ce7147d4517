/*
 * Runs XAPThumbnailProvider outside the shell: the first argument is the side size, and each later
 * .xap file gets its bitmap saved beside it as a PNG, so app.xap gives app.png.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using XAPPreviewHandler;

namespace XAPThumbnail
{
    /// <summary>
    /// Does Explorer's part for thumbnails: XAPThumbnail SIZE FILE.xap [FILE.xap ...]
    /// writes each package's thumbnail as a PNG beside it.
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            int size;
            // A numeric size and at least one file are required, or the program exits with code 1
            // before reading any file.
            if (args.Length < 2 || !int.TryParse(args[0], out size))
            {
                Console.Error.WriteLine("Usage: XAPThumbnail SIZE FILE.xap [FILE.xap ...]");
                return 1;
            }

            XAPThumbnailProvider provider = new XAPThumbnailProvider();
            for (int i = 1; i < args.Length; i++)
            {
                string pngFile = Path.ChangeExtension(args[i], ".png");
                // Failures are not caught, so one unreadable package ends the run and skips every
                // file after it.
                using (Bitmap bitmap = provider.ConstructBitmap(new FileInfo(args[i]), size))
                {
                    bitmap.Save(pngFile, ImageFormat.Png);
                    Console.WriteLine("{0}: {1} x {2}", pngFile, bitmap.Width, bitmap.Height);
                }
            }
            return 0;
        }
    }
}
