/*
 * The start: `dotnet run --project example [config folder]`. Plays the host (see Host), then reads
 * commands from standard input, one a line; blank lines and lines starting with # are skipped, and
 * each command is echoed as "> line". The end of input is quit.
 */
using System.IO;

namespace TomeOfFoods.Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Host host = Host.Start(args.Length > 0 ? args[0] : Path.Combine("BepInEx", "config"));
            string line;
            while ((line = System.Console.In.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                System.Console.WriteLine("> " + line);
                if (!host.Run(line)) return 0;
            }
            host.Quit();
            return 0;
        }
    }
}
