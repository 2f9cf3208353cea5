/*
 * Generates T-SQL text for administering a SQL Server instance, and detects that instance's major
 * version and engine edition. Init queries the server once over its own short-lived connection and
 * stores ServerVersion and EngineEdition. ServerProperties and RestoreBase branch on
 * ServerVersion, so Init must run first against the same instance the scripts will target. Every
 * other method only builds a string and never touches the database; the caller executes the
 * returned script. Database names may arrive with or without square brackets, and the private
 * helpers normalise them and escape quotes or closing brackets depending on where the name lands.
 */
using System.Data.SqlClient;
using System.Linq;
using System.Text;

namespace welvoVex
{
    /// <summary>
    /// Holds detected server facts between Init and the script builders, so one instance should be
    /// initialised per target server.
    /// </summary>
    public class QueryDepot
    {
        //http://stackoverflow.com/questions/4208494/sql-server-safest-way-to-get-the-ms-sql-developer-edition
        //https://msdn.microsoft.com/en-us/library/ms200069.aspx
        public void Init(string connectionstring)
        {
            // Both properties are reset to Other before any network call, so if opening the
            // connection or either query throws, the object is left reporting Other rather than
            // values from an earlier Init.
            ServerVersion = EServerVersion.Other;
            EngineEdition = EEngineEdition.Other;
            // One connection serves both scalar queries; the using blocks dispose commands and
            // connection even when ExecuteScalar throws.
            using (var conn = new SqlConnection(connectionstring))
            {
                using (var versioncmd = new SqlCommand("SELECT SERVERPROPERTY('ProductVersion')", conn))
                {
                    using (var editioncmd = new SqlCommand("SELECT SERVERPROPERTY('EngineEdition')", conn))
                    {
                        // ProductVersion comes back as dotted text such as 10.50.1600.1, and
                        // EngineEdition as an integer, so both are turned into strings before
                        // being matched.
                        conn.Open();
                        var version = versioncmd.ExecuteScalar().ToString();
                        var edition = editioncmd.ExecuteScalar().ToString();
                        conn.Close();
                        // The unconditional break at the end of the body means only the first
                        // dotted segment, the major version, is examined; the loop never reaches a
                        // second segment.
                        foreach (var i in version.Split('.'))
                        {
                            switch (i)
                            {
                                case "09":
                                case "9": ServerVersion = EServerVersion.Version2005; break;
                                // Major 10 covers two releases, so the minor segment decides:
                                // 10.0.5500.0 has minor "0" and maps to 2008, while 10.50.1600.1
                                // has minor "50" and maps to 2008R2. A bare "10" with no dot falls
                                // to 2008R2.
                                case "10":
                                    {
                                        if (version.Split('.').Count() >= 2)
                                        {
                                            switch (version.Split('.')[1])
                                            {
                                                case "0":
                                                case "00": ServerVersion = EServerVersion.Version2008; break;
                                                default: ServerVersion = EServerVersion.Version2008R2; break;
                                            }
                                        }
                                        else
                                        {
                                            ServerVersion = EServerVersion.Version2008R2;
                                        }
                                    }
                                    break;
                                case "11": ServerVersion = EServerVersion.Version2012; break;
                                // Any major not listed, for example 12 from 12.0.2000.8, ends up
                                // as Other, which later selects the 2005-style property list and
                                // the newer restore table layout.
                                default: ServerVersion = EServerVersion.Other; break;
                            }
                            break;
                        }
                        // Integer codes 1 to 5 map to Personal, Standard, Enterprise, Express and
                        // Azure; the zero-padded spellings are accepted too, and any other code,
                        // including a null result turned into an empty string, becomes Other.
                        switch (edition)
                        {
                            case "1":
                            case "01": EngineEdition = EEngineEdition.Personal; break;
                            case "2":
                            case "02": EngineEdition = EEngineEdition.Standard; break;
                            case "3":
                            case "03": EngineEdition = EEngineEdition.Enterprise; break;
                            case "4":
                            case "04": EngineEdition = EEngineEdition.Express; break;
                            case "5":
                            case "05": EngineEdition = EEngineEdition.Azure; break;
                            default: EngineEdition = EEngineEdition.Other; break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Set by Init and read by ServerProperties and RestoreBase to pick version-specific SQL;
        /// before Init it holds the enum's default value.
        /// </summary>
        public EServerVersion ServerVersion { get; set; }

        /// <summary>
        /// Set by Init from the EngineEdition server property; nothing else in this class reads it.
        /// </summary>
        public EEngineEdition EngineEdition { get; set; }

        /// <summary>
        /// Adds only the missing side, so Sales becomes [Sales], [Sales stays [Sales] after gaining
        /// a closing bracket, and [Sales] is returned unchanged. It does not escape anything inside
        /// the name.
        /// </summary>
        private static string AddBracket(string s)
        {
            if (s.Left(1) != "[") s = "[" + s;
            if (s.Right(1) != "]") s = s + "]";
            return s;
        }

        /// <summary>
        /// Strips at most one leading [ and one trailing ], so [Sales] becomes Sales and [[x]]
        /// becomes [x]. Callers run it before escaping, so the brackets they add later are the only
        /// delimiters.
        /// </summary>
        private static string RemoveBracket(string s)
        {
            if (s.Left(1) == "[") s = s.Right(s.Length - 1);
            if (s.Right(1) == "]") s = s.Left(s.Length - 1);
            return s;
        }

        /// <summary>
        /// Doubles single quotes for a T-SQL string literal: O'Brien becomes O''Brien. A null stays
        /// null.
        /// </summary>
        static string EscapeLiteral(string s)
        {
            return s == null ? null : s.Replace("'", "''");
        }

        /// <summary>
        /// Doubles closing brackets for a bracketed T-SQL identifier: a]b becomes a]]b, so the
        /// result is safe to wrap in [ and ]. A null stays null.
        /// </summary>
        static string EscapeName(string s)
        {
            return s == null ? null : s.Replace("]", "]]");
        }

        /// <summary>
        /// The script returns a single row holding 1 when a database of that name exists and 0
        /// otherwise. The name is unbracketed and then quote-escaped, so [Sales] and Sales both
        /// compare as 'Sales'.
        /// </summary>
        public string BaseExistsInInstance(string baseName)
        {
            return string.Format(
              @"IF EXISTS (SELECT TOP 1 * FROM sys.databases WITH (NOLOCK) WHERE [name]='{0}') "
                + "BEGIN SELECT 1 END ELSE BEGIN SELECT 0 END", EscapeLiteral(RemoveBracket(baseName)));
        }

        /// <summary>
        /// Lists every database on the instance with its id and name; NOLOCK reads the catalog
        /// without waiting on locks.
        /// </summary>
        public string BaseList()
        {
            return
                @" SELECT "
                + " database_id AS [id] "
                + " ,name AS [name] "
                + " FROM SYS.DATABASES WITH (NOLOCK)";
        }

        /// <summary>
        /// Returns every file of every database from sys.master_files. Ordering is by file_id
        /// alone, so rows from different databases interleave; callers that need per-database
        /// grouping must group by DatabaseName themselves.
        /// </summary>
        public string BaseFileList()
        {
            return
                @" SELECT "
                + " DB_NAME(database_id) AS DatabaseName "
                + " ,Name AS LogicalName "
                + " ,Physical_Name AS FullFileName "
                + " ,file_id "
                + " ,type_desc as FileType "
                + " FROM sys.master_files WITH (NOLOCK) "
                + " ORDER BY file_id ";
        }

        /// <summary>
        /// Reads the instance's default folders from the registry through xp_instance_regread,
        /// which maps the generic MSSQLServer key onto the current instance's own key. Only the
        /// first piece is a verbatim string; the later pieces are ordinary C# strings, so each \\
        /// becomes a single backslash in the SQL.
        /// </summary>
        public string DefaultPathsFromInctance()
        {
            return
                @" DECLARE @PathData NVARCHAR(4000),@PathLog NVARCHAR(4000),@PathBackup NVARCHAR(4000); "
                + " EXEC MASTER.dbo.xp_instance_regread "
                + " N'HKEY_LOCAL_MACHINE' "
                + " , N'Software\\Microsoft\\MSSQLServer\\MSSQLServer' "
                + " , N'DefaultData' "
                + " , @PathData OUTPUT; "
                + " IF @PathData IS NULL BEGIN "
                + " EXEC MASTER.dbo.xp_instance_regread "
                + " N'HKEY_LOCAL_MACHINE' "
                + " , N'Software\\Microsoft\\MSSQLServer\\Setup' "
                + " , N'SQLDataRoot' "
                + " , @PathData OUTPUT; "
                + " IF @PathData IS NOT NULL SET @PathData=@PathData+'\\DATA' "
                + " END "
                + " EXEC MASTER.dbo.xp_instance_regread "
                + " N'HKEY_LOCAL_MACHINE' "
                + " , N'Software\\Microsoft\\MSSQLServer\\MSSQLServer' "
                + " , N'DefaultLog' "
                + " , @PathLog OUTPUT; "
                + " EXEC MASTER.dbo.xp_instance_regread "
                + " N'HKEY_LOCAL_MACHINE' "
                + " , N'Software\\Microsoft\\MSSQLServer\\MSSQLServer' "
                + " , N'BackupDirectory' "
                + " , @PathBackup OUTPUT; "
                + " SELECT @PathData AS PathData, ISNULL(@PathLog,@PathData) AS PathLog, @PathBackup AS PathBackup; ";
        }

        /// <summary>
        /// Returns one row per server property. The column aliased Value holds the property's name
        /// and the column aliased Variable holds its value, so callers must read them that way
        /// round.
        /// </summary>
        public string ServerProperties()
        {
            // Only properties the detected version knows are queried, and the lists grow with each
            // version.
            switch (ServerVersion)
            {
                case EServerVersion.Version2005:
                case EServerVersion.Other:
                    {
                        // Base list, shared by 2005 and by unrecognised versions, so an unknown
                        // newer server still gets a query built only from long-standing
                        // properties.
                        return " SELECT 'BuildClrVersion' AS [Value], SERVERPROPERTY('BuildClrVersion') AS [Variable] UNION ALL "
                               + " SELECT 'Collation' AS [Value], SERVERPROPERTY('Collation') AS [Variable] UNION ALL  "
                               + " SELECT 'CollationID' AS [Value], SERVERPROPERTY('CollationID') AS [Variable] UNION ALL  "
                               + " SELECT 'ComparisonStyle' AS [Value], SERVERPROPERTY('ComparisonStyle') AS [Variable] UNION ALL "
                               + " SELECT 'ComputerNamePhysicalNetBIOS' AS [Value], SERVERPROPERTY('ComputerNamePhysicalNetBIOS') AS [Variable] UNION ALL "
                               + " SELECT 'Edition' AS [Value], SERVERPROPERTY('Edition') AS [Variable] UNION ALL  "
                               + " SELECT 'EditionID' AS [Value], SERVERPROPERTY('EditionID') AS [Variable] UNION ALL  "
                               + " SELECT 'EngineEdition' AS [Value], SERVERPROPERTY('EngineEdition') AS [Variable] UNION ALL "
                               + " SELECT 'InstanceName' AS [Value], SERVERPROPERTY('InstanceName') AS [Variable] UNION ALL  "
                               + " SELECT 'IsClustered' AS [Value], SERVERPROPERTY('IsClustered') AS [Variable] UNION ALL  "
                               + " SELECT 'IsFullTextInstalled' AS [Value], SERVERPROPERTY('IsFullTextInstalled') AS [Variable] UNION ALL "
                               + " SELECT 'IsIntegratedSecurityOnly' AS [Value], SERVERPROPERTY('IsIntegratedSecurityOnly') AS [Variable] UNION ALL "
                               + " SELECT 'IsSingleUser' AS [Value], SERVERPROPERTY('IsSingleUser') AS [Variable] UNION ALL  "
                               + " SELECT 'LCID' AS [Value], SERVERPROPERTY('LCID') AS [Variable] UNION ALL  "
                               + " SELECT 'LicenseType' AS [Value], SERVERPROPERTY('LicenseType') AS [Variable] UNION ALL "
                               + " SELECT 'MachineName' AS [Value], SERVERPROPERTY('MachineName') AS [Variable] UNION ALL  "
                               + " SELECT 'NumLicenses' AS [Value], SERVERPROPERTY('NumLicenses') AS [Variable] UNION ALL  "
                               + " SELECT 'ProcessID' AS [Value], SERVERPROPERTY('ProcessID') AS [Variable] UNION ALL  "
                               + " SELECT 'ProductVersion' AS [Value], SERVERPROPERTY('ProductVersion') AS [Variable] UNION ALL "
                               + " SELECT 'ProductLevel' AS [Value], SERVERPROPERTY('ProductLevel') AS [Variable] UNION ALL  "
                               + " SELECT 'ResourceLastUpdateDateTime' AS [Value], SERVERPROPERTY('ResourceLastUpdateDateTime') AS [Variable] UNION ALL "
                               + " SELECT 'ResourceVersion' AS [Value], SERVERPROPERTY('ResourceVersion') AS [Variable] UNION ALL  "
                               + " SELECT 'ServerName' AS [Value], SERVERPROPERTY('ServerName') AS [Variable] UNION ALL  "
                               + " SELECT 'SqlCharSet' AS [Value], SERVERPROPERTY('SqlCharSet') AS [Variable] UNION ALL  "
                               + " SELECT 'SqlCharSetName' AS [Value], SERVERPROPERTY('SqlCharSetName') AS [Variable] UNION ALL "
                               + " SELECT 'SqlSortOrder' AS [Value], SERVERPROPERTY('SqlSortOrder') AS [Variable] UNION ALL  "
                               + " SELECT 'SqlSortOrderName' AS [Value], SERVERPROPERTY('SqlSortOrderName') AS [Variable] ";
                    }
                // Same as the base list plus the three Filestream properties.
                case EServerVersion.Version2008:
                case EServerVersion.Version2008R2:
                    {
                        return " SELECT 'BuildClrVersion' AS [Value], SERVERPROPERTY('BuildClrVersion') AS [Variable] UNION ALL "
                               + " SELECT 'Collation' AS [Value], SERVERPROPERTY('Collation') AS [Variable] UNION ALL  "
                               + " SELECT 'CollationID' AS [Value], SERVERPROPERTY('CollationID') AS [Variable] UNION ALL  "
                               + " SELECT 'ComparisonStyle' AS [Value], SERVERPROPERTY('ComparisonStyle') AS [Variable] UNION ALL "
                               + " SELECT 'ComputerNamePhysicalNetBIOS' AS [Value], SERVERPROPERTY('ComputerNamePhysicalNetBIOS') AS [Variable] UNION ALL "
                               + " SELECT 'Edition' AS [Value], SERVERPROPERTY('Edition') AS [Variable] UNION ALL  "
                               + " SELECT 'EditionID' AS [Value], SERVERPROPERTY('EditionID') AS [Variable] UNION ALL  "
                               + " SELECT 'EngineEdition' AS [Value], SERVERPROPERTY('EngineEdition') AS [Variable] UNION ALL "
                               + " SELECT 'InstanceName' AS [Value], SERVERPROPERTY('InstanceName') AS [Variable] UNION ALL  "
                               + " SELECT 'IsClustered' AS [Value], SERVERPROPERTY('IsClustered') AS [Variable] UNION ALL  "
                               + " SELECT 'IsFullTextInstalled' AS [Value], SERVERPROPERTY('IsFullTextInstalled') AS [Variable] UNION ALL "
                               + " SELECT 'IsIntegratedSecurityOnly' AS [Value], SERVERPROPERTY('IsIntegratedSecurityOnly') AS [Variable] UNION ALL "
                               + " SELECT 'IsSingleUser' AS [Value], SERVERPROPERTY('IsSingleUser') AS [Variable] UNION ALL  "
                               + " SELECT 'LCID' AS [Value], SERVERPROPERTY('LCID') AS [Variable] UNION ALL  "
                               + " SELECT 'LicenseType' AS [Value], SERVERPROPERTY('LicenseType') AS [Variable] UNION ALL "
                               + " SELECT 'MachineName' AS [Value], SERVERPROPERTY('MachineName') AS [Variable] UNION ALL  "
                               + " SELECT 'NumLicenses' AS [Value], SERVERPROPERTY('NumLicenses') AS [Variable] UNION ALL  "
                               + " SELECT 'ProcessID' AS [Value], SERVERPROPERTY('ProcessID') AS [Variable] UNION ALL  "
                               + " SELECT 'ProductVersion' AS [Value], SERVERPROPERTY('ProductVersion') AS [Variable] UNION ALL "
                               + " SELECT 'ProductLevel' AS [Value], SERVERPROPERTY('ProductLevel') AS [Variable] UNION ALL  "
                               + " SELECT 'ResourceLastUpdateDateTime' AS [Value], SERVERPROPERTY('ResourceLastUpdateDateTime') AS [Variable] UNION ALL "
                               + " SELECT 'ResourceVersion' AS [Value], SERVERPROPERTY('ResourceVersion') AS [Variable] UNION ALL  "
                               + " SELECT 'ServerName' AS [Value], SERVERPROPERTY('ServerName') AS [Variable] UNION ALL  "
                               + " SELECT 'SqlCharSet' AS [Value], SERVERPROPERTY('SqlCharSet') AS [Variable] UNION ALL  "
                               + " SELECT 'SqlCharSetName' AS [Value], SERVERPROPERTY('SqlCharSetName') AS [Variable] UNION ALL "
                               + " SELECT 'SqlSortOrder' AS [Value], SERVERPROPERTY('SqlSortOrder') AS [Variable] UNION ALL  "
                               + " SELECT 'SqlSortOrderName' AS [Value], SERVERPROPERTY('SqlSortOrderName') AS [Variable] UNION ALL "
                               + " SELECT 'FilestreamShareName' AS [Value], SERVERPROPERTY('FilestreamShareName') AS [Variable] UNION ALL "
                               + " SELECT 'FilestreamConfiguredLevel' AS [Value], SERVERPROPERTY('FilestreamConfiguredLevel') AS [Variable] UNION ALL "
                               + " SELECT 'FilestreamEffectiveLevel' AS [Value], SERVERPROPERTY('FilestreamEffectiveLevel') AS [Variable] ";
                    }
                // The 2008 list plus HadrManagerStatus, IsHadrEnabled and IsLocalDB.
                case EServerVersion.Version2012:
                    {
                        return " SELECT 'BuildClrVersion' AS [Value], SERVERPROPERTY('BuildClrVersion') AS [Variable] UNION ALL "
                               + " SELECT 'Collation' AS [Value], SERVERPROPERTY('Collation') AS [Variable] UNION ALL  "
                               + " SELECT 'CollationID' AS [Value], SERVERPROPERTY('CollationID') AS [Variable] UNION ALL  "
                               + " SELECT 'ComparisonStyle' AS [Value], SERVERPROPERTY('ComparisonStyle') AS [Variable] UNION ALL "
                               + " SELECT 'ComputerNamePhysicalNetBIOS' AS [Value], SERVERPROPERTY('ComputerNamePhysicalNetBIOS') AS [Variable] UNION ALL "
                               + " SELECT 'Edition' AS [Value], SERVERPROPERTY('Edition') AS [Variable] UNION ALL  "
                               + " SELECT 'EditionID' AS [Value], SERVERPROPERTY('EditionID') AS [Variable] UNION ALL  "
                               + " SELECT 'EngineEdition' AS [Value], SERVERPROPERTY('EngineEdition') AS [Variable] UNION ALL "
                               + " SELECT 'HadrManagerStatus' AS [Value], SERVERPROPERTY('HadrManagerStatus') AS [Variable] UNION ALL "
                               + " SELECT 'InstanceName' AS [Value], SERVERPROPERTY('InstanceName') AS [Variable] UNION ALL  "
                               + " SELECT 'IsClustered' AS [Value], SERVERPROPERTY('IsClustered') AS [Variable] UNION ALL  "
                               + " SELECT 'IsFullTextInstalled' AS [Value], SERVERPROPERTY('IsFullTextInstalled') AS [Variable] UNION ALL "
                               + " SELECT 'IsHadrEnabled' AS [Value], SERVERPROPERTY('IsHadrEnabled') AS [Variable] UNION ALL "
                               + " SELECT 'IsIntegratedSecurityOnly' AS [Value], SERVERPROPERTY('IsIntegratedSecurityOnly') AS [Variable] UNION ALL "
                               + " SELECT 'IsLocalDB' AS [Value], SERVERPROPERTY('IsLocalDB') AS [Variable] UNION ALL "
                               + " SELECT 'IsSingleUser' AS [Value], SERVERPROPERTY('IsSingleUser') AS [Variable] UNION ALL  "
                               + " SELECT 'LCID' AS [Value], SERVERPROPERTY('LCID') AS [Variable] UNION ALL  "
                               + " SELECT 'LicenseType' AS [Value], SERVERPROPERTY('LicenseType') AS [Variable] UNION ALL "
                               + " SELECT 'MachineName' AS [Value], SERVERPROPERTY('MachineName') AS [Variable] UNION ALL  "
                               + " SELECT 'NumLicenses' AS [Value], SERVERPROPERTY('NumLicenses') AS [Variable] UNION ALL  "
                               + " SELECT 'ProcessID' AS [Value], SERVERPROPERTY('ProcessID') AS [Variable] UNION ALL  "
                               + " SELECT 'ProductVersion' AS [Value], SERVERPROPERTY('ProductVersion') AS [Variable] UNION ALL "
                               + " SELECT 'ProductLevel' AS [Value], SERVERPROPERTY('ProductLevel') AS [Variable] UNION ALL  "
                               + " SELECT 'ResourceLastUpdateDateTime' AS [Value], SERVERPROPERTY('ResourceLastUpdateDateTime') AS [Variable] UNION ALL "
                               + " SELECT 'ResourceVersion' AS [Value], SERVERPROPERTY('ResourceVersion') AS [Variable] UNION ALL  "
                               + " SELECT 'ServerName' AS [Value], SERVERPROPERTY('ServerName') AS [Variable] UNION ALL  "
                               + " SELECT 'SqlCharSet' AS [Value], SERVERPROPERTY('SqlCharSet') AS [Variable] UNION ALL  "
                               + " SELECT 'SqlCharSetName' AS [Value], SERVERPROPERTY('SqlCharSetName') AS [Variable] UNION ALL "
                               + " SELECT 'SqlSortOrder' AS [Value], SERVERPROPERTY('SqlSortOrder') AS [Variable] UNION ALL  "
                               + " SELECT 'SqlSortOrderName' AS [Value], SERVERPROPERTY('SqlSortOrderName') AS [Variable] UNION ALL "
                               + " SELECT 'FilestreamShareName' AS [Value], SERVERPROPERTY('FilestreamShareName') AS [Variable] UNION ALL "
                               + " SELECT 'FilestreamConfiguredLevel' AS [Value], SERVERPROPERTY('FilestreamConfiguredLevel') AS [Variable] UNION ALL "
                               + " SELECT 'FilestreamEffectiveLevel' AS [Value], SERVERPROPERTY('FilestreamEffectiveLevel') AS [Variable] ";
                    }
                // Reached only when ServerVersion holds a value outside the listed enum members.
                default:
                    throw new System.ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Builds one batch that restores the last backup set in a .bak file under basename, with
        /// REPLACE, moving data files into pathMdf and log files into pathLdf. Only the file name
        /// part of each original path is kept, and a name that already belongs to another database
        /// gets a numeric suffix. Examples: C:\Old\Sales.mdf becomes pathMdf + Sales.mdf, or
        /// Sales1.mdf when another database owns Sales.mdf.
        /// </summary>
        public string RestoreBase(string basename, string fullbackfilename, string pathMdf, string pathLdf)
        {
            // The name is bracketed here and unbracketed again wherever it is used, so a caller
            // may pass either form.
            basename = AddBracket(basename);
            // The MOVE clauses append the bare file name straight onto these paths with no
            // separator in between, which is why they are normalised here first.
            pathMdf = pathMdf.IO_Path_AddBackslash();
            pathLdf = pathLdf.IO_Path_AddBackslash();


            StringBuilder sql = new StringBuilder();
            // INSERT ... EXEC needs the table to match the RESTORE FILELISTONLY result column for
            // column, and the column set depends on the server version.
            switch (ServerVersion)
            {
                case EServerVersion.Version2005:
                    {
                        // 2005 layout, without the TDEThumbprint column.
                        sql.AppendLine(@" DECLARE @Filelistonly TABLE ( ");
                        sql.AppendLine(@"  [LogicalName] NVARCHAR(128) NULL ");
                        sql.AppendLine(@" ,[PhysicalName] NVARCHAR(260) NULL ");
                        sql.AppendLine(@" ,[Type] CHAR(1) NULL ");
                        sql.AppendLine(@" ,[FileGroupName] NVARCHAR(128) NULL ");
                        sql.AppendLine(@" ,[Size] NUMERIC(20,0) NULL ");
                        sql.AppendLine(@" ,[MaxSize] NUMERIC(20,0) NULL ");
                        sql.AppendLine(@" ,[FileID] BIGINT NULL ");
                        sql.AppendLine(@" ,[CreateLSN] NUMERIC(25,0) NULL ");
                        sql.AppendLine(@" ,[DropLSN] NUMERIC(25,0)NULL ");
                        sql.AppendLine(@" ,[UniqueID] UNIQUEIDENTIFIER NULL ");
                        sql.AppendLine(@" ,[ReadOnlyLSN] NUMERIC(25,0) NULL ");
                        sql.AppendLine(@" ,[ReadWriteLSN] NUMERIC(25,0) NULL ");
                        sql.AppendLine(@" ,[BackupSizeInBytes] BIGINT NULL ");
                        sql.AppendLine(@" ,[SourceBlockSize] INT NULL ");
                        sql.AppendLine(@" ,[FileGroupID] INT NULL ");
                        sql.AppendLine(@" ,[LogGroupGUID] UNIQUEIDENTIFIER NULL ");
                        sql.AppendLine(@" ,[DifferentialBaseLSN] NUMERIC(25,0) NULL ");
                        sql.AppendLine(@" ,[DifferentialBaseGUID] UNIQUEIDENTIFIER NULL ");
                        sql.AppendLine(@" ,[IsReadOnly] BIT NULL ");
                        sql.AppendLine(@" ,[IsPresent] BIT NULL ");
                        sql.AppendLine(@" ) ");
                        break;
                    }
                case EServerVersion.Version2008:
                case EServerVersion.Version2008R2:
                case EServerVersion.Version2012:
                case EServerVersion.Other:
                    {
                        // Later layout with TDEThumbprint; unrecognised versions also take this
                        // branch.
                        sql.AppendLine(@" DECLARE @Filelistonly TABLE ( ");
                        sql.AppendLine(@"  [LogicalName] NVARCHAR(128) NULL ");
                        sql.AppendLine(@" ,[PhysicalName] NVARCHAR(260) NULL ");
                        sql.AppendLine(@" ,[Type] CHAR(1) NULL ");
                        sql.AppendLine(@" ,[FileGroupName] NVARCHAR(128) NULL ");
                        sql.AppendLine(@" ,[Size] NUMERIC(20,0) NULL ");
                        sql.AppendLine(@" ,[MaxSize] NUMERIC(20,0) NULL ");
                        sql.AppendLine(@" ,[FileID] BIGINT NULL ");
                        sql.AppendLine(@" ,[CreateLSN] NUMERIC(25,0) NULL ");
                        sql.AppendLine(@" ,[DropLSN] NUMERIC(25,0) NULL ");
                        sql.AppendLine(@" ,[UniqueID] UNIQUEIDENTIFIER NULL ");
                        sql.AppendLine(@" ,[ReadOnlyLSN] NUMERIC(25,0) NULL ");
                        sql.AppendLine(@" ,[ReadWriteLSN] NUMERIC(25,0) NULL ");
                        sql.AppendLine(@" ,[BackupSizeInBytes] BIGINT NULL ");
                        sql.AppendLine(@" ,[SourceBlockSize] INT NULL ");
                        sql.AppendLine(@" ,[FileGroupID] INT NULL ");
                        sql.AppendLine(@" ,[LogGroupGUID] UNIQUEIDENTIFIER NULL ");
                        sql.AppendLine(@" ,[DifferentialBaseLSN] NUMERIC(25,0) NULL ");
                        sql.AppendLine(@" ,[DifferentialBaseGUID] UNIQUEIDENTIFIER NULL ");
                        sql.AppendLine(@" ,[IsReadOnly] BIT NULL ");
                        sql.AppendLine(@" ,[IsPresent] BIT NULL ");
                        sql.AppendLine(@" ,[TDEThumbprint] VARBINARY(32) NULL ");
                        sql.AppendLine(@" ) ");
                        break;
                    }
                default:
                    throw new System.ArgumentOutOfRangeException();
            }

            sql.AppendLine(@"");

            // Receives RESTORE HEADERONLY output, so its columns must also match the server's
            // result set; the optional tail columns are appended below.
            sql.AppendLine(@" DECLARE @Headeronly TABLE ( ");
            sql.AppendLine(@"  [BackupName] nvarchar(128) NULL ");
            sql.AppendLine(@" ,[BackupDescription] nvarchar(255) NULL ");
            sql.AppendLine(@" ,[BackupType] smallint NULL ");
            sql.AppendLine(@" ,[ExpirationDate] datetime NULL ");
            sql.AppendLine(@" ,[Compressed] TINYINT NULL ");
            sql.AppendLine(@" ,[Position] smallint NULL ");
            sql.AppendLine(@" ,[DeviceType] tinyint NULL ");
            sql.AppendLine(@" ,[UserName] nvarchar(128) NULL ");
            sql.AppendLine(@" ,[ServerName] nvarchar(128) NULL ");
            sql.AppendLine(@" ,[DatabaseName] nvarchar(128) NULL ");
            sql.AppendLine(@" ,[DatabaseVersion] int NULL ");
            sql.AppendLine(@" ,[DatabaseCreationDate] datetime NULL ");
            sql.AppendLine(@" ,[BackupSize] numeric(20,0) NULL ");
            sql.AppendLine(@" ,[FirstLSN] numeric(25,0) NULL ");
            sql.AppendLine(@" ,[LastLSN] numeric(25,0) NULL ");
            sql.AppendLine(@" ,[CheckpointLSN] numeric(25,0) NULL ");
            sql.AppendLine(@" ,[DatabaseBackupLSN] numeric(25,0) NULL ");
            sql.AppendLine(@" ,[BackupStartDate] datetime NULL ");
            sql.AppendLine(@" ,[BackupFinishDate] datetime NULL ");
            sql.AppendLine(@" ,[SortOrder] smallint NULL ");
            sql.AppendLine(@" ,[CodePage] smallint NULL ");
            sql.AppendLine(@" ,[UnicodeLocaleId] int NULL ");
            sql.AppendLine(@" ,[UnicodeComparisonStyle] int NULL ");
            sql.AppendLine(@" ,[CompatibilityLevel] tinyint NULL ");
            sql.AppendLine(@" ,[SoftwareVendorId] int NULL ");
            sql.AppendLine(@" ,[SoftwareVersionMajor] int NULL ");
            sql.AppendLine(@" ,[SoftwareVersionMinor] int NULL ");
            sql.AppendLine(@" ,[SoftwareVersionBuild] int NULL ");
            sql.AppendLine(@" ,[MachineName] nvarchar(128) NULL ");
            sql.AppendLine(@" ,[Flags] int NULL ");
            sql.AppendLine(@" ,[BindingID] uniqueidentifier NULL ");
            sql.AppendLine(@" ,[RecoveryForkID] uniqueidentifier NULL ");
            sql.AppendLine(@" ,[Collation] nvarchar(128) NULL ");
            sql.AppendLine(@" ,[FamilyGUID] uniqueidentifier NULL ");
            sql.AppendLine(@" ,[HasBulkLoggedData] bit NULL ");
            sql.AppendLine(@" ,[IsSnapshot] bit NULL ");
            sql.AppendLine(@" ,[IsReadOnly] bit NULL ");
            sql.AppendLine(@" ,[IsSingleUser] bit NULL ");
            sql.AppendLine(@" ,[HasBackupChecksums] bit NULL ");
            sql.AppendLine(@" ,[IsDamaged] bit NULL ");
            sql.AppendLine(@" ,[BeginsLogChain] bit NULL ");
            sql.AppendLine(@" ,[HasIncompleteMetaData] bit NULL ");
            sql.AppendLine(@" ,[IsForceOffline] bit NULL ");
            sql.AppendLine(@" ,[IsCopyOnly] bit NULL ");
            sql.AppendLine(@" ,[FirstRecoveryForkID] uniqueidentifier NULL ");
            sql.AppendLine(@" ,[ForkPointLSN] numeric(25,0) NULL ");
            sql.AppendLine(@" ,[RecoveryModel] nvarchar(60) NULL ");
            sql.AppendLine(@" ,[DifferentialBaseLSN] numeric(25,0) NULL ");
            sql.AppendLine(@" ,[DifferentialBaseGUID] uniqueidentifier NULL ");
            sql.AppendLine(@" ,[BackupTypeDescription] nvarchar(60) NULL ");
            sql.AppendLine(@" ,[BackupSetGUID] uniqueidentifier NULL ");
            // CompressedBackupSize is added for any ServerVersion except the enum's default value.
            // The containment column is added as well for any version other than 2005, 2008 and
            // 2008R2, which covers 2012 and Other.
            if (ServerVersion != default(EServerVersion))
            {
                sql.AppendLine(@" ,[CompressedBackupSize] bigint NULL ");
                if (!(ServerVersion == EServerVersion.Version2005 || ServerVersion == EServerVersion.Version2008 || ServerVersion == EServerVersion.Version2008R2))
                {
                    sql.AppendLine(" ,[containment] tinyint\u00A0not NULL ");
                }
            }
            sql.AppendLine(@" ) ");

            sql.AppendLine(@"");

            // The file name is escaped twice because it sits in a literal nested inside the EXEC
            // string literal. O'Brien.bak is written as O''''Brien.bak here, becomes O''Brien.bak
            // inside the dynamic string, and is parsed there as O'Brien.bak.
            sql.AppendLine(@"INSERT INTO @Headeronly");
            sql.AppendLine(@"EXEC ('RESTORE HEADERONLY FROM DISK = N''" + EscapeLiteral(EscapeLiteral(fullbackfilename)) + "''')");
            sql.AppendLine(@"DECLARE @Position INT");
            // A file written with NOINIT can hold several backup sets, and the highest Position is
            // the most recent one appended, so that set is restored.
            sql.AppendLine(@"SELECT @Position=MAX([Position]) FROM @Headeronly");

            sql.AppendLine(@"");

            sql.AppendLine(@"DECLARE @SQL NVARCHAR(MAX)");

            sql.AppendLine(@"");

            // The file list must come from the same backup set that will be restored, so @Position
            // is spliced into the dynamic FILE option.
            sql.AppendLine(@"SET @SQL='RESTORE FILELISTONLY FROM DISK = N''" + EscapeLiteral(EscapeLiteral(fullbackfilename)) + "'' WITH FILE = '+CONVERT(NVARCHAR,@Position)");
            sql.AppendLine(@"INSERT INTO @Filelistonly EXEC (@SQL)");
            sql.AppendLine(@"DELETE FROM @Filelistonly WHERE PhysicalName IS NULL");

            sql.AppendLine(@"");

            // Cuts each path down to its file name: reversing C:\Data\Sales.mdf puts the last
            // backslash first, the text before it is fdm.selaS, and reversing that back gives
            // Sales.mdf. Paths with no backslash become NULL and are deleted.
            sql.AppendLine(@"UPDATE @Filelistonly SET PhysicalName =  REVERSE(PhysicalName)");
            sql.AppendLine(@"UPDATE @Filelistonly SET PhysicalName = CASE WHEN PATINDEX('%\%',PhysicalName)<=0 THEN NULL ELSE SUBSTRING(PhysicalName,1,PATINDEX('%\%',PhysicalName)-1) END");
            sql.AppendLine(@"DELETE FROM @Filelistonly WHERE PhysicalName IS NULL");
            sql.AppendLine(@"UPDATE @Filelistonly SET PhysicalName =  REVERSE(PhysicalName)");

            sql.AppendLine(@"");

            // pName and lName keep the original file name and logical name, so after PhysicalName
            // has been renamed the rows can still be matched back to @Filelistonly.
            sql.AppendLine(@"DECLARE @Filelistonly_Split TABLE ([LogicalName] NVARCHAR(128) NULL,[PhysicalName] NVARCHAR(260) NULL, [pName] NVARCHAR(260) NULL, [lName] NVARCHAR(128) NULL, [fName] NVARCHAR(260) NULL, [fExt] NVARCHAR(260))");
            sql.AppendLine(@"INSERT INTO @Filelistonly_Split([lName],[pName],[LogicalName],[PhysicalName])");
            sql.AppendLine(@"SELECT [LogicalName],[PhysicalName],[LogicalName],[PhysicalName] FROM @Filelistonly");

            sql.AppendLine(@"");

            // Splits at the first dot: Sales.mdf gives fName Sales and fExt mdf, and a.b.mdf gives
            // fName a and fExt b.mdf. Suffixes are later placed between these two parts.
            sql.AppendLine(@"UPDATE @Filelistonly_Split SET");
            sql.AppendLine("\t [fName]=CASE WHEN PATINDEX('%.%',PhysicalName)<=0 THEN PhysicalName ELSE LEFT(PhysicalName,PATINDEX('%.%',PhysicalName)-1) END");
            sql.AppendLine("\t,[fExt]=CASE WHEN PATINDEX('%.%',PhysicalName)<=0 THEN NULL ELSE RIGHT(PhysicalName,LEN(PhysicalName)-PATINDEX('%.%',PhysicalName)) END");

            sql.AppendLine(@"");

            // Snapshot of every file already registered on the instance, reduced in the same way
            // to its bare file name so it can be compared with the backup's file names.
            sql.AppendLine(@"DECLARE @ExistBases TABLE ([Name] SYSNAME, LogicalName SYSNAME, PhysicalName NVARCHAR(MAX))");
            sql.AppendLine(@"INSERT INTO @ExistBases([Name], LogicalName, PhysicalName)");
            sql.AppendLine(@"SELECT DB_NAME(database_id),Name AS LogicalName,Physical_Name");
            sql.AppendLine(@"FROM sys.master_files WITH (NOLOCK)");
            // Unlike the backup list, rows here without a backslash are left as NULL rather than
            // deleted; a NULL never equals anything in the join, so they never count as clashes.
            sql.AppendLine(@"UPDATE @ExistBases SET PhysicalName =  REVERSE(PhysicalName)");
            sql.AppendLine(@"UPDATE @ExistBases SET PhysicalName = CASE WHEN PATINDEX('%\%',PhysicalName)<=0 THEN NULL ELSE SUBSTRING(PhysicalName,1,PATINDEX('%\%',PhysicalName)-1) END");
            sql.AppendLine(@"UPDATE @ExistBases SET PhysicalName =  REVERSE(PhysicalName)");

            sql.AppendLine(@"");

            // The loop runs while any backup file name is used by a database other than the
            // target. Files owned by the target are left out of that test because REPLACE
            // overwrites that database anyway.
            sql.AppendLine(@"DECLARE @Step INT");
            sql.AppendLine(@"SET @Step=1");
            sql.AppendLine(@"WHILE EXISTS (");
            sql.AppendLine("\tSELECT TOP 1 * FROM @Filelistonly_Split fs");
            sql.AppendLine("\tJOIN @ExistBases eb ON eb.PhysicalName=fs.PhysicalName");
            sql.AppendLine("\tWHERE eb.Name<>'" + EscapeLiteral(RemoveBracket(basename)) + "'");
            sql.AppendLine(@") BEGIN");
            // Each clashing row is rebuilt from its unchanged fName and fExt with the current step
            // number, so a row tries Sales1.mdf, then Sales2.mdf, and so on until nothing on the
            // instance uses the name. The join here has no owner filter, so once the loop runs,
            // rows matching the target's own files are renamed too.
            sql.AppendLine("\tUPDATE S SET");
            sql.AppendLine("\t\tS.PhysicalName = S.fName+CONVERT(NVARCHAR,@Step)+CASE WHEN S.fExt IS NULL THEN '' ELSE '.'+S.fExt END");
            sql.AppendLine("\tFROM @Filelistonly_Split S");
            sql.AppendLine("\tJOIN @ExistBases eb ON eb.PhysicalName=S.PhysicalName");
            sql.AppendLine("\tSET @Step=@Step+1");
            sql.AppendLine(@"END");

            sql.AppendLine(@"");

            // Copies the final names back, matching on the original logical and file names kept in
            // lName and pName.
            sql.AppendLine(@"UPDATE f1 SET f1.PhysicalName=f2.PhysicalName");
            sql.AppendLine(@"FROM @Filelistonly f1");
            sql.AppendLine(@"JOIN @Filelistonly_Split f2 ON f1.LogicalName=f2.lName AND f1.PhysicalName=f2.pName");

            sql.AppendLine(@"");

            sql.AppendLine(@"DECLARE @LogicalName NVARCHAR(128), @PhysicalName NVARCHAR(260), @Type CHAR(1)");
            // The database name is unbracketed, its closing brackets doubled, rebracketed, and
            // then quote-escaped once because it sits inside the @SQL literal: a name a'b is
            // written as [a''b] here and becomes [a'b] in the executed RESTORE.
            sql.AppendLine(@"SET @SQL='RESTORE DATABASE " + EscapeLiteral(AddBracket(EscapeName(RemoveBracket(basename)))) + " FROM DISK = N''" + EscapeLiteral(EscapeLiteral(fullbackfilename)) + "'' WITH FILE = '+CONVERT(NVARCHAR,@Position)+',REPLACE, '");
            // Files are visited in FileID order, and each MOVE clause ends in a comma that the
            // closing options below complete.
            sql.AppendLine(@"DECLARE cursor_restore CURSOR LOCAL FAST_FORWARD READ_ONLY FOR");
            sql.AppendLine(@"SELECT [LogicalName], [PhysicalName], [Type] FROM @Filelistonly ORDER BY FileID");
            sql.AppendLine(@"OPEN cursor_restore");
            sql.AppendLine(@"FETCH FROM cursor_restore INTO @LogicalName, @PhysicalName, @Type");
            sql.AppendLine(@"WHILE @@FETCH_STATUS = 0 BEGIN");
            // Type L rows are log files and go to pathLdf; every other type, including data and
            // full-text files, goes to pathMdf. The path is escaped twice for the same
            // nested-literal reason as the backup file name, and the logical and file names read
            // from the backup have their quotes doubled as they enter @SQL.
            sql.AppendLine(@"IF @Type='L' BEGIN");
            sql.AppendLine(@"SET @SQL=@SQL+'");
            sql.AppendLine(@"MOVE N'''+REPLACE(@LogicalName,'''','''''')+''' TO N''" + EscapeLiteral(EscapeLiteral(pathLdf)) + @"'+REPLACE(@PhysicalName,'''','''''')+''','");
            sql.AppendLine(@"END ELSE BEGIN");
            sql.AppendLine(@"SET @SQL=@SQL+'");
            sql.AppendLine(@"MOVE N'''+REPLACE(@LogicalName,'''','''''')+''' TO N''" + EscapeLiteral(EscapeLiteral(pathMdf)) + @"'+REPLACE(@PhysicalName,'''','''''')+''','");
            sql.AppendLine(@"END");
            sql.AppendLine(@"FETCH FROM cursor_restore INTO @LogicalName, @PhysicalName, @Type");
            sql.AppendLine(@"END CLOSE cursor_restore DEALLOCATE cursor_restore");

            sql.AppendLine(@"");

            // Closes the WITH list after the trailing comma of the last MOVE; STATS = 10 makes the
            // server report progress every ten percent.
            sql.AppendLine(@"SET @SQL=@SQL+'");
            sql.AppendLine(@"NOUNLOAD, STATS = 10 '");

            sql.AppendLine(@"");

            // The restore runs only here, after every file name has been resolved; nothing before
            // this line changes the instance.
            sql.AppendLine(@"EXEC (@SQL)");

            return sql.ToString();
        }

        /// <summary>
        /// Polls progress from a separate connection while a restore runs, returning one
        /// percent_complete row per active RESTORE DATABASE request and no rows when none is
        /// running.
        /// </summary>
        public string RestoreBaseProgressPersent()
        {
            return
                  "SELECT percent_complete"
                + " FROM sys.dm_exec_requests WITH (NOLOCK)"
                + " WHERE command In ('RESTORE DATABASE')";
        }

        /// <summary>
        /// Writes a full backup to path + name + .bak. NOINIT appends a new backup set to an
        /// existing file instead of overwriting it, which is why RestoreBase picks the highest
        /// Position. SKIP bypasses the expiration check of the sets already in the file.
        /// </summary>
        public string BackupBase(string basename, string path)
        {
            basename = RemoveBracket(basename);
            path = path.IO_Path_AddBackslash();
            StringBuilder sql = new StringBuilder();
            // The same name is escaped two ways: a]b'c appears as the identifier [a]]b'c] and
            // inside the file literal as a]b''c.bak.
            sql.AppendLine(@"BACKUP DATABASE [" + EscapeName(basename) + "] TO DISK = '" + EscapeLiteral(path) + EscapeLiteral(basename) + @".bak' WITH NOFORMAT, NOINIT,");
            sql.AppendLine(@"NAME = '" + EscapeLiteral(basename) + @"-Full Database Backup',");
            sql.AppendLine(@"SKIP, NOREWIND, NOUNLOAD,  STATS = 10");
            return sql.ToString();
        }

        /// <summary>
        /// The IF EXISTS guard turns a drop of a missing database into a no-op instead of an error.
        /// Brackets are stripped first so the literal compares against the plain name.
        /// </summary>
        public string DropDatabase(string basename)
        {
            basename = RemoveBracket(basename);
            StringBuilder sql = new StringBuilder();
            sql.AppendLine(@"IF  EXISTS (SELECT name FROM sys.databases WHERE name = N'" + EscapeLiteral(basename) + "')");
            sql.AppendLine(@"DROP DATABASE [" + EscapeName(basename) + @"]");
            return sql.ToString();
        }

        /// <summary>
        /// Reports fragmentation and size for each named index of each user table in the given
        /// database, as one row per matching index and partition-stats pair.
        /// </summary>
        public string IndexStatistic(string basename)
        {
            basename = RemoveBracket(basename);
            StringBuilder sql = new StringBuilder();
            // USE switches the session to the target database, and the rest of the script relies
            // on it: DB_ID(DB_NAME()) and the sys catalog views all resolve against the current
            // database.
            sql.AppendLine(@"USE [" + EscapeName(basename) + "]");
            // The leading semicolon terminates the USE statement, which a WITH clause starting a
            // common table expression requires.
            sql.AppendLine(@";WITH st AS (");
            sql.AppendLine("\tSELECT [object_id],[index_id],[avg_fragmentation_in_percent],index_type_desc");
            // LIMITED is the cheapest scan mode; only in-row data allocation units are kept, so
            // LOB and row-overflow pages do not add rows.
            sql.AppendLine("\tFROM sys.dm_db_index_physical_stats(DB_ID(DB_NAME()),NULL,NULL,NULL,'LIMITED')");
            sql.AppendLine("\tWHERE [alloc_unit_type_desc] = 'IN_ROW_DATA'");
            sql.AppendLine(@") SELECT");
            sql.AppendLine("\t s.name AS [TableSchema]");
            sql.AppendLine("\t,t.[object_id] AS [TableId]");
            sql.AppendLine("\t,t.name AS [TableName]");
            sql.AppendLine(@" ,i.index_id AS [IndexId]");
            sql.AppendLine("\t,i.name AS [IndexName]");
            sql.AppendLine("\t,st.index_type_desc AS [IndexType]");
            // Pages are 8 KB, so page count times 8 gives kilobytes: 125 used pages report as
            // 1000.
            sql.AppendLine("\t,p.used_page_count*8 AS [SizeKb]");
            sql.AppendLine("\t,ROUND(st.avg_fragmentation_in_percent,0) AS [Fragmentation]");
            sql.AppendLine(@"FROM sys.tables t WITH (NOLOCK)");
            sql.AppendLine(@"INNER JOIN sys.schemas s WITH (NOLOCK) ON s.[schema_id]=t.[schema_id]");
            sql.AppendLine(@"INNER JOIN sys.indexes i WITH (NOLOCK) ON i.[object_id]=t.[object_id]");
            sql.AppendLine(@"INNER JOIN st ON st.[object_id]=t.[object_id] AND st.index_id=i.index_id");
            sql.AppendLine(@"INNER JOIN sys.dm_db_partition_stats p WITH (NOLOCK) ON p.[object_id]=t.[object_id] AND p.index_id=i.index_id");
            // Type U keeps user tables only, and a NULL index name excludes heaps, so tables
            // without a clustered index appear only through their nonclustered indexes.
            sql.AppendLine(@"WHERE t.[type]='U' AND i.name IS NOT NULL");
            return sql.ToString();
        }
    }
}
