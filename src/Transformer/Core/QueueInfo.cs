/*
 * Holds one Queue table row. ReadNew copies the reader's current row by column name with direct
 * casts, so a NULL in any of the four columns throws InvalidCastException. The caller must have
 * advanced the reader with Read first.
 */
namespace BralaNor.Transformer.Core
{
    using System.Data.SqlServerCe;
    using System.Reflection;

    public class QueueInfo
    {
        [Obfuscation(Feature = "renaming", Exclude = true)]
        public int QueueId { get; set; }
        
        [Obfuscation(Feature = "renaming", Exclude = true)]
        public string Name { get; set; }
        
        public int LastRfiPKId { get; set; }
        
        public int LastIntegrationSequence { get; set; }

        public static QueueInfo ReadNew(SqlCeDataReader pReader)
        {
            var result = new QueueInfo();
            result.QueueId = (int)pReader["QueueId"];
            result.Name = (string)pReader["Name"];
            result.LastRfiPKId = (int)pReader["LastRfiPKId"];
            result.LastIntegrationSequence = (int)pReader["LastIntegrationSequence"];
            return result;
        }
    }
}
