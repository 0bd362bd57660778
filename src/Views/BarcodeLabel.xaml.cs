/*
 * A printable product label that shows the name, the barcode text, the price with the app's
 * currency symbol, and the barcode drawn as Code 128 subset B bars. SetData fills the text blocks
 * and passes the barcode to BuildCode128B. That method turns each character into a symbol value,
 * adds start, checksum and stop, looks up each value's widths in the table and lays the bars side
 * by side as one frozen geometry. Empty text or any character outside printable ASCII gives null,
 * so no bars are drawn.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Jaltatec.Views
{
    public partial class BarcodeLabel : UserControl
    {
        // Code 128 bar/space widths in modules for values 0-106; 106 is the stop (13 modules)
        private static readonly string[] Patterns =
        {
            "212222", "222122", "222221", "121223", "121322", "131222", "122213", "122312", "132212", "221213",
            "221312", "231212", "112232", "122132", "122231", "113222", "123122", "123221", "223211", "221132",
            "221231", "213212", "223112", "312131", "311222", "321122", "321221", "312212", "322112", "322211",
            "212123", "212321", "232121", "111323", "131123", "131321", "112313", "132113", "132311", "211313",
            "231113", "231311", "112133", "112331", "132131", "113123", "113321", "133121", "313121", "211331",
            "231131", "213113", "213311", "213131", "311123", "311321", "331121", "312113", "312311", "332111",
            "314111", "221411", "431111", "111224", "111422", "121124", "121421", "141122", "141221", "112214",
            "112412", "122114", "122411", "142112", "142211", "241211", "221114", "413111", "241112", "134111",
            "111242", "121142", "121241", "114212", "124112", "124211", "411212", "421112", "421211", "212141",
            "214121", "412121", "111143", "111341", "131141", "114113", "114311", "411113", "411311", "113141",
            "114131", "311141", "411131", "211412", "211214", "211232", "2331112"
        };

        public BarcodeLabel()
        {
            InitializeComponent();
        }

        public void SetData(string name, string barcode, decimal price)
        {
            txtName.Text = name;
            txtBarcode.Text = barcode;
            txtPrice.Text = $"{price:N2} {App.CurrencySymbol}";
            pathBars.Data = BuildCode128B(barcode);
        }

        // Code 128 subset B: start 104, data values char-32, checksum mod 103, stop 106
        private static Geometry BuildCode128B(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;

            var values = new List<int> { 104 };
            int checksum = 104;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c < 32 || c > 126) return null; // subset B covers printable ASCII only

                values.Add(c - 32);
                // Weights start at 1 for the first character: for "A" (value 33), 104 + 33 × 1 =
                // 137, and 137 % 103 = 34, giving the values 104, 33, 34, 106.
                checksum += (c - 32) * (i + 1);
            }
            values.Add(checksum % 103);
            values.Add(106);

            // one unit per module; the Path stretches it to the label width
            var bars = new GeometryGroup();
            // x counts modules; Code 128 symbols are 11 modules wide and the stop is 13, so "A"
            // ends at x = 46.
            double x = 0;
            foreach (int value in values)
            {
                string widths = Patterns[value];
                for (int j = 0; j < widths.Length; j++)
                {
                    // Digits alternate bar and space, starting with a bar, so the stop's seventh
                    // digit is a closing bar; only the bars become rectangles, and the spaces just
                    // advance x.
                    int w = widths[j] - '0';
                    if (j % 2 == 0) bars.Children.Add(new RectangleGeometry(new Rect(x, 0, w, 1))); // even = bar
                    x += w;
                }
            }
            // A frozen geometry is read-only, can be used across threads, and costs WPF less to
            // render.
            bars.Freeze();
            return bars;
        }
    }
}
