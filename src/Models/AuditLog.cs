/*
 * One audit record: which user took what kind of action, when, with a description and a decimal
 * amount.
 */
using System;

namespace Jaltatec.Models
{
    public class AuditLog
    {
        public int AuditLogId { get; set; }
        public int UserId { get; set; }
        public string ActionType { get; set; }
        public string Description { get; set; }
        public decimal Value { get; set; }
        public DateTime Timestamp { get; set; }

        public virtual User User { get; set; }
    }
}
