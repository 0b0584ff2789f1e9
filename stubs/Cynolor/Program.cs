// Stand-in for the Cynolor host program, which is not rebuilt here. It only prints, on one line,
// the arguments it was started with, so a run shows what the launcher handed over.
namespace Cynolor;

internal static class Program
{
    private static void Main(string[] args) => System.Console.WriteLine(string.Join(" ", args));
}
