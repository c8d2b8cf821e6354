// Stand-in for System.Data.SqlServerCe (SQL Server Compact): the members the project calls, handing
// the SQL on to SQLite through Microsoft.Data.Sqlite. Only the T-SQL forms the project's files use
// are rewritten; readers hold their rows in memory, so they need no closing.
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeConnection
    {
        internal readonly object Gate = new object();
        internal SqliteConnection Inner;

        public string ConnectionString { get; set; }

        public ConnectionState State
        {
            get { return Inner == null ? ConnectionState.Closed : Inner.State; }
        }

        public void Open()
        {
            lock (Gate)
            {
                Inner = new SqliteConnection("Data Source=" + DataSource(ConnectionString));
                Inner.Open();
            }
        }

        public void Close()
        {
            lock (Gate)
            {
                if (Inner != null) Inner.Close();
            }
        }

        /// <summary>
        /// Only Data Source is read from the connection string, and any other keyword, such as a
        /// password, is ignored, whereas SQL Server Compact applies it.
        /// </summary>
        internal static string DataSource(string connectionString)
        {
            Match m = Regex.Match(connectionString ?? "", @"Data Source\s*=\s*([^;]*)", RegexOptions.IgnoreCase);
            if (!m.Success) throw new ArgumentException("Data Source missing", "connectionString");
            return m.Groups[1].Value.Trim();
        }
    }

    public sealed class SqlCeEngine
    {
        private readonly string connectionString;

        public SqlCeEngine(string connectionString)
        {
            this.connectionString = connectionString;
        }

        public void CreateDatabase()
        {
            string path = SqlCeConnection.DataSource(connectionString);
            if (File.Exists(path)) throw new IOException("The database file already exists: " + path);
            using (SqliteConnection c = new SqliteConnection("Data Source=" + path))
                c.Open();
        }
    }

    public sealed class SqlCeParameterCollection
    {
        internal readonly List<KeyValuePair<string, object>> Items = new List<KeyValuePair<string, object>>();

        public void Add(string parameterName, object value)
        {
            Items.Add(new KeyValuePair<string, object>(parameterName, value ?? DBNull.Value));
        }
    }

    public sealed class SqlCeCommand
    {
        public string CommandText { get; set; }
        public SqlCeConnection Connection { get; set; }
        public SqlCeParameterCollection Parameters { get; } = new SqlCeParameterCollection();

        public int ExecuteNonQuery()
        {
            lock (Connection.Gate)
                using (SqliteCommand cmd = Prepare())
                    return cmd.ExecuteNonQuery();
        }

        public object ExecuteScalar()
        {
            SqlCeDataReader reader = ExecuteReader();
            return reader.Read() ? reader[0] : null;
        }

        public SqlCeDataReader ExecuteReader()
        {
            return ExecuteReader(CommandBehavior.Default);
        }

        public SqlCeDataReader ExecuteReader(CommandBehavior behavior)
        {
            lock (Connection.Gate)
                using (SqliteCommand cmd = Prepare())
                using (SqliteDataReader r = cmd.ExecuteReader())
                {
                    string[] names = new string[r.FieldCount];
                    string[] types = new string[r.FieldCount];
                    for (int i = 0; i < r.FieldCount; i++)
                    {
                        names[i] = r.GetName(i);
                        types[i] = r.GetDataTypeName(i);
                    }
                    List<object[]> rows = new List<object[]>();
                    while (r.Read())
                    {
                        object[] row = new object[r.FieldCount];
                        for (int i = 0; i < row.Length; i++)
                            row[i] = Convert(r.IsDBNull(i) ? DBNull.Value : r.GetValue(i), types[i]);
                        rows.Add(row);
                        if (behavior == CommandBehavior.SingleRow) break;
                    }
                    return new SqlCeDataReader(names, rows);
                }
        }

        // bit gives bool, INT gives int, bigint gives long, as SQL Server Compact does.
        private static object Convert(object value, string declaredType)
        {
            // Only long values are converted. Text comes back as a string, so a datetime column,
            // which Microsoft.Data.Sqlite stores as text, stays a string, and a smallint or
            // tinyint stays long, whereas SQL Server Compact returns DateTime, short and byte.
            if (value == DBNull.Value || !(value is long)) return value;
            string type = (declaredType ?? "").Trim().ToLowerInvariant();
            if (type.StartsWith("bit")) return (long)value != 0;
            if (type == "int" || type == "integer") return (int)(long)value;
            return value;
        }

        private SqliteCommand Prepare()
        {
            if (Connection.State == ConnectionState.Closed) throw new InvalidOperationException("The connection is not open.");
            SqliteCommand cmd = Connection.Inner.CreateCommand();
            cmd.CommandText = Rewrite(CommandText);
            foreach (KeyValuePair<string, object> p in Parameters.Items)
                if (cmd.CommandText.IndexOf(p.Key, StringComparison.OrdinalIgnoreCase) >= 0)
                    cmd.Parameters.AddWithValue(p.Key, p.Value);
            return cmd;
        }

        // The T-SQL forms the project's files use, in SQLite's words.
        internal static string Rewrite(string sql)
        {
            const RegexOptions ic = RegexOptions.IgnoreCase | RegexOptions.Singleline;
            sql = Regex.Replace(sql, @"INFORMATION_SCHEMA\.TABLES\s+WHERE\s+TABLE_NAME\s*=", "sqlite_master WHERE type = 'table' AND name =", ic);
            sql = Regex.Replace(sql, @"nvarchar\s*\(\s*max\s*\)", "ntext", ic);
            // if not exists (select ... sysobjects ...) begin <create table> [IF NOT EXISTS (select ... sysindexes ...) <create index>] end
            Match batch = Regex.Match(sql, @"^\s*if\s+not\s+exists\s*\(\s*select[^)]*sysobjects[^)]*\)\s*begin(.*)\bend\s*$", ic);
            if (batch.Success)
                sql = Regex.Replace(batch.Groups[1].Value, @"IF\s+NOT\s+EXISTS\s*\(\s*select[^)]*sysindexes[^)]*\)", ";", ic);
            sql = Regex.Replace(sql, @"\bcreate\s+table\s+(?!if\s)", "CREATE TABLE IF NOT EXISTS ", ic);
            sql = Regex.Replace(sql, @"\bcreate\s+index\s+(?!if\s)", "CREATE INDEX IF NOT EXISTS ", ic);
            // IDENTITY(seed,1): SQLite's AUTOINCREMENT starts at 1, a trigger moves each new id by seed - 1.
            Match identity = Regex.Match(sql, @"CREATE TABLE IF NOT EXISTS\s+(\w+)\s*\(\s*(\w+)\s+INT\s+IDENTITY\s*\(\s*(-?\d+)\s*,\s*1\s*\)\s+PRIMARY\s+KEY", ic);
            if (identity.Success)
            {
                string table = identity.Groups[1].Value, column = identity.Groups[2].Value;
                long shift = long.Parse(identity.Groups[3].Value) - 1;
                sql = sql.Replace(identity.Value, "CREATE TABLE IF NOT EXISTS " + table + " (" + column + " INTEGER PRIMARY KEY AUTOINCREMENT");
                if (shift != 0)
                    sql += ";\nCREATE TRIGGER IF NOT EXISTS " + table + "_identity AFTER INSERT ON " + table +
                           " BEGIN UPDATE " + table + " SET " + column + " = NEW." + column + " + (" + shift + ") WHERE " + column + " = NEW." + column + "; END";
            }
            // Any other T-SQL reaches SQLite as written, so it has to be valid SQLite as well,
            // which SQL Server Compact does not require.
            return sql;
        }
    }

    public sealed class SqlCeDataReader
    {
        private readonly string[] names;
        private readonly List<object[]> rows;
        private int current = -1;

        internal SqlCeDataReader(string[] names, List<object[]> rows)
        {
            this.names = names;
            this.rows = rows;
        }

        public bool Read()
        {
            return ++current < rows.Count;
        }

        public object this[int ordinal]
        {
            get { return rows[current][ordinal]; }
        }

        public object this[string name]
        {
            get
            {
                for (int i = 0; i < names.Length; i++)
                    if (string.Equals(names[i], name, StringComparison.OrdinalIgnoreCase)) return rows[current][i];
                throw new IndexOutOfRangeException(name);
            }
        }
    }
}
