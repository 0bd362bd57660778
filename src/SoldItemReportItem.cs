/// <summary>
/// Report row: product name, quantity sold, and total amount.
/// </summary>
public class SoldItemReportItem
{
    public string ProductName { get; set; }
    public decimal Quantity { get; set; }
    public decimal Total { get; set; }
}
