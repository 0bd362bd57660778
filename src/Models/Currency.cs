/*
 * A currency with its code, name and exchange rate, plus a flag that marks it as the base
 * currency.
 */
namespace Jaltatec.Models
{
    public class Currency
    {
        public int CurrencyId { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public decimal ExchangeRate { get; set; }
        public bool IsBaseCurrency { get; set; }
    }
}
