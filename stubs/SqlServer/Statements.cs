/*
 * The SQL Server stand-in does not run T-SQL: it recognises the statements this code sends by
 * their shape and computes each answer from the catalog. Any other statement gets an error of
 * class 16 that quotes its start. Paths given with '\' are taken as '/' paths, as SQL Server on
 * Linux does.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace SqlServerStandIn
{
    internal static class Statements
    {
        private const string Literal = "((?:[^']|'')*)";
        private const string Name = @"\[((?:[^\]]|\]\])*)\]";
        private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;

        public static Answer Execute(Catalog catalog, string text, Func<bool> attentionArrived)
        {
            var answer = new Answer();
            lock (catalog)
            {
                if (text.Contains("RESTORE HEADERONLY") && text.Contains("RESTORE DATABASE"))
                {
                    return Restore(catalog, text, attentionArrived, answer);
                }
                Match m;
                if ((m = Regex.Match(text, @"^\s*BACKUP DATABASE " + Name + " TO DISK = '" + Literal + "'", Options)).Success)
                {
                    return Backup(catalog, UnName(m.Groups[1].Value), Path(UnLiteral(m.Groups[2].Value)), answer);
                }
                if ((m = Regex.Match(text, @"^\s*IF\s+EXISTS \(SELECT name FROM sys\.databases WHERE name = N'" + Literal + @"'\)\s*DROP DATABASE " + Name + @"\s*$", Options)).Success)
                {
                    catalog.Databases.Remove(catalog.Find(UnName(m.Groups[2].Value)));
                    return answer;
                }
                if ((m = Regex.Match(text, @"^\s*USE " + Name + ".*sys\\.dm_db_index_physical_stats", Options)).Success)
                {
                    return IndexStatistic(catalog, UnName(m.Groups[1].Value), answer);
                }
                if ((m = Regex.Match(text, @"^\s*IF EXISTS \(SELECT TOP 1 \* FROM sys\.databases WITH \(NOLOCK\) WHERE \[name\]='" + Literal + "'\\)", Options)).Success)
                {
                    var exists = new ResultSet(("", 'i'));
                    exists.Rows.Add(new object[] { catalog.Find(UnLiteral(m.Groups[1].Value)) == null ? 0 : 1 });
                    answer.Results.Add(exists);
                    return answer;
                }
                if (text.Contains("xp_instance_regread"))
                {
                    return DefaultPaths(catalog, answer);
                }
                if (text.Contains("AS [Value], SERVERPROPERTY("))
                {
                    var properties = new ResultSet(("Value", 'n'), ("Variable", 'n'));
                    foreach (Match p in Regex.Matches(text, @"SELECT '(\w+)' AS \[Value\], SERVERPROPERTY\('(\w+)'\) AS \[Variable\]"))
                    {
                        properties.Rows.Add(new object[] { p.Groups[1].Value, catalog.Property(p.Groups[2].Value) });
                    }
                    answer.Results.Add(properties);
                    return answer;
                }
                if ((m = Regex.Match(text, @"^\s*SELECT SERVERPROPERTY\('(\w+)'\)\s*$", Options)).Success)
                {
                    var property = new ResultSet(("", 'n'));
                    property.Rows.Add(new object[] { catalog.Property(m.Groups[1].Value) });
                    answer.Results.Add(property);
                    return answer;
                }
                if (text.Contains("database_id AS [id]") || text.Contains("DB_NAME(database_id) AS DatabaseName"))
                {
                    return BaseLists(catalog, text, answer);
                }
                if (text.Contains("percent_complete") && text.Contains("sys.dm_exec_requests"))
                {
                    var requests = new ResultSet(("percent_complete", 'r'));
                    requests.Rows.AddRange(catalog.RunningRestores.Select(r => new object[] { r[0] }));
                    answer.Results.Add(requests);
                    return answer;
                }
            }
            var start = text.Trim();
            return answer.Error(50000, "The SQL Server stand-in does not know the statement '" + start.Substring(0, Math.Min(60, start.Length)) + "'.");
        }

        private static string UnLiteral(string value)
        {
            return value.Replace("''", "'");
        }

        private static string UnName(string value)
        {
            return value.Replace("]]", "]");
        }

        private static string Path(string value)
        {
            return Regex.Replace(value.Replace('\\', '/'), "/+", "/");
        }

        private static string FileName(string path)
        {
            return Path(path).Split('/').Last();
        }

        private static Answer NoDatabase(Answer answer, string name)
        {
            return answer.Error(911, "Database '" + name + "' does not exist. Make sure that the name is entered correctly.");
        }

        private static Answer NotABackup(Answer answer, string fileName)
        {
            return answer.Error(3241, "The media family on device '" + fileName + "' is incorrectly formed. SQL Server cannot process this media family.");
        }

        private static Answer DefaultPaths(Catalog catalog, Answer answer)
        {
            string data, log, backup;
            catalog.Registry.TryGetValue("DefaultData", out data);
            if (data == null && catalog.Registry.TryGetValue("SQLDataRoot", out data) && data != null)
            {
                data += "\\DATA";
            }
            catalog.Registry.TryGetValue("DefaultLog", out log);
            catalog.Registry.TryGetValue("BackupDirectory", out backup);
            var paths = new ResultSet(("PathData", 'n'), ("PathLog", 'n'), ("PathBackup", 'n'));
            paths.Rows.Add(new object[] { data, log ?? data, backup });
            answer.Results.Add(paths);
            return answer;
        }

        private static Answer BaseLists(Catalog catalog, string text, Answer answer)
        {
            if (text.Contains("database_id AS [id]"))
            {
                var bases = new ResultSet(("id", 'i'), ("name", 'n'));
                bases.Rows.AddRange(catalog.Databases.Select(d => new object[] { d.Id, d.Name }));
                answer.Results.Add(bases);
            }
            if (text.Contains("DB_NAME(database_id) AS DatabaseName"))
            {
                var files = new ResultSet(("DatabaseName", 'n'), ("LogicalName", 'n'), ("FullFileName", 'n'), ("file_id", 'i'), ("FileType", 'n'));
                files.Rows.AddRange(catalog.Databases
                    .SelectMany(d => d.Files.Select(f => new object[] { d.Name, f.LogicalName, f.PhysicalName, f.FileId, f.Type }))
                    .OrderBy(row => (int)row[3]));
                answer.Results.Add(files);
            }
            return answer;
        }

        private static Answer IndexStatistic(Catalog catalog, string name, Answer answer)
        {
            var database = catalog.Find(name);
            if (database == null)
            {
                return NoDatabase(answer, name);
            }
            var indexes = new ResultSet(("TableSchema", 'n'), ("TableId", 'i'), ("TableName", 'n'), ("IndexId", 'i'),
                ("IndexName", 'n'), ("IndexType", 'n'), ("SizeKb", 'b'), ("Fragmentation", 'f'));
            indexes.Rows.AddRange(database.Indexes.Where(i => i.Name != null).Select(i => new object[]
            {
                i.Schema, i.TableId, i.Table, i.IndexId, i.Name, i.Type, i.UsedPages * 8, Math.Round(i.Fragmentation, 0, MidpointRounding.AwayFromZero)
            }));
            answer.Results.Add(indexes);
            return answer;
        }

        private static Answer Backup(Catalog catalog, string name, string fileName, Answer answer)
        {
            var database = catalog.Find(name);
            if (database == null)
            {
                return NoDatabase(answer, name)
                    .Error(3013, "BACKUP DATABASE is terminating abnormally.");
            }
            if (File.Exists(fileName) && Catalog.ReadBackup(fileName) == null)
            {
                return NotABackup(answer, fileName)
                    .Error(3013, "BACKUP DATABASE is terminating abnormally.");
            }
            try
            {
                Catalog.WriteBackup(fileName, database);
            }
            catch (IOException)
            {
                // Any IOException while writing the backup is reported as operating system error
                // 3, path not found. SQL Server reports the error that actually occurred, such as
                // access denied.
                return answer.Error(3201, "Cannot open backup device '" + fileName + "'. Operating system error 3(The system cannot find the path specified.).")
                    .Error(3013, "BACKUP DATABASE is terminating abnormally.");
            }
            return answer;
        }

        /// <summary>
        /// QueryDepot.RestoreBase's batch: the backup file from its RESTORE HEADERONLY part, the
        /// database from its RESTORE DATABASE part, the log folder from the MOVE clause under
        /// IF @Type='L' and the data folder from the other one. File names are kept; one used by
        /// another database gets a number before its extension, as the script does. The restore
        /// takes RestoreSeconds, shows in sys.dm_exec_requests meanwhile, and an ATTENTION stops it
        /// with the catalog as it was.
        /// </summary>
        private static Answer Restore(Catalog catalog, string text, Func<bool> attentionArrived, Answer answer)
        {
            var fileName = Path(Regex.Match(text, @"RESTORE HEADERONLY FROM DISK = N''((?:[^']|'''')*)'''\)").Groups[1].Value.Replace("''''", "'"));
            var name = UnName(UnLiteral(Regex.Match(text, @"SET @SQL='RESTORE DATABASE \[(.*?)\] FROM DISK = N''").Groups[1].Value));
            var moves = Regex.Matches(text, @"TO N''((?:[^']|'''')*)'\+REPLACE\(@PhysicalName");
            var pathLdf = Path(moves[0].Groups[1].Value.Replace("''''", "'") + "/");
            var pathMdf = Path(moves[1].Groups[1].Value.Replace("''''", "'") + "/");

            if (!File.Exists(fileName))
            {
                return answer.Error(3201, "Cannot open backup device '" + fileName + "'. Operating system error 2(The system cannot find the file specified.).")
                    .Error(3013, "RESTORE HEADERONLY is terminating abnormally.");
            }
            var backup = Catalog.ReadBackup(fileName);
            if (backup == null)
            {
                return NotABackup(answer, fileName)
                    .Error(3013, "RESTORE HEADERONLY is terminating abnormally.");
            }

            var names = backup.Files.Select(f => FileName(f.PhysicalName)).ToArray();
            var original = names.ToArray();
            var existing = catalog.Databases.SelectMany(d => d.Files.Select(f => (Base: d.Name, File: FileName(f.PhysicalName)))).ToList();
            for (int step = 1; names.Any(n => existing.Any(e => e.File.Equals(n, StringComparison.OrdinalIgnoreCase) && !e.Base.Equals(name, StringComparison.OrdinalIgnoreCase))); step++)
            {
                for (int i = 0; i < names.Length; i++)
                {
                    if (existing.Any(e => e.File.Equals(names[i], StringComparison.OrdinalIgnoreCase)))
                    {
                        int dot = original[i].IndexOf('.');
                        names[i] = dot < 0 ? original[i] + step : original[i].Substring(0, dot) + step + original[i].Substring(dot);
                    }
                }
            }

            var progress = new float[1];
            catalog.RunningRestores.Add(progress);
            try
            {
                var clock = Stopwatch.StartNew();
                // The restore lasts RestoreSeconds whatever the size of the backup, and
                // percent_complete grows in step with elapsed time: with 3 seconds, 1.5 seconds in
                // gives 50. SQL Server's duration and progress depend on the data. Monitor.Wait
                // releases the catalog lock for up to 50 ms each round, so a sys.dm_exec_requests
                // query can read the progress and the attention check runs about every 50 ms.
                while (clock.Elapsed.TotalSeconds < catalog.RestoreSeconds)
                {
                    progress[0] = (float)(100 * clock.Elapsed.TotalSeconds / catalog.RestoreSeconds);
                    Monitor.Wait(catalog, 50);
                    if (attentionArrived())
                    {
                        answer.Cancelled = true;
                        return answer;
                    }
                }
            }
            finally
            {
                catalog.RunningRestores.Remove(progress);
            }

            var old = catalog.Find(name);
            var restored = new Database
            {
                Name = name,
                Id = old?.Id ?? catalog.Databases.Select(d => d.Id).DefaultIfEmpty(0).Max() + 1,
                Indexes = backup.Indexes,
                Files = backup.Files.Select((f, i) => new DatabaseFile
                {
                    LogicalName = f.LogicalName,
                    FileId = f.FileId,
                    Type = f.Type,
                    PhysicalName = (f.Type.Equals("LOG", StringComparison.OrdinalIgnoreCase) ? pathLdf : pathMdf) + names[i],
                }).ToList(),
            };
            if (old == null)
            {
                catalog.Databases.Add(restored);
            }
            else
            {
                catalog.Databases[catalog.Databases.IndexOf(old)] = restored;
            }
            return answer;
        }
    }
}
