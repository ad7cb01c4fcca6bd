/*
 * Checks DataAccess against real database files in a temporary folder: PrepareDb creating, keeping
 * or refusing a file by its schema version, SqlCeUtil.PrepareDatabase removing a file whose
 * creation step throws, nullable values saving and loading as null, the single-row rule of the
 * activation and configuration tables, and the name order of GetQueues. Each test prepares its own
 * file and reads it back through TestFolder.Execute, so no state is shared between tests.
 */
namespace BralaNor.Forms.Integration.RotateDatabase.Tests
{
    using System;
    using System.IO;
    using System.Linq;

    using BralaNor.Transformer.Core;
    using Xunit;

    public class DataAccessTests
    {
        [Fact]
        public void PrepareDbCreatesSchemaVersion9WithSingleRows()
        {
            using (var folder = new TestFolder())
            {
                var dbFilePath = folder.PathOf("t.sdf");

                DataAccess.PrepareDb(dbFilePath);

                // The boxed int literals compare equal only because the data reader turns SQLite's
                // 64-bit integers into Int32; a long 9 would not equal an int 9 here.
                Assert.Equal(9, TestFolder.Execute(dbFilePath, "SELECT version FROM _dbinfo"));
                Assert.Equal(1, TestFolder.Execute(dbFilePath, "SELECT COUNT(*) FROM Activation"));
                Assert.Equal(1, TestFolder.Execute(dbFilePath, "SELECT COUNT(*) FROM Configuration"));
                Assert.Equal(0, TestFolder.Execute(dbFilePath, "SELECT COUNT(*) FROM Queue"));
                Assert.Equal(0, TestFolder.Execute(dbFilePath, "SELECT COUNT(*) FROM Dispatch"));
            }
        }

        [Fact]
        public void PrepareDbKeepsVersion9FileAndRefusesOtherVersions()
        {
            using (var folder = new TestFolder())
            {
                var dbFilePath = folder.PathOf("t.sdf");
                DataAccess.PrepareDb(dbFilePath);
                new DataAccess(dbFilePath).SaveConfigurationTable(new ConfigurationTable { CompanyId = 5 });

                // A second call on a version 9 file must keep its data, which the company id 5
                // saved above proves.
                DataAccess.PrepareDb(dbFilePath);
                Assert.Equal(5, new DataAccess(dbFilePath).LoadConfigurationTable().CompanyId);

                // Version 8 is written straight into _dbinfo; the last assert shows the refused
                // call left it there.
                TestFolder.Execute(dbFilePath, "UPDATE _dbinfo SET version = @p0", 8);
                var ex = Assert.Throws<ApplicationException>(() => DataAccess.PrepareDb(dbFilePath));
                Assert.Equal("Upgrade is not supported", ex.Message);
                Assert.Equal(8, TestFolder.Execute(dbFilePath, "SELECT version FROM _dbinfo"));
            }
        }

        [Fact]
        public void FailedCreationLeavesNoFile()
        {
            using (var folder = new TestFolder())
            {
                var dbFilePath = folder.PathOf("t.sdf");

                // The create callback throws and the upgrade callback does nothing; Assert.Throws
                // needs exactly InvalidOperationException, so the failure must come out unwrapped.
                Assert.Throws<InvalidOperationException>(() => SqlCeUtil.PrepareDatabase(
                    DataAccess.GetConnectionString(dbFilePath), 9,
                    (pConn, pTran) => { throw new InvalidOperationException(); },
                    (pConn, pTran, pBaseVersion) => { }));

                // No partly created file may remain after the failure.
                Assert.False(File.Exists(dbFilePath));
            }
        }

        [Fact]
        public void NullsRoundTrip()
        {
            using (var folder = new TestFolder())
            {
                var dbFilePath = folder.PathOf("t.sdf");
                DataAccess.PrepareDb(dbFilePath);
                var dataAccess = new DataAccess(dbFilePath);
                var suspended = new DateTime(2024, 2, 1, 8, 0, 0);

                // Only Status and the suspend time are set, so every other nullable column must
                // come back as null, not as an empty string or zero.
                dataAccess.SaveActivation(new Activation { Status = ActivationStatus.Suspended, SuspendTimestampUtc = suspended });
                // A default ConfigurationTable leaves all three of its fields null.
                dataAccess.SaveConfigurationTable(new ConfigurationTable());

                var activation = dataAccess.LoadActivation();
                Assert.Equal(ActivationStatus.Suspended, activation.Status);
                Assert.Null(activation.ActivationId);
                Assert.Null(activation.ApiKey);
                Assert.Null(activation.ActivateTimestampUtc);
                Assert.Equal(suspended, activation.SuspendTimestampUtc);
                var configuration = dataAccess.LoadConfigurationTable();
                Assert.Null(configuration.LocalProtectionKeyName);
                Assert.Null(configuration.CompanyId);
                Assert.Null(configuration.CompanyApiKey);
            }
        }

        [Fact]
        public void LoadsThrowOnSecondOrMissingRow()
        {
            using (var folder = new TestFolder())
            {
                var dbFilePath = folder.PathOf("t.sdf");
                DataAccess.PrepareDb(dbFilePath);
                var dataAccess = new DataAccess(dbFilePath);

                // These inserts add a second row beside the one PrepareDb made, each setting only
                // one column.
                TestFolder.Execute(dbFilePath, "INSERT INTO Activation ([Status]) VALUES (@p0)", 0);
                TestFolder.Execute(dbFilePath, "INSERT INTO Configuration ([CompanyId]) VALUES (@p0)", 1);
                Assert.Equal("There is more than one activation table row.",
                    Assert.Throws<ApplicationException>(() => dataAccess.LoadActivation()).Message);
                Assert.Equal("There is more than one configuration table row.",
                    Assert.Throws<ApplicationException>(() => dataAccess.LoadConfigurationTable()).Message);

                // With every row deleted, each load must report the row as missing rather than
                // return a default.
                TestFolder.Execute(dbFilePath, "DELETE FROM Activation");
                TestFolder.Execute(dbFilePath, "DELETE FROM Configuration");
                Assert.Equal("The activation table row is missing.",
                    Assert.Throws<ApplicationException>(() => dataAccess.LoadActivation()).Message);
                Assert.Equal("The configuration table row is missing.",
                    Assert.Throws<ApplicationException>(() => dataAccess.LoadConfigurationTable()).Message);
            }
        }

        [Fact]
        public void GetQueuesOrdersByName()
        {
            using (var folder = new TestFolder())
            {
                var dbFilePath = folder.PathOf("t.sdf");
                DataAccess.PrepareDb(dbFilePath);
                // Inserted out of name order, the rows get ids 1 (beta), 2 (gamma), 3 (alpha), so
                // sorting by name gives ids 3, 1, 2; matching ids prove each row kept its own id
                // through the sort.
                foreach (var name in new[] { "beta", "gamma", "alpha" })
                    TestFolder.Execute(dbFilePath,
                        "INSERT INTO Queue ([Name], LastRfiPKId, LastIntegrationSequence) VALUES (@p0, @p1, @p2)", name, 0, 0);

                var queues = new DataAccess(dbFilePath).GetQueues();

                Assert.Equal(new[] { "alpha", "beta", "gamma" }, queues.Select(q => q.Name));
                Assert.Equal(new[] { 3, 1, 2 }, queues.Select(q => q.QueueId));
            }
        }
    }
}
