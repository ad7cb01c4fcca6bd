/*
 * Helpers for opening, creating and versioning SQL Server Compact database files and for running
 * multi-statement scripts. PrepareDatabase opens the file named in a connection string, creating
 * it when missing or running the engine upgrade when its file format is older. A new file gets its
 * schema through the CreateDatabase callback. For an existing file, the version stored in the
 * _dbinfo table is compared with the latest, and the UpgradeDatabase callback runs on a mismatch.
 * Schema work and the _dbinfo write share one transaction, so the version changes only if the
 * callback succeeds. ExecuteScript is the usual body for such callbacks.
 */
namespace BralaNor.Forms.Integration
{
    using System;
    using System.Data.SqlServerCe;
    using System.Diagnostics.CodeAnalysis;
    using System.Text;
    using System.IO;

    /// <summary>
    /// Only static members are used; the attribute silences the analysis rule about such holder
    /// types having a constructor.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1053:StaticHolderTypesShouldNotHaveConstructors")]
    public class SqlCeUtil
    {
        /// <summary>
        /// Called on a newly created file with an open connection and the transaction that will
        /// also create _dbinfo; commands it issues must be given that transaction.
        /// </summary>
        public delegate void CreateDatabase(SqlCeConnection pConnection, SqlCeTransaction pTransaction);

        /// <summary>
        /// Called when the stored version differs from the latest; pBaseVersion is the stored
        /// version, or 0 when the file has no _dbinfo table.
        /// </summary>
        public delegate void UpgradeDatabase(SqlCeConnection pConnection, SqlCeTransaction pTransaction, int pBaseVersion);

        public class ScriptExecutionException : Exception
        {
            public ScriptExecutionException(int pLineNumber, Exception pEx)
                : base(string.Format("Line {0}: {1}", pLineNumber, pEx.Message), pEx)
            {
            }
        }

        /// <summary>
        /// Native error codes compared against SqlCeException.NativeError to tell a missing file
        /// and an outdated file format from other open failures.
        /// </summary>
        public const int SSCE_M_FILENOTFOUND = 25046;
        public const int SSCE_M_DBUPGRADENEEDED = 25138;

        /// <summary>
        /// Opens the database only to learn whether its file format needs upgrading. On that error
        /// the engine upgrades the file in place and the reopen confirms it now opens. Schema
        /// versions are not touched, and any other open error is rethrown.
        /// </summary>
        public static void UpgradeDatabaseIfNeeded(string pConnectionString)
        {
            SqlCeConnection conn = null;

            try
            {
                conn = new SqlCeConnection(pConnectionString);

                try
                {
                    conn.Open();
                }
                catch (SqlCeException sce)
                {
                    if (sce.NativeError == SSCE_M_DBUPGRADENEEDED)
                    {
                        using (var eng = new SqlCeEngine(pConnectionString))
                        {
                            eng.Upgrade();
                        }
                        
                        conn.Open();
                    }
                    else
                        throw;
                }
            }
            finally
            {
                if (conn != null)
                    conn.Dispose();
            }
        }

