// Stand-in of ATX.exe: starts the stand-in of ATX's server (placeholder).
namespace Atx
{
    internal static class Program
    {
        private static int Main(string[] args) { return 0; }
    }
}
