namespace BralaNor.Forms.Integration.RotateDatabase.Tests
{
    using System;
    using System.Data.SqlServerCe;
    using System.IO;

    using BralaNor.Transformer.Core;

    /// <summary>
    /// A temporary folder for database files, deleted with what it holds on Dispose.
    /// </summary>
    internal sealed class TestFolder : IDisposable
    {
        public TestFolder()
        {
            Root = Directory.CreateTempSubdirectory("rotate").FullName;
        }

        public string Root { get; private set; }

        public string PathOf(string pFileName)
        {
            return Path.Combine(Root, pFileName);
        }

        public void Dispose()
        {
            Directory.Delete(Root, true);
        }

        /// <summary>
        /// Runs pSql on the file with pValues bound as @p0, @p1, ... and gives its scalar.
        /// </summary>
        public static object Execute(string pDbFilePath, string pSql, params object[] pValues)
        {
            using (var conn = new SqlCeConnection(DataAccess.GetConnectionString(pDbFilePath)))
            using (var cmd = new SqlCeCommand())
            {
                conn.Open();
                cmd.Connection = conn;
                cmd.CommandText = pSql;
                for (int i = 0; i < pValues.Length; i++)
                    cmd.Parameters.AddWithValue("@p" + i, pValues[i]);
                return cmd.ExecuteScalar();
            }
        }
    }
}
