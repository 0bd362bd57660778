/*
 * One invoice line: a product, its quantity and unit price, and a nullable total, linked to its
 * header and its product.
 */
namespace Jaltatec.Models
{
    public class InvoiceDetail
    {
        public int DetailId { get; set; }
        public int InvoiceId { get; set; }
        public int ProductId { get; set; }
        public decimal Quantity { get; set; }
        public decimal UnitTestPrice { get; set; }
        public decimal? TotalPrice { get; set; }

        public virtual InvoiceHeader Invoice { get; set; }
        public virtual Product Product { get; set; }
    }
}
