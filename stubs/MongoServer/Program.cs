// Stand-in for the mongod command line: runs the in-memory MongoDB server on 127.0.0.1 until Ctrl+C or SIGTERM;
// with --dbpath, its collections are kept in a file in that folder.
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace MongoServer
{
    internal static class Program
    {
        // MongoServer [--port N] [--dbpath DIR] --user U --password P
        private static int Main(string[] args)
        {
            string port = "27018", dbPath = null, user = null, password = null;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                _ = args[i] switch
                {
                    "--port" => port = args[i + 1],
                    "--dbpath" => dbPath = args[i + 1],
                    "--user" => user = args[i + 1],
                    "--password" => password = args[i + 1],
                    _ => user = password = null,
                };
            }
            if (user == null || password == null || args.Length % 2 != 0 || !int.TryParse(port, out var number))
            {
                Console.Error.WriteLine("usage: MongoServer [--port N] [--dbpath DIR] --user U --password P");
                return 2;
            }
            using var stop = new ManualResetEventSlim();
            using var server = new MongoStandInServer(user, password, dbPath);
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                stop.Set();
            };
            using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context =>
            {
                context.Cancel = true;
                stop.Set();
            });
            Console.WriteLine("MongoDB stand-in listening on 127.0.0.1:" + server.Start(number));
            stop.Wait();
            return 0;
        }
    }
}
