/*
 * Names the three modes a tagging operation can run in.
 */
namespace Shared.Storage.Tagging
{
    public enum TagMode { DoubleTag, FillBlanks, Overwrite }
}
