/*
 * Rotates the transformer database. It first checks that the data integration service is not
 * running. It then copies the activation row, the configuration row, the queue rows and the next
 * dispatch number from Transformer.sdf in the working directory into a freshly created
 * Transformer.new.sdf. Finally it renames the old file with a timestamp and moves the new one into
 * its place. Each precondition failure prints an ERROR line and returns before any file is
 * touched, and the renames happen only after every write to the new file has succeeded. The
 * private ExecuteScalar and ExecuteNonQuery helpers each open their own connection per call.
 */
namespace BralaNor.Forms.Integration.RotateDatabase
{
    using System;
    using System.IO;
    using System.Linq;
    using System.ServiceProcess;
    using System.Collections.Generic;
    using System.Data.SqlServerCe;

    using BralaNor.Transformer.Core;

    internal class Program
    {
        private static void Main(string[] args)
        {
            try
            {
                // All three paths are relative to the process working directory, not the
                // executable's folder, so the tool acts on whatever Transformer.sdf sits in the
                // folder it is started from.
                var currDbFilePath = Path.Combine(Environment.CurrentDirectory, "Transformer.sdf");
                var newDbFilePath = Path.Combine(Environment.CurrentDirectory, "Transformer.new.sdf");
                // The rotated name embeds the local time to the second, so a second run within the
                // same second is stopped by the exists check below.
                var oldDbFilePath = Path.Combine(Environment.CurrentDirectory,
                    string.Format("Transformer.{0:yyyyMMddTHHmmss}.sdf", DateTime.Now));

                // Checked before any database access; a false result has already printed its own
                // error.
                if (!CheckDimService())
                    return;
                if (!File.Exists(currDbFilePath))
                {
                    Console.WriteLine("ERROR: Db file not found at " + currDbFilePath);
                    return;
                }
                // A leftover file at this path would otherwise be opened by PrepareDb as an
                // existing database instead of being created fresh.
                if (File.Exists(newDbFilePath))
                {
                    Console.WriteLine("ERROR: Temporary db file exists at  " + newDbFilePath);
                    return;
                }
                if (File.Exists(oldDbFilePath))
                {
                    Console.WriteLine("ERROR: Rotated db file exists at  " + oldDbFilePath);
                    return;
                }

                // If _dbinfo has no row the result is null, which also fails the comparison below;
                // a missing table throws and reaches the outer handler.
                var version = ExecuteScalar<int>(currDbFilePath, "SELECT version FROM _dbinfo");
                
                // Matches DataAccess.TransformerDbVersion, the version the new file is created at,
                // so rows are only copied between files of the same schema version.
                const int schemaVersionRequired = 9;
                if (version != schemaVersionRequired)
                {
                    Console.WriteLine("ERROR: DB schema does not match version supported by this tool");
                    return;
                }

                // load current transformer state
                Console.WriteLine("Loading state from current database");
                // Each load opens its own connection, and LoadActivation and
                // LoadConfigurationTable throw unless their table has exactly one row.
                var dataAccess = new DataAccess(currDbFilePath);
                Activation activation = dataAccess.LoadActivation();
                ConfigurationTable configurationTable = dataAccess.LoadConfigurationTable();
                IList<QueueInfo> queues = dataAccess.GetQueues();
                // MAX over an empty table returns NULL, which ExecuteScalar turns into null and
                // this maps to 0, giving a seed of 1 below.
                int maxDispatchId = ExecuteScalar<int>(currDbFilePath, "SELECT MAX(DispatchID) FROM DISPATCH") ?? 0;

                // save state to new db
                Console.WriteLine("Saving state to new database");
                // PrepareDb deletes the new file again if its creation fails, and the catch below
                // deletes it if a later step fails, so a rerun is not blocked by the check above.
                DataAccess.PrepareDb(newDbFilePath);
                try
                {
                    var newDataAccess = new DataAccess(newDbFilePath);
                    // SaveActivation and SaveConfigurationTable issue UPDATEs only, so they change
                    // only rows that the create script put into the new file.
                    newDataAccess.SaveActivation(activation);
                    newDataAccess.SaveConfigurationTable(configurationTable);
                    // QueueId is not part of the insert; ordering by it writes the queues in their
                    // original id order rather than the name order GetQueues returned.
                    foreach (var q in queues.OrderBy(x => x.QueueId))
                    {
                        ExecuteNonQuery(newDbFilePath,
                            "INSERT INTO Queue ( [Name], LastRfiPkId, LastIntegrationSequence ) VALUES ( @name, @lastRfiPkId, @lastIntegrationSequence )",
                            new Dictionary<string, object>
                            {
                                {"@name", q.Name},
                                {"@lastRfiPkId", q.LastRfiPKId},
                                {"@lastIntegrationSequence", q.LastIntegrationSequence}
                            });
                    }

                    // New dispatch ids continue after the old file's highest; for example, a
                    // maximum of 41 gives IDENTITY (42,1). The number is formatted into the
                    // statement because it is part of the DDL, not a parameter.
                    int nextDispatchId = maxDispatchId + 1;
                    ExecuteNonQuery(
                        newDbFilePath,
                        string.Format("ALTER TABLE [Dispatch] ALTER COLUMN [DispatchId] IDENTITY ({0},1)", nextDispatchId));
                }
                catch
                {
                    FileUtil.TryDeleteFile(newDbFilePath);
                    // Rethrowing keeps the renames below from running, so the current database
                    // stays in place.
                    throw;
                }

                // move transformer files around
                Console.WriteLine("Renaming old database");
                // The current file is moved aside first to free its name for the new file.
                File.Move(currDbFilePath, oldDbFilePath);
                Console.WriteLine("Renaming new database");
                File.Move(newDbFilePath, currDbFilePath);

                Console.WriteLine("Done");
            }
            catch (Exception ex)
            {
                // Prints the full exception, including its stack trace, then rethrows so the
                // failure still leaves Main as an unhandled exception.
                Console.WriteLine(ex);
                throw;
            }
        }

