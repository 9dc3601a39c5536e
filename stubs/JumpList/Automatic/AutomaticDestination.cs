// Stand-in for the JumpList library: an automatic-destinations file as read.
namespace JumpList.Automatic
{
    public class AutomaticDestination
    {
        public AutomaticDestination(string sourceFile, DestListEntry[] destListEntries)
        {
            SourceFile = sourceFile;
            DestListEntries = destListEntries;
        }

        public string SourceFile { get; }

        public DestListEntry[] DestListEntries { get; }
    }
}
