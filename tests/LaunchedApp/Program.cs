/// <summary>
/// Marks that it ran by writing "launched" to launched.txt in the current directory.
/// </summary>
internal static class Program
{
    private static void Main() => System.IO.File.WriteAllText("launched.txt", "launched");
}
