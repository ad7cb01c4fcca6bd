// Stand-in for System.Data.SqlServerCe (SQL Server Compact 4.0), a Windows-only engine. Each
// database is a SQLite file run through Microsoft.Data.Sqlite, stamped with this stand-in's format
// in user_version, and the few SQL Server Compact forms the project sends are translated.
namespace System.Data.SqlServerCe
{
    using System.Data.Common;
    using System.Globalization;
    using System.IO;
    using System.Text.RegularExpressions;

    using Microsoft.Data.Sqlite;

    public class SqlCeException : Exception
    {
        public SqlCeException(string pMessage, int pNativeError)
            : base(pMessage)
        {
            NativeError = pNativeError;
        }

        public int NativeError { get; private set; }

        /// <summary>
        /// Runs pAction and gives the errors of SQLite out as SqlCeException.
        /// </summary>
        internal static T Translate<T>(Func<T> pAction)
        {
            try
            {
                return pAction();
            }
            catch (SqliteException ex)
            {
                throw new SqlCeException(ex.Message, ex.SqliteErrorCode);
            }
        }
    }

    public class SqlCeEngine : IDisposable
    {
        /// <summary>
        /// The format a file of this stand-in carries in user_version. A file with a lower one, such
        /// as a file made by the sqlite3 shell, opens only after Upgrade.
        /// </summary>
        private const int FormatVersion = 40;

        private readonly string _dataSource;

        public SqlCeEngine(string pConnectionString)
        {
            _dataSource = new SqlCeConnection(pConnectionString).DataSource;
        }

        public void CreateDatabase()
        {
            Stamp(SqliteOpenMode.ReadWriteCreate);
        }

        public void Upgrade()
        {
            Stamp(SqliteOpenMode.ReadWrite);
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Opens the file unpooled, so that its handle is let go on Dispose.
        /// </summary>
        internal static SqliteConnection OpenFile(string pPath, SqliteOpenMode pMode)
        {
            var builder = new SqliteConnectionStringBuilder { DataSource = pPath, Mode = pMode, Pooling = false };
            var connection = new SqliteConnection(builder.ToString());
            return SqlCeException.Translate(() =>
            {
                connection.Open();
                return connection;
            });
        }

        internal static bool IsCurrent(SqliteConnection pConnection)
        {
            using (var cmd = new SqliteCommand("PRAGMA user_version", pConnection))
            {
                return SqlCeException.Translate(() => Convert.ToInt32(cmd.ExecuteScalar())) >= FormatVersion;
            }
        }

        private void Stamp(SqliteOpenMode pMode)
        {
            using (var connection = OpenFile(_dataSource, pMode))
            using (var cmd = new SqliteCommand("PRAGMA user_version = " + FormatVersion, connection))
            {
                SqlCeException.Translate(cmd.ExecuteNonQuery);
            }
        }
    }

    /// <summary>
    /// Each Open opens the file afresh and never creates it; Dispose lets it go.
    /// </summary>
    public class SqlCeConnection : IDisposable
    {
        private const int FileNotFound = 25046;
        private const int UpgradeNeeded = 25138;

        public SqlCeConnection(string pConnectionString)
        {
            var builder = new DbConnectionStringBuilder { ConnectionString = pConnectionString };
            DataSource = (string) builder["Data Source"];
        }

        public string DataSource { get; private set; }

        internal SqliteConnection Connection { get; private set; }

        public void Open()
        {
            if (!File.Exists(DataSource))
                throw new SqlCeException("Database file not found: " + DataSource, FileNotFound);
            var connection = SqlCeEngine.OpenFile(DataSource, SqliteOpenMode.ReadWrite);
            try
            {
                if (!SqlCeEngine.IsCurrent(connection))
                    throw new SqlCeException("Database file is in an older format and needs an upgrade: " + DataSource,
                        UpgradeNeeded);
            }
            catch
            {
                connection.Dispose();
                throw;
            }
            Connection = connection;
        }

        public SqlCeTransaction BeginTransaction()
        {
            return new SqlCeTransaction(Connection.BeginTransaction());
        }

        public void Dispose()
        {
            if (Connection != null)
                Connection.Dispose();
            Connection = null;
        }
    }

    public class SqlCeTransaction : IDisposable
    {
        internal SqlCeTransaction(SqliteTransaction pTransaction)
        {
            Transaction = pTransaction;
        }

        internal SqliteTransaction Transaction { get; private set; }

        public void Commit()
        {
            Transaction.Commit();
        }

        public void Rollback()
        {
            Transaction.Rollback();
        }

        public void Dispose()
        {
            Transaction.Dispose();
        }
    }

