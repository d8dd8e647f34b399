// Stand-ins for the devices and servers that cannot be had here: each is started by name,
// listens where it is told and answers from what it receives.
using System;

namespace ObvoFen.Stubs.Devices
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            switch (args.Length > 0 ? args[0] : "")
            {
                case "bmm": return BmmConcentrator.Run(args);
                case "hmt300": return Hmt300.Run(args);
                case "st7581": return St7581.Run(args);
                default:
                    Console.Error.WriteLine("usage: Devices <device> <arguments>");
                    return 2;
            }
        }
    }
}
