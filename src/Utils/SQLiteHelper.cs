/*
 * Wraps one native SQLite connection, held in a static handle shared by every instance, and runs
 * raw SQL text through P/Invoke into sqlite3.dll. The first constructor call opens the file under
 * a lock, trying the executable's folder and then a per-user LocalApplicationData folder. It then
 * creates the ChatRound and ChatHistory tables and their indexes if they are absent. The query,
 * non-query and insert helpers all go through sqlite3_exec. They return null or -1 when the handle
 * is closed, and also when a statement fails, after showing the engine's error text in a message
 * box. CloseDatabase clears both the handle and the schema flag, so a later constructor reopens
 * the file and reruns the schema step.
 */
using System;
using System.Data;
using System.IO;
using System.Runtime.InteropServices;

namespace AIDesktopTools.Utils
{
    public class SQLiteHelper
    {
        /// <summary>
        /// Static, so every instance and the static __InsertAndGetId share one connection;
        /// IntPtr.Zero means no connection is open.
        /// </summary>
        private static IntPtr db;
        /// <summary>
        /// Combined with SQLITE_OPEN_CREATE, the file is opened for reading and writing and is
        /// created when it does not exist.
        /// </summary>
        private const int SQLITE_OPEN_READWRITE = 0x00000002;
        private const int SQLITE_OPEN_CREATE = 0x00000004;

        /// <summary>
        /// Serialises the open-and-initialise sequence in the constructor so that two threads
        /// cannot both open a connection.
        /// </summary>
        private static readonly object dbLock = new object();
        /// <summary>
        /// Starts as the executable-folder path and is overwritten with whichever candidate path
        /// TryOpenDatabase actually opened.
        /// </summary>
        private string db_name = AppDomain.CurrentDomain.BaseDirectory + "\\aitools.db";
        /// <summary>
        /// Becomes true only after every DDL statement succeeds; CloseDatabase resets it.
        /// </summary>
        private static bool schemaInitialized = false;

        /// <summary>
        /// Opening the database is a side effect of construction, so callers create an instance
        /// before using the instance query methods; a failed open leaves db at zero, and those
        /// methods then return null or -1.
        /// </summary>
        public SQLiteHelper()
        {
            // 如果已经打开，直接复用；不要 close 后再无条件重建
            if (db != IntPtr.Zero) return;

            lock (dbLock)
            {
                // The second check inside the lock stops a thread that was waiting on the lock
                // from opening another connection over the one the first thread just stored.
                if (db != IntPtr.Zero) return;

                if (!TryOpenDatabase(out string errorMsg))
                {
                    // Failure is reported by message box rather than by an exception; the
                    // constructor returns normally and EnsureSchema is skipped.
                    MessageBoxUtils.HCError("无法打开数据库,因为：" + errorMsg, "警告");
                    return;
                }
                EnsureSchema();
            }
        }

        /// <summary>
        /// Tries the candidate paths in order and stops at the first one that sqlite3_open_v2
        /// accepts, leaving that handle in db. errorMsg keeps only the message from the last failed
        /// attempt, with a generic text when no attempt produced one.
        /// </summary>
        private bool TryOpenDatabase(out string errorMsg)
        {
            errorMsg = "";

            var candidates = new System.Collections.Generic.List<string>();

            // 1) 便携版首选：exe 同目录
            string portableDb = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "aitools.db");
            candidates.Add(portableDb);

            // 2) 回退目录：LocalAppData（Program Files 下常见写权限问题）
            string localAppData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AIDesktopTools");
            string localDb = Path.Combine(localAppData, "aitools.db");
            // When the executable itself runs from that LocalApplicationData folder, both paths
            // are equal and the same file is not tried twice.
            if (!string.Equals(portableDb, localDb, StringComparison.OrdinalIgnoreCase))
                candidates.Add(localDb);

            foreach (var path in candidates)
            {
                try
                {
                    // The create flag makes the database file but not its parent folder, so a
                    // missing folder is created first.
                    var dir = Path.GetDirectoryName(path);
                    if (!string.IsNullOrWhiteSpace(dir) && !Directory.Exists(dir))
                        Directory.CreateDirectory(dir);

                    // A return code of 0 is SQLITE_OK; any other value falls through to the
                    // cleanup below.
                    int rc = sqlite3_open_v2(path, out db, SQLITE_OPEN_READWRITE | SQLITE_OPEN_CREATE, IntPtr.Zero);
                    if (rc == 0)
                    {
                        db_name = path;
                        return true;
                    }

                    // The message is read before closing because it belongs to the handle that the
                    // failed open may still have returned. Closing and zeroing that handle keeps
                    // db at zero for the next candidate and for every caller.
                    errorMsg = PtrToStringUtf8(sqlite3_errmsg(db));
                    if (db != IntPtr.Zero)
                    {
                        sqlite3_close(db);
                        db = IntPtr.Zero;
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions, such as a folder that cannot be created, are recorded, and the
                    // loop moves on to the next candidate.
                    errorMsg = ex.Message;
                }
            }

            if (string.IsNullOrWhiteSpace(errorMsg))
                errorMsg = "unknown sqlite open error";

            return false;
        }

