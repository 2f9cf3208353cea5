/*
 * Example of the back end, joined as RestoreViewModel joins it:
 *   dotnet run --project examples/RestoreExample -- "<connection string>" <backup file>...
 * It reads the instance, its databases and the restore folders, then restores each backup file
 * into the first data and log folders and prints each item's status and error.
 */
using System;
using System.Threading;
using caldeTix.Model;
using quaveriaSql;
using welvoVex;

namespace RestoreExample
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var connectionString = args[0];
            var queryDepot = new QueryDepot();
            var instance = new Instance();
            var bases = new Bases();
            var restorePaths = new RestorePaths();
            queryDepot.Init(connectionString);
            instance.Init(connectionString, queryDepot);
            bases.Init(connectionString, queryDepot);
            restorePaths.Init(bases, instance);

            Console.WriteLine("Instance {0}, version {1}, edition {2}", instance.InstanceName, queryDepot.ServerVersion, queryDepot.EngineEdition);
            Console.WriteLine("Data folders:");
            foreach (var path in restorePaths.PathDatas)
            {
                Console.WriteLine("  " + path.Description);
            }
            Console.WriteLine("Log folders:");
            foreach (var path in restorePaths.PathLogs)
            {
                Console.WriteLine("  " + path.Description);
            }

            var restoreBases = new RestoreBases();
            for (int i = 1; i < args.Length; i++)
            {
                restoreBases.Add(args[i]);
            }
            foreach (var restoreBase in restoreBases.List)
            {
                restoreBase.PathMdf = restorePaths.PathDatas[0].Path;
                restoreBase.PathLdf = restorePaths.PathLogs[0].Path;
            }

            var restored = restoreBases.RestoreAsync(CancellationToken.None, connectionString, queryDepot).Result;
            foreach (var restoreBase in restoreBases.List)
            {
                Console.WriteLine("{0}: {1} ({2}){3}", restoreBase.BaseName, restoreBase.StatusText, restoreBase.BaseRestoreMode,
                    restoreBase.RestoreException == null ? string.Empty : ": " + restoreBase.RestoreException.Message);
            }
            Console.WriteLine("{0} of {1} restored", restored, restoreBases.CountBases);
        }
    }
}
