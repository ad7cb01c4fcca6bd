/*
 * Holds the single configuration row; each property maps a nullable Configuration column.
 */
namespace BralaNor.Transformer.Core
{
    public class ConfigurationTable
    {
        public string LocalProtectionKeyName { get; set; }
        public int? CompanyId { get; set; }
        public string CompanyApiKey { get; set; }
    }
}
