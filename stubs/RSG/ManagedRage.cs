// Stand-in for the maker's managed engine wrapper RSG.ManagedRage, which can't be had. Its
// formats, shared with the native stand-in: a resource starts with the ASCII magic "RSC7", an
// int32 version and uint32 flags, both little-endian (a file without the magic has version 0);
// an .rpf archive is a ZIP archive.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace RSG.ManagedRage
{
    public static class cRage
    {
        public static void Init()
        {
        }

        /// <summary>
        /// The version in a resource header read from the stream, 0 when it has no header.
        /// </summary>
        internal static int ReadVersion(Stream stream)
        {
            byte[] header = new byte[8];
            int read = 0, n;
            while (read < header.Length && (n = stream.Read(header, read, header.Length - read)) > 0)
            {
                read += n;
            }
            bool magic = read == header.Length && header[0] == 'R' && header[1] == 'S' && header[2] == 'C' && header[3] == '7';
            return magic ? BitConverter.ToInt32(header, 4) : 0;
        }
    }

    public class PackEntry : IDisposable
    {
        public string Name;
        public string Path;
        public int Version;
        public ulong ConsumedSize;
        internal ZipArchiveEntry entry;

        /// <summary>
        /// Nothing is held: an entry stays readable after Dispose.
        /// </summary>
        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Entries and their versions are read once on Load, so reading them never shares the
    /// archive's stream with Extract.
    /// </summary>
    public class Packfile : IDisposable
    {
        public List<PackEntry> Entries = new List<PackEntry>();
        private ZipArchive zip;

        public bool Load(string path)
        {
            return Open(new FileStream(path, FileMode.Open, FileAccess.Read));
        }

        /// <summary>
        /// The stream is copied, so the archive outlives it.
        /// </summary>
        public bool Load(Stream stream, string name)
        {
            MemoryStream data = new MemoryStream();
            stream.CopyTo(data);
            data.Position = 0;
            return Open(data);
        }

        private bool Open(Stream stream)
        {
            try
            {
                zip = new ZipArchive(stream, ZipArchiveMode.Read);
            }
            catch (InvalidDataException)
            {
                stream.Dispose();
                return false;
            }
            foreach (ZipArchiveEntry entry in zip.Entries.Where(e => e.Name.Length != 0))
            {
                string folder = entry.FullName.Substring(0, entry.FullName.Length - entry.Name.Length).TrimEnd('/');
                using (Stream s = entry.Open())
                {
                    Entries.Add(new PackEntry() { Name = entry.Name, Path = folder.Replace('/', '\\'), Version = cRage.ReadVersion(s), ConsumedSize = (ulong)entry.CompressedLength, entry = entry });
                }
            }
            return true;
        }

        /// <summary>
        /// The bytes of the entry named as its Path + "/" + Name.
        /// </summary>
        public byte[] Extract(string name)
        {
            PackEntry found = Entries.First(e => e.Path + "/" + e.Name == name);
            using (Stream s = found.entry.Open())
            using (MemoryStream data = new MemoryStream())
            {
                s.CopyTo(data);
                return data.ToArray();
            }
        }

        public void Dispose()
        {
            if (zip != null)
            {
                zip.Dispose();
            }
        }
    }
}

namespace RSG.ManagedRage.File
{
    /// <summary>
    /// The header of a loose resource file.
    /// </summary>
    public class ResourceInfo : IDisposable
    {
        public string Path;
        public int Version;

        public ResourceInfo(string path)
        {
            Path = path;
            using (Stream stream = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                Version = cRage.ReadVersion(stream);
            }
        }

        public void Dispose()
        {
        }
    }
}
