using System.IO;

namespace PelreRio
{
    static class Program
    {
        // Install under the root's run folder, not %TEMP%.
        public static readonly string InstallDir = Path.Combine(
            ClientProgram.Root, "run");
    }
}
