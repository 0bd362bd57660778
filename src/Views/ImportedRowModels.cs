/*
 * Two plain row holders for imported data: one for products, with prices, stock and an optional
 * larger unit, and one for recipe links between a parent barcode and a child barcode with a
 * quantity. Neither class holds logic; each pairs its values with a Status text and an IsError
 * flag.
 */
using System.Windows;
using System.Windows.Controls;
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;
using Jaltatec.Models;

namespace Jaltatec.Views
{
    public class ImportedProductModel
    {
        public string? Barcode { get; set; }
        public string? Name { get; set; }
        public string? CategoryName { get; set; }
        public decimal Cost { get; set; }
        public decimal Price { get; set; }
        public decimal Stock { get; set; }

        public string? ProductType { get; set; }
        public string? BaseUnitName { get; set; }
        public decimal? WholesalePrice { get; set; }
        public decimal? DistributorPrice { get; set; } // سعر الموزع

        /// <summary>
        /// HasLargeUnit is a flag separate from the nullable large-unit fields below it; nothing in
        /// this class keeps the two consistent.
        /// </summary>
        public bool HasLargeUnit { get; set; }
        public string? LargeUnitName { get; set; }
        public string? LargeUnitBarcode { get; set; }
        public decimal? LargeUnitConversion { get; set; }
        public decimal? LargeUnitSalePrice { get; set; }

        public string? Status { get; set; }
        public bool IsError { get; set; }
    }

    public class ImportedRecipeModel
    {
        public string? ParentBarcode { get; set; }
        public string? ChildBarcode { get; set; }
        public decimal Quantity { get; set; }
        public string? Status { get; set; }
        public bool IsError { get; set; }
    }
}
