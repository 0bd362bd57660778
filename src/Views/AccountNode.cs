/*
 * A node of the chart-of-accounts tree; Children is an ObservableCollection, so a bound tree view
 * updates as child nodes are added or removed.
 */
using System.Collections.ObjectModel;

namespace Jaltatec.Views
{
    /// <summary>
    /// عقدة في شجرة دليل الحسابات.
    /// </summary>
    public class AccountNode
    {
        public int AccountId { get; set; }
        public string AccountCode { get; set; }
        public string AccountName { get; set; }
        public int Level { get; set; }
        public ObservableCollection<AccountNode> Children { get; set; } = new ObservableCollection<AccountNode>();
    }
}
