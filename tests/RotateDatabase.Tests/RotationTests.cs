/*
 * Runs the built rotate tool against prepared database files and checks the results through the
 * file system and DataAccess. One case checks a full rotation: the live file is archived under a
 * time-stamped name with its rows, and a new file takes over the activation, configuration and
 * queue rows while its Dispatch ids carry on. The other requires each refusal to print its error
 * and leave every file byte for byte as before.
 */
namespace BralaNor.Forms.Integration.RotateDatabase.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Linq;

    using BralaNor.Transformer.Core;
    using Xunit;

    /// <summary>
    /// Runs the built tool as a process in a temporary folder. The cases stay in one class, so that
    /// the stand-in DIM service of one never runs beside another.
    /// </summary>
    public class RotationTests
    {
        [Fact]
        public void RotationCarriesStateIntoNewFileAndArchivesOld()
        {
            using (var folder = new TestFolder())
            {
                var dbFilePath = folder.PathOf("Transformer.sdf");
                var stamp = new DateTime(2024, 1, 31, 14, 25, 1);
                DataAccess.PrepareDb(dbFilePath);
                var dataAccess = new DataAccess(dbFilePath);
                dataAccess.SaveActivation(new Activation
                {
                    Status = ActivationStatus.Active, ActivationId = "act-1", ApiKey = "key-1", ActivateTimestampUtc = stamp
                });
                dataAccess.SaveConfigurationTable(new ConfigurationTable
                {
                    LocalProtectionKeyName = "local-key", CompanyId = 7, CompanyApiKey = "company-key"
                });
                const string insertQueue =
                    "INSERT INTO Queue ([Name], LastRfiPKId, LastIntegrationSequence) VALUES (@p0, @p1, @p2)";
                TestFolder.Execute(dbFilePath, insertQueue, "orders", 120, 15);
                TestFolder.Execute(dbFilePath, insertQueue, "invoices", 80, 9);
                for (int i = 0; i < 3; i++)
                    TestFolder.Execute(dbFilePath, "INSERT INTO Dispatch DEFAULT VALUES");
                // The archive name holds whole seconds only, so the lower bound moves back one
                // second; a start at 14:25:01.700 can give a name stamped 14:25:01, below an
                // unshifted bound.
                var started = DateTime.Now.AddSeconds(-1);

                Assert.Contains("Done", RunTool(folder.Root));

                // Single also proves exactly two files remain: the new live file and one archive,
                // with no temporary file left.
                var archived = Directory.GetFiles(folder.Root).Select(Path.GetFileName).Single(f => f != "Transformer.sdf");
                // ParseExact throws unless the name is exactly Transformer., a local time as
                // yyyyMMddTHHmmss, then .sdf.
                var archivedAt = DateTime.ParseExact(archived, "'Transformer.'yyyyMMdd'T'HHmmss'.sdf'",
                    CultureInfo.InvariantCulture);
                Assert.InRange(archivedAt, started, DateTime.Now);
                Assert.Equal(3, TestFolder.Execute(folder.PathOf(archived), "SELECT COUNT(*) FROM Dispatch"));

                var rotated = new DataAccess(dbFilePath);
                var activation = rotated.LoadActivation();
                Assert.Equal(ActivationStatus.Active, activation.Status);
                Assert.Equal("act-1", activation.ActivationId);
                Assert.Equal("key-1", activation.ApiKey);
                Assert.Equal(stamp, activation.ActivateTimestampUtc);
                Assert.Null(activation.SuspendTimestampUtc);
                var configuration = rotated.LoadConfigurationTable();
                Assert.Equal("local-key", configuration.LocalProtectionKeyName);
                Assert.Equal(7, configuration.CompanyId);
                Assert.Equal("company-key", configuration.CompanyApiKey);
                var queues = rotated.GetQueues().OrderBy(q => q.QueueId)
                    .Select(q => string.Join(" ", q.Name, q.LastRfiPKId, q.LastIntegrationSequence));
                Assert.Equal(new[] { "orders 120 15", "invoices 80 9" }, queues);
                // A new row must reach id 4, one past the three dispatch ids of the old file, so
                // numbering does not restart at 1 in the new file.
                TestFolder.Execute(dbFilePath, "INSERT INTO Dispatch DEFAULT VALUES");
                Assert.Equal(4, TestFolder.Execute(dbFilePath, "SELECT MAX(DispatchId) FROM Dispatch"));
            }
        }

        [Fact]
        public void RefusalsLeaveEveryFileAsItWas()
        {
            AssertRefused(pFolder => { }, "ERROR: Db file not found");
            AssertRefused(pFolder =>
            {
                DataAccess.PrepareDb(pFolder.PathOf("Transformer.sdf"));
                // Any file at the temporary name blocks the run, even an empty one.
                File.WriteAllText(pFolder.PathOf("Transformer.new.sdf"), "");
            }, "ERROR: Temporary db file exists");
            AssertRefused(pFolder =>
            {
                DataAccess.PrepareDb(pFolder.PathOf("Transformer.sdf"));
                TestFolder.Execute(pFolder.PathOf("Transformer.sdf"), "UPDATE _dbinfo SET version = @p0", 8);
            }, "ERROR: DB schema does not match");
            AssertRefused(pFolder =>
            {
                DataAccess.PrepareDb(pFolder.PathOf("Transformer.sdf"));
                // Without its _dbinfo row the file reports the same mismatch as version 8.
                TestFolder.Execute(pFolder.PathOf("Transformer.sdf"), "DELETE FROM _dbinfo");
            }, "ERROR: DB schema does not match");

            using (var serviceFolder = new TestFolder())
            {
                // The stand-in lists each process as a running service named by its process name.
                var service = serviceFolder.PathOf("WELDETODataIntegrationService.exe");
                File.Copy("/bin/sleep", service);
                using (var process = Process.Start(service, "60"))
                {
                    try
                    {
                        // Here the database is valid, so only the running process can cause the
                        // refusal.
                        AssertRefused(pFolder => DataAccess.PrepareDb(pFolder.PathOf("Transformer.sdf")),
                            "ERROR: The DIM service is running.");
                    }
                    finally
                    {
                        // Killed in finally even when the assert fails, then awaited, so the
                        // process does not outlive the test and show as a running service later.
                        process.Kill();
                        process.WaitForExit();
                    }
                }
            }
        }

        /// <summary>
        /// Each refusal gets a fresh folder: set up, snapshot, run the tool, then require the error
        /// text and an unchanged snapshot.
        /// </summary>
        private static void AssertRefused(Action<TestFolder> pSetUp, string pError)
        {
            using (var folder = new TestFolder())
            {
                pSetUp(folder);
                var before = Snapshot(folder.Root);

                Assert.Contains(pError, RunTool(folder.Root));

                Assert.Equal(before, Snapshot(folder.Root));
            }
        }

        /// <summary>
        /// File name maps to the Base64 of its whole content, so snapshots match only when the same
        /// files hold the same bytes.
        /// </summary>
        private static SortedDictionary<string, string> Snapshot(string pFolder)
        {
            return new SortedDictionary<string, string>(Directory.GetFiles(pFolder)
                .ToDictionary(Path.GetFileName, f => Convert.ToBase64String(File.ReadAllBytes(f))));
        }

        private static string RunTool(string pFolder)
        {
            // The tool gets no argument and finds the folder only as its working directory; its
            // exit code is not checked, only its output.
            var startInfo = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "RotateDatabase.dll"))
            {
                WorkingDirectory = pFolder,
                RedirectStandardOutput = true,
            };
            using (var process = Process.Start(startInfo))
            {
                // Output is read to the end before waiting, so a full output pipe cannot leave the
                // tool blocked.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }
    }
}