        /// <summary>
        /// Leaves the database at pLatestVersion or throws.
        /// </summary>
        public static void PrepareDatabase(string pConnectionString, int pLatestVersion, CreateDatabase pCreate,
            UpgradeDatabase pUpgrade)
        {
            string dbFilePath = null;
            bool createdNew = false;
            bool failed = false;

            SqlCeConnection conn = null;

            try
            {
                conn = new SqlCeConnection(pConnectionString);
                // Read from the connection string before opening, so the finally block can still
                // delete the file if a later open fails.
                dbFilePath = conn.DataSource;

                try
                {
                    conn.Open();
                }
                catch (SqlCeException sce)
                {
                    switch (sce.NativeError)
                    {
                        // A missing file is created empty and then reopened; only a failure of
                        // this reopen or of schema initialization marks the new file for deletion.
                        case SSCE_M_FILENOTFOUND:
                            using (var eng = new SqlCeEngine(pConnectionString))
                            {
                                eng.CreateDatabase();
                            }

                            createdNew = true;
                            try
                            {
                                conn.Open();
                            }
                            catch
                            {
                                failed = true;
                                throw;
                            }

                            break;

                        // An older file format is upgraded and reopened, then goes through the
                        // same schema version check as any existing file.
                        case SSCE_M_DBUPGRADENEEDED:
                            using (var eng = new SqlCeEngine(pConnectionString))
                            {
                                eng.Upgrade();
                            }

                            conn.Open();
                            break;

                        // Any other open error propagates without deleting anything.
                        default:
                            throw;
                    }
                }

                if (createdNew)
                {
                    try
                    {
                        InitializeDatabaseSchema(conn, pLatestVersion, pCreate);
                    }
                    catch
                    {
                        failed = true;
                        throw;
                    }
                }
                else
                {
                    CheckAndUpgradeDatabaseSchema(conn, pLatestVersion, pUpgrade);
                }
            }
            finally
            {
                if (conn != null)
                    conn.Dispose();
                // Runs after Dispose, so this connection no longer holds the file when it is
                // deleted.
                if (failed)
                    FileUtil.TryDeleteFile(dbFilePath);
            }
        }

        /// <summary>
        /// Reads the stored version from _dbinfo, treating a missing table as version 0. If it
        /// differs from pLatestVersion in either direction, it calls pUpgrade and records the new
        /// version in the same transaction. For example, a stored 7 with latest 9 calls pUpgrade
        /// with 7 and then sets version to 9, while a stored 9 does nothing.
        /// </summary>
        private static void CheckAndUpgradeDatabaseSchema(SqlCeConnection pConnection, int pLatestVersion,
            UpgradeDatabase pUpgrade)
        {
            bool tableExists = false;
            using (var cmd = new SqlCeCommand())
            {
                cmd.Connection = pConnection;
                // Looks the table up by name in INFORMATION_SCHEMA, since selecting from a missing
                // table would throw.
                cmd.CommandText = @"SELECT * FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = @tableName";
                cmd.Parameters.AddWithValue("@tableName", "_dbInfo");
                using (var reader = cmd.ExecuteReader())
                {
                    tableExists = reader.Read();
                }
            }

            int curVersion = 0;
            if (tableExists)
            {
                using (var cmd = new SqlCeCommand())
                {
                    cmd.Connection = pConnection;
                    cmd.CommandText = "SELECT version FROM _dbinfo";
                    // Only the first row's version is used; an empty table makes ExecuteScalar
                    // return null, which Convert.ToInt32 turns into 0.
                    curVersion = Convert.ToInt32(cmd.ExecuteScalar());
                }
            }

            if (curVersion != pLatestVersion)
            {
                SqlCeTransaction tran = null;
                try
                {
                    tran = pConnection.BeginTransaction();
                    pUpgrade(pConnection, tran, curVersion);
                    // A file without _dbinfo gets the table created here instead of updated, so
                    // the next check finds it.
                    if (tableExists)
                    {
                        using (var cmd = new SqlCeCommand())
                        {
                            cmd.Connection = pConnection;
                            cmd.Transaction = tran;
                            // No WHERE clause, so every row of _dbinfo gets the new version.
                            cmd.CommandText = "UPDATE _dbinfo SET version=@version";
                            cmd.Parameters.AddWithValue("@version", pLatestVersion);
                            cmd.ExecuteNonQuery();
                        }
                    }
                    else
                    {
                        CreateDbInfo(pConnection, tran, pLatestVersion);
                    }

                    tran.Commit();
                }
                catch
                {
                    tran.Rollback();
                    throw;
                }
                finally
                {
                    if (tran != null)
                        tran.Dispose();
                }
            }
        }

