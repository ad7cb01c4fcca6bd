/*
 * Tests SqlCeUtil's script runner and its upgrade check on files in a temporary folder; RunScript
 * creates a new file at version 1 whose creation step is the script, so each script runs inside
 * PrepareDatabase.
 */
namespace BralaNor.Forms.Integration.RotateDatabase.Tests
{
    using System.Data.SqlServerCe;
    using System.IO;

    using BralaNor.Transformer.Core;
    using Microsoft.Data.Sqlite;
    using Xunit;

    public class SqlCeUtilTests
    {
        private static void RunScript(string pDbFilePath, string pScript)
        {
            SqlCeUtil.PrepareDatabase(DataAccess.GetConnectionString(pDbFilePath), 1,
                (pConn, pTran) => SqlCeUtil.ExecuteScript(pConn, pTran, pScript),
                (pConn, pTran, pBaseVersion) => { });
        }

        [Fact]
        public void ExecuteScriptSplitsOnGoInAnyCaseAndDropsCommentLines()
        {
            using (var folder = new TestFolder())
            {
                var dbFilePath = folder.PathOf("t.sdf");

                // The sum 3 proves that lowercase go and padded Go both split batches, the
                // two-line insert ran as one statement, and the commented insert of 100 was
                // dropped, which would give 103.
                RunScript(dbFilePath, string.Join("\n",
                    "CREATE TABLE T (N int)",
                    "go",
                    "-- INSERT INTO T (N) VALUES (100)",
                    "INSERT INTO T (N)",
                    "VALUES (1)",
                    "  Go  ",
                    "INSERT INTO T (N) VALUES (2)"));

                Assert.Equal(3, TestFolder.Execute(dbFilePath, "SELECT SUM(N) FROM T"));
            }
        }

        [Fact]
        public void ExecuteScriptReportsLineReachedByFailingBatch()
        {
            using (var folder = new TestFolder())
            {
                var ex = Assert.Throws<SqlCeUtil.ScriptExecutionException>(() => RunScript(folder.PathOf("t.sdf"),
                    string.Join("\n", "CREATE TABLE T (N int)", "GO", "INSERT INTO Missing (N)", "VALUES (1)", "GO", "")));

                Assert.StartsWith("Line 5: ", ex.Message);
                // The SQL error stays reachable as the inner exception.
                Assert.IsType<SqlCeException>(ex.InnerException);
            }
        }

        [Fact]
        public void UpgradeDatabaseIfNeededUpgradesOlderFormatAndPassesOnMissingFile()
        {
            using (var folder = new TestFolder())
            {
                var dbFilePath = folder.PathOf("old.sdf");
                // A file made through SQLite directly has user_version 0, below the stamp
                // SqlCeEngine writes, so opening it needs an upgrade; pooling is off so the handle
                // is closed before the next open.
                using (var sqlite = new SqliteConnection("Data Source=" + dbFilePath + ";Pooling=False"))
                {
                    sqlite.Open();
                    new SqliteCommand("CREATE TABLE T (N int)", sqlite).ExecuteNonQuery();
                }
                var needed = Assert.Throws<SqlCeException>(() => TestFolder.Execute(dbFilePath, "SELECT COUNT(*) FROM T"));
                Assert.Equal(SqlCeUtil.SSCE_M_DBUPGRADENEEDED, needed.NativeError);

                SqlCeUtil.UpgradeDatabaseIfNeeded(DataAccess.GetConnectionString(dbFilePath));

                Assert.Equal(0, TestFolder.Execute(dbFilePath, "SELECT COUNT(*) FROM T"));
                var missingFilePath = folder.PathOf("missing.sdf");
                // A missing file is reported, not created, by the upgrade check.
                var missing = Assert.Throws<SqlCeException>(
                    () => SqlCeUtil.UpgradeDatabaseIfNeeded(DataAccess.GetConnectionString(missingFilePath)));
                Assert.Equal(SqlCeUtil.SSCE_M_FILENOTFOUND, missing.NativeError);
                Assert.False(File.Exists(missingFilePath));
            }
        }
    }
}
