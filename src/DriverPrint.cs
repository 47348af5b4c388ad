using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace PelreRio;

// send_to_printer: raw bytes to the installed Windows queue behind a printer's port.
static class DriverPrint
{
    /// <summary>The printer's port name, whatever the interface path says.</summary>
    public static string PortOf(string path)
    {
        if (path == null) return null;
        if (path.StartsWith("tcp://", StringComparison.OrdinalIgnoreCase)) return new Uri(path).Host;
        using var reg = Registry.LocalMachine.OpenSubKey(KeyOf(path));
        var baseName = reg?.GetValue("Base Name");
        var port = reg?.GetValue("Port Number");
        // A missing key or a missing value gives null. Base Name "X" with Port Number 7 gives
        // "X007", because the number is padded to three digits.
        return baseName != null && port != null
             ? baseName.ToString() + Convert.ToInt32(port).ToString("000") : null;
    }

    /// <summary>The port's device-parameters key.</summary>
    public static string KeyOf(string path)
    {
        // The GUID is the text after the last '#'. path[4..] drops a four-character prefix such as
        // "\\?\", and a path shorter than that throws.
        var guid = path[(path.LastIndexOf('#') + 1)..];
        return @"SYSTEM\CurrentControlSet\Control\DeviceClasses\" + guid + @"\##?#" + path[4..] + @"\#\Device Parameters";
    }

    /// <summary>The installed queue that owns the address: a vendor driver when there is one.</summary>
    public static string QueueFor(string port)
    {
        if (port == null) return null;
        // The port is placed inside single-quoted PowerShell literals, so straight and curly
        // single quotes are removed first to keep them from ending a literal.
        var unquoted = port.Replace("'", "").Replace("\u2018", "").Replace("\u2019", "")
                       .Replace("\u201A", "").Replace("\u201B", "");
        // The candidate ports are the name itself plus every printer port whose host address
        // equals it, so an IP address also finds a queue on a named TCP port.
        var r = AiTools.RunPowerShell(
              "$ports = @('" + unquoted + "') + @(Get-PrinterPort | Where-Object PrinterHostAddress -eq '" + unquoted + "' | ForEach-Object Name)\r\n"
            + "Get-Printer | Where-Object { $ports -contains $_.PortName } | Sort-Object { $_.DriverName -like 'Generic*' } | "
            + "Select-Object -First 1 -ExpandProperty Name", false)
            .Replace("\r", "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // PowerShell 7's note, when it stands in for Windows PowerShell, comes before the exit line.
        if (r.Length > 0 && r[0].StartsWith("[PowerShell 7")) r = r.Skip(1).ToArray();
        // The output must be an "exit 0" line followed by the queue name. Any other exit code, or
        // no matching printer, gives null.
        return r.Length >= 2 && r[0] == "exit 0" ? r[1] : null;
    }

    // Raw bytes to the queue, no print processor.
    public static void Raw(string queue, byte[] data)
    {
        // An unknown queue name fails here, and Check relies on that.
        if (!OpenPrinter(queue, out var handle, IntPtr.Zero))
            throw new Win32Exception(Marshal.GetLastWin32Error(), $"cannot open Windows printer {queue}");
        try
        {
            // The RAW datatype makes the spooler pass the bytes straight to the port without a
            // print processor.
            var doc = new DOC_INFO_1 { pDocName = "AI Technician", pDatatype = "RAW" };
            // Level 1 must match the DOC_INFO_1 structure, and a return of 0 means the job was
            // refused.
            if (StartDocPrinter(handle, 1, doc) == 0)
                throw new Win32Exception(Marshal.GetLastWin32Error(), $"print job refused by {queue}");
            try
            {
                StartPagePrinter(handle);
                // A short write counts as failure just like a false return.
                if (!WritePrinter(handle, data, data.Length, out var written) || written != data.Length)
                    throw new Win32Exception(Marshal.GetLastWin32Error(),
                        $"wrote {written} of {data.Length} bytes to {queue}");
                EndPagePrinter(handle);
            }
            finally { EndDocPrinter(handle); }
        }
        finally { ClosePrinter(handle); }
    }

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "OpenPrinterW")]
    static extern bool OpenPrinter(string name, out IntPtr handle, IntPtr defaults);
    [DllImport("winspool.drv", SetLastError = true, EntryPoint = "ClosePrinter")]
    static extern bool ClosePrinter(IntPtr handle);
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "StartDocPrinterW")]
    static extern int StartDocPrinter(IntPtr handle, int level, [In] DOC_INFO_1 doc);
    [DllImport("winspool.drv", SetLastError = true, EntryPoint = "EndDocPrinter")]
    static extern bool EndDocPrinter(IntPtr handle);
    [DllImport("winspool.drv", SetLastError = true, EntryPoint = "StartPagePrinter")]
    static extern bool StartPagePrinter(IntPtr handle);
    [DllImport("winspool.drv", SetLastError = true, EntryPoint = "EndPagePrinter")]
    static extern bool EndPagePrinter(IntPtr handle);
    [DllImport("winspool.drv", SetLastError = true, EntryPoint = "WritePrinter")]
    static extern bool WritePrinter(IntPtr handle, byte[] data, int count, out int written);

    /// <summary>
    /// Sequential Unicode layout matches the native DOC_INFO_1W, so the field order must stay as it
    /// is. pOutputFile is left null.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    class DOC_INFO_1
    {
        public string pDocName;
        public string pOutputFile;
        public string pDatatype;
    }

    // No printer, no paper.
    public static int Check()
    {
        int fail = 0;
        var key = KeyOf(@"\\?\usb#vid_1840&pid_0100#l214950545#{28d78fad-5a12-11d1-ae5b-0000f803a8c2}");
        if (key != @"SYSTEM\CurrentControlSet\Control\DeviceClasses\{28d78fad-5a12-11d1-ae5b-0000f803a8c2}\##?#usb#vid_1840&pid_0100#l214950545#{28d78fad-5a12-11d1-ae5b-0000f803a8c2}\#\Device Parameters")
            { Console.WriteLine("FAIL DriverPrint.KeyOf " + key); fail++; }
        if (PortOf("tcp://192.168.1.117:9100") != "192.168.1.117")
            { Console.WriteLine("FAIL DriverPrint.PortOf tcp"); fail++; }
        // Opening a queue that does not exist must throw Win32Exception. Reaching the next line
        // counts as a failure.
        try { Raw("no such printer 7f3a", new byte[] { 13 });
              Console.WriteLine("FAIL DriverPrint.Raw opened a missing queue"); fail++; }
        catch (Win32Exception) { }
        // Returns the number of failed checks, which is 0 when all pass.
        return fail;
    }
}
