/*
 * The SQL Server stand-in's state: server properties, the registry values that
 * xp_instance_regread reads, how long a restore takes, and the databases with their files and
 * indexes. It is loaded from a JSON catalog file at start and kept in memory only; nothing is
 * written back. Paths are kept with '/', as on SQL Server on Linux.
 *
 * Backup files are the stand-in's own small format: a JSON object
 *   { "standInBackup": 1, "sets": [ { "position": 1, "database": { <a database as in the catalog> } } ] }
 * BACKUP appends a set (NOINIT), RESTORE reads the one with the highest position.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace SqlServerStandIn
{
    public class Catalog
    {
        private static readonly JsonSerializerOptions Json = new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true };

        public Dictionary<string, string> Properties { get; set; } = new Dictionary<string, string>();
        public Dictionary<string, string> Registry { get; set; } = new Dictionary<string, string>();
        public double RestoreSeconds { get; set; } = 3;
        public List<Database> Databases { get; set; } = new List<Database>();

        /// <summary>Percent complete of each restore under way, for sys.dm_exec_requests.</summary>
        internal readonly List<float[]> RunningRestores = new List<float[]>();

        public static Catalog Load(string fileName)
        {
            return JsonSerializer.Deserialize<Catalog>(File.ReadAllText(fileName), Json);
        }

        public string Property(string name)
        {
            return Properties.FirstOrDefault(p => p.Key.Equals(name, StringComparison.OrdinalIgnoreCase)).Value;
        }

        public Database Find(string name)
        {
            return Databases.FirstOrDefault(d => d.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Reads the last set of a backup file; null when the file is not a backup.</summary>
        public static Database ReadBackup(string fileName)
        {
            try
            {
                var backup = JsonSerializer.Deserialize<BackupFile>(File.ReadAllText(fileName), Json);
                return backup.StandInBackup == 1 ? backup.Sets.OrderBy(s => s.Position).Last().Database : null;
            }
            catch (Exception e) when (e is JsonException || e is InvalidOperationException)
            {
                return null;
            }
        }

        /// <summary>Appends a set holding the database to the backup file, creating the file if needed.</summary>
        public static void WriteBackup(string fileName, Database database)
        {
            var backup = File.Exists(fileName) ? JsonSerializer.Deserialize<BackupFile>(File.ReadAllText(fileName), Json) : new BackupFile();
            backup.StandInBackup = 1;
            backup.Sets.Add(new BackupSet { Position = backup.Sets.Count + 1, Database = database });
            File.WriteAllText(fileName, JsonSerializer.Serialize(backup, Json));
        }
    }

    public class Database
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public List<DatabaseFile> Files { get; set; } = new List<DatabaseFile>();
        public List<DatabaseIndex> Indexes { get; set; } = new List<DatabaseIndex>();
    }

    public class DatabaseFile
    {
        public string LogicalName { get; set; }
        public string PhysicalName { get; set; }
        public int FileId { get; set; }
        /// <summary>ROWS or LOG, as sys.master_files.type_desc.</summary>
        public string Type { get; set; }
    }

    public class DatabaseIndex
    {
        public string Schema { get; set; }
        public int TableId { get; set; }
        public string Table { get; set; }
        public int IndexId { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public long UsedPages { get; set; }
        public double Fragmentation { get; set; }
    }

    public class BackupFile
    {
        public int StandInBackup { get; set; }
        public List<BackupSet> Sets { get; set; } = new List<BackupSet>();
    }

    public class BackupSet
    {
        public int Position { get; set; }
        public Database Database { get; set; }
    }
}
