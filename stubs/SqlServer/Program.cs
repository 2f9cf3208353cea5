/*
 * Starts the SQL Server stand-in as a program:
 *   dotnet run --project stubs/SqlServer -- <port> <catalog file>
 * It listens on 127.0.0.1 only, with the catalog loaded into memory, until it is stopped.
 */
using System;
using System.Threading;

namespace SqlServerStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: SqlServer <port> <catalog file>");
                Environment.Exit(2);
            }

            using (var server = new TdsServer(Catalog.Load(args[1]), int.Parse(args[0])))
            {
                Console.WriteLine("SQL Server stand-in listening on 127.0.0.1," + server.Port);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
