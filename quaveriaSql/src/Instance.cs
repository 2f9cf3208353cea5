/*
 * Reads a server's default data, log and backup folders and its server settings by running two
 * queries taken from a QueryDepot. The results are stored in properties and mirrored into two
 * dictionaries. Init must run before anything is read, and it clears old values first, so the same
 * object can be initialised again.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using welvoVex;

namespace quaveriaSql
{
    public class Instance
    {
        public readonly Dictionary<string,string> ValueList;
        public readonly Dictionary<string, string> ServerProperties;

        /// <summary>
        /// コントラクト
        /// </summary>
        public Instance()
        {
            ValueList = new Dictionary<string, string>();
            ServerProperties = new Dictionary<string, string>();
        }

        /// <summary>
        /// 初期化
        /// 値を取得して格納
        /// </summary>
        /// <param name="connectionstring"></param>
        /// <param name="queryDepot"></param>
        public void Init(string connectionstring, QueryDepot queryDepot)
        {
            // Clearing is required because ToValueList and the settings loop use Add, which throws
            // on a key that is already present.
            Clear();
            if (queryDepot == null)
            {
                // When no depot is passed, one is built and initialised for this same connection
                // string.
                queryDepot = new QueryDepot();
                queryDepot.Init(connectionstring);
            }
            // Each GetDataSet call opens and closes its own connection.
            using var query = new Query(connectionstring, 15);
            var defaultPathsSql = queryDepot.DefaultPathsFromInctance();
            var serverProperties = queryDepot.ServerProperties();
            // Only the first result set is read, and its first row must exist, since an empty
            // result throws at Rows[0].
            var defaultPathsDataTable = query.GetDataSet(defaultPathsSql).Tables[0];
            var serverPropertiesTable = query.GetDataSet(serverProperties).Tables[0];

            this.InstanceName = new SqlConnectionStringBuilder(connectionstring).DataSource;
            // Convert.ToString turns a database NULL into an empty string rather than null.
            this.PathData = System.Convert.ToString(defaultPathsDataTable.Rows[0]["PathData"]);
            this.PathLog = System.Convert.ToString(defaultPathsDataTable.Rows[0]["PathLog"]);
            this.PathBackup = System.Convert.ToString(defaultPathsDataTable.Rows[0]["PathBackup"]);
            this.ToValueList();

            foreach (DataRow serverprop in serverPropertiesTable.Rows)
            {
                // The "Value" column becomes the key and the "Variable" column the value; if two
                // rows share a key, Add throws.
                ServerProperties.Add(serverprop["Value"].ToString(), serverprop["Variable"].ToString());
            }

        }
        /// <summary>
        /// インスタンス変数からディクショナリに格納
        /// </summary>
        private void ToValueList()
        {
            // The dictionary keys match the property names, so callers can look values up by name.
            ValueList.Add("InstanceName", InstanceName);
            ValueList.Add("PathData", PathData);
            ValueList.Add("PathLog", PathLog);
            ValueList.Add("PathBackup", PathBackup);
        }

        /// <summary>
        /// 値を空に
        /// </summary>
        public void Clear()
        {
            InstanceName = null;
            PathData = null;
            PathLog = null;
            PathBackup = null;
            ValueList.Clear();
            ServerProperties.Clear();
        }

        // 変数群
        public string InstanceName { get; private set; }
        public string PathData { get; private set; }
        public string PathLog { get; private set; }
        public string PathBackup { get; private set; }
    }
}
