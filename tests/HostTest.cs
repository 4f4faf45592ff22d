/*
 * What every test starts from: the start's own host and world, in a config folder of its own,
 * with what the game, the console and the log print caught. The plug-in's state is static, so
 * the tests run one at a time, and each leaves the world and unloads the plug-in when it is done.
 */
using System;
using System.IO;
using System.Linq;
using TomeOfFoods.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TomeOfFoods.Tests
{
    public abstract class HostTest : IDisposable
    {
        private readonly TextWriter _console = System.Console.Out;
        protected readonly StringWriter Printed = new StringWriter();
        protected readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "tome-tests-" + Guid.NewGuid().ToString("N"));
        protected readonly Host Host;

        protected HostTest()
        {
            System.Console.SetOut(Printed);
            Host = Host.Start(ConfigDir);
        }

        protected World World => Host.World;

        protected string CfgFile => Path.Combine(ConfigDir, TomeOfFoodsMod.ModGuid + ".cfg");

        /// <summary>Runs the lines as the start runs them, then shows the screen.</summary>
        protected string Run(params string[] lines)
        {
            foreach (string line in lines) Host.Run(line);
            return Host.Screen();
        }

        /// <summary>The table's row lines, each less its "row: " prefix.</summary>
        protected string[] Rows(string screen) =>
            screen.Split('\n').Where(l => l.StartsWith("row: ")).Select(l => l.Substring(5)).ToArray();

        /// <summary>The row of the food shown under that name (its colour after it, if shown), or null.</summary>
        protected string Row(string screen, string food) =>
            Rows(screen).FirstOrDefault(r => r.Contains("] " + food + " |") || r.Contains("] " + food + " #"));

        /// <summary>One cell of a row line, counted from 0 at the name.</summary>
        protected static string Cell(string row, int index) => row.Split(" | ")[index].Trim();

        protected string Saved(string key) =>
            File.ReadAllLines(CfgFile).First(l => l.StartsWith(key + " =")).Substring(key.Length + 2).Trim();

        public void Dispose()
        {
            Host.Dispose();
            System.Console.SetOut(_console);
            if (Directory.Exists(ConfigDir)) Directory.Delete(ConfigDir, true);
        }
    }
}
