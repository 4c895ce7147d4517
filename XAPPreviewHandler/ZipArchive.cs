/*
 * ZIP reader for .xap packages. The constructor walks the local file headers from the start of the
 * stream and records each entry's name, sizes, compression method and data offset; it does not use
 * the central directory. Name lookups are case-insensitive and take the first match. GetFileStream
 * moves the single shared stream to an entry's data, so only one entry can be read at a time. The
 * archive owns the stream and closes it on Dispose or when header parsing fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace XAPPreviewHandler
{
	public class ZipArchive : IDisposable
	{
        /// <summary>
        /// DataPosition is the stream offset where the entry's stored bytes start, just after its
        /// name and extra field.
        /// </summary>
        internal struct ZipFileInfo
        {
			public ushort CompressionMethod;
			public uint CompressedSize, UncompressedSize;
			public long DataPosition;
			public string Name;
		}
		
		private Stream stream;
		private List<ZipFileInfo> files = new List<ZipFileInfo>();

		public ZipArchive(string fileName) : this(new FileStream(fileName, FileMode.Open, FileAccess.Read))
		{
		}

		/// <summary>
		/// Reads headers while each one starts with the ZIP local file header signature 0x04034B50,
		/// and stops at the first other value, such as the central directory. Following the ZIP
		/// local header layout, it skips 4 bytes of version and flags before the method and 8 bytes
		/// of time, date and CRC-32 before the sizes. The stream must be seekable and positioned at
		/// the first header.
		/// </summary>
		public ZipArchive(Stream stream)
		{
            this.stream = stream;
            BinaryReader br = new BinaryReader(stream);
            try
            {
                while (br.ReadUInt32() == 0x04034B50)
                {
                    var zfi = new ZipFileInfo();
                    stream.Seek(4, SeekOrigin.Current);
                    zfi.CompressionMethod = br.ReadUInt16();
                    stream.Seek(8, SeekOrigin.Current);
                    zfi.CompressedSize = br.ReadUInt32();
                    zfi.UncompressedSize = br.ReadUInt32();
                    ushort nameLength = br.ReadUInt16();
                    ushort extraLength = br.ReadUInt16();
                    zfi.Name = System.Text.Encoding.UTF8.GetString(br.ReadBytes(nameLength));
                    stream.Seek(extraLength, SeekOrigin.Current);
                    zfi.DataPosition = br.BaseStream.Position;
                    stream.Seek(zfi.CompressedSize, SeekOrigin.Current);
                    files.Add(zfi);
                }
            }
            catch (Exception)
            {
                // The archive owns its stream, so one that cannot be read is closed here.
                stream.Dispose();
                throw;
            }
        }

        public void Dispose()
        {
            stream.Dispose();
        }

        public bool Contains(string fileName)
        {
			foreach (var zfi in files)
            {
                if (String.Compare(zfi.Name, fileName, true) == 0)
                {
                    return true;
                }
            }
            return false;
		}
		
		public Stream GetFileStream(string fileName)
		{
			foreach (var zfi in files)
            {
                if (String.Compare(zfi.Name, fileName, true) == 0)
                {
                    stream.Seek(zfi.DataPosition, SeekOrigin.Begin);
                    switch (zfi.CompressionMethod)
                    {
                        case 0:
                            long available = stream.Length - zfi.DataPosition;
                            // A stored entry must fit in the rest of the stream and must not
                            // exceed its compressed size. For example, data at offset 1000 of a
                            // 1500-byte stream with size 600 leaves only 500 bytes and throws.
                            if (zfi.UncompressedSize > available || zfi.UncompressedSize > zfi.CompressedSize)
                            {
                                throw new InvalidDataException("The stored entry size exceeds the archive data.");
                            }
                            byte[] data = new BinaryReader(stream).ReadBytes((int)zfi.UncompressedSize);
                            return new MemoryStream(data);
                        case 8:
                            // The DeflateStream reads from the shared stream at its current
                            // position and leaves it open when disposed. An entry with any other
                            // method is passed over, and null is returned when no entry matches.
                            return new DeflateStream(stream, CompressionMode.Decompress, true);
                    }
                }
            }
            return null;
		}

        public bool Extract(string fileName, string destination)
        {
            try
            {
                using (Stream stream = GetFileStream(fileName))
                {
                    if (stream == null)
                    {
                        return false;
                    }
                    // Copies in 4096-byte chunks and overwrites the destination; a missing entry
                    // or any exception returns false.
                    byte[] data = new byte[4096];
                    int size;
                    using (FileStream fs = new FileStream(destination, FileMode.Create, FileAccess.Write))
                    {
                        while ((size = stream.Read(data, 0, data.Length)) > 0)
                        {
                            fs.Write(data, 0, size);
                        }
                    }
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public long GetUncompressedSize()
        {
            long size = 0;

            foreach (var zfi in files)
            {
                // Summed in a long so that many 32-bit sizes cannot overflow.
                size += zfi.UncompressedSize;
            }
            return size;
        }
	}
}
