// Stand-in for the sync server, started by hand: Name=Value arguments (Port, ServerVersion,
// ApiVersion, User, Password); it runs until Ctrl+C or the end of standard input.
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SyncServer
{
    public static class Program
    {
        private static async Task<int> Main(string[] args)
        {
            var options = new ServerOptions();
            foreach (var arg in args)
            {
                var (name, value) = (arg.Split('=')[0].ToLowerInvariant(), arg.Substring(arg.IndexOf('=') + 1));
                switch (name)
                {
                    case "port": options.Port = int.Parse(value); break;
                    case "serverversion": options.ServerVersion = Version.Parse(value); break;
                    case "apiversion": options.ApiVersion = value; break;
                    case "user": options.User = value; break;
                    case "password": options.Password = value; break;
                    default:
                        Console.WriteLine($"Unknown argument '{arg}'. Arguments: Port=..., ServerVersion=..., ApiVersion=..., User=..., Password=...");
                        return 1;
                }
            }
            if (options.Port == 0)
            {
                Console.WriteLine("Port=... is needed.");
                return 1;
            }

            using (var server = Server.Start(options))
            {
                Console.WriteLine($"Sync server stand-in at {server.Url} (version {options.ServerVersion}, API {options.ApiVersion}, " + (options.User == null ? "anonymous" : "token sign-in for " + options.User) + ").");
                var stop = new TaskCompletionSource<bool>();
                Console.CancelKeyPress += (sender, e) =>
                {
                    e.Cancel = true;
                    stop.TrySetResult(true);
                };
                var endOfInput = Task.Run(() =>
                {
                    while (Console.ReadLine() != null)
                    {
                    }
                });
                await Task.WhenAny(stop.Task, endOfInput).ConfigureAwait(false);
            }
            return 0;
        }
    }
}
