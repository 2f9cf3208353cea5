/*
 * Holds one process-wide object whose ConnectionString any caller can set or read. The object is
 * created lazily on first access to Instance, with double-checked locking so that only one is ever
 * built.
 */
using System;
using System.Data.SqlClient;

namespace quaveriaSql
{
    /// <summary>
    /// DBとコネクションを抽象的に管理するのが目的
    /// アプリケーション全般で使われることを想定している
    /// </summary>
    public class GlobalConnectionContext
    {
        // volatileは、変数がシングルスレッドのアクセスしか想定しないので、値が共有出来ないのを回避する
        private static volatile GlobalConnectionContext _instance;

        /// <summary>
        /// 同じのを返す
        /// </summary>
        public static GlobalConnectionContext Instance
        {
            get
            {
                // [https://msdn.microsoft.com/ja-jp/library/ms182368.aspx]
                if (_instance == null)
                {
                    // The lock lets only one thread construct the object at a time.
                    lock (SyncRoot)
                    {
                        // The check is repeated because another thread may have created the object
                        // while this one waited for the lock.
                        if (_instance == null)
                        {
                            _instance = new GlobalConnectionContext();
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// 選択されているコネクション文字列
        /// </summary>
        public string ConnectionString { get; set; }

        /// <summary>
        /// ロック用
        /// </summary>
        private static readonly Object SyncRoot = new Object();

        // ===============================

        /// <summary>
        /// シングルトンなので既存生成は意味がない
        /// </summary>
        private GlobalConnectionContext()
        {

        }
    }
}
