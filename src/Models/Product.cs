/*
 * A sellable item with purchase, sale, wholesale and distributor prices, a nullable stock level,
 * and flags for service, composite, variable-weight and favourite items. It can also carry a large
 * unit such as a carton, with its own name, barcode, conversion factor and sale price.
 */
using System;
using System.Collections.Generic;

namespace Jaltatec.Models
{
    public class Product
    {
        public int ProductId { get; set; }
        public string ProductName { get; set; }
        public string Barcode { get; set; }
        public int? CategoryId { get; set; }
        public decimal PurchasePrice { get; set; }
        public decimal SalePrice { get; set; }
        public decimal? WholesalePrice { get; set; }
        public decimal? DistributorPrice { get; set; }
        public decimal? CurrentStock { get; set; }
        /// <summary>
        /// Nullable yet defaulted to false, so a new object is not a service until set; rows read
        /// from the database may still hold null.
        /// </summary>
        public bool? IsService { get; set; } = false;
        public bool IsComposite { get; set; }
        public bool IsVariableWeight { get; set; }
        public bool IsFavorite { get; set; }
        public string ButtonColor { get; set; }
        public string ImagePath { get; set; }

        // الوحدة الكبرى (كرتونة مثلاً)
        public string BaseUnitName { get; set; }
        public bool HasLargeUnit { get; set; }
        public string LargeUnitName { get; set; }
        public string LargeUnitBarcode { get; set; }
        public decimal? LargeUnitConversion { get; set; }
        public decimal? LargeUnitSalePrice { get; set; }

        public bool IsSynced { get; set; } = false;
        /// <summary>
        /// Stamped from the local clock when the object is constructed.
        /// </summary>
        public DateTime CreatedAt { get; set; } = DateTime.Now;

        public virtual Category Category { get; set; }
        public virtual ICollection<InvoiceDetail> InvoiceDetails { get; set; } = new List<InvoiceDetail>();
    }
}