        /// <summary>
        /// Runs the create callback and writes _dbinfo in one transaction. If either throws, the
        /// transaction is rolled back and the exception passes to PrepareDatabase, which then
        /// deletes the file.
        /// </summary>
        private static void InitializeDatabaseSchema(SqlCeConnection pConnection, int pLatestVersion,
            CreateDatabase pCreate)
        {
            SqlCeTransaction tran = null;
            try
            {
                tran = pConnection.BeginTransaction();
                pCreate(pConnection, tran);
                CreateDbInfo(pConnection, tran, pLatestVersion);
                tran.Commit();
            }
            catch
            {
                tran.Rollback();
                throw;
            }
            finally
            {
                if (tran != null)
                    tran.Dispose();
            }
        }

        /// <summary>
        /// Creates the one-column version table and inserts one row inside the caller's
        /// transaction, so it commits or rolls back with the schema work.
        /// </summary>
        private static void CreateDbInfo(SqlCeConnection pConn, SqlCeTransaction pTran, int pVersion)
        {
            using (var cmd = new SqlCeCommand())
            {
                cmd.Connection = pConn;
                cmd.Transaction = pTran;
                cmd.CommandText = @"CREATE TABLE _dbinfo ( version int not null )";
                cmd.ExecuteNonQuery();
            }

            using (var cmd = new SqlCeCommand())
            {
                cmd.Connection = pConn;
                cmd.Transaction = pTran;
                cmd.CommandText = "INSERT INTO _dbInfo (version) VALUES (@version)";
                cmd.Parameters.AddWithValue("@version", pVersion);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Lines equal to GO, in any case and ignoring surrounding whitespace, end a batch; lines
        /// starting with -- are dropped; other lines are joined with spaces. For example, the lines
        /// "CREATE TABLE T (x int)", "GO", "-- note", "INSERT INTO T VALUES (1)" run two commands,
        /// the second without needing a trailing GO. Empty batches, such as two GO lines in a row,
        /// are skipped.
        /// </summary>
        public static void ExecuteScript(SqlCeConnection pConn, SqlCeTransaction pTran, string pScriptString)
        {
            var parsedCmd = new StringBuilder();
            int curLine = 0;
            try
            {
                using (var reader = new StringReader(pScriptString))
                {
                    var line = reader.ReadLine();
                    while (line != null)
                    {
                        // Counts every line read, blank and comment lines included. On failure the
                        // count is the GO line for a batch ended by GO, or the script's last line
                        // for the final batch.
                        curLine++;

                        line = line.Trim();

                        if (string.Equals(line, "go", StringComparison.InvariantCultureIgnoreCase))
                        {
                            // execute what we have so far
                            string cmdText = parsedCmd.ToString().Trim();
                            if (cmdText.Length > 0)
                            {
                                using (var cmd = new SqlCeCommand())
                                {
                                    cmd.Connection = pConn;
                                    cmd.Transaction = pTran;
                                    cmd.CommandText = cmdText;
                                    cmd.ExecuteNonQuery();
                                }
                            }
                            // go onto next command
                            parsedCmd.Length = 0;
                        }
                        else if (!line.StartsWith("--"))
                        {
                            // ignore commented out lines
                            parsedCmd.Append(' ');
                            // The leading space keeps the last word of one line from running into
                            // the first word of the next. A -- later in a line is not removed and
                            // stays in the command text.
                            parsedCmd.Append(line);
                        }
                        line = reader.ReadLine();
                    }
                }

                // send the final string if one is left
                string thisCmd = parsedCmd.ToString().Trim();
                if (thisCmd.Length > 0)
                {
                    using (var cmd = new SqlCeCommand())
                    {
                        cmd.Connection = pConn;
                        cmd.Transaction = pTran;
                        cmd.CommandText = thisCmd;
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (SqlCeException ex)
            {
                // Only engine errors are wrapped; other exceptions pass through unchanged.
                throw new ScriptExecutionException(curLine, ex);
            }
        }
    }
}
