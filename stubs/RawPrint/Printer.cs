// Stand-in for RawPrint.NetStd (not served): IPrinter and Printer.PrintRawFile, which hand a file's bytes
// unchanged to a printer's queue through the Windows spooler.
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace RawPrint.NetStd
{
    public interface IPrinter
    {
        void PrintRawFile(string printer, string path, string documentName);
    }

    public class Printer : IPrinter
    {
        /// <summary>
        /// Queues the file as one raw job named documentName; throws when the printer or the
        /// spooler refuses it.
        /// </summary>
        public void PrintRawFile(string printer, string path, string documentName)
        {
            byte[] bytes = File.ReadAllBytes(path);
            if (!OpenPrinter(printer, out IntPtr handle, IntPtr.Zero)) throw new Win32Exception();
            try
            {
                var docInfo = new DocInfo { DocumentName = documentName, DataType = "RAW" };
                if (StartDocPrinter(handle, 1, ref docInfo) == 0) throw new Win32Exception();
                try
                {
                    if (!StartPagePrinter(handle)) throw new Win32Exception();
                    if (!WritePrinter(handle, bytes, bytes.Length, out int written) || written != bytes.Length) throw new Win32Exception();
                    EndPagePrinter(handle);
                }
                finally
                {
                    EndDocPrinter(handle);
                }
            }
            finally
            {
                ClosePrinter(handle);
            }
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct DocInfo
        {
            public string DocumentName;
            public string? OutputFile;
            public string DataType;
        }

        [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool OpenPrinter(string printerName, out IntPtr handle, IntPtr defaults);

        [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern int StartDocPrinter(IntPtr handle, int level, ref DocInfo docInfo);

        [DllImport("winspool.drv", SetLastError = true)]
        static extern bool StartPagePrinter(IntPtr handle);

        [DllImport("winspool.drv", SetLastError = true)]
        static extern bool WritePrinter(IntPtr handle, byte[] bytes, int count, out int written);

        [DllImport("winspool.drv", SetLastError = true)]
        static extern bool EndPagePrinter(IntPtr handle);

        [DllImport("winspool.drv", SetLastError = true)]
        static extern bool EndDocPrinter(IntPtr handle);

        [DllImport("winspool.drv", SetLastError = true)]
        static extern bool ClosePrinter(IntPtr handle);
    }
}
