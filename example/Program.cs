using System;

namespace ExampleHost
{
    /// <summary>
    /// The host's part: starts the plug-in, runs until a line is entered or input ends, stops it.
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            Console.WriteLine("Example host");
        }
    }
}
