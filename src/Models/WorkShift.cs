/*
 * A cashier's work shift: its user, start and optional end time, starting cash, cash and card
 * sales totals, and the cash declared at close. ShiftManager picks a user's latest shift whose
 * Status is exactly "Open".
 */
using System;

namespace Jaltatec.Models
{
    public class WorkShift
    {
        public int ShiftId { get; set; }
        public int UserId { get; set; }
        // "Open" أو "Closed"
        public string Status { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime? EndTime { get; set; }
        public decimal StartingCash { get; set; }
        public decimal TotalCashSales { get; set; }
        public decimal TotalCardSales { get; set; }
        public decimal? ClosingCashDeclared { get; set; }
        public bool IsSynced { get; set; } = false;

        public virtual User User { get; set; }
    }
}
