/*
 * Holds one index row from Base.IndexListLoad: the database, table schema, id and name, index id,
 * name and type, size in kilobytes and fragmentation. Identity values are fixed after
 * construction, while SizeKb and Fragmentation stay settable.
 */
using System;
using welvoVex;

namespace caldeTix.Model {
    public class Index {
        public string BaseName { get; private set; }

        private string _connectionstring;
        private QueryDepot _queryDepot;

        public string TableSchema { get; private set; }

        public int TableId { get; private set; }

        public string TableName { get; private set; }

        public int IndexId { get; private set; }

        public string IndexName { get; private set; }

        public string IndexType { get; private set; }

        /// <summary>
        /// Both numbers reach here through Convert.ToInt32, which rounds any fractional source
        /// value to a whole number.
        /// </summary>
        public int SizeKb { get; set; }

        public int Fragmentation { get; set; }

        public Index(string connectionstring, QueryDepot queryDepot, String baseName, string tableSchema, int tableId, string tableName, int indexId, string indexName, string indexType, int sizeKb, int fragmentation) {
            this._connectionstring = connectionstring;
            this._queryDepot = queryDepot;

            // As in Base and Bases, a null depot is replaced by one initialised with this
            // connection string.
            if (this._queryDepot == null) {
                this._queryDepot = new QueryDepot();
                this._queryDepot.Init(this._connectionstring);
            }

            this.BaseName = baseName;
            this.TableSchema = tableSchema;
            this.TableId = tableId;
            this.TableName = tableName;
            this.IndexId = indexId;
            this.IndexName = indexName;
            this.IndexType = indexType;
            this.SizeKb = sizeKb;
            this.Fragmentation = fragmentation;
        }
    }
}
