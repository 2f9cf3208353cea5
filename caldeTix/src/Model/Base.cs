/*
 * Represents one database of an instance: its id, its name, and a category worked out from the
 * name. It holds the database's data and log files, which Bases.Init adds after construction, and
 * it loads an index list on demand. IndexListLoad rebuilds IndexList from the first table that
 * GetDataSet returns for the depot's IndexStatistic text, then sets IndexListLoaded.
 * CountFilesData and CountFilesLog recount BaseFileList on every read.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using quaveriaSql;
using welvoVex;

namespace caldeTix.Model {
    public class Base {
        public enum ETypeBase {
            User,
            System,
            Report
        };

        private string _connectionstring;
        private QueryDepot _queryDepot;

        /// <summary>
        /// The list is created empty here. The field is readonly but its contents are not, so
        /// callers add files to it directly.
        /// </summary>
        public readonly List<BaseFile> BaseFileList;
        public readonly List<Index> IndexList;

        public int Id { get; set; }
        public String Name { get; set; }
        public ETypeBase Type { get; set; }

        public Int32 CountFilesData {
            get { return BaseFileList.Count(file => file.FileType == EBaseFileType.Rows); }
        }

        public Int32 CountFilesLog {
            get { return BaseFileList.Count(file => file.FileType == EBaseFileType.Log); }
        }

        public Base(string connectionstring, QueryDepot queryDepot, int id, String name) {
            this._connectionstring = connectionstring;
            this._queryDepot = queryDepot;

            // A null depot is replaced by a new one initialised with this connection string, so
            // IndexListLoad always has one to ask.
            if (this._queryDepot == null) {
                this._queryDepot = new QueryDepot();
                this._queryDepot.Init(this._connectionstring);
            }

            this.BaseFileList = new List<BaseFile>();
            this.IndexList = new List<Index>();
            this.Id = id;
            this.Name = name;

            // These comparisons are exact and case-sensitive, so "Master" is classed as User.
            if (name == "master" || name == "tempdb" || name == "model" || name == "msdb") {
                this.Type = ETypeBase.System;
            }
            else if (name.Length >= 13 && name.Substring(0, 13) == "ReportServer$") {
                this.Type = ETypeBase.Report;
            }
            else {
                this.Type = ETypeBase.User;
            }

            this.IndexListLoaded = false;
        }

        public void IndexListLoad() {
            // Cleared first so that a reload replaces the list instead of appending to it; the
            // flag goes with it until the list is whole again.
            this.IndexList.Clear();
            this.IndexListLoaded = false;

            using (Query query = new Query(this._connectionstring, 15)) {
                DataTable dt = query.GetDataSet(this._queryDepot.IndexStatistic(this.Name)).Tables[0];

                for (int i = 0; i < dt.Rows.Count; i++) {
                    string tableSchema = Convert.ToString(dt.Rows[i]["TableSchema"]);
                    int tableId = Convert.ToInt32(dt.Rows[i]["TableId"]);
                    string tableName = Convert.ToString(dt.Rows[i]["TableName"]);
                    int indexId = Convert.ToInt32(dt.Rows[i]["IndexId"]);
                    string indexName = Convert.ToString(dt.Rows[i]["IndexName"]);
                    string indexType = Convert.ToString(dt.Rows[i]["IndexType"]);
                    // Convert.ToInt32 throws on DBNull, while Convert.ToString turns DBNull into
                    // an empty string, so only the numeric columns must be non-null in every row.
                    int sizeKb = Convert.ToInt32(dt.Rows[i]["SizeKb"]);
                    int fragmentation = Convert.ToInt32(dt.Rows[i]["Fragmentation"]);

                    var item = new Index(
                        this._connectionstring,
                        this._queryDepot,
                        this.Name,
                        tableSchema,
                        tableId,
                        tableName,
                        indexId,
                        indexName,
                        indexType,
                        sizeKb,
                        fragmentation
                        );

                    this.IndexList.Add(item);
                }
            }

            // Set only after every row is added; if the query or a conversion throws, the flag
            // stays false.
            this.IndexListLoaded = true;
        }



        public bool IndexListLoaded { get; private set; }
    }
}
