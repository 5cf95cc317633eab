/*
 * Prints a byte buffer on a named Windows printer through the spooler. It opens the printer,
 * starts a RAW document and a page, and writes the whole buffer in one WritePrinter call. Nested
 * finally blocks then end the page, the document and the handle, in reverse order of opening, even
 * when a step fails. Spooler failures become Win32Exception with the last Win32 error code.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace dalsaNo.Services.Printing;

/// <summary>
/// Sends raw bytes (ESC/POS) to a Windows printer by name through the spooler, as one RAW job.
/// </summary>
internal static class WinRawPrinter
{
    public static void Send(string printer, byte[] bytes)
    {
        if (string.IsNullOrWhiteSpace(printer))
            throw new ArgumentException("Pick a printer first.", nameof(printer));
        // An empty buffer returns before any spooler call, so no blank job is created.
        if (bytes.Length == 0)
            return;

        // The name is trimmed before lookup, but the error message shows it as given.
        if (!OpenPrinter(printer.Trim(), out var handle, IntPtr.Zero))
            throw new Win32Exception(Marshal.GetLastWin32Error(), "Printer not found: " + printer);
        try
        {
            // The RAW data type passes the bytes to the printer unchanged. DocName is the job name
            // the queue shows.
            var doc = new DocInfo { DocName = "Receipt", DataType = "RAW" };
            if (!StartDocPrinter(handle, 1, doc))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            try
            {
                if (!StartPagePrinter(handle))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                // The bytes are copied to unmanaged memory for the native call and freed in
                // finally.
                var buffer = Marshal.AllocCoTaskMem(bytes.Length);
                try
                {
                    Marshal.Copy(bytes, 0, buffer, bytes.Length);
                    // Fewer bytes written than given counts as an error, just like a false return.
                    if (!WritePrinter(handle, buffer, bytes.Length, out var written) || written != bytes.Length)
                        throw new Win32Exception(Marshal.GetLastWin32Error(), "The printer took only part of the receipt.");
                }
                finally
                {
                    Marshal.FreeCoTaskMem(buffer);
                    EndPagePrinter(handle);
                }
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

    /// <summary>
    /// Sequential layout matching the spooler's level-1 document info: three wide-string pointers,
    /// in this order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private sealed class DocInfo
    {
        [MarshalAs(UnmanagedType.LPWStr)] public string DocName = string.Empty;
        [MarshalAs(UnmanagedType.LPWStr)] public string? OutputFile;
        [MarshalAs(UnmanagedType.LPWStr)] public string DataType = "RAW";
    }

    [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool OpenPrinter(string printerName, out IntPtr handle, IntPtr defaults);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr handle);

    [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool StartDocPrinter(IntPtr handle, int level, [In] DocInfo doc);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndDocPrinter(IntPtr handle);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool StartPagePrinter(IntPtr handle);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndPagePrinter(IntPtr handle);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool WritePrinter(IntPtr handle, IntPtr bytes, int count, out int written);
}