        /// <summary>
        /// Runs each DDL statement in order. IF NOT EXISTS makes a rerun against an existing file
        /// harmless. The method stops at the first failure and leaves schemaInitialized false, so a
        /// later call retries every statement.
        /// </summary>
        private void EnsureSchema()
        {
            if (db == IntPtr.Zero || schemaInitialized) return;

            var ddl = new[]
            {
                @"CREATE TABLE IF NOT EXISTS ChatRound (
                    id INTEGER PRIMARY KEY AUTOINCREMENT,
                    ChatRound INTEGER NOT NULL,
                    RoundTitle TEXT,
                    ChatTimestamp INTEGER
                );",
                @"CREATE INDEX IF NOT EXISTS idx_chatround_round ON ChatRound(ChatRound);",
                @"CREATE INDEX IF NOT EXISTS idx_chatround_time ON ChatRound(ChatTimestamp);",
                @"CREATE TABLE IF NOT EXISTS ChatHistory (
                    id INTEGER PRIMARY KEY AUTOINCREMENT,
                    ChatMsg TEXT,
                    ChatTimestamp INTEGER,
                    ChatRole TEXT,
                    ChatRound INTEGER,
                    ChatImages TEXT
                );",
                @"CREATE INDEX IF NOT EXISTS idx_chathistory_round ON ChatHistory(ChatRound);",
                @"CREATE INDEX IF NOT EXISTS idx_chathistory_time ON ChatHistory(ChatTimestamp);"
            };

            foreach (var sql in ddl)
            {
                // No callback is passed because these statements return no rows.
                int rc = sqlite3_exec(db, sql, null, IntPtr.Zero, out IntPtr errMsg);
                if (rc != 0)
                {
                    string err = PtrToStringUtf8(errMsg);
                    MessageBoxUtils.HCError("数据库初始化失败：" + err, "警告");
                    return;
                }
            }

