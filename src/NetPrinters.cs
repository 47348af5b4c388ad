using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace PelreRio;

/// <summary>Finds printers on the network, in this app or from a PowerShell sub-agent's Run_NetPrinters.</summary>
static class NetPrinters
{
    // RFC 1213 sysDescr and the PWG Port Monitor MIB's IEEE 1284 device ID: the model is in the machine's own reply, not recalled.
    const int RawPort = 9100;
    const string SysDescr = "1.3.6.1.2.1.1.1.0";
    const string Ppm1284 = "1.3.6.1.4.1.2699.1.2.1.2.1.1.3.1";

    /// <summary>An address with port 9100 open or a Windows queue, what it said it was, and its language; null = unknown.</summary>
    public sealed class Found
    {
        public string Ip = "", Who = "";
        public string? Lang;
        /// <summary>
        /// Parse reads this format back; a null Lang is written as "unknown language", which Parse
        /// turns back into null.
        /// </summary>
        public override string ToString() => $"{Ip} | {Who} | {Lang ?? "unknown language"}";
    }

    // One client for every scan.
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(2) };

    /// <summary>Parses lines of "ip | who | language", skipping lines that do not have all three parts.</summary>
    public static List<Found> Parse(string? text)
    {
        var list = new List<Found>();
        // A bare "none" is the empty answer.
        if (string.IsNullOrWhiteSpace(text) || text.Trim() == "none") return list;
        foreach (var raw in text.Split('\n'))
        {
            var parts = raw.Split('|');
            // A pipe inside who makes more parts: the language is the last one, who all between.
            if (parts.Length < 3) continue;
            var lang = parts[parts.Length - 1].Trim();
            list.Add(new Found { Ip = parts[0].Trim(), Who = string.Join("|", parts, 1, parts.Length - 2).Trim(),
                Lang = lang.Length == 0 || lang == "unknown language" ? null : lang });
        }
        return list;
    }

    /// <summary>Whether the reader is offered this machine: one whose language is known, or one of unknown language
    /// that was not reported as not answering.</summary>
    public static bool Listable(Found f) =>
        f.Lang is "CPL" or "ZPL" or "EPL" or "EPCL"
        || (f.Lang == null && (f.Who == null || f.Who.IndexOf("not answering", StringComparison.Ordinal) < 0));

    /// <summary>Scans every /24 this computer is on, so a printer on a second NIC is not missed.</summary>
    public static async Task<List<Found>> Scan()
    {
        // Queue addresses seed the host set, so a queued printer outside every local /24 is still
        // probed.
        var queues = WindowsQueues();   // a queued printer that takes 9100 IS the printer even when the port scan misses it
        var hosts = new HashSet<string>(queues.Keys, StringComparer.OrdinalIgnoreCase);
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
            foreach (var a in nic.GetIPProperties().UnicastAddresses)
            {
                if (a.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                var d = a.Address.GetAddressBytes();
                if (d[0] == 169 && d[1] == 254) continue;   // link-local
                for (int i = 1; i < 255; i++) hosts.Add($"{d[0]}.{d[1]}.{d[2]}.{i}");
            }
        }
        // All probes run at once, so the sweep takes about one 1.5 s timeout rather than one per
        // host.
        var open = await Task.WhenAll(hosts.Select(async ip => (ip, ok: await Answers(ip, RawPort, 1500))));
        // Live answerers plus every queued address: a queued printer that does not answer is reported as such, not omitted.
        var results = await Task.WhenAll(open.Where(o => o.ok || queues.ContainsKey(o.ip)).Select(o => Identify(o.ip, o.ok, queues.TryGetValue(o.ip, out var q) ? q : null)));
        return results.OrderBy(f => IPAddress.TryParse(f.Ip, out var a) ? (uint)IPAddress.NetworkToHostOrder(BitConverter.ToInt32(a.GetAddressBytes())) : long.MaxValue).ToList();
    }

    /// <summary>Windows queues whose port points at a TCP printer: IP address -> queue names and drivers.</summary>
    static Dictionary<string, string> WindowsQueues()
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Only ports with a PrinterHostAddress print a line, as "address<tab>queue (driver)".
        foreach (var line in AiTools.RunPowerShell("Get-Printer | ForEach-Object { $p = Get-PrinterPort -Name $_.PortName -ErrorAction SilentlyContinue; if ($p.PrinterHostAddress) { $p.PrinterHostAddress + \"`t\" + $_.Name + ' (' + $_.DriverName + ')' } }", false).Split('\n'))
        {
            var parts = line.Trim().Split('\t');
            // Trim also removes the \r of each CRLF line ending.
            if (parts.Length != 2 || parts[0].Length == 0) continue;
            // Several queues can share one address.
            map[parts[0]] = map.TryGetValue(parts[0], out var q) ? q + ", " + parts[1] : parts[1];
        }
        return map;
    }

    /// <summary>True when something accepts a connection on the port within the given time.</summary>
    static async Task<bool> Answers(string host, int port, int ms)
    {
        using var tcp = new TcpClient();
        try
        {
            var connecting = tcp.ConnectAsync(host, port);
            // A connection still pending when the timer wins counts as closed; disposing the
            // client abandons it.
            return await Task.WhenAny(connecting, Task.Delay(ms)) == connecting && !connecting.IsFaulted && tcp.Connected;
        }
        catch { return false; }
    }

    /// <summary>Reads sysDescr and the IEEE 1284 device ID, falling back to the web page title and then the telnet banner.</summary>
    static async Task<Found> Identify(string ip, bool open, string? queue)
    {
        var found = await Snmp(ip);
        // The IEEE 1284 ID is the string carrying MFG: or MANUFACTURER:. Any other non-empty
        // string is taken as the description.
        var id = found.FirstOrDefault(s => Regex.IsMatch(s, @"(?i)(MFG|MANUFACTURER):"));
        var descr = found.FirstOrDefault(s => s != id && s.Length > 0);
        string? web = id == null && descr == null ? await WebTitle(ip) : null;   // never asked of a printer SNMP named
        // Each fallback runs only when everything before it gave nothing, so a printer that
        // answers SNMP costs one datagram.
        string? banner = id == null && descr == null && web == null ? await TelnetBanner(ip) : null;
        var what = new[] { queue == null ? null : "Windows queue " + queue, id, descr,
            web == null ? null : "web page: " + web, banner == null ? null : "telnet: " + banner }
            .Where(s => !string.IsNullOrEmpty(s)).ToList();
        // Listable looks for "not answering" in Who: this placeholder must not contain it, and the
        // next line must keep it.
        if (what.Count == 0) what.Add("port 9100 open, no SNMP, web page or telnet banner");
        if (!open) what.Add("port 9100 not answering");   // queued, so it must not be presented as an offline gap
        var who = string.Join("; ", what);
        // Queue and driver names are part of who, so a queue alone can name the language.
        return new Found { Ip = ip, Who = who, Lang = LanguageOf(id, who) };
    }

    /// <summary>CPL, ZPL, EPL or EPCL when something named the language. A Zebra that names neither ZPL nor EPL is taken
    /// as ZPL, unless it is a 2443, 2824 or 2844 without the -Z suffix, which speaks EPL.</summary>
    public static string? LanguageOf(string? id, string text)
    {
        // UsbPrinter.Language decides first; the Zebra rules below apply only when it returns
        // null.
        var lang = UsbPrinter.Language(id, text, null);
        if (lang != null || !Regex.IsMatch(text, @"(?i)\bZebra\b|\bZTC\b|\bZDesigner\b|\bEltron\b")) return lang;
        var upper = text.ToUpperInvariant();
        if (upper.Contains("ZPL")) return "ZPL";
        if (upper.Contains("EPL")) return "EPL";
        // The lookahead excludes a model number followed by -Z, and upper-casing makes -z count
        // too. "LP 2844" gives EPL; "TLP 2844-Z" gives ZPL.
        if (!Regex.IsMatch(upper, @"(2443|2824|2844)(?!-Z)")) return "ZPL";
        return "EPL";
    }

    static async Task<List<string>> Snmp(string ip)
    {
        using var udp = new UdpClient();
        try
        {
            // Both OIDs go in one request, so one reply carries both values.
            var datagram = SnmpGet(SysDescr, Ppm1284);
            await udp.SendAsync(datagram, datagram.Length, ip, 161);
            var wait = udp.ReceiveAsync();
            // Only one reply is read, waited on for 800 ms. Silence or an error gives an empty
            // list, which sends Identify on to the web page.
            if (await Task.WhenAny(wait, Task.Delay(800)) != wait || wait.IsFaulted) return new List<string>();
            return SnmpStrings(wait.Result.Buffer);
        }
        catch { return new List<string>(); }
    }

    static async Task<string?> WebTitle(string ip)
    {
        try
        {
            var html = await Http.GetStringAsync("http://" + ip + "/");
            // Singleline lets a title span lines; only the first title counts.
            var m = Regex.Match(html, @"(?is)<title[^>]*>(.*?)</title>");
            return m.Success ? Regex.Replace(WebUtility.HtmlDecode(m.Groups[1].Value), @"\s+", " ").Trim() : null;
        }
        catch { return null; }
    }

    /// <summary>An open telnet console and its first words, with option negotiation skipped.</summary>
    static async Task<string?> TelnetBanner(string ip)
    {
        using var tcp = new TcpClient();
        try
        {
            var connecting = tcp.ConnectAsync(ip, 23);
            if (await Task.WhenAny(connecting, Task.Delay(700)) != connecting || connecting.IsFaulted || !tcp.Connected) return null;
            var buf = new byte[512];
            // One read of at most 512 bytes; a banner that arrives later or runs longer is cut
            // off.
            var reading = tcp.GetStream().ReadAsync(buf, 0, buf.Length);
            if (await Task.WhenAny(reading, Task.Delay(1500)) != reading || reading.IsFaulted) return null;
            var sb = new StringBuilder();
            for (int i = 0; i < reading.Result; i++)
            {
                // An IAC byte is skipped together with the two bytes after it; with the loop's own
                // step that makes three.
                if (buf[i] == 0xFF) i += 2;     // option negotiation
                else if (buf[i] is >= 32 and < 127) sb.Append((char)buf[i]);
                else if (buf[i] == '\n') sb.Append(' ');
            }
            var s = sb.ToString().Trim();
            return s.Length == 0 ? null : s;
        }
        catch { return null; }
    }

    /// <summary>An SNMPv1 GetRequest for the given OIDs with the community "public", BER-encoded by hand.</summary>
    public static byte[] SnmpGet(params string[] oids) => Tlv(0x30,
        Tlv(2, 1), Tlv(4, Encoding.ASCII.GetBytes("public")),
        Tlv(0xA0, Tlv(2, 1), Tlv(2, 0), Tlv(2, 0), Tlv(0x30, oids.Select(o => Tlv(0x30, Oid(o), new byte[] { 5, 0 })).ToArray())));

    /// <summary>Every string value (tag 0x04) anywhere in a reply, in order.</summary>
    public static List<string> SnmpStrings(byte[] reply)
    {
        var found = new List<string>();
        Walk(reply, 0, reply.Length, found);
        // Removed unconditionally, since the community is the first string in a well-formed reply.
        if (found.Count > 0) found.RemoveAt(0);                                                // the community echoed back
        return found.ConvertAll(s => s.Trim('\0', ' ', '\r', '\n'));
    }

    static void Walk(byte[] b, int i, int end, List<string> found)
    {
        // A TLV needs at least a tag byte and a length byte.
        while (i + 2 <= end)
        {
            var tag = b[i++];
            int len = b[i++];
            // 0x81 and above announce that many length bytes after the 0x80 bit; exactly 0x80 is
            // the indefinite form, rejected below.
            if (len > 0x80)
            {
                int count = len & 0x7F;
                if (count > 3) return;                                                         // longer than any datagram here
                len = 0;
                while (count-- > 0 && i < end) len = (len << 8) | b[i++];
            }
            // For 30 82 FF, two length bytes are asked for but only FF is there. The length 255
            // runs past the end, so the walk stops with nothing.
            if (len == 0x80 || i + len > end) return;                                          // indefinite/bad: stop at what is good
            // Bit 0x20 marks a constructed value such as a SEQUENCE or the response PDU. Primitive
            // values other than strings, like the 0x80 NoSuchObject, are skipped.
            if ((tag & 0x20) != 0) Walk(b, i, i + len, found);                                 // constructed: descend
            else if (tag == 0x04) found.Add(Encoding.ASCII.GetString(b, i, len));
            i += len;
        }
    }

    static byte[] Tlv(byte tag, params byte[][] parts)
    {
        var body = parts.SelectMany(p => p).ToArray();
        // Short form under 128, then 0x81 nn, then 0x82 hi lo; a 200-byte body gets 81 C8.
        byte[] length = body.Length < 0x80 ? new[] { (byte)body.Length } : body.Length < 0x100 ? new byte[] { 0x81, (byte)body.Length } : new byte[] { 0x82, (byte)(body.Length >> 8), (byte)body.Length };
        return Enumerable.Concat(new[] { tag }, length.Concat(body)).ToArray();
    }

    /// <summary>
    /// Tlv(2, 1) gives the INTEGER 02 01 01.
    /// </summary>
    static byte[] Tlv(byte tag, byte value) => Tlv(tag, new[] { value });

    static byte[] Oid(string oid)
    {
        int[] n = oid.Split('.').Select(int.Parse).ToArray();
        // The first two arcs share one byte: 40 × 1 + 3 = 43 = 0x2B.
        var body = new List<byte> { (byte)(40 * n[0] + n[1]) };
        foreach (var part in n.Skip(2))
        {
            // Septets are produced low first and popped high first, and every byte but the last
            // carries 0x80. 2699 = 21 × 128 + 11 gives 95 0B.
            var septets = new Stack<byte>();                                                   // big-endian again
            int v = part;
            septets.Push((byte)(v & 0x7F));
            while ((v >>= 7) > 0) septets.Push((byte)(0x80 | (v & 0x7F)));                     // continuation bit
            body.AddRange(septets);
        }
        return Tlv(6, body.ToArray());
    }

    /// <summary>Checks the SNMP encoding, reply parsing and language naming against known answers, offline.</summary>
    public static int Check()
    {
        if (BitConverter.ToString(Oid(SysDescr)) != "06-08-2B-06-01-02-01-01-01-00") return 1;          // X.690 example
        if (!BitConverter.ToString(Oid(Ppm1284)).Contains("95-0B")) return 1;

        var datagram = SnmpGet(SysDescr, Ppm1284);
        // This holds only while the request stays under 128 bytes, with a one-byte length.
        if (datagram[0] != 0x30 || datagram[1] != datagram.Length - 2) return 1;                       // one definite TLV

        // A GetResponse carrying a description and a NoSuchObject value.
        var reply = Tlv(0x30, Tlv(2, 1), Tlv(4, Encoding.ASCII.GetBytes("public")),
            Tlv(0xA2, Tlv(2, 1), Tlv(2, 0), Tlv(2, 0),
                Tlv(0x30, Tlv(0x30, Oid(SysDescr), Tlv(4, Encoding.ASCII.GetBytes("ZTC GX420d"))),
                          Tlv(0x30, Oid(Ppm1284), new byte[] { 0x80, 0x00 }))));   // NoSuchObject, must not print
        var found = SnmpStrings(reply);
        // The community is dropped and the NoSuchObject value is not a string, so only the
        // description remains.
        if (found.Count != 1 || found[0] != "ZTC GX420d") return 1;
        if (SnmpStrings(new byte[] { 0x30, 0x82, 0xFF }).Count != 0) return 1;     // garbage yields nothing, not a crash
        if (LanguageOf(null, "ZTC ZD420-203dpi ZPL") != "ZPL") return 1;           // the model word alone names the family
        if (LanguageOf(null, "Windows queue ZDesigner LP 2844 (ZDesigner LP 2844)") != "EPL") return 1;
        if (LanguageOf(null, "web page: Zebra TLP 2844-Z") != "ZPL") return 1;     // Zebra's 2844 in ZPL mode self-identifies
        if (LanguageOf(null, "ZTC GX420d") != "ZPL") return 1;
        if (LanguageOf(null, "Windows queue DLX (Cognitive DLX 4 inch DT)") != "CPL") return 1;
        if (LanguageOf("MFG:Zebra Technologies;CMD:EPL;MDL:LP 2844;", "x") != "EPL") return 1;
        if (LanguageOf(null, "HP LaserJet 4250") != null) return 1;

        if (LanguageOf(null, "Zebra P120i") != "EPCL") return 1;      // families separate by their own tokens
        if (LanguageOf(null, "Windows queue Zebra P330i") != "ZPL") return 1;
        var parsed = Parse("192.168.12.60 | ZDesigner | ZPL\nbad line");
        if (parsed.Count != 1 || parsed[0].Ip != "192.168.12.60" || parsed[0].Lang != "ZPL") return 1;
        if (Parse("none").Count != 0) return 1;
        if (!Listable(new Found { Who = "port 9100 open, no SNMP, web page or telnet banner", Lang = null })) return 1;
        if (Listable(new Found { Who = "Windows queue HP; port 9100 not answering", Lang = null })) return 1;  // a queue that does not answer
        return 0;
    }
}
