/*
 * Keeps at most one connection string per server, keyed by the Data Source parsed from each
 * string, in an insertion-ordered dictionary. Constructors and the ConnectionStrings setter load
 * lists through AddFromList, which keeps the first string seen for each server.
 * AddConnectionString puts a new server at the front and replaces the string of a known server
 * where it already sits. ConnectionString and ConnectionServerName always read index 0, so the
 * newest server added that way becomes the current one.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data.SqlClient;
using System.Linq;

namespace quaveriaSql
{
    /// <summary>
    /// 接続文字列とそれを切り替えてするメソッド群
    /// </summary>
    public class ConnectionContexts
    {
        /// <summary>
        /// 接続文字列の格納先
        /// </summary>
        private readonly OrderedDictionary _connectionStrings;

        /// <summary>
        /// 接続文字列の一覧で初期化
        /// 内容があるときはセットで動く
        /// </summary>
        /// <param name="connectionStrings">接続文字列のリスト</param>
        public ConnectionContexts(IEnumerable<string> connectionStrings)
        {
            _connectionStrings = new OrderedDictionary();
            // The list itself must not be null, since AddFromList enumerates it directly.
            AddFromList(connectionStrings);
        }

        /// <summary>
        /// 接続文字列で初動
        /// 値が空でも動く
        /// </summary>
        /// <param name="connectionString">単体接続文字列</param>
        public ConnectionContexts(string connectionString):this(new List<string> { connectionString})
        {

        }

        /// <summary>
        /// 空白で初動
        /// </summary>
        public ConnectionContexts():this(new List<string>())
        {
        }

        /// <summary>
        /// リストの中身を追加する
        /// </summary>
        /// <param name="connectionStrings">リスト</param>
        private void AddFromList(IEnumerable<string> connectionStrings)
        {
            foreach (var connectionString in connectionStrings)
            {
                // Blank or null entries are skipped, so the single-string constructor with an
                // empty value leaves the list empty.
                if (string.IsNullOrWhiteSpace(connectionString)) continue;
                // A string the builder cannot parse throws here, and nothing in this method
                // catches it, unlike AddConnectionString.
                var sourceName = new SqlConnectionStringBuilder(connectionString).DataSource;
                // For duplicates the first entry wins: with two strings for server "a", only the
                // first is kept and the second is ignored.
                if (_connectionStrings.Contains(sourceName)) continue;
                _connectionStrings.Add(sourceName, connectionString);
            }
        }

        /// <summary>
        /// 最上段の接続文字列を返す
        /// </summary>
        public string ConnectionString {
            get
            {
                // Index 0 is the front of the order, and null is returned when nothing is stored.
                return 0 < _connectionStrings.Count ? _connectionStrings[0].ToString() : null;
            }
        }

        /// <summary>
        /// 最上段の接続サーバー名を取得する
        /// </summary>
        public string ConnectionServerName
        {
            get
            {
                return new SqlConnectionStringBuilder(ConnectionString).DataSource;
            }
        }

        /// <summary>
        /// 全ての接続文字列一覧を返す
        /// </summary>
        public List<string> ConnectionStrings
        {
            get
            {
                var list = new List<string>();
                // The enumerator yields key and value pairs in stored order, where the key is the
                // server name and the value is the full string.
                var connectionEnumerator = _connectionStrings.GetEnumerator();
                while (connectionEnumerator.MoveNext()) list.Add(connectionEnumerator.Value.ToString());
                return list;
            }
            set {
                // Clearing first makes the setter replace the contents rather than merge into
                // them; the same skip rules then apply.
                _connectionStrings.Clear();
                AddFromList(value);
            }
        }

        /// <summary>
        /// 接続を追加する
        /// </summary>
        /// <param name="connectionString">データソースでキーをつかれるので、被るときは上書き</param>
        public  bool AddConnectionString(string connectionString)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(connectionString)) return false;
                var sourceName = new SqlConnectionStringBuilder(connectionString).DataSource;
                if (string.IsNullOrWhiteSpace(sourceName)) return false;
                // For a known server the string is swapped in place and its position is kept, so a
                // false result means either rejected input or an update.
                if (_connectionStrings.Contains(sourceName))
                {
                    _connectionStrings[sourceName] = connectionString;
                    return false;
                }
                // Inserting at 0 makes the new server the one that ConnectionString and
                // ConnectionServerName return.
                _connectionStrings.Insert(0,sourceName, connectionString);  // 追加した一番最新を先端に挿入する

                return true;
            }catch(Exception){ return false; }
        }

    }
}
