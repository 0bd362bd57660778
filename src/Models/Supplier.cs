/*
 * A supplier with phone, address and opening balance; IsActive starts true on every new object.
 */
namespace Jaltatec.Models
{
    public class Supplier
    {
        public int SupplierId { get; set; }
        public string SupplierName { get; set; }
        public string Phone { get; set; }
        public string Address { get; set; }
        public decimal OpeningBalance { get; set; }
        // الحفظ لا يضبطها والقوائم تعرض النشطين فقط
        public bool IsActive { get; set; } = true;
    }
}
