/// <summary>
/// Report row pairing a withdrawal's description with its amount.
/// </summary>
public class WithdrawalReportItem
{
    public string Description { get; set; }
    public decimal Amount { get; set; }
}
