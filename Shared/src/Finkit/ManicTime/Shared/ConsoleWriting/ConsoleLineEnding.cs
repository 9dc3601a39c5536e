namespace Finkit.ManicTime.Shared.ConsoleWriting
{
    public enum ConsoleLineEnding
    {
        /// <summary>The line ends; the next text starts a new line.</summary>
        NewLine,
        /// <summary>The line stays open; the next text goes on after it.</summary>
        LineStart
    }
}
