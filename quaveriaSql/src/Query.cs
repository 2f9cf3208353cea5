/*
 * Runs SQL against one SqlConnection per Query object, created from ConnectionString on first use.
 * Every public method opens the connection, runs its statement and closes it again, so the
 * connection is not meant to stay open between calls. GetDataSet and GetScalar read through a data
 * adapter, while Exec and the async methods use a SqlCommand with ExecTimeout. Dispose releases
 * the connection.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Threading;
using System.Threading.Tasks;
using garmeVex.ViewModel.Jam; 

namespace quaveriaSql
{
    /// <summary>
    /// クエリ実行するクラス
    /// </summary>
    public class Query : BaseModel, IDisposable
    {
        // コネクションオブジェクト
        SqlConnection _cnn;

        /// <summary>
        /// 接続プロパティは別で管理して、遅延評価させる。data.sqlなどservrにネットワークトラフィックが瞬間的に死ぬことがある
        /// </summary>
        public SqlConnection Cnn
        {
            get
            {
                // The string is read only here, so changing ConnectionString after the first
                // access does not affect the existing connection.
                if (_cnn == null)
                {
                    _cnn = new SqlConnection(ConnectionString);
                }
                return _cnn;
            }
            private set { _cnn = value; }
        }

        /// <summary>
        /// 接続文字列
        /// </summary>
        public string ConnectionString { get; set; }

        /// <summary>
        /// タイムアウト時間
        /// </summary>
        public int ExecTimeout { get;set; }

        /// <summary>
        /// コントラクタ
        /// </summary>
        /// <param name="connectionString">サーバーアドレス</param>
        /// <param name="execTimeout">タイムアウト時間[秒]</param>
        public Query(string connectionString,int execTimeout)
        {
            ConnectionString = connectionString;
            ExecTimeout = execTimeout;
        }

        /// <summary>
        /// This leaves ConnectionString null and ExecTimeout 0; SqlCommand treats a timeout of 0 as
        /// no limit.
        /// </summary>
        public Query()
        {
            
        }

        /// <summary>
        /// 処理を終わりにする
        /// </summary>
        private void Close()
        {
            if (Cnn == null) return;
            // Returning early when the connection is already closed lets Close run safely before
            // every open.
            if (Cnn.State == ConnectionState.Closed) return;
            Cnn.Close();
        }

        /// <summary>
        /// 処理を開始する前に、まずCnnを初期化して、オープンする
        /// </summary>
        private void Open()
        {
            // Closing first avoids the InvalidOperationException that SqlConnection raises when
            // Open is called on a connection that is already open.
            Close();
            Cnn.Open();
        }

        private async Task AsyncOpen(CancellationToken cancellationToken)
        {
            Close();
            // The cancellation token can end the open attempt, and AsyncExec and AsyncGetScalar
            // then still run their finally blocks.
            await Cnn.OpenAsync(cancellationToken);
        }

        /// <summary>
        /// クエリ文からデータテーブルを返す
        /// </summary>
        /// <param name="query">クエリ文</param>
        /// <returns></returns>
        private DataSet GetData(string query)
        {
            var sqlAdapter = new SqlDataAdapter(query, Cnn);
            DataSet dataSet = new DataSet();
            // Fill adds one table to the DataSet for each result set the query returns.
            sqlAdapter.Fill(dataSet);
            return dataSet;
        }

        public DataSet GetDataSet(string query)
        {
            Open();
            // The finally block closes the connection even when the query fails.
            try
            {
                return GetData(query);
            }
            finally
            {
                Close();
            }
        }

        /// <summary>
        /// SELECT文の結果でもらいたいとき用に
        /// </summary>
        /// <param name="query">クエリ文</param>
        /// <returns>返り値</returns>
        public string GetScalar(string query)
        {
            Open();
            try
            {
                using (var dataSet = GetData(query))
                {
                    // Closing before reading is possible because the DataSet already holds the data,
                    // apart from the connection.
                    Close();
                    // The first column of the first row is returned; an empty result throws, and a
                    // NULL value becomes an empty string.
                    return dataSet.Tables[0].Rows[0][0].ToString();
                }
            }
            finally
            {
                Close();
            }
        }

        public void Exec(string query)
        {
            Open();
            // CommandTimeout is in seconds, for example 15 when the object is built by
            // Instance.Init. The finally block closes the connection even when the command fails.
            try
            {
                using (var cmd = new SqlCommand(query, Cnn) {CommandTimeout = ExecTimeout})
                {
                    cmd.ExecuteNonQuery();
                }
            }
            finally
            {
                Close();
            }
        }

        public async Task AsyncExec(string query, CancellationToken cancellationToken)
        {
            await AsyncOpen(cancellationToken);
            // The finally block closes the connection even when the command fails or is cancelled.
            try
            {
                var cmd = new SqlCommand(query, Cnn) {CommandTimeout = ExecTimeout};
                await cmd.ExecuteNonQueryAsync(cancellationToken);
            }
            finally
            {
                Close();
            }
        }

        /// <summary>
        /// SELECT文の結果でもらいたいとき用に
        /// </summary>
        /// <param name="query">クエリ文</param>
        /// <param name="cancellationToken">キャンセル用</param>
        /// <returns>返り値</returns>
        public async Task<string> AsyncGetScalar(string query, CancellationToken cancellationToken)
        {
            await AsyncOpen(cancellationToken);
            try
            {
                var cmd = new SqlCommand(query, Cnn) { CommandTimeout = ExecTimeout };
                object result = await cmd.ExecuteScalarAsync(cancellationToken);
                // ExecuteScalarAsync returns null when there are no rows, which is passed on as
                // null.
                return result == null ? null : result.ToString();
            }
            finally
            {
                Close();
            }
        }

        // ================
        // マネージリソース
        // ================
        private bool _disposed = false;

        /// <summary>
        /// IDisposableインターフェイスで必ず門繁栄する
        /// </summary>
        /// <param name="disposing">マネージ用</param>
        protected virtual void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls do nothing after the first.
            if (_disposed == false)
            {
                if (disposing)
                {
                    if(Cnn != null)
                    Cnn.Dispose();
                }
                _disposed = true;
            }
        }

        /// <summary>
        /// IDisposableのもとメソッド
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }
    }
}
