using System;
using System.Runtime.InteropServices;
using System.Text;

namespace EltaTo
{
    /// <summary>
    /// Sends printer-language text (the PRN label) straight to a Windows printer queue as a RAW
    /// document, so the spooler passes it to the printer unchanged.
    /// </summary>
    public static class RawPrinterHelper
    {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class DOCINFO
        {
            public string pDocName;
            public string pOutputFile;
            public string pDataType;
        }

        [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool OpenPrinter(string szPrinter, out IntPtr hPrinter, IntPtr pd);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool ClosePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern int StartDocPrinter(IntPtr hPrinter, int level, [In] DOCINFO di);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndDocPrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool StartPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool WritePrinter(IntPtr hPrinter, byte[] pBytes, int dwCount, out int dwWritten);

        /// <summary>
        /// The text is sent as UTF-8, the encoding File.ReadAllText reads the uploaded PRN file
        /// with, so an ASCII or UTF-8 template reaches the printer byte for byte. Returns false when
        /// any spooler step fails or not every byte was written; it never throws, also not where
        /// winspool.drv does not exist.
        /// </summary>
        public static bool SendStringToPrinter(string printerName, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text ?? "");
            IntPtr hPrinter = IntPtr.Zero;
            try
            {
                if (!OpenPrinter(printerName, out hPrinter, IntPtr.Zero)) return false;

                var di = new DOCINFO { pDocName = "ELVAZO-Print Label", pDataType = "RAW" };
                if (StartDocPrinter(hPrinter, 1, di) == 0) return false;

                bool written = false;
                if (StartPagePrinter(hPrinter))
                {
                    written = WritePrinter(hPrinter, bytes, bytes.Length, out int count) && count == bytes.Length;
                    EndPagePrinter(hPrinter);
                }
                EndDocPrinter(hPrinter);
                return written;
            }
            catch (Exception)
            {
                // DllNotFoundException off Windows, or any other marshalling failure.
                return false;
            }
            finally
            {
                if (hPrinter != IntPtr.Zero) ClosePrinter(hPrinter);
            }
        }
    }
}
