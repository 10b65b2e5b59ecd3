using System;
using Shared.Client.App;

namespace Shared.Client
{
    public static class Program
    {
        /// <summary>
        /// Takes the data folder (settings, profiles, secure storage) as its first argument; with --wipe after it,
        /// wipes that data and exits without serving the UI.
        /// </summary>
        public static int Main(string[] args)
        {
            var wipe = args.Length == 2 && args[1] == "--wipe";
            if (args.Length != 1 && !wipe)
            {
                Console.Error.WriteLine("Usage: Shared.Client <data folder> [--wipe]");
                return 2;
            }

            var service = new ClientService(args[0]);
            if (wipe)
            {
                service.ActionCenter.WipeData();
                return 0;
            }

            service.Run();
            return 0;
        }
    }
}
