using System.Collections.Concurrent;
using System.ComponentModel;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;

namespace PelreRio;

/// <summary>A byte pipe to one printer: "tcp://host:port", or a USB printer's PnP id as AiTools.UsbIds lists it,
/// opened through its USBPRINT interface path (Windows only).</summary>
internal sealed class UsbPrinter : IDisposable
{
    // GUID_DEVINTERFACE_USBPRINT, the last segment of every USB printer interface path.
    const string PrintInterface = "{28d78fad-5a12-11d1-ae5b-0000f803a8c2}";

    readonly Stream stream;
    readonly TcpClient? tcp;
    // What the printer sent, in the pieces it arrived in; the reader thread fills it.
    readonly BlockingCollection<byte[]> arrived = new();

    public UsbPrinter(string printer)
    {
        if (printer.StartsWith("tcp://", StringComparison.OrdinalIgnoreCase))
        {
            var uri = new Uri(printer);
            tcp = new TcpClient();
            tcp.Connect(uri.Host, uri.Port < 0 ? 9100 : uri.Port);
            stream = tcp.GetStream();
        }
        else
        {
            var handle = CreateFile(InterfacePath(printer), 0xC0000000, 3, IntPtr.Zero, 3, 0, IntPtr.Zero);
            if (handle.IsInvalid)
                throw new Win32Exception(Marshal.GetLastWin32Error(), "cannot open the USB printer " + printer);
            stream = new FileStream(handle, FileAccess.ReadWrite, 1);
        }
        new Thread(Pump) { IsBackground = true, Name = "printer reader" }.Start();
    }

    /// <summary>USB\VID_1840&amp;PID_0100\L214950545 gives \\?\usb#vid_1840&amp;pid_0100#l214950545#{28d78fad-...}.</summary>
    public static string InterfacePath(string pnpId)
        => @"\\?\" + pnpId.Trim().ToLowerInvariant().Replace('\\', '#') + "#" + PrintInterface;

    void Pump()
    {
        var buf = new byte[4096];
        try
        {
            while (true)
            {
                int n = stream.Read(buf, 0, buf.Length);
                // A closed TCP connection ends the pipe; a USB read that finds nothing comes back
                // empty and is tried again.
                if (n == 0) { if (tcp != null) break; Thread.Sleep(20); continue; }
                arrived.Add(buf.Take(n).ToArray());
            }
        }
        catch { }
    }

    public void Write(byte[] data)
    {
        stream.Write(data, 0, data.Length);
        stream.Flush();
    }

    /// <summary>What arrives within waitMs, gathering while more follows within 100 ms (for at most one second);
    /// empty when nothing came.</summary>
    public byte[] Read(int waitMs = 200)
    {
        if (!arrived.TryTake(out var first, waitMs)) return [];
        var all = new List<byte>(first);
        var until = DateTime.UtcNow.AddSeconds(1);
        while (DateTime.UtcNow < until && arrived.TryTake(out var more, 100)) all.AddRange(more);
        return all.ToArray();
    }

    /// <summary>The language an IEEE 1284 id names (CMD: or COMMAND SET:), else the one the text names, else
    /// fallback.</summary>
    public static string? Language(string? id, string text, string? fallback)
    {
        var set = Regex.Match(id ?? "", @"(?i)(?:^|;)\s*(?:CMD|COMMAND SET)\s*:([^;]*)");
        var named = Regex.Match(set.Groups[1].Value.ToUpperInvariant(), @"\b(CPL|ZPL|EPL|EPCL|DPL)\b");
        if (named.Success) return named.Value;
        // Cognitive's DLX printers speak CPL; Zebra's P1xx card printers speak EPCL.
        if (Regex.IsMatch(text ?? "", @"(?i)\bCognitive\b|\bDLX\b")) return "CPL";
        if (Regex.IsMatch(text ?? "", @"(?i)\bZebra P1\d\d")) return "EPCL";
        return fallback;
    }

    public void Dispose()
    {
        try { stream.Dispose(); } catch { }
        tcp?.Close();
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "CreateFileW")]
    static extern SafeFileHandle CreateFile(string name, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);
}
