/*
 * Activation state kept as a single database row; Status maps to an int column, and the timestamps
 * and text fields may be null.
 */
namespace BralaNor.Transformer.Core
{
    using System;

    public enum ActivationStatus
    {
        None,
        Active,
        Suspended,
        Disabled,
    }

    public class Activation
    {
        public ActivationStatus Status { get; set; }
        public string ActivationId { get; set; }
        public string ApiKey { get; set; }
        public DateTime? ActivateTimestampUtc { get; set; }
        public DateTime? SuspendTimestampUtc { get; set; }
    }
}