        /// <summary>
        /// Returns false when the service is running, starting, stopping or continuing, or when
        /// services cannot be listed. A stopped, paused, pausing or absent service returns true.
        /// </summary>
        private static bool CheckDimService()
        {
            Console.WriteLine("Verifying that the DIM service is stopped");
            try
            {
                foreach (var svc in ServiceController.GetServices())
                {
                    // Compared by exact, case-sensitive service name.
                    const string dataIntegrationServiceName = "WELDETODataIntegrationService.exe";
                    if (svc.ServiceName == dataIntegrationServiceName)
                    {
                        switch (svc.Status)
                        {
                            case ServiceControllerStatus.StartPending:
                            case ServiceControllerStatus.StopPending:
                            case ServiceControllerStatus.Running:
                            case ServiceControllerStatus.ContinuePending:
                                Console.WriteLine(
                                    "ERROR: The DIM service is running. Please stop the service before executing a database rotation.");
                                return false;
                        }
                        // Only the first service with that name is examined.
                        break;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                // Failing to query services counts as not verified and blocks the rotation.
                Console.WriteLine("ERROR: Could not check if DIM service is running. Caught {0}: {1}",
                    ex.GetType().Name, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns the first column of the first row, or null for DBNull or no row. The unbox to T?
        /// needs the stored value to be exactly a boxed T, so an int column read as long would
        /// throw.
        /// </summary>
        private static T? ExecuteScalar<T>(string dbFilePath, 
            string command, IDictionary<string, object> args = null) where T : struct
        {
            using (var conn = new SqlCeConnection(DataAccess.GetConnectionString(dbFilePath)))
            {
                conn.Open();

                using (var cmd = new SqlCeCommand())
                {
                    cmd.Connection = conn;
                    cmd.CommandText = command;
                    if (args != null)
                    {
                        foreach (KeyValuePair<string, object> kvp in args)
                        {
                            cmd.Parameters.AddWithValue(kvp.Key, kvp.Value);
                        }
                    }
                    object val = cmd.ExecuteScalar();
                    return (val is DBNull) ? (T?) null : (T?) val;
                }
            }
        }

        /// <summary>
        /// Same connection-per-call pattern as ExecuteScalar with no transaction, so each statement
        /// commits on its own.
        /// </summary>
        private static void ExecuteNonQuery(string dbFilePath, 
            string command, IDictionary<string, object> args = null)
        {
            using (var conn = new SqlCeConnection(DataAccess.GetConnectionString(dbFilePath)))
            {
                conn.Open();

                using (var cmd = new SqlCeCommand())
                {
                    cmd.Connection = conn;
                    cmd.CommandText = command;
                    if (args != null)
                    {
                        foreach (KeyValuePair<string, object> kvp in args)
                        {
                            cmd.Parameters.AddWithValue(kvp.Key, kvp.Value);
                        }
                    }
                    cmd.ExecuteNonQuery();
                }
            }
        }
    }
}
