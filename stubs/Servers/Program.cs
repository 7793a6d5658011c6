// Stand-in servers program (the Realtime Database REST API, the identity toolkit's sign-in and the CleanSpeak
// filter, see StandInServer.cs):
//   dotnet run --project stubs/Servers -- <port> [wordlist]
using System;
using System.Threading;

namespace Servers
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port;
            if (args.Length < 1 || !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("usage: Servers <port> [wordlist]");
                return 2;
            }
            using (var server = StandInServer.Start(port, args.Length > 1 ? args[1] : null))
            {
                Console.WriteLine("Stand-in servers at " + server.Url + " (database " + server.Url + ", sign-in " + server.Url
                    + "/identitytoolkit/v3/relyingparty, cleanspeak.url " + server.Url + ")");
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
