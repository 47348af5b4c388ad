// Stand-in: the members of newer .NET that net48 lacks and the Polyfill package does not give,
// so that the sources build for net48 and run under Mono unchanged.
using System.Net.WebSockets;
using System.Windows.Forms;

namespace PelreRio;

enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }

static class Compat
{
    extension(Environment)
    {
        public static long TickCount64 => System.Diagnostics.Stopwatch.GetTimestamp() * 1000 / System.Diagnostics.Stopwatch.Frequency;
    }

    extension(StringSplitOptions)
    {
        public static StringSplitOptions TrimEntries => (StringSplitOptions)2;
    }

    // Splits as net48 does, then trims each part and drops the empty ones when asked.
    public static string[] Split(this string text, char separator, StringSplitOptions options)
    {
        var parts = text.Split(new[] { separator }, options & StringSplitOptions.RemoveEmptyEntries);
        if ((options & StringSplitOptions.TrimEntries) == 0) return parts;
        parts = Array.ConvertAll(parts, p => p.Trim());
        return (options & StringSplitOptions.RemoveEmptyEntries) == 0 ? parts : Array.FindAll(parts, p => p.Length > 0);
    }

    extension(Application)
    {
        // net48 takes the DPI mode from the manifest; there is nothing to set at run time.
        public static bool SetHighDpiMode(HighDpiMode mode) => false;
    }

    extension(ClientWebSocketOptions options)
    {
        // net48 keeps no response details, so the flag changes nothing.
        public bool CollectHttpResponseDetails { get => false; set { } }
    }

    extension(ClientWebSocket socket)
    {
        // net48 keeps no HTTP status for a refused WebSocket: always 0.
        public System.Net.HttpStatusCode HttpStatusCode => 0;
    }

    extension(WebSocket socket)
    {
        public Task<WebSocketReceiveResult> ReceiveAsync(byte[] buffer, CancellationToken cancel)
            => socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancel);

        public Task SendAsync(byte[] data, WebSocketMessageType type, bool endOfMessage, CancellationToken cancel)
            => socket.SendAsync(new ArraySegment<byte>(data), type, endOfMessage, cancel);
    }
}
