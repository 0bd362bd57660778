/*
 * Opens a cash drawer by sending a fixed ESC/POS pulse command as raw bytes to a named Windows
 * printer through the spooler API in winspool.drv. Open runs the spooler steps in a fixed order:
 * open printer, start document, start page, write, end page, end document, close printer. Nested
 * finally blocks make sure every stage that started is ended and the handle is closed. Each
 * failure ends in a silent return, not an exception.
 */
using System;
using System.Runtime.InteropServices;

namespace Jaltatec.Helpers
{
    /// <summary>
    /// يفتح درج النقود المتصل بالطابعة بإرسال أمر ESC/POS خام عبر مخزن الطباعة في ويندوز.
    /// </summary>
    public static class CashDrawer
    {
        // ESC p 0 25 250: نبضة على المنفذ الأول
        private static readonly byte[] KickCommand = { 0x1B, 0x70, 0x00, 0x19, 0xFA };

        /// <summary>
        /// Mirrors the spooler's DOC_INFO_1 layout field by field, in order. Because it is a class,
        /// it is passed to StartDocPrinter as a pointer. OutputFile is left null so the output goes
        /// to the printer, not to a file.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class DocInfo
        {
            public string DocName;
            public string OutputFile;
            public string DataType;
        }

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool OpenPrinter(string printerName, out IntPtr handle, IntPtr defaults);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool ClosePrinter(IntPtr handle);

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int StartDocPrinter(IntPtr handle, int level, [In] DocInfo docInfo);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndDocPrinter(IntPtr handle);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool StartPagePrinter(IntPtr handle);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndPagePrinter(IntPtr handle);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool WritePrinter(IntPtr handle, byte[] bytes, int count, out int written);

        public static void Open(string printerName)
        {
            // A null or empty printer name is ignored, so callers can pass an unset setting
            // without checking it first.
            if (string.IsNullOrEmpty(printerName)) return;
            if (!OpenPrinter(printerName, out IntPtr handle, IntPtr.Zero)) return;

            try
            {
                // DataType "RAW" has the spooler pass the bytes through unchanged. A zero result
                // means the document did not start; the return still runs the outer finally, which
                // closes the handle.
                if (StartDocPrinter(handle, 1, new DocInfo { DocName = "Cash Drawer", DataType = "RAW" }) == 0) return;
                try
                {
                    // The command is written only if a page started. The byte count written and
                    // the result of WritePrinter are not checked.
                    if (StartPagePrinter(handle))
                    {
                        WritePrinter(handle, KickCommand, KickCommand.Length, out _);
                        EndPagePrinter(handle);
                    }
                }
                finally
                {
                    // Runs even if the write throws, so a started document is always ended before
                    // the handle is closed.
                    EndDocPrinter(handle);
                }
            }
            finally
            {
                ClosePrinter(handle);
            }
        }
    }
}
