using System;

// Stand-in for the JumpList library: a file an application opened, from the DestList stream.
namespace JumpList.Automatic
{
    public class DestListEntry
    {
        public DestListEntry(string path, DateTimeOffset lastModified)
        {
            Path = path;
            LastModified = lastModified;
        }

        public string Path { get; }

        public DateTimeOffset LastModified { get; }
    }
}
