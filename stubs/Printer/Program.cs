// Stand-in for a label printer on TCP (default 127.0.0.1:9100) that answers as one: CPL status and
// SHOW queries, getvar blocks from the VARIABLEs it holds (set ones change), `!S~` font files
// answered by a ready R00000 once they have arrived, `!QIB` makes it stream status unasked until it
// is restarted; ZPL ~HS/~HI, EPL UQ. Everything it receives is appended to received.bin in its folder,
// and each connection's job (its size and start) is logged on standard output.
// With --web it also serves a web page whose title names the printer.
//   Printer [--bind ADDRESS] [--port 9100] [--web PORT] [--dir FOLDER]
using System.Net;
using System.Net.Sockets;
using System.Text;

string Option(string name, string fallback) => Array.IndexOf(args, name) is int i and >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;
var bind = IPAddress.Parse(Option("--bind", "127.0.0.1"));
var dir = Directory.CreateDirectory(Option("--dir", "printer")).FullName;
var printer = new LabelPrinter(dir);
var raw = new TcpListener(bind, int.Parse(Option("--port", "9100")));
raw.Start();
Console.WriteLine($"printer stand-in on {raw.LocalEndpoint}, folder {dir}");
_ = Task.Run(async () => { while (true) { var c = await raw.AcceptTcpClientAsync(); _ = Task.Run(() => printer.Serve(c)); } });
// Its web page, which names the printer in its title.
if (Option("--web", "") is { Length: > 0 } web)
{
    var page = new TcpListener(bind, int.Parse(web));
    page.Start();
    _ = Task.Run(async () =>
    {
        while (true)
        {
            using var c = await page.AcceptTcpClientAsync();
            var s = c.GetStream();
            await s.ReadAsync(new byte[4096]);
            await s.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/html\r\nConnection: close\r\n\r\n"
                + "<html><head><title>Cognitive DLX label printer</title></head><body>Ready</body></html>"));
        }
    });
}
await Task.Delay(Timeout.Infinite);

sealed class LabelPrinter(string dir)
{
    static readonly Encoding Latin1 = Encoding.Latin1;
    readonly object gate = new();
    // The settings a getvar reads and a VARIABLE line sets; names of one or two words.
    readonly Dictionary<string, string> variables = new()
    {
        ["DARKNESS"] = "10", ["BACKLIGHT"] = "ON", ["MEASURE_LABEL"] = "OFF", ["INDEX"] = "ON",
        ["FEED_TYPE"] = "GAP", ["INDEX SETTING"] = "NORMAL", ["USER_FEEDBACK"] = "OFF",
    };
    readonly Dictionary<string, string> show = new()
    {
        ["MODELNUMBER"] = "DLX 4 inch DT (stand-in)", ["SERIALNUMBER"] = "STANDIN0001", ["PRINTHEAD"] = "203 DPI",
        ["INCHCOUNT"] = "1234", ["MAC"] = "02:00:00:00:91:00", ["HOST_NAME"] = "label-printer",
    };
    bool streaming;

    public void Serve(TcpClient client)
    {
        using var c = client;
        var stream = c.GetStream();
        var pending = new List<byte>();
        string? font = null;            // the font file being received
        long total = 0;
        var fontData = new List<byte>();
        var buf = new byte[65536];
        var first = new List<byte>();   // the start of what this connection sent, for the log
        var said = Task.CompletedTask;
        using var talk = new CancellationTokenSource();
        void Say(string text)
        {
            lock (stream) { try { stream.Write(Latin1.GetBytes(text)); } catch (IOException) { } }
        }
        // A streaming printer sends its status every 150 ms, asked or not.
        _ = Task.Run(async () =>
        {
            while (!talk.IsCancellationRequested)
            {
                await Task.Delay(150);
                if (streaming) Say("R00000\r\n");
            }
        });
        try
        {
            while (true)
            {
                // A font file ends when nothing more has come for half a second.
                var read = stream.ReadAsync(buf, 0, buf.Length);
                if (font != null && !read.Wait(500))
                {
                    File.WriteAllBytes(Path.Combine(dir, font), fontData.ToArray());
                    Console.WriteLine($"font {font} stored ({fontData.Count} bytes)");
                    Say("R00000\r\n");
                    font = null; fontData.Clear();
                }
                int n = read.Result;
                if (n == 0) break;
                lock (gate) using (var f = new FileStream(Path.Combine(dir, "received.bin"), FileMode.Append)) f.Write(buf, 0, n);
                total += n;
                if (first.Count < 60) first.AddRange(buf.Take(Math.Min(n, 60 - first.Count)));
                if (font != null) { fontData.AddRange(buf.Take(n)); continue; }
                pending.AddRange(buf.Take(n));
                // Whole lines only: a line ends at CR or LF.
                int end;
                while ((end = pending.FindIndex(b => b == '\r' || b == '\n')) >= 0)
                {
                    string line = Latin1.GetString(pending.Take(end).ToArray()).Trim();
                    pending.RemoveRange(0, end + 1);
                    if (line.StartsWith("!S~"))
                    {
                        font = line[3..];
                        if (pending.Count > 0 && pending[0] == '\n') pending.RemoveAt(0);
                        fontData.AddRange(Latin1.GetBytes(line + "\r\n")); fontData.AddRange(pending); pending.Clear();
                        break;
                    }
                    if (line.Length > 0) Say(Answer(line));
                }
            }
        }
        catch (Exception e) when (e is IOException or AggregateException) { }
        talk.Cancel();
        if (total > 0)
            Console.WriteLine($"job of {total} bytes: " + string.Concat(Latin1.GetString(first.ToArray()).Select(ch => ch is >= ' ' and <= '~' ? ch : '.')));
    }

    // One command line; a getvar block's header and END need no answer of their own.
    string Answer(string line)
    {
        string upper = line.ToUpperInvariant();
        if (upper is "! 0 0 0 0" or "!! 0 0 0 0" or "END") return "";
        string[] t = upper.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (t[0] is "VARIABLE" or "V" && t.Length >= 3)
        {
            string name = string.Join(" ", t[1..^1]);
            lock (gate)
            {
                if (t[^1] == "?") return variables.TryGetValue(name, out var v) ? name + " " + v + "\r\n" : name + " ?\r\n";
                variables[name] = t[^1];
                return name == "INDEX SETTING" && t[^1] == "CALIBRATE" ? "R00000\r\n" : "";
            }
        }
        switch (upper)
        {
            case "!QS": case "!QR": return "R00000\r\n";
            case "!QI": return show["MODELNUMBER"] + " " + show["SERIALNUMBER"] + "\r\n";
            case "!QIB": streaming = true; return "";
            case "~HS": return "\x02030,0,0,0406,000,0,0,0,000,0,0,0\x03\r\n\x02000,0,0,0,1,2,6,0,00000000,1,000\x03\r\n\x021234,0\x03\r\n";
            case "~HI": return "\x02STANDIN-203dpi,V1.0,8,8192KB\x03\r\n";
            case "UQ": return "UKQ1935HLU  V1.0 (stand-in)\r\nS4 D10 R0,0 ZT UN\r\nI8,0,001 rY\r\nq812 Q1218,24\r\n";
        }
        if (upper.StartsWith("!SHOW ") && show.TryGetValue(upper[6..].Trim(), out var value)) return value + "\r\n";
        return "";
    }
}