            schemaInitialized = true;
        }

        /// <summary>
        /// Resetting schemaInitialized together with the handle lets the next constructor call
        /// reopen the file and run EnsureSchema again.
        /// </summary>
        public void CloseDatabase()
        {
            if (db != IntPtr.Zero)
            {
                sqlite3_close(db);
                db = IntPtr.Zero;
                schemaInitialized = false;
            }
        }

        /// <summary>
        /// sqlite3_exec calls the callback once per result row, and each call appends that row as
        /// strings. Column names come from the first row only, so a query with no rows returns an
        /// empty table with no columns. SQL NULL values arrive as null pointers and become null
        /// strings.
        /// </summary>
        public DataTable __ExecuteQuery(string query)
        {
            if (db == IntPtr.Zero) return null;
            DataTable dt = new DataTable();
            // Returning 0 tells sqlite3_exec to keep going; a nonzero value would abort the
            // statement.
            SQLiteCallback callback = (data, columnCount, values, columnNames) =>
            {
                string[] columns = new string[columnCount];
                for (int i = 0; i < columnCount; i++)
                {
                    // columnNames is an array of char* pointers, so column i sits at i ×
                    // IntPtr.Size; for example, the third column on a 64-bit process is read at
                    // offset 16.
                    columns[i] = PtrToStringUtf8(Marshal.ReadIntPtr(columnNames, i * IntPtr.Size));
                }

                string[] row = new string[columnCount];
                for (int i = 0; i < columnCount; i++)
                {
                    IntPtr valuePtr = Marshal.ReadIntPtr(values, i * IntPtr.Size);
                    row[i] = PtrToStringUtf8(valuePtr);
                }

                // The names are read on every row, but they are only used to build the columns on
                // the first call.
                if (dt.Columns.Count == 0)
                {
                    foreach (var column in columns)
                    {
                        dt.Columns.Add(column);
                    }
                }

                dt.Rows.Add(row);
                return 0;
            };

            int rc = sqlite3_exec(db, query, callback, IntPtr.Zero, out IntPtr errMsg);
            if (rc != 0)
            {
                MessageBoxUtils.HCError(PtrToStringUtf8(errMsg), "错误");
                return null;
            }

            return dt;
        }


        // 无返回值数据集
        public int __ExecuteNonQuery(string query)
        {
            // On success the return value is rc, which is always 0 there, not a count of affected
            // rows; -1 means the connection is closed or the statement failed.
            if (db == IntPtr.Zero) return -1;
            int rc = sqlite3_exec(db, query, null, IntPtr.Zero, out IntPtr errMsg);

            if (rc != 0)
            {
                MessageBoxUtils.HCError(PtrToStringUtf8(errMsg), "错误");
                return -1;
            }
            return rc;
        }

        /// <summary>
        /// Doubles single quotes so that text can sit inside a single-quoted SQL literal; for
        /// example, O'Neil becomes O''Neil. Null and empty input both give an empty string.
        /// </summary>
        protected static string EscapeSql(string value)
        {
            if (string.IsNullOrEmpty(value))
                return "";
            return value.Replace("'", "''");
        }


        /**
           * 插入数据并获取最后插入行的ID
           */
        public static long __InsertAndGetId(string query)
        {
            // Uses the shared static handle, so it works without an instance once a constructor
            // has opened the database. sqlite3_last_insert_rowid reports the most recent
            // successful insert on the connection, so a statement that inserts nothing returns an
            // earlier row's id, or 0.
            if (db == IntPtr.Zero)
                return -1;
            int rc = sqlite3_exec(db, query, null, IntPtr.Zero, out IntPtr errMsg);

            if (rc != 0)
            {
                MessageBoxUtils.HCError(PtrToStringUtf8(errMsg), "错误");
                return -1;
            }

            long lastInsertId = sqlite3_last_insert_rowid(db);
            return lastInsertId;
        }

        /// <summary>
        /// LPUTF8Str marshals the path as UTF-8, which is the encoding sqlite3_open_v2 expects, so
        /// non-ASCII folder names survive.
        /// </summary>
        [DllImport("sqlite3.dll", EntryPoint = "sqlite3_open_v2", CallingConvention = CallingConvention.Cdecl)]
        public static extern int sqlite3_open_v2([MarshalAs(UnmanagedType.LPUTF8Str)] string filename, out IntPtr db, int flags, IntPtr zVfs);

        [DllImport("sqlite3.dll", EntryPoint = "sqlite3_open", CallingConvention = CallingConvention.Cdecl)]
        public static extern int sqlite3_open([MarshalAs(UnmanagedType.LPUTF8Str)] string dbName, out IntPtr db);

        [DllImport("sqlite3.dll", EntryPoint = "sqlite3_close", CallingConvention = CallingConvention.Cdecl)]
        public static extern int sqlite3_close(IntPtr db);

        /// <summary>
        /// errMsg receives a message string allocated by SQLite when the call fails; the callback
        /// may be null for statements whose rows are not needed.
        /// </summary>
        [DllImport("sqlite3.dll", EntryPoint = "sqlite3_exec", CallingConvention = CallingConvention.Cdecl)]
        public static extern int sqlite3_exec(IntPtr db, [MarshalAs(UnmanagedType.LPUTF8Str)] string sql, SQLiteCallback callback, IntPtr param, out IntPtr errMsg);

        [DllImport("sqlite3.dll", EntryPoint = "sqlite3_errmsg", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr sqlite3_errmsg(IntPtr db);

        [DllImport("sqlite3.dll", EntryPoint = "sqlite3_last_insert_rowid", CallingConvention = CallingConvention.Cdecl)]
        public static extern long sqlite3_last_insert_rowid(IntPtr db);

        /// <summary>
        /// Decodes a NUL-terminated UTF-8 buffer by counting bytes up to the first zero, copying
        /// them and decoding them. For example, bytes 61 62 00 give "ab", and a null pointer gives
        /// null.
        /// </summary>
        private static string PtrToStringUtf8(IntPtr ptr)
        {
            if (ptr == IntPtr.Zero) return null;
            int len = 0;
            while (Marshal.ReadByte(ptr, len) != 0) len++;
            byte[] bytes = new byte[len];
            Marshal.Copy(ptr, bytes, 0, len);
            return System.Text.Encoding.UTF8.GetString(bytes);
        }

        // 定义回调委托类型
        public delegate int SQLiteCallback(IntPtr data, int columnCount, IntPtr values, IntPtr columnNames);
    }

}
