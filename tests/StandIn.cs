using System;
using System.IO;
using SqlServerStandIn;

namespace Tests
{
    /// <summary>Starts the SQL Server stand-in in-process on a free port with its shipped catalog.</summary>
    internal static class StandIn
    {
        public static TdsServer Start(Action<Catalog> change = null)
        {
            var catalog = Catalog.Load(Path.Combine(AppContext.BaseDirectory, "catalog.json"));
            change?.Invoke(catalog);
            return new TdsServer(catalog, 0);
        }
    }
}
