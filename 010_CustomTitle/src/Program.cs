/// <summary>
/// Main is empty, so the program exits as soon as it starts.
/// </summary>
internal class Program {
    private static void Main() {
    }
}
