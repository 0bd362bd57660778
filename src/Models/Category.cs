/*
 * Product category entity; each category holds its products in a collection that starts empty.
 */
using System.Collections.Generic;

namespace Jaltatec.Models
{
    public class Category
    {
        public int CategoryId { get; set; }
        public string CategoryName { get; set; }

        public virtual ICollection<Product> Products { get; set; } = new List<Product>();
    }
}
