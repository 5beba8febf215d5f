// Stand-in for the account service: the start. Usage: AccountServer <port>. The battle service key is
// read from LABSCAVS_BATTLE_SERVICE_KEY (at least 32 characters); without it a random key is made and
// printed, since the internal routes need one.
using System;
using System.Security.Cryptography;
using System.Threading;

namespace AccountService
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1 || !int.TryParse(args[0], out int port) || port <= 0 || port > 65535)
            {
                Console.Error.WriteLine("usage: AccountServer <port>");
                return 2;
            }
            string key = Environment.GetEnvironmentVariable("LABSCAVS_BATTLE_SERVICE_KEY");
            if (string.IsNullOrEmpty(key))
            {
                key = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
                Console.WriteLine("LABSCAVS_BATTLE_SERVICE_KEY=" + key);
            }
            else if (key.Length < 32)
            {
                Console.Error.WriteLine("LABSCAVS_BATTLE_SERVICE_KEY must have at least 32 characters.");
                return 2;
            }
            using (AccountServer server = AccountServer.Start(port, key))
            {
                Console.WriteLine("Account service stand-in listening on " + server.Url);
                using (var stop = new ManualResetEventSlim())
                {
                    Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
                    AppDomain.CurrentDomain.ProcessExit += (sender, e) => stop.Set();
                    stop.Wait();
                }
            }
            return 0;
        }
    }
}
