// Stand-in controller and gateways (stubs/Server): started by hand with
// `dotnet run --project stubs/Server [-- path/to/server.json]`; prints the CA fingerprint and a profile URL,
// then takes typed commands on standard input (help lists them).
using System;
using System.IO;
using Microsoft.Extensions.Hosting;

namespace Stubs.Server
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var config = ServerConfig.Load(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "server.json"));
            var context = new ServerContext(config);
            var controller = ControllerService.Start(context);
            GatewayServer.Start(context);
            GatewayRpc.RegisterCommands(context);
            ServerContext.Log($"Controller: {context.ControllerUrl}");
            ServerContext.Log($"CA fingerprint (SHA-256): {context.CaFingerprint}");
            ServerContext.Log($"Profile URL: {context.ProfileUrl}");

            context.Commands["rotate-ca"] = words => context.RotateCa();
            context.Commands["password"] = words =>
            {
                var user = context.Config.FindUser(words[1]);
                user.Password = words[2];
                user.PasswordChanged = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            };
            context.Commands["help"] = words => ServerContext.Log("Commands: " + string.Join(", ", context.Commands.Keys));
            context.Commands["quit"] = words => controller.StopAsync().Wait();
            new System.Threading.Thread(() => ReadCommands(context)) { IsBackground = true }.Start();
            // Runs until quit, Ctrl+C or SIGTERM; without standard input (started in the background) until stopped.
            controller.WaitForShutdown();
        }

        private static void ReadCommands(ServerContext context)
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0) continue;
                if (context.Commands.TryGetValue(words[0], out var command))
                {
                    try
                    {
                        command(words);
                    }
                    catch (Exception e)
                    {
                        ServerContext.Log($"{words[0]} failed: {e.Message}");
                    }
                }
                else ServerContext.Log($"Unknown command '{words[0]}' (help lists them)");
            }
        }
    }
}
