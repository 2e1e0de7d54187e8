// Stand-in for the monitor firmware updater program (the flashing itself is a device operation):
// it checks the package it is given, records the update in fwupdate.log beside itself and exits 0,
// or exits 1 for a missing or empty package.
using System;
using System.IO;

namespace IXVEVO.FwUpdaterStandIn
{
    public static class Program
    {
        /// <summary>Arguments: package path, the monitor's current package version.</summary>
        public static int Main(string[] args)
        {
            var package = args.Length > 0 ? args[0] : string.Empty;
            if (!File.Exists(package) || new FileInfo(package).Length == 0)
            {
                Console.Error.WriteLine("Firmware package missing or empty: " + package);
                return 1;
            }

            var record = $"{DateTime.Now:s} updated from {(args.Length > 1 ? args[1] : string.Empty)} with {new FileInfo(package).Length} bytes";
            File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "fwupdate.log"), record + Environment.NewLine);
            Console.WriteLine(record);
            return 0;
        }
    }
}
