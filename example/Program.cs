using System;
using System.Linq;
using Microsoft.DeepZoomTools;

namespace Example
{
    /// <summary>
    /// Makes a Deep Zoom collection from the pictures and descriptions named on the command line.
    /// </summary>
    internal static class Program
    {
        // WPF's imaging objects expect a single-threaded apartment.
        [STAThread]
        private static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("Usage: Example <collection.xml> <picture or description>...");
                return 1;
            }

            new CollectionCreator().Create(args.Skip(1).ToList(), args[0]);
            return 0;
        }
    }
}
