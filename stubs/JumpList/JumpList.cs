using System;
using System.IO;
using System.Text;
using JumpList.Automatic;
using OpenMcdf;

// Stand-in for the JumpList library: reads an automatic-destinations file, a compound file whose
// "DestList" stream lists the files an application opened, each with when it was last used.
namespace JumpList
{
    public static class JumpList
    {
        public static AutomaticDestination LoadAutoJumplist(string path)
        {
            using (var root = RootStorage.OpenRead(path))
            using (var reader = new BinaryReader(root.OpenStream("DestList")))
            {
                return new AutomaticDestination(path, ReadDestList(reader));
            }
        }

        /// <summary>
        /// A 32-byte header (format version, entry count, ...), then the entries: 100 bytes of
        /// identifiers, host name and counters, the last use as a FILETIME, more fields (4 bytes in
        /// version 1, 20 in later ones), the path's length in characters and the path in UTF-16;
        /// later versions add 4 bytes after the path.
        /// </summary>
        private static DestListEntry[] ReadDestList(BinaryReader reader)
        {
            var version = reader.ReadInt32();
            var entries = new DestListEntry[reader.ReadInt32()];
            reader.ReadBytes(24);
            for (var i = 0; i < entries.Length; i++)
            {
                reader.ReadBytes(100);
                var lastModified = DateTimeOffset.FromFileTime(reader.ReadInt64());
                reader.ReadBytes(version > 1 ? 20 : 4);
                var path = Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadUInt16() * 2));
                if (version > 1)
                    reader.ReadBytes(4);
                entries[i] = new DestListEntry(path, lastModified);
            }
            return entries;
        }
    }
}
