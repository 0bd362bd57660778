/*
 * Holds a currency's code, name and default rate; ToString shows Name in lists.
 */
namespace Jaltatec.Views
{
    public class CurrencyModel
    {
        public string Code { get; set; } = null!;
        public string Name { get; set; } = null!;
        public decimal DefaultRate { get; set; } // سعر الصرف الافتراضي

        public override string ToString() => Name;
    }
}
