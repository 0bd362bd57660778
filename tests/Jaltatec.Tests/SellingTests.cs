/*
 * Checks that setting a cart item's Quantity raises a change notice for Total, which a bound total
 * column needs in order to refresh.
 */
using System.Collections.Generic;
using System.ComponentModel;
using Jaltatec.Views;
using Xunit;

namespace Jaltatec.Tests
{
    public class SellingTests
    {
        [Fact]
        public void CartItem_TellsBindingsThatTheTotalChangesWithTheQuantity()
        {
            var item = new CartItem { Price = 2.5m, Quantity = 1 };
            var changed = new List<string>();
            // Bindings listen through the interface, so the events must reach it.
            ((INotifyPropertyChanged)item).PropertyChanged += (s, e) => changed.Add(e.PropertyName);

            item.Quantity = 3;

            // Only Total is checked; any other names raised are ignored.
            Assert.Contains("Total", changed);
        }
    }
}
