namespace Jaltatec.Models
{
    /// <summary>
    /// One raw material of a composite product's recipe.
    /// </summary>
    public class ProductComponent
    {
        public int ProductComponentId { get; set; }
        public int ParentProductId { get; set; }
        public int ChildProductId { get; set; }
        public decimal QuantityNeeded { get; set; }

        public virtual Product ParentProduct { get; set; }
        public virtual Product ChildProduct { get; set; }
    }
}
