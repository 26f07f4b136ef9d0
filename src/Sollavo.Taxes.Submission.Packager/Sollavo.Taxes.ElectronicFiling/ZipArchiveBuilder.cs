/*
 * Writes and reads zip archives held in memory. The builder only queues path and byte pairs in
 * adding order and writes a fresh archive on every ToBytes call, so ByteCount costs a full build.
 * The extractor reads every file entry once, in its constructor, and afterwards serves names and
 * bytes from its dictionary.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace Sollavo.Taxes.ElectronicFiling.ZipArchiver
{
    public interface IZipArchiveBuilder
    {
        void Add(string path, Stream stream);
        void Add(string path, byte[] bytes);
        byte[] ToBytes();
        long ByteCount();
    }

    public class ZipArchiveBuilder : IZipArchiveBuilder
    {
        private readonly List<KeyValuePair<string, byte[]>> entries = new List<KeyValuePair<string, byte[]>>();

        // takes the stream's whole content, wherever its position was left
        public void Add(string path, Stream stream)
        {
            using (MemoryStream content = new MemoryStream())
            {
                // Rewinding needs a seekable stream; setting Position on a non-seekable one
                // throws.
                stream.Position = 0;
                stream.CopyTo(content);
                Add(path, content.ToArray());
            }
        }

        public void Add(string path, byte[] bytes)
        {
            entries.Add(new KeyValuePair<string, byte[]>(path, bytes));
        }

        public byte[] ToBytes()
        {
            using (MemoryStream zipStream = new MemoryStream())
            {
                // The archive leaves zipStream open and must be disposed before ToArray, since
                // disposing writes the central directory that a reader needs.
                using (ZipArchive archive = new ZipArchive(zipStream, ZipArchiveMode.Create, true))
                {
                    foreach (KeyValuePair<string, byte[]> entry in entries)
                    {
                        using (Stream entryStream = archive.CreateEntry(entry.Key).Open())
                        {
                            entryStream.Write(entry.Value, 0, entry.Value.Length);
                        }
                    }
                }
                return zipStream.ToArray();
            }
        }

        public long ByteCount()
        {
            return ToBytes().LongLength;
        }
    }

    public class ZipArchiveExtractor
    {
        private readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();

        public ZipArchiveExtractor(Stream zip)
        {
            using (ZipArchive archive = new ZipArchive(zip, ZipArchiveMode.Read, true))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    // Names ending in / are folder entries with no content and are skipped; a
                    // repeated name keeps the later entry's bytes.
                    if (entry.FullName.EndsWith("/")) continue;

                    using (Stream entryStream = entry.Open())
                    using (MemoryStream content = new MemoryStream())
                    {
                        entryStream.CopyTo(content);
                        files[entry.FullName] = content.ToArray();
                    }
                }
            }
        }

        // the file entries, folders left out
        public List<string> ArchiveEntryFileNames
        {
            get { return new List<string>(files.Keys); }
        }

        public byte[] GetFileBytes(string name)
        {
            // An unknown name throws KeyNotFoundException; names match case-sensitively and
            // include the folder path, such as docs/a.pdf.
            return files[name];
        }
    }
}
