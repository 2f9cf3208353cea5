/*
 * Loads an instance's databases and their files in one call. The depot's BaseList and BaseFileList
 * texts are joined and passed to GetDataSet. Its first table yields Base objects, and its second
 * yields BaseFile rows, each attached to the Base of the same name. Init clears earlier results
 * before loading, and ValueList then exposes the instance name under the key "InstanceName".
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using quaveriaSql;
using welvoVex;

namespace caldeTix.Model {
    public class Bases {
        private string _connectionstring;
        private QueryDepot _queryDepot;

        public readonly List<Base> BaseList = new List<Base>();
        public readonly Dictionary<string, string> ValueList = new Dictionary<string, string>();
        public string InstanceName { get; private set; }

        public void Init(String connectionstring, QueryDepot queryDepot) {
            this._connectionstring = connectionstring;
            this._queryDepot = queryDepot;
            // Without this, a second Init would append duplicate bases, and ValueList.Add would
            // throw on the existing "InstanceName" key.
            this.Clear();

            if (this._queryDepot == null) {
                this._queryDepot = new QueryDepot();
                this._queryDepot.Init(this._connectionstring);
            }

            Query query = new Query(this._connectionstring, 15);
            // Taken from the Data Source part of the connection string, e.g. "srv\SQL1", not read
            // from the server.
            this.InstanceName = new SqlConnectionStringBuilder(this._connectionstring).DataSource;

            StringBuilder sbQueryText = new StringBuilder();
            sbQueryText.Append(this._queryDepot.BaseList());
            sbQueryText.Append(this._queryDepot.BaseFileList());

            DataSet ds = query.GetDataSet(sbQueryText.ToString());

            DataTable dtBase = ds.Tables[0];

            for (int i = 0; i < dtBase.Rows.Count; i++) {
                int id = Convert.ToInt32(dtBase.Rows[i]["id"]);
                String name = Convert.ToString(dtBase.Rows[i]["name"]);

                Base item = new Base(this._connectionstring, this._queryDepot, id, name);

                this.BaseList.Add(item);
            }


            DataTable dt = ds.Tables[1];

            for (int i = 0; i < dt.Rows.Count; i++) {
                String baseName = Convert.ToString(dt.Rows[i]["DatabaseName"]);

                String logicalName = Convert.ToString(dt.Rows[i]["LogicalName"]);
                String fullFileName = Convert.ToString(dt.Rows[i]["FullFileName"]);
                int fileid = Convert.ToInt32(dt.Rows[i]["file_id"]);
                // Parsing ignores case, so "ROWS" and "log" both match; any other text throws and
                // leaves Init with bases loaded but files only partly attached.
                EBaseFileType fileType = (EBaseFileType)Enum.Parse(typeof(EBaseFileType), Convert.ToString(dt.Rows[i]["FileType"]), true);

                // A linear, case-insensitive name match. A file whose database is missing from
                // BaseList is dropped, and the stored name uses the Base's own spelling.
                foreach (Base item in this.BaseList) {
                    if (item.Name.Equals(baseName, StringComparison.OrdinalIgnoreCase)) {
                        item.BaseFileList.Add(new BaseFile(item.Name, logicalName, fullFileName, fileid, fileType));
                        break;
                    }
                }
            }

            this.ValueList.Add("InstanceName", this.InstanceName);
        }

        public void Clear() {
            this.BaseList.Clear();
            this.InstanceName = null;
            this.ValueList.Clear();
        }
    }
}
