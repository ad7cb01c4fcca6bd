/*
 * Reads and writes the transformer's stored state: an activation row, a configuration row and
 * queue rows, all in the SQL Server Compact file given to the constructor. Each method opens and
 * disposes its own connection, so no two calls share a transaction. PrepareDb creates a missing
 * file through SqlCeUtil with the resource script at version 9. An existing file at any other
 * version fails, because UpgradeDb only throws. The rotation tool also uses GetConnectionString,
 * so its direct queries open files with the same settings.
 */
using BralaNor.Forms.Integration;
using BralaNor.Forms.Integration.RotateDatabase;

namespace BralaNor.Transformer.Core
{
    using System;
    using System.Collections.Generic;
    using System.Data.SqlServerCe;

    public class DataAccess
    {
        /// <summary>
        /// Set once by the constructor; no file is opened until a method runs.
        /// </summary>
        private string _dbPath;

        /// <summary>
        /// Version written to _dbinfo for new files and required of existing ones by PrepareDb.
        /// </summary>
        private const int TransformerDbVersion = 9;

        public DataAccess(string pDbPath)
        {
            _dbPath = pDbPath;
        }

        /// <summary>
        /// Returns the queues sorted by name, each built by QueueInfo.ReadNew; an empty table gives
        /// an empty list.
        /// </summary>
        public IList<QueueInfo> GetQueues()
        {
            var result = new List<QueueInfo>();
            using (var conn = new SqlCeConnection(GetConnectionString(_dbPath)))
            {
                conn.Open();

                using (var cmd = new SqlCeCommand())
                {
                    cmd.Connection = conn;
                    cmd.CommandText = @"SELECT *
                                        FROM Queue
                                        ORDER BY [Name]";
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            result.Add(QueueInfo.ReadNew(reader));
                        }
                    }
                }
            }
            return result;
        }
        
        /// <summary>
        /// Requires exactly one Activation row and throws ApplicationException for none or more
        /// than one. Status is read as a non-null int and cast to the enum, so an unknown number
        /// becomes an undefined ActivationStatus value rather than an error. The other columns map
        /// NULL to null.
        /// </summary>
        public Activation LoadActivation()
        {
            var activation = new Activation();
            using (var conn = new SqlCeConnection(GetConnectionString(_dbPath)))
            {
                conn.Open();

                using (var cmd = new SqlCeCommand())
                {
                    cmd.Connection = conn;
                    cmd.CommandText = "SELECT * FROM Activation";
                    using (var reader = cmd.ExecuteReader())
                    {
                        if (!reader.Read())
                            throw new ApplicationException("The activation table row is missing.");

                        activation.Status = (ActivationStatus)(int) reader["Status"]; // not null

                        var idx = reader.GetOrdinal("ActivationId");
                        activation.ActivationId = !reader.IsDBNull(idx) ? (string) reader[idx] : null; // allow null

                        idx = reader.GetOrdinal("ApiKey");
                        activation.ApiKey = !reader.IsDBNull(idx) ? (string) reader[idx] : null; // allow null

                        idx = reader.GetOrdinal("ActivateTimestampUtc");
                        activation.ActivateTimestampUtc = !reader.IsDBNull(idx) ? (DateTime?) reader[idx] : null; // allow null

                        idx = reader.GetOrdinal("SuspendTimestampUtc");
                        activation.SuspendTimestampUtc = !reader.IsDBNull(idx) ? (DateTime?) reader[idx] : null; // allow null

                        if (reader.Read())
                            throw new ApplicationException("There is more than one activation table row.");
                    }
                }
            }
            return activation;
        }

        /// <summary>
        /// Follows the same one-row rule as LoadActivation, for the Configuration table; all three
        /// columns may be NULL.
        /// </summary>
        public ConfigurationTable LoadConfigurationTable()
        {
            var configurationTable = new ConfigurationTable();
            using (var conn = new SqlCeConnection(GetConnectionString(_dbPath)))
            {
                conn.Open();

                using (var cmd = new SqlCeCommand())
                {
                    cmd.Connection = conn;
                    cmd.CommandText = "SELECT * FROM Configuration";
                    using (var reader = cmd.ExecuteReader())
                    {
                        if (!reader.Read())
                            throw new ApplicationException("The configuration table row is missing.");

                        var idx = reader.GetOrdinal("LocalProtectionKeyName");
                        configurationTable.LocalProtectionKeyName = !reader.IsDBNull(idx) ? (string) reader[idx] : null; // allow null

                        idx = reader.GetOrdinal("CompanyId");
                        configurationTable.CompanyId = !reader.IsDBNull(idx) ? (int?) reader[idx] : null; // allow null

                        idx = reader.GetOrdinal("CompanyApiKey");
                        configurationTable.CompanyApiKey = !reader.IsDBNull(idx) ? (string) reader[idx] : null; // allow null

                        if (reader.Read())
                            throw new ApplicationException("There is more than one configuration table row.");
                    }
                }
            }
            return configurationTable;
        }

        /// <summary>
        /// ADO.NET parameters need DBNull.Value to send SQL NULL. A null reference, including a
        /// nullable with no value once boxed, is turned into DBNull.Value here.
        /// </summary>
        private static object NullToDBNull(object pValue)
        {
            return pValue ?? DBNull.Value;
        }

        /// <summary>
        /// Overwrites every row of Activation with the given values. Nothing is inserted, so a
        /// table with no row stays empty.
        /// </summary>
        public void SaveActivation(Activation pActivation)
        {
            using (var conn = new SqlCeConnection(GetConnectionString(_dbPath)))
            {
                conn.Open();

                using (var cmd = new SqlCeCommand())
                {
                    cmd.Connection = conn;
                    cmd.CommandText = "UPDATE Activation SET Status=@status, ActivationId=@activationId, ApiKey=@apiKey, ActivateTimestampUtc=@activateTimestampUtc, SuspendTimestampUtc=@suspendTimestampUtc";
                    cmd.Parameters.AddWithValue("@status", (int) pActivation.Status);
                    cmd.Parameters.AddWithValue("@activationId", NullToDBNull(pActivation.ActivationId));
                    cmd.Parameters.AddWithValue("@apiKey", NullToDBNull(pActivation.ApiKey));
                    cmd.Parameters.AddWithValue("@activateTimestampUtc", NullToDBNull(pActivation.ActivateTimestampUtc));
                    cmd.Parameters.AddWithValue("@suspendTimestampUtc", NullToDBNull(pActivation.SuspendTimestampUtc));
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Uses the same update-only pattern as SaveActivation, for the Configuration table.
        /// </summary>
        public void SaveConfigurationTable(ConfigurationTable pTable)
        {
            using (var conn = new SqlCeConnection(GetConnectionString(_dbPath)))
            {
                conn.Open();

                using (var cmd = new SqlCeCommand())
                {
                    cmd.Connection = conn;
                    cmd.CommandText = "UPDATE Configuration SET LocalProtectionKeyName=@localProtectionKeyName, CompanyId=@companyId, CompanyApiKey=@apiKey";
                    cmd.Parameters.AddWithValue("@localProtectionKeyName", NullToDBNull(pTable.LocalProtectionKeyName));
                    cmd.Parameters.AddWithValue("@companyId", NullToDBNull(pTable.CompanyId));
                    cmd.Parameters.AddWithValue("@apiKey", NullToDBNull(pTable.CompanyApiKey));
                    cmd.ExecuteNonQuery();
                }
            }
        }
        
        /// <summary>
        /// Shared by every connection in this code; Max Database Size is given in megabytes.
        /// </summary>
        public static string GetConnectionString(string pDbFilePath)
        {
            return string.Format("Data Source={0};Password='DB_PASSWORD_PLACEHOLDER';Max Database Size=1000", pDbFilePath);
        }

        /// <summary>
        /// Creates and initializes the file when missing and deletes it again if that fails;
        /// otherwise checks the file's stored version.
        /// </summary>
        public static void PrepareDb(string pDbFilePath)
        {
            SqlCeUtil.PrepareDatabase(GetConnectionString(pDbFilePath), TransformerDbVersion, CreateDb, UpgradeDb);
        }

        /// <summary>
        /// Runs the resource script inside the transaction PrepareDatabase opened, so a failing
        /// statement rolls back everything, _dbinfo included.
        /// </summary>
        private static void CreateDb(SqlCeConnection pConn, SqlCeTransaction pTran)
        {
            SqlCeUtil.ExecuteScript(pConn, pTran, Resources.TransformerDbCreate);
        }

        private static void UpgradeDb(SqlCeConnection pConn, SqlCeTransaction pTran, int pBaseVersion)
        {
            // Any version mismatch on an existing file reaches this and aborts PrepareDb, with the
            // transaction rolled back and the file left as it was.
            throw new ApplicationException("Upgrade is not supported");
        }
    }
}