    /// <summary>
    /// Translates the SQL Server Compact forms that SQLite lacks: INFORMATION_SCHEMA.TABLES, an
    /// "int IDENTITY(1,1) PRIMARY KEY" column and the reseed "ALTER TABLE [t] ALTER COLUMN [c]
    /// IDENTITY (seed,1)". Other seeds and increments reach SQLite as they are and fail there.
    /// </summary>
    public class SqlCeCommand : IDisposable
    {
        private static readonly Regex TablesView = new Regex(@"\bINFORMATION_SCHEMA\.TABLES\b", RegexOptions.IgnoreCase);

        /// <summary>
        /// Table names compare without regard to case, as in SQL Server Compact.
        /// </summary>
        private const string TablesQuery =
            "(SELECT name COLLATE NOCASE AS TABLE_NAME FROM sqlite_master WHERE type = 'table')";

        private static readonly Regex IdentityKey =
            new Regex(@"\bint\s+IDENTITY\s*\(\s*1\s*,\s*1\s*\)\s+PRIMARY\s+KEY\b", RegexOptions.IgnoreCase);

        private static readonly Regex Reseed = new Regex(
            @"^\s*ALTER\s+TABLE\s+\[?(\w+)\]?\s+ALTER\s+COLUMN\s+\[?\w+\]?\s+IDENTITY\s*\(\s*(\d+)\s*,\s*1\s*\)\s*$",
            RegexOptions.IgnoreCase);

        /// <summary>
        /// AUTOINCREMENT gives the next row one more than the larger of sqlite_sequence's value and
        /// the table's highest id, so the next row inserted gets the seed.
        /// </summary>
        private const string ReseedSql =
            "DELETE FROM sqlite_sequence WHERE name = @table COLLATE NOCASE; " +
            "INSERT INTO sqlite_sequence (name, seq) SELECT name, @seed - 1 FROM sqlite_master " +
            "WHERE type = 'table' AND name = @table COLLATE NOCASE";

        private readonly SqliteCommand _command = new SqliteCommand();

        public SqlCeConnection Connection { get; set; }

        public SqlCeTransaction Transaction { get; set; }

        public string CommandText { get; set; }

        public SqliteParameterCollection Parameters
        {
            get { return _command.Parameters; }
        }

        public int ExecuteNonQuery()
        {
            return Run(c => c.ExecuteNonQuery());
        }

        /// <summary>
        /// The first column of the first row, or null when there is no row.
        /// </summary>
        public object ExecuteScalar()
        {
            using (var reader = ExecuteReader())
            {
                return reader.Read() ? reader[0] : null;
            }
        }

        public SqlCeDataReader ExecuteReader()
        {
            return Run(c => new SqlCeDataReader(c.ExecuteReader()));
        }

        public void Dispose()
        {
            _command.Dispose();
        }

        private T Run<T>(Func<SqliteCommand, T> pExecute)
        {
            var reseed = Reseed.Match(CommandText);
            if (reseed.Success)
            {
                _command.CommandText = ReseedSql;
                _command.Parameters.AddWithValue("@table", reseed.Groups[1].Value);
                _command.Parameters.AddWithValue("@seed", long.Parse(reseed.Groups[2].Value, CultureInfo.InvariantCulture));
            }
            else
            {
                _command.CommandText = IdentityKey.Replace(TablesView.Replace(CommandText, TablesQuery),
                    "INTEGER PRIMARY KEY AUTOINCREMENT");
            }
            _command.Connection = Connection.Connection;
            _command.Transaction = Transaction == null ? null : Transaction.Transaction;
            return SqlCeException.Translate(() => pExecute(_command));
        }
    }

    public class SqlCeDataReader : IDisposable
    {
        private readonly SqliteDataReader _reader;

        internal SqlCeDataReader(SqliteDataReader pReader)
        {
            _reader = pReader;
        }

        /// <summary>
        /// Gives a value as SQL Server Compact does: integers as Int32, a datetime column as
        /// DateTime and NULL as DBNull.
        /// </summary>
        public object this[int pOrdinal]
        {
            get
            {
                var value = _reader.GetValue(pOrdinal);
                if (value is long)
                    return checked((int) (long) value);
                if (value is string
                    && _reader.GetDataTypeName(pOrdinal).StartsWith("datetime", StringComparison.OrdinalIgnoreCase))
                    return _reader.GetDateTime(pOrdinal);
                return value;
            }
        }

        public object this[string pName]
        {
            get { return this[GetOrdinal(pName)]; }
        }

        public bool Read()
        {
            return SqlCeException.Translate(_reader.Read);
        }

        public int GetOrdinal(string pName)
        {
            return _reader.GetOrdinal(pName);
        }

        public bool IsDBNull(int pOrdinal)
        {
            return _reader.IsDBNull(pOrdinal);
        }

        public void Dispose()
        {
            _reader.Dispose();
        }
    }
}
