using System;

namespace Finkit.ManicTime.Shared
{
    public static class DotNetVersionFormatter
    {
        public static string FormatDotNetVersion(Version version)
        {
            // Version gives only the parts it has, e.g. 4.8 gives ".NET 4.8"; null gives ".NET ".
            return ".NET " + version;
        }
    }
}
