using System;
using ValteMex.NPM.BusinessLayer;

namespace ExampleHost
{
    /// <summary>
    /// The host's part: starts the plug-in, runs until a line is entered or input ends, stops it.
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            var plugin = new NPMBusinessLayerPlugin();
            plugin.Start();
            Console.WriteLine("NPM business layer plug-in is running. Press Enter to stop.");
            Console.ReadLine();
            plugin.Stop();
            Console.WriteLine("NPM business layer plug-in stopped.");
        }
    }
}
