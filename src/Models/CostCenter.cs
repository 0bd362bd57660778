/*
 * Cost center entity that journal entry lines can reference; ParentCostCenterId lets one center
 * nest under another, and new centers start active.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Jaltatec.Models
{
    public class CostCenter
    {
        [Key]
        public int CostCenterId { get; set; }

        public string CostCenterCode { get; set; }

        public string CostCenterName { get; set; }

        public int? ParentCostCenterId { get; set; }

        public bool IsActive { get; set; } = true;
    }
}
