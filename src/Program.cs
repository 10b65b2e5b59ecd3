using System;
using Shared.Client.App;

namespace Shared.Client
{
    public static class Program
    {
        /// <summary>
        /// Takes the data folder (settings, profiles, secure storage) as its one argument.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("Usage: Shared.Client <data folder>");
                return 2;
            }

            new ClientService(args[0]).Run();
            return 0;
        }
    }
}
